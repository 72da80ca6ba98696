/*
 * Reads settings and scheduler state from the local machine registry and builds SQL Server
 * connection strings from them. The constructor picks the 32- or 64-bit registry view and opens a
 * SOFTWARE root, an application key under it, and the ODBC.INI key; the other members read subkeys
 * of those last two. A data source name read from CurrentConfig is looked up in ODBC.INI to find
 * its Server value. Names starting with "mssqlauth", in any case, switch to SQL login settings
 * read back through readReg. A per-database value under Telephony holds a "time|date" pair that
 * updateTimeStamp writes and getTimeStamp and getDay split, and registry reads and writes run
 * under one static lock shared by every instance.
 */
namespace Common {
    using Microsoft.Win32;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System;
    using System.Reflection;

    public class RegistryData {
        public string dataBaseName { get; set; }
        public string regAppKey { get; set; }

        public string regPath { get; set; }

        /// <summary>
        /// Static, so the lock serializes registry access across every instance in the process, not
        /// just within one object.
        /// </summary>
        protected static readonly object _filelockStatic = new object();

        protected readonly RegistryKey regBasePath;
        protected readonly RegistryKey regZENVORIAPath;
        protected readonly RegistryKey regODBCPath;

        /// <summary>
        /// Holds the last string built by DataSourceLookup; each call overwrites it.
        /// </summary>
        private string connString;

        public RegistryData() {
            // If the assembly's CodeBase path contains "(x86)", as for an install under a 32-bit
            // program folder, the 32-bit registry view is opened; otherwise the 64-bit view is
            // used.
            if (!Assembly.GetExecutingAssembly().CodeBase.Contains("(x86)")) {
                regBasePath = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\");
            } else {
                regBasePath = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\");
            }

            // Both keys are opened read-only; writeReg reopens CurrentConfig as writable. If
            // either key is absent, OpenSubKey returns null and later members throw on first use.
            regZENVORIAPath = regBasePath.OpenSubKey(@"HomeCare Accounting Solutions\ZENVORIA");
            regODBCPath = regBasePath.OpenSubKey(@"ODBC\\ODBC.INI");
        }

        public string DefaultDataSource {
            get {
                var tmp = regZENVORIAPath.OpenSubKey("CurrentConfig");
                lock (_filelockStatic) {
                    // A missing value yields the fallback text, which DataSource and DfltDataSrc
                    // then use as an ODBC.INI subkey name.
                    return tmp.GetValue("DefaultDataSource", "No match Found - DefaultDataSource").ToString();
                }
            }
        }

        public string DataBase {
            get {
                var tmp = regZENVORIAPath.OpenSubKey("CurrentConfig");
                lock (_filelockStatic) {
                    return tmp.GetValue("DefaultDatabase", "No match Found - DefaultDatabase").ToString();
                }
            }
        }

        public string EVV_URL {
            get {
                var tmp = regZENVORIAPath.OpenSubKey("ZENVORIAServices");
                lock (_filelockStatic) {
                    return tmp.GetValue("EVV_URL", "Not Found").ToString();
                }
            }
        }

        public string DataSource {
            get {
                // Two-step lookup: the DefaultDataSource name from CurrentConfig names an ODBC.INI
                // subkey, and that subkey's Server value is returned.
                var tmp = regODBCPath.OpenSubKey(DefaultDataSource);
                lock (_filelockStatic) {
                    return tmp.GetValue("Server", "No match Found - Server").ToString();
                }
            }
        }

        public string DfltDataSrc() {
            // Appends sqlServerNo to the data source name. For example, "ABC" with sqlServerNo "2"
            // opens ODBC.INI\ABC2, and a null sqlServerNo leaves the name unchanged because
            // concatenating null adds nothing.
            var tmp = regODBCPath.OpenSubKey(DefaultDataSource + sqlServerNo);
            lock (_filelockStatic) {
                return tmp.GetValue("Server", "No match Found - Server").ToString();
            }
        }

        public string DataSourceLookup(string dsName) {
            var tmp = regODBCPath.OpenSubKey(dsName);
            lock (_filelockStatic) {
                var dsValue = tmp.GetValue("Server", "No match Found - Server").ToString();

                // Every string starts with MARS enabled. Names starting with mssqlauth, in any
                // case, add a user and password; all others use Windows integrated security. The
                // result names no database.
                connString = "MultipleActiveResultSets=True;";
                if (dsName.ToLower().StartsWith("mssqlauth")) {
                    connString += string.Format("data source={0};persist security info=True;User ID={1};Password={2};", dsValue, Utility.getWindowsUserId(), Utility.EncodeDecode(readReg("SQLPassword2")));
                } else {
                    connString += string.Format("Trusted_Connection=yes;integrated security=SSPI;data source={0};", dsValue);
                }

                return connString;
            }
        }

