// Stand-in for SQL Server (System.Data.SqlClient) over SQLite: a connection. Data Source names a
// folder on this machine and each database is the file <folder>/<name>.db in it (the name is
// matched without case). Initial Catalog, USE and ChangeDatabase pick the database; opening one
// that does not exist fails as on SQL Server; db.dbo.Table reaches another database in the folder
// by attaching it.
namespace System.Data.SqlClient
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using Mono.Data.Sqlite;

    internal sealed class ColumnInfo
    {
        public string Name;
        public string Type;
        public bool Identity;
    }

    internal sealed class TableInfo
    {
        public string Name;
        public List<ColumnInfo> Columns = new List<ColumnInfo>();

        public ColumnInfo Find(string name)
        {
            return Columns.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class SqlConnection : DbConnection, ICloneable
    {
        private const string MasterDatabase = "master";

        private readonly Dictionary<string, string> attached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string connectionString = string.Empty;
        private SqliteConnection inner;
        private string folder;
        private string database;
        private ConnectionState state = ConnectionState.Closed;
        private Dictionary<string, TableInfo> tables;
        private Dictionary<string, ValueKind> columnKinds;
        private long schemaVersion = -1;

        static SqlConnection()
        {
            TSqlValues.Register();
        }

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        // Receives the text of PRINT statements (sqlcmd shows it).
        internal Action<string> Message { get; set; }

        // SET NOCOUNT ON lasts for the connection, as on SQL Server.
        internal bool NoCount { get; set; }

        internal SqliteConnection Inner
        {
            get { return inner; }
        }

        public override string ConnectionString
        {
            get
            {
                return connectionString;
            }
            set
            {
                if (state == ConnectionState.Open)
                {
                    throw new InvalidOperationException("Not allowed to change the 'ConnectionString' property. The connection's current state is open.");
                }
                new SqlConnectionStringBuilder(value ?? string.Empty);
                connectionString = value ?? string.Empty;
            }
        }

        public override string Database
        {
            get { return state == ConnectionState.Open ? database : Builder().InitialCatalog; }
        }

        public override string DataSource
        {
            get { return Builder().DataSource; }
        }

        public override string ServerVersion
        {
            get
            {
                if (state != ConnectionState.Open)
                {
                    throw new InvalidOperationException("Invalid operation. The connection is closed.");
                }
                // Fixed value; SqlClient returns the version reported by the server it is
                // connected to.
                return "15.00.2000";
            }
        }

        public override ConnectionState State
        {
            get { return state; }
        }

        public override int ConnectionTimeout
        {
            // Read from the connection string only; Open never uses it, unlike SqlClient, which
            // applies it as the login timeout.
            get { return Builder().ConnectTimeout; }
        }

        public override void Open()
        {
            if (state == ConnectionState.Open)
            {
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            }
            SqlConnectionStringBuilder builder = Builder();
            folder = FolderOf(builder.DataSource);
            if (!Directory.Exists(folder))
            {
                throw new SqlException("A network-related or instance-specific error occurred while establishing a connection to SQL Server. "
                    + "The server was not found or was not accessible. (Data Source folder '" + builder.DataSource + "' does not exist.)", 53);
            }
            string catalog = string.IsNullOrEmpty(builder.InitialCatalog) ? MasterDatabase : builder.InitialCatalog;
            OpenDatabase(catalog, 4060);
            state = ConnectionState.Open;
        }

        public override void Close()
        {
            if (inner != null)
            {
                inner.Dispose();
                inner = null;
            }
            attached.Clear();
            tables = null;
            schemaVersion = -1;
            state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
            if (state != ConnectionState.Open)
            {
                throw new InvalidOperationException("Invalid operation. The connection is closed.");
            }
            UseDatabase(databaseName);
        }

        public new SqlCommand CreateCommand()
        {
            return new SqlCommand(null, this);
        }

        public object Clone()
        {
            return new SqlConnection(connectionString);
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // SqlClient's BeginTransaction returns a working SqlTransaction; here every isolation
            // level throws.
            throw new NotSupportedException("Transactions are not supported by the SQLite stand-in for SQL Server; use BEGIN TRAN/COMMIT in the SQL.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        // The folder that a Data Source names; a SQL Server protocol prefix (tcp:) and port (,1433)
        // are ignored.
        internal static string FolderOf(string dataSource)
        {
            string s = (dataSource ?? string.Empty).Trim();
            foreach (string prefix in new[] { "tcp:", "np:", "lpc:" })
            {
                if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    s = s.Substring(prefix.Length);
                }
            }
            int comma = s.LastIndexOf(',');
            int port;
            if (comma > 0 && int.TryParse(s.Substring(comma + 1).Trim(), out port))
            {
                s = s.Substring(0, comma);
            }
            if (s.Length == 0)
            {
                throw new SqlException("A network-related or instance-specific error occurred while establishing a connection to SQL Server. "
                    + "The server was not found or was not accessible. (No Data Source was given.)", 53);
            }
            return Path.GetFullPath(s);
        }

        internal static string FindDatabaseFile(string folder, string name)
        {
            string path = Path.Combine(folder, name + ".db");
            if (File.Exists(path))
            {
                return path;
            }
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.db"))
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return file;
                    }
                }
            }
            return null;
        }

        // Makes an empty database file (CREATE DATABASE, sqlcmd -d of a new database).
        internal static void CreateDatabaseFile(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            if (FindDatabaseFile(folder, name) != null)
            {
                throw new SqlException("Database '" + name + "' already exists. Choose a different database name.", 1801);
            }
            using (var c = new SqliteConnection(SqliteConnectionString(Path.Combine(folder, name + ".db"))))
            {
                c.Open();
            }
        }

        internal void CreateDatabase(string name)
        {
            CreateDatabaseFile(folder, name);
        }

        internal void DropDatabase(string name)
        {
            string path = FindDatabaseFile(folder, name);
            if (path == null)
            {
                throw new SqlException("Cannot drop the database '" + name + "', because it does not exist or you do not have permission.", 3701);
            }
            if (string.Equals(name, database, StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlException("Cannot drop database \"" + name + "\" because it is currently in use.", 3702);
            }
            string alias;
            if (attached.TryGetValue(name, out alias))
            {
                RunRaw("DETACH DATABASE " + TSqlTranslator.Quote(alias));
                attached.Remove(name);
            }
            File.Delete(path);
        }

        internal void UseDatabase(string name)
        {
            OpenDatabase(name, 911);
        }

        // The schema name under which another database of the folder is attached (null for the
        // current database), attaching it the first time.
        internal string AttachDatabase(string name)
        {
            if (string.Equals(name, database, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string alias;
            if (attached.TryGetValue(name, out alias))
            {
                return alias;
            }
            string path = FindDatabaseFile(folder, name);
            if (path == null)
            {
                throw new SqlException("Database '" + name + "' does not exist. Make sure that the name is entered correctly.", 911);
            }
            alias = Path.GetFileNameWithoutExtension(path);
            RunRaw("ATTACH DATABASE '" + path.Replace("'", "''") + "' AS " + TSqlTranslator.Quote(alias));
            attached[name] = alias;
            return alias;
        }

        internal TableInfo GetTable(string schema, string table)
        {
            Refresh();
            TableInfo info;
            tables.TryGetValue(((schema ?? "main") + "." + table).ToLowerInvariant(), out info);
            return info;
        }

        // What a column name holds (text, number or date), judged from every table with a column of
        // that name; Unknown when they disagree.
        internal ValueKind ColumnKind(string column)
        {
            Refresh();
            ValueKind kind;
            return columnKinds.TryGetValue(column, out kind) ? kind : ValueKind.Unknown;
        }

        private void Refresh()
        {
            long version = 0;
            var schemas = new List<string> { "main" };
            schemas.AddRange(attached.Values);
            foreach (string schema in schemas)
            {
                version = version * 31 + Convert.ToInt64(ScalarRaw("PRAGMA " + TSqlTranslator.Quote(schema) + ".schema_version"));
            }
            version = version * 31 + schemas.Count;
            if (tables != null && version == schemaVersion)
            {
                return;
            }
            tables = new Dictionary<string, TableInfo>();
            columnKinds = new Dictionary<string, ValueKind>(StringComparer.OrdinalIgnoreCase);
            foreach (string schema in schemas)
            {
                string sql = "SELECT m.name, p.name, p.type, p.pk FROM " + TSqlTranslator.Quote(schema) + ".sqlite_master m JOIN pragma_table_info(m.name, '"
                    + schema.Replace("'", "''") + "') p WHERE m.type IN ('table', 'view') ORDER BY m.name, p.cid";
                using (var cmd = new SqliteCommand(sql, inner))
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string tableName = Convert.ToString(reader.GetValue(0));
                        string key = (schema + "." + tableName).ToLowerInvariant();
                        TableInfo info;
                        if (!tables.TryGetValue(key, out info))
                        {
                            info = new TableInfo { Name = tableName };
                            tables[key] = info;
                        }
                        string type = Convert.ToString(reader.GetValue(2));
                        var column = new ColumnInfo
                        {
                            Name = Convert.ToString(reader.GetValue(1)),
                            Type = type,
                            Identity = Convert.ToInt64(reader.GetValue(3)) == 1 && string.Equals(type, "INTEGER", StringComparison.OrdinalIgnoreCase)
                        };
                        info.Columns.Add(column);
                        ValueKind kind = TSqlValues.KindOfType(type);
                        ValueKind known;
                        columnKinds[column.Name] = columnKinds.TryGetValue(column.Name, out known) && known != kind ? ValueKind.Unknown : kind;
                    }
                }
            }
            schemaVersion = version;
        }

        private void OpenDatabase(string name, int errorNumber)
        {
            string path = FindDatabaseFile(folder, name);
            if (path == null && !string.Equals(name, MasterDatabase, StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlException(errorNumber == 4060
                    ? "Cannot open database \"" + name + "\" requested by the login. The login failed."
                    : "Database '" + name + "' does not exist. Make sure that the name is entered correctly.", errorNumber);
            }
            // A missing master file opens an in-memory SQLite database, so tables created in
            // master are lost when the connection closes or changes database, unlike SQL Server,
            // whose master database persists.
            var next = new SqliteConnection(SqliteConnectionString(path ?? ":memory:"));
            next.Open();
            if (inner != null)
            {
                inner.Dispose();
            }
            inner = next;
            attached.Clear();
            tables = null;
            schemaVersion = -1;
            database = path == null ? MasterDatabase : Path.GetFileNameWithoutExtension(path);
        }

        private static string SqliteConnectionString(string path)
        {
            var builder = new SqliteConnectionStringBuilder();
            builder.DataSource = path;
            builder.DefaultTimeout = 30;
            return builder.ConnectionString;
        }

        private void RunRaw(string sql)
        {
            using (var cmd = new SqliteCommand(sql, inner))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private object ScalarRaw(string sql)
        {
            using (var cmd = new SqliteCommand(sql, inner))
            {
                return cmd.ExecuteScalar();
            }
        }

        private SqlConnectionStringBuilder Builder()
        {
            return new SqlConnectionStringBuilder(connectionString);
        }
    }
}
