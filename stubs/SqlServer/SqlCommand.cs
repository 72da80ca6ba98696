// Stand-in for SQL Server (System.Data.SqlClient) over SQLite: a command. Its text is a T-SQL
// batch: each statement is translated and run in SQLite in turn, IF/ELSE choosing what runs;
// the result sets of the batch are collected for the reader.
namespace System.Data.SqlClient
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Globalization;
    using Mono.Data.Sqlite;

    public sealed class SqlCommand : DbCommand
    {
        private readonly SqlParameterCollection parameters = new SqlParameterCollection();
        private string commandText = string.Empty;
        private CommandType commandType = CommandType.Text;

        public SqlCommand()
        {
        }

        public SqlCommand(string cmdText)
        {
            CommandText = cmdText;
        }

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? string.Empty; }
        }

        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType
        {
            get
            {
                return commandType;
            }
            set
            {
                // Only Text is accepted; SqlClient also runs CommandType.StoredProcedure, which
                // throws NotSupportedException in this stub.
                if (value != CommandType.Text)
                {
                    throw new NotSupportedException("Only CommandType.Text is supported by the SQLite stand-in for SQL Server.");
                }
                commandType = value;
            }
        }

        public new SqlConnection Connection { get; set; }

        public new SqlParameterCollection Parameters
        {
            get { return parameters; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (SqlConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameters; }
        }

        /// <summary>
        /// Stored only; nothing in the batch reads it, so a transaction set here does not take part
        /// in what the command runs.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }

        public new SqlParameter CreateParameter()
        {
            return new SqlParameter();
        }

        public new SqlDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        public new SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            // The whole batch runs and every result set is held in memory before the reader is
            // returned, so an error in any later statement is thrown here; SqlClient instead
            // streams results and reports such errors as the reader advances.
            TSqlBatch batch = Run("ExecuteReader");
            return new SqlDataReader(batch.Results, batch.RecordsAffected,
                (behavior & CommandBehavior.CloseConnection) != 0 ? Connection : null);
        }

        public override int ExecuteNonQuery()
        {
            return Run("ExecuteNonQuery").RecordsAffected;
        }

        public override object ExecuteScalar()
        {
            TSqlBatch batch = Run("ExecuteScalar");
            foreach (ResultSet set in batch.Results)
            {
                return set.Rows.Count > 0 && set.Names.Length > 0 ? set.Rows[0][0] : null;
            }
            return null;
        }

        /// <summary>
        /// Does nothing, whereas SqlClient attempts to cancel a command that is executing.
        /// </summary>
        public override void Cancel()
        {
        }

        /// <summary>
        /// Does nothing; SqlClient prepares the statement on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader(behavior);
        }

        private TSqlBatch Run(string method)
        {
            if (Connection == null)
            {
                throw new InvalidOperationException(method + ": Connection property has not been initialized.");
            }
            if (Connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException(method + " requires an open and available Connection. The connection's current state is closed.");
            }
            if (commandText.Trim().Length == 0)
            {
                throw new InvalidOperationException(method + ": CommandText property has not been initialized");
            }
            var batch = new TSqlBatch(Connection, parameters, CommandTimeout);
            batch.Run(commandText);
            return batch;
        }
    }

    // Runs the statements of one batch against the connection's SQLite database.
    internal sealed class TSqlBatch
    {
        private readonly SqlConnection connection;
        private readonly SqlParameterCollection parameters;
        private readonly int timeout;
        private int rowCount;

        public TSqlBatch(SqlConnection connection, SqlParameterCollection parameters, int timeout)
        {
            this.connection = connection;
            this.parameters = parameters;
            this.timeout = timeout;
            Results = new List<ResultSet>();
            RecordsAffected = -1;
        }

        public List<ResultSet> Results { get; private set; }

        public int RecordsAffected { get; private set; }

        public void Run(string text)
        {
            try
            {
                foreach (Statement statement in TSqlParser.Parse(text))
                {
                    Execute(statement);
                }
            }
            catch (SqliteException e)
            {
                throw SqlException.FromSqlite(e);
            }
        }

        private void Execute(Statement statement)
        {
            var use = statement as UseStatement;
            if (use != null)
            {
                connection.UseDatabase(use.Database);
                return;
            }
            var ifStatement = statement as IfStatement;
            if (ifStatement != null)
            {
                var translator = Translator();
                string sql = "SELECT CASE WHEN " + translator.TranslateExpression(ifStatement.Condition) + " THEN 1 ELSE 0 END";
                object value = Scalar(sql, translator.Bindings);
                Statement chosen = Convert.ToInt64(value, CultureInfo.InvariantCulture) == 1 ? ifStatement.Then : ifStatement.Else;
                if (chosen != null)
                {
                    Execute(chosen);
                }
                return;
            }
            var block = statement as BlockStatement;
            if (block != null)
            {
                foreach (Statement inner in block.Body)
                {
                    Execute(inner);
                }
                return;
            }
            ExecuteSimple(((SimpleStatement)statement).Tokens);
        }

        private void ExecuteSimple(List<Token> tokens)
        {
            Token first = tokens[0];
            string verb = first.Kind == TokenKind.Word ? first.Text.ToUpperInvariant() : first.Text;
            Token second = tokens.Count > 1 ? tokens[1] : null;
            TSqlTranslator translator = Translator();
            switch (verb)
            {
                case "SELECT":
                case "WITH":
                case "(":
                    Query(translator.Translate(tokens), translator.Bindings);
                    return;
                case "INSERT":
                case "UPDATE":
                case "DELETE":
                    Count(NonQuery(translator.Translate(tokens), translator.Bindings));
                    return;
                case "SET":
                    Set(tokens);
                    return;
                case "PRINT":
                    string print = translator.TranslateExpression(tokens.GetRange(1, tokens.Count - 1));
                    object message = Scalar("SELECT " + print, translator.Bindings);
                    // PRINT text reaches only this internal callback; SqlClient delivers PRINT
                    // output through the connection's InfoMessage event.
                    if (connection.Message != null)
                    {
                        connection.Message(Convert.ToString(message, CultureInfo.InvariantCulture));
                    }
                    return;
                // GO is skipped here, whereas SQL Server rejects it as a syntax error in command
                // text, since it is a batch separator of client tools such as sqlcmd and not
                // T-SQL.
                case "GO":
                    return;
                case "BEGIN":
                    NonQuery("BEGIN TRANSACTION", null);
                    return;
                case "COMMIT":
                    NonQuery("COMMIT", null);
                    return;
                case "ROLLBACK":
                    NonQuery("ROLLBACK", null);
                    return;
                case "TRUNCATE":
                    NonQuery(translator.Translate(new List<Token> { new Token(TokenKind.Word, "DELETE") }.ConcatFrom(tokens, 2)), translator.Bindings);
                    return;
                case "CREATE":
                    if (second != null && second.IsWord("TABLE"))
                    {
                        foreach (string sql in translator.CreateTable(tokens))
                        {
                            NonQuery(sql, null);
                        }
                    }
                    else if (second != null && second.IsWord("DATABASE") && tokens.Count > 2)
                    {
                        connection.CreateDatabase(tokens[2].Text);
                    }
                    else if (second != null && second.IsWord("INDEX", "UNIQUE", "CLUSTERED", "NONCLUSTERED"))
                    {
                        NonQuery(translator.CreateIndex(tokens), null);
                    }
                    else if (second != null && second.IsWord("VIEW"))
                    {
                        NonQuery(translator.Translate(tokens), translator.Bindings);
                    }
                    else
                    {
                        throw Unsupported(tokens);
                    }
                    return;
                case "ALTER":
                    foreach (string sql in translator.AlterTable(tokens))
                    {
                        NonQuery(sql, null);
                    }
                    return;
                case "DROP":
                    if (second != null && second.IsWord("DATABASE") && tokens.Count > 2)
                    {
                        connection.DropDatabase(tokens[tokens.Count - 1].Text);
                    }
                    else
                    {
                        NonQuery(translator.Translate(tokens), translator.Bindings);
                    }
                    return;
                default:
                    // Any other statement, such as DECLARE, EXEC or MERGE, fails here with error
                    // number 102, although SQL Server runs them.
                    throw Unsupported(tokens);
            }
        }

        private static SqlException Unsupported(List<Token> tokens)
        {
            string start = tokens[0].Text + (tokens.Count > 1 ? " " + tokens[1].Text : string.Empty);
            return new SqlException("The statement '" + start + " ...' is not supported by the SQLite stand-in for SQL Server.", 102);
        }

        private void Set(List<Token> tokens)
        {
            if (tokens.Count > 1 && tokens[1].Kind == TokenKind.Variable)
            {
                // Local variables are rejected with error 102, where SQL Server assigns them;
                // every other SET option except NOCOUNT is accepted and has no effect.
                throw new SqlException("Variables (SET " + tokens[1].Text + ") are not supported by the SQLite stand-in for SQL Server.", 102);
            }
            if (tokens.Count > 2 && tokens[1].IsWord("NOCOUNT"))
            {
                connection.NoCount = tokens[2].IsWord("ON");
            }
        }

        private TSqlTranslator Translator()
        {
            return new TSqlTranslator(connection, parameters, rowCount);
        }

        private void Count(int changes)
        {
            rowCount = changes;
            if (!connection.NoCount)
            {
                RecordsAffected = Math.Max(RecordsAffected, 0) + changes;
            }
        }

        private SqliteCommand Command(string sql, List<KeyValuePair<string, object>> bindings)
        {
            var cmd = new SqliteCommand(sql, connection.Inner);
            cmd.CommandTimeout = timeout;
            if (bindings != null)
            {
                foreach (KeyValuePair<string, object> binding in bindings)
                {
                    cmd.Parameters.Add(new SqliteParameter(binding.Key, binding.Value));
                }
            }
            return cmd;
        }

        private int NonQuery(string sql, List<KeyValuePair<string, object>> bindings)
        {
            using (SqliteCommand cmd = Command(sql, bindings))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        private object Scalar(string sql, List<KeyValuePair<string, object>> bindings)
        {
            using (SqliteCommand cmd = Command(sql, bindings))
            {
                return cmd.ExecuteScalar();
            }
        }

        private void Query(string sql, List<KeyValuePair<string, object>> bindings)
        {
            var set = new ResultSet();
            using (SqliteCommand cmd = Command(sql, bindings))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                int n = reader.FieldCount;
                var declared = new string[n];
                set.Names = new string[n];
                for (int i = 0; i < n; i++)
                {
                    declared[i] = reader.GetDataTypeName(i) ?? string.Empty;
                    set.Names[i] = ColumnName(reader.GetName(i));
                }
                while (reader.Read())
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++)
                    {
                        row[i] = TSqlValues.ToClr(Raw(reader, i), declared[i]);
                    }
                    set.Rows.Add(row);
                }
                set.Types = new Type[n];
                set.TypeNames = new string[n];
                for (int i = 0; i < n; i++)
                {
                    Type type = TSqlValues.ClrType(declared[i]);
                    if (type == null)
                    {
                        foreach (object[] row in set.Rows)
                        {
                            if (!(row[i] is DBNull))
                            {
                                type = row[i].GetType();
                                break;
                            }
                        }
                    }
                    set.Types[i] = type ?? typeof(object);
                    set.TypeNames[i] = declared[i].Length > 0 ? TSqlValues.BaseType(declared[i]) : TypeName(set.Types[i]);
                }
            }
            rowCount = set.Rows.Count;
            Results.Add(set);
        }

        // The value as SQLite holds it; the typed getters are the fallback for a value that Mono's
        // reader cannot convert to the column's declared type.
        private static object Raw(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return DBNull.Value;
            }
            try
            {
                return reader.GetValue(i);
            }
            catch (Exception)
            {
                try
                {
                    return reader.GetString(i);
                }
                catch (InvalidCastException)
                {
                    try
                    {
                        return reader.GetInt64(i);
                    }
                    catch (InvalidCastException)
                    {
                        return reader.GetDouble(i);
                    }
                }
            }
        }

        // SqlClient names a column that has no alias and is no plain column with an empty string.
        private static string ColumnName(string name)
        {
            return name == null || name.IndexOfAny("()'\"*+-/|,=<>".ToCharArray()) >= 0 ? string.Empty : name;
        }

        private static string TypeName(Type type)
        {
            if (type == typeof(int))
            {
                return "int";
            }
            if (type == typeof(long))
            {
                return "bigint";
            }
            if (type == typeof(double))
            {
                return "float";
            }
            if (type == typeof(DateTime))
            {
                return "datetime";
            }
            if (type == typeof(byte[]))
            {
                return "varbinary";
            }
            return "nvarchar";
        }
    }

    internal static class TokenListExtensions
    {
        public static List<Token> ConcatFrom(this List<Token> list, List<Token> other, int start)
        {
            list.AddRange(other.GetRange(Math.Min(start, other.Count), Math.Max(0, other.Count - start)));
            return list;
        }
    }
}