        public string sqlServerNo { get; set; }

        /// <summary>
        /// Unlike DataSourceLookup, this uses SqlConnectionStringBuilder and sets the database. For
        /// an mssqlauth name the server becomes "tcp:host,port", with the port taken from the "SQL
        /// Port" value; host SRV and port 1433 give "tcp:SRV,1433", and a missing port reads as
        /// "failed" and ends up in the string.
        /// </summary>
        public string CreateDbConnection(string dataSource, string dbName) {
            lock (_filelockStatic) {
                string dataSourceValue = regODBCPath.OpenSubKey(dataSource).GetValue("Server", "No match Found - Server").ToString();

                var ConnectString = new SqlConnectionStringBuilder();
                if (dataSource.ToLower().StartsWith("mssqlauth")) {
                    ConnectString.DataSource = "tcp:" + dataSourceValue + "," + readReg("SQL Port");
                    ConnectString.UserID = readReg("UserID");
                    ConnectString.Password = Utility.EncodeDecode(readReg("SQLPassword2"));
                    ConnectString.PersistSecurityInfo = true;
                    ConnectString.MultipleActiveResultSets = true;
                    ConnectString.InitialCatalog = dbName;

                    // The builder treats Trusted_Connection as a synonym of Integrated Security,
                    // so the second assignment decides the value and the string carries Integrated
                    // Security=False.
                    ConnectString["Trusted_Connection"] = "yes";
                    ConnectString["Integrated Security"] = "no";
                    return ConnectString.ConnectionString;
                } else {
                    ConnectString.DataSource = dataSourceValue;
                    ConnectString.IntegratedSecurity = true;
                    ConnectString["Trusted_Connection"] = "yes";
                    ConnectString.InitialCatalog = dbName;
                    return ConnectString.ConnectionString;
                }
            }
        }

