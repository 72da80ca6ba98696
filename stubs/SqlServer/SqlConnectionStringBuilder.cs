// Stand-in for SQL Server (System.Data.SqlClient) over SQLite: connection string builder with
// SQL Server's keywords and synonyms (Trusted_Connection is Integrated Security, server is Data
// Source, database is Initial Catalog, ...). Data Source names the folder holding the databases.
namespace System.Data.SqlClient
{
    using System.Collections.Generic;
    using System.Data.Common;

    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        private static readonly Dictionary<string, string> Keywords = BuildKeywords();

        private static readonly HashSet<string> BoolKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Integrated Security", "Persist Security Info", "MultipleActiveResultSets", "Encrypt",
            "TrustServerCertificate", "Pooling", "Enlist", "Asynchronous Processing", "Replication",
            "User Instance", "MultiSubnetFailover", "Context Connection"
        };

        public SqlConnectionStringBuilder()
        {
        }

        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource
        {
            get { return GetString("Data Source"); }
            set { this["Data Source"] = value; }
        }

        public string InitialCatalog
        {
            get { return GetString("Initial Catalog"); }
            set { this["Initial Catalog"] = value; }
        }

        public bool IntegratedSecurity
        {
            get { return GetBool("Integrated Security"); }
            set { this["Integrated Security"] = value; }
        }

        public string UserID
        {
            get { return GetString("User ID"); }
            set { this["User ID"] = value; }
        }

        public string Password
        {
            get { return GetString("Password"); }
            set { this["Password"] = value; }
        }

        public bool PersistSecurityInfo
        {
            get { return GetBool("Persist Security Info"); }
            set { this["Persist Security Info"] = value; }
        }

        public bool MultipleActiveResultSets
        {
            get { return GetBool("MultipleActiveResultSets"); }
            set { this["MultipleActiveResultSets"] = value; }
        }

        public int ConnectTimeout
        {
            get
            {
                object value;
                return base.TryGetValue("Connect Timeout", out value) ? Convert.ToInt32(value) : 15;
            }
            set { this["Connect Timeout"] = value; }
        }

        public override object this[string keyword]
        {
            get
            {
                string key = Canonical(keyword);
                object value;
                if (base.TryGetValue(key, out value))
                {
                    return value;
                }
                // An unset keyword gives false for bool keywords and an empty string for all
                // others in this stub, unlike SqlClient, which returns the keyword's default value
                // (true for Pooling, 15 for Connect Timeout).
                return BoolKeys.Contains(key) ? (object)false : string.Empty;
            }
            set
            {
                string key = Canonical(keyword);
                if (value == null)
                {
                    base.Remove(key);
                    return;
                }
                if (BoolKeys.Contains(key))
                {
                    value = ToBool(key, value);
                }
                // Values of non-bool keywords are stored as given, with no conversion or check,
                // whereas SqlClient converts and validates them, so a non-numeric Connect Timeout
                // throws there but is accepted here.
                base[key] = value;
            }
        }

        public override bool ContainsKey(string keyword)
        {
            string key;
            // This is true only when the keyword has been set, and a null keyword gives false;
            // SqlClient's ContainsKey is true for every supported keyword and throws on null.
            return Keywords.TryGetValue(keyword ?? string.Empty, out key) && base.ContainsKey(key);
        }

        public override bool Remove(string keyword)
        {
            // An unknown keyword throws ArgumentException here, where SqlClient's Remove returns
            // false.
            return base.Remove(Canonical(keyword));
        }

        public override bool ShouldSerialize(string keyword)
        {
            return base.ShouldSerialize(Canonical(keyword));
        }

        public override bool TryGetValue(string keyword, out object value)
        {
            string key;
            if (!Keywords.TryGetValue(keyword ?? string.Empty, out key))
            {
                value = null;
                return false;
            }
            // A supported keyword that is unset gives false here, while SqlClient returns true
            // with that keyword's default value.
            return base.TryGetValue(key, out value);
        }

        private string GetString(string key)
        {
            object value;
            return base.TryGetValue(key, out value) ? Convert.ToString(value) : string.Empty;
        }

        private bool GetBool(string key)
        {
            object value;
            return base.TryGetValue(key, out value) && ToBool(key, value);
        }

        private static string Canonical(string keyword)
        {
            string key;
            if (keyword == null || !Keywords.TryGetValue(keyword.Trim(), out key))
            {
                throw new ArgumentException("Keyword not supported: '" + keyword + "'.");
            }
            return key;
        }

        private static bool ToBool(string key, object value)
        {
            if (value is bool)
            {
                return (bool)value;
            }
            switch (Convert.ToString(value).Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "sspi":
                    return true;
                case "false":
                case "no":
                    return false;
                default:
                    throw new ArgumentException("Invalid value for key '" + key.ToLowerInvariant() + "'.");
            }
        }

        private static Dictionary<string, string> BuildKeywords()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[][] groups =
            {
                new[] { "Data Source", "server", "address", "addr", "network address" },
                new[] { "Initial Catalog", "database" },
                new[] { "Integrated Security", "trusted_connection" },
                new[] { "User ID", "uid", "user" },
                new[] { "Password", "pwd" },
                new[] { "Persist Security Info", "persistsecurityinfo" },
                new[] { "MultipleActiveResultSets" },
                new[] { "Connect Timeout", "connection timeout", "timeout" },
                new[] { "Application Name", "app" },
                new[] { "Workstation ID", "wsid" },
                new[] { "Encrypt" },
                new[] { "TrustServerCertificate" },
                new[] { "Pooling" },
                new[] { "Enlist" },
                new[] { "Max Pool Size" },
                new[] { "Min Pool Size" },
                new[] { "Packet Size" },
                new[] { "Load Balance Timeout", "connection lifetime" },
                new[] { "Asynchronous Processing", "async" },
                new[] { "Current Language", "language" },
                new[] { "Network Library", "net", "network" },
                new[] { "Failover Partner" },
                new[] { "Replication" },
                new[] { "User Instance" },
                new[] { "AttachDbFilename", "extended properties", "initial file name" },
                new[] { "ApplicationIntent" },
                new[] { "MultiSubnetFailover" },
                new[] { "Context Connection" },
                new[] { "ConnectRetryCount" },
                new[] { "ConnectRetryInterval" },
                new[] { "Type System Version" },
                new[] { "Transaction Binding" },
            };
            foreach (string[] group in groups)
            {
                foreach (string name in group)
                {
                    map[name] = group[0];
                }
            }
            return map;
        }
    }
}