        /// <summary>
        /// Follows the same rules as CreateDbConnection, but the data source name and database come
        /// from CurrentConfig and the server from DfltDataSrc. Set sqlServerNo first when a
        /// numbered ODBC entry is wanted. The property is virtual, so subclasses may supply another
        /// string.
        /// </summary>
        public virtual string DbConnection {
            get {
                lock (_filelockStatic) {
                    var ConnectString = new SqlConnectionStringBuilder();

                    if (DefaultDataSource.ToLower().StartsWith("mssqlauth")) {
                        ConnectString.DataSource = "tcp:" + DfltDataSrc() + "," + readReg("SQL Port");
                        ConnectString.UserID = readReg("UserID");
                        ConnectString.Password = Utility.EncodeDecode(readReg("SQLPassword2"));
                        ConnectString.PersistSecurityInfo = true;
                        ConnectString.MultipleActiveResultSets = true;
                        ConnectString.InitialCatalog = DataBase;

                        ConnectString["Trusted_Connection"] = "yes";
                        ConnectString["Integrated Security"] = "no";
                        return ConnectString.ConnectionString;
                    } else {
                        ConnectString.DataSource = DfltDataSrc();
                        ConnectString.IntegratedSecurity = true;
                        ConnectString["Trusted_Connection"] = "yes";
                        ConnectString.InitialCatalog = DataBase;
                        return ConnectString.ConnectionString;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the ODBC entry has no Server value, so callers can test for
        /// an unconfigured source. A missing ODBC subkey throws before that check is reached.
        /// </summary>
        public string CurrentDbConn(string dataSource) {
            var tmp = regODBCPath.OpenSubKey(dataSource);
            lock (_filelockStatic) {
                var dsValue = tmp.GetValue("Server", "No match Found - Server").ToString();

                if (dsValue == "No match Found - Server") {
                    return "";
                } else {
                    if (dataSource.ToLower().StartsWith("mssqlauth")) {
                        return string.Format("data source={0};persist security info=True;User ID={1};Password={2};", dsValue, Utility.getWindowsUserId(), Utility.EncodeDecode(readReg("SQLPassword2")));
                    } else {
                        return "MultipleActiveResultSets=True;integrated security=SSPI;Trusted_Connection=yes;data source=" + dsValue + ";persist security info=False;";
                    }
                }
            }
        }

        /// <summary>
        /// Each setting read through here comes from CurrentConfig; an absent value returns the
        /// literal "failed", not null.
        /// </summary>
        public string readReg(string regKey) {
            var tmp = regZENVORIAPath.OpenSubKey("CurrentConfig");
            lock (_filelockStatic) {
                return tmp.GetValue(regKey, "failed").ToString();
            }
        }

        /// <summary>
        /// Reads the value named by dataBaseName under Telephony through the key's full path and
        /// returns the time before the "|". An empty value is treated as year 1 at midnight.
        /// </summary>
        public virtual System.DateTime getTimeStamp() {
            string SchedulerControl;
            var tmp = regZENVORIAPath.OpenSubKey("Telephony");
            lock (_filelockStatic) {
                SchedulerControl = (string)Registry.GetValue(tmp.ToString(), dataBaseName, "0001-01-01 00:00:00");
            }

            if (string.IsNullOrEmpty(SchedulerControl)) {
                SchedulerControl = "0001-01-01 00:00:00|0001-01-01";
            }

            SchedulerControl = SchedulerControl.Split('|')[0];

            return System.DateTime.Parse(SchedulerControl);
        }

        /// <summary>
        /// Returns the part after "|", the date that updateTimeStamp writes.
        /// </summary>
        public System.DateTime getDay() {
            string SchedulerControl;
            var tmp = regZENVORIAPath.OpenSubKey("Telephony");
            lock (_filelockStatic) {
                SchedulerControl = (string)Registry.GetValue(tmp.ToString(), dataBaseName, "0001-01-01 00:00:00|0001-01-01");
            }

            if (string.IsNullOrEmpty(SchedulerControl)) {
                SchedulerControl = "0001-01-01 00:00:00|0001-01-01";
            }

            SchedulerControl = SchedulerControl.Split('|')[1];

            return System.DateTime.Parse(SchedulerControl);
        }

        /// <summary>
        /// Rewrites the Telephony value as the current local time plus today's date. At 9:05:07 the
        /// first part ends in "09:05:07", with two-digit month, day, hour, minute and second. The
        /// second part always becomes clock.Date.ToString(), so its format follows the current
        /// culture.
        /// </summary>
        public virtual void updateTimeStamp() {
            string SchedulerControl;
            System.DateTime clock = System.DateTime.Now;
            var tmp = regZENVORIAPath.OpenSubKey("Telephony");

            SchedulerControl = (string)Registry.GetValue(tmp.ToString(), dataBaseName, "0001-01-01 00:00:00|0001-01-01");

            if (string.IsNullOrEmpty(SchedulerControl)) {
                SchedulerControl = "0001-01-01 00:00:00|0001-01-01";
            }

            string[] parts = SchedulerControl.Split('|');
            if (parts[1] != clock.Date.ToString()) {
                parts[1] = clock.Date.ToString();
            }

            SchedulerControl = string.Format("{0}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}|{6}", clock.Year, clock.Month, clock.Day, clock.Hour, clock.Minute, clock.Second, parts[1]);

            lock (_filelockStatic) {
                Registry.SetValue(tmp.ToString(), dataBaseName, SchedulerControl);
            }
        }

        /// <summary>
        /// Opens CurrentConfig as writable and stores msg under regKey, prefixed with a local
        /// timestamp. For example, the text is preceded by "...-09:05:07\t ".
        /// </summary>
        public void writeReg(string msg, string regKey) {
            var tmp = regZENVORIAPath.OpenSubKey("CurrentConfig", true);
            System.DateTime clock = System.DateTime.Now;

            msg = string.Format("{0}-{1:00}-{2:00}-{3:00}:{4:00}:{5:00}\t {6}", clock.Year, clock.Month, clock.Day, clock.Hour, clock.Minute, clock.Second, msg);

            lock (_filelockStatic) {
                tmp.SetValue(regKey, msg);
            }
        }

        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE in the default view, not to regBasePath.
        /// Passing false means an absent key raises no error.
        /// </summary>
        public void deleteKeyTree(string path) {
            lock (_filelockStatic) {
                Registry.LocalMachine.DeleteSubKeyTree(path, false);
            }
        }

        /// <summary>
        /// The parameters shadow the regPath and dataBaseName properties. regPath must be a full
        /// key name that starts with a root such as HKEY_LOCAL_MACHINE, as Registry.SetValue
        /// requires. Only the time is written, with no "|date" part.
        /// </summary>
        public void updateDBStatus(string regPath, string dataBaseName, System.DateTime lastTime) {
            lock (_filelockStatic) {
                var SchedulerControl = string.Format("{0}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", lastTime.Year, lastTime.Month, lastTime.Day, lastTime.Hour, lastTime.Minute, lastTime.Second);

                Registry.SetValue(regPath, dataBaseName, SchedulerControl);
            }
        }
    }
}
