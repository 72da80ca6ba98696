/*
 * Finds agency databases listed in a central Sys_Company table and wraps each one in a
 * ZENVORIASystem object that reads its own Sys_System settings. ZENVORIADataBase opens a default
 * connection through SQLConnect with settings read from RegistryData, then queries Sys_Company.
 * For each agency it runs a prefix query on Sys_System using sysValue, and adds the agency to the
 * caller's collection when the matching texts are all nonempty. ZENVORIASystem loads its settings
 * and care types into dictionaries on the first lookup and reuses them afterwards.
 * ZENVORIASystemLog writes audit rows to Sys_Log, and EventLogging writes to the Windows
 * Application event log. Every ZENVORIADataBase method replaces the same cmd, rdr and
 * sqlDbConnection fields, so calls on one instance should not overlap.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Data.Common;
using System.Data;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Keeps the registry-backed settings, the default and per-agency connections, and the command
    /// and reader most recently used by any of its methods.
    /// </summary>
    public class ZENVORIADataBase
    {
        /// <summary>
        /// Supplies DbConnection, DataBase, DefaultDataSource and CreateDbConnection. The agency
        /// finders assign its regPath and sqlServerNo before they read any connection string from
        /// it.
        /// </summary>
        private RegistryData reg = new RegistryData();
        /// <summary>
        /// Log path built from the process name. For example, a process named Telephony12 logs to
        /// c:\windows\temp\Telephony12.log.
        /// </summary>
        protected string sLogFileName = @"c:\windows\temp\" + Process.GetCurrentProcess().ProcessName + ".log";

        // class variables:	
        public SqlCommand cmd;
        /// <summary>
        /// The methods below overwrite cmd and rdr, then hand whichever objects are current to
        /// Utility.CleanupDataAccess.
        /// </summary>
        public SqlDataReader rdr;
        /// <summary>
        /// Set only when validateTable fails to run its create statement. It is never cleared, so
        /// it can still hold a message from an earlier call.
        /// </summary>
        public string errorMsg { get; private set; }
        /// <summary>
        /// Prefix that an agency's Sys_System Description must start with. It is used in LIKE, so
        /// any % or _ inside it act as wildcards. findAgencies adds no agency when it is empty,
        /// while GetEVVAgency turns null into an empty prefix that matches every row.
        /// </summary>
        public string sysValue { get; set; }

        /// <summary>
        /// Millisecond values: SECOND is 1000 ms and MINUTE is 60 × 1000 ms.
        /// </summary>
        public const int SECOND = 1000;
        public const int MINUTE = 60000;
        /// <summary>
        /// Working connection, replaced by SQLConnect and by the finders' using blocks. After those
        /// blocks end it refers to a disposed connection.
        /// </summary>
        public SqlConnection sqlDbConnection;
        /// <summary>
        /// Connection to the registry's default database. Every ZENVORIASystem built by the finders
        /// receives this same object.
        /// </summary>
        public SqlConnection defaultSqlDbConnection;
        /// <summary>
        /// Last agency connection created. It is not opened here; the ZENVORIASystem that receives
        /// it opens it when it first loads settings.
        /// </summary>
        public SqlConnection agencySqlDbConn;
        public SqlConnectionStringBuilder buildConnString;
        /// <summary>
        /// dbName and dbSource hold the values from the last Sys_Company row read, and conString
        /// and dataSource hold those of the last agency processed.
        /// </summary>
        public string dbName;
        public string dbSource;
        public string conString;
        public string dataSource;

        /// <summary>
        /// Reads and writes the Date of the Sys_System row described as dLastLogMaintc# in the
        /// registry's default database. Each get or set reconnects through SQLConnect first.
        /// </summary>
        public DateTime lastAsciiLogMaintDate
        {
            get
            {
                // Value returned when no matching row exists.
                DateTime lastDate = DateTime.Parse("0001/01/01");

                try
                {
                    // SQLConnect disposes the previous sqlDbConnection and opens a new one on
                    // every read of this property.
                    SQLConnect(ref sqlDbConnection, reg.DbConnection, reg.DataBase);

                    // the C# at the end is part of the data; don't code it within ZENVORIA management programs
                    string QUERY = "select Date from Sys_System where Description = 'dLastLogMaintc#' ";

                    cmd = new SqlCommand(QUERY, sqlDbConnection);
                    rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        // as DateTime? turns a database NULL into null, and GetValueOrDefault then
                        // yields 0001-01-01. When several rows match, the last one read wins.
                        lastDate = (rdr["Date"] as DateTime?).GetValueOrDefault();
                    }
                }
                catch (Exception exception)
                {
                    // ToString keeps the inner stack trace inside the new message text.
                    throw new Exception("lastAsciiLogMaintDate: " + exception.ToString());
                }
                finally
                {
                    Utility.CleanupDataAccess(rdr, cmd);
                }
                return lastDate;
            }
            // Runs a single upsert batch: it updates the row if it exists, or otherwise inserts it
            // with Amount and Text set to null.
            set
            {
                try
                {
                    SQLConnect(ref sqlDbConnection, reg.DbConnection, reg.DataBase);

                    // the C# at the end is part of the data; don't code it within ZENVORIA management programs
                    StringBuilder QUERY = new StringBuilder();
                    // The description is formatted into the SQL as a literal; only the date
                    // travels as the @date parameter.
                    QUERY.AppendFormat("if exists ( select Date from Sys_System where Description = '{0}' )", "dLastLogMaintc#");
                    QUERY.AppendFormat("update Sys_System set date = @date where Description = '{0}' ", "dLastLogMaintc#");
                    QUERY.Append("else insert into Sys_System (Description, Date, Amount, Text) values ('dLastLogMaintc#', @date, null, null)");

                    cmd = new SqlCommand(QUERY.ToString(), sqlDbConnection);
                    cmd.Parameters.AddWithValue("@date", value);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    throw new Exception("lastAsciiLogMaintDate: " + exception.ToString());
                }
                finally
                {
                    // The setter opens no reader, so rdr here is whatever reader an earlier call
                    // left in the field.
                    Utility.CleanupDataAccess(rdr, cmd);
                }
            }
        }

        /// <summary>
        /// Returns an empty string on success and the exception message on failure, without
        /// throwing from inside the try. Agencies added before an error stay in aryAgencyList. Only
        /// Sys_Company rows with a Scope_ID are considered, and each agency is reached through its
        /// own data source.
        /// </summary>
        public string GetEVVAgency(ref Collection<ZENVORIASystem> aryAgencyList)
        {
            string errMessage = string.Empty;
            string result, scopeID;
            Hashtable agencyTable;

            // Removes this process's log files, meaning the process name plus any suffix. This
            // runs before the try, so an exception from File.Delete reaches the caller instead of
            // being returned as a message.
            foreach (string file in Directory.EnumerateFiles(@"c:\windows\temp\", Process.GetCurrentProcess().ProcessName + "*.log"))
            {
                File.Delete(file); // cleanup all log files from any previous instances  
            }

            result = scopeID = string.Empty;
            agencyTable = new Hashtable();

            try
            {
                // Set before reg.DbConnection and reg.DataBase are read on the next lines.
                reg.regPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\ZENVORIA\\CurrentConfig";
                sqlDbConnection = null;

                const string allowedChars = "01234567890";

                // Keeps only the digits of the process name, so "Telephony12" gives "12".
                reg.sqlServerNo = new string(Process.GetCurrentProcess().ProcessName.Where(c => allowedChars.Contains(c)).ToArray());

                // SQLConnect makes up to three attempts and throws if all of them fail; the catch
                // below turns that into the returned message.
                SQLConnect(ref defaultSqlDbConnection, reg.DbConnection, reg.DataBase);

                string query = "select [DataBase], DataSource, Scope_ID FROM Sys_Company where Scope_ID is not NULL";

                // The query runs on a second connection built from the default connection string,
                // so defaultSqlDbConnection itself stays available for the ZENVORIASystem objects.
                using (sqlDbConnection = new SqlConnection(defaultSqlDbConnection.ConnectionString))
                using (cmd = new SqlCommand(query, sqlDbConnection))
                {
                    sqlDbConnection.Open();

                    using (rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Trim with ?? turns NULL columns into empty strings before they are
                            // stored.
                            dbName = (rdr["DataBase"] as string ?? string.Empty).Trim();
                            dbSource = (rdr["DataSource"] as string ?? string.Empty).Trim();
                            // Keyed by database name, so a name listed twice makes Add throw, and
                            // the catch returns that as the message. The value packs source and
                            // scope, for example "SQL01|S7", which is split apart below.
                            agencyTable.Add(dbName, dbSource + "|" + (rdr["Scope_ID"] as string ?? string.Empty).Trim());
                        }
                    }

                    // Hashtable keys are not enumerated in query order, so agencies are added in
                    // no guaranteed order.
                    foreach (string agency in agencyTable.Keys)
                    {
                        string[] dbInfo = agencyTable[agency].ToString().Split('|');

                        dataSource = dbInfo[0];
                        conString = reg.CreateDbConnection(dataSource, agency);

                        scopeID = dbInfo[1];

                        // The agency name is bracket-quoted with ] doubled so that USE selects
                        // that database. @sysValue + '%' makes the match a server-side prefix
                        // test.
                        query = "use [" + agency.Replace("]", "]]") + "] select description, text from Sys_System where Description like @sysValue + '%' ";

                        using (sqlDbConnection = new SqlConnection(conString))
                        using (cmd = new SqlCommand(query, sqlDbConnection))
                        {
                            cmd.Parameters.AddWithValue("@sysValue", sysValue ?? string.Empty);
                            sqlDbConnection.Open();

                            using (rdr = cmd.ExecuteReader())
                            {
                                // The loop stops at the first empty text. An agency therefore
                                // qualifies only when at least one row matches and every matching
                                // text is nonempty: texts "A","B" qualify, while "A","" or no rows
                                // do not.
                                while (rdr.Read())
                                {
                                    result = (rdr["text"] as string ?? string.Empty).Trim();

                                    if (String.IsNullOrEmpty(result))
                                    {
                                        break;
                                    }
                                }
                            }

                            if (!String.IsNullOrEmpty(result))
                            {
                                // Cleared so the next agency is judged from an empty result.
                                result = string.Empty;

                                buildConnString = new SqlConnectionStringBuilder();
                                buildConnString.ConnectionString = conString;
                                // InitialCatalog points the new connection straight at the agency
                                // database.
                                buildConnString.InitialCatalog = agency;
                                agencySqlDbConn = new SqlConnection(buildConnString.ConnectionString);

                                // The ZENVORIASystem gets the unopened agency connection and its
                                // string, the shared default connection, and the agency's
                                // Scope_ID.
                                ZENVORIASystem agencyDB = new ZENVORIASystem(agencySqlDbConn);
                                agencyDB.sqlDbConnection = agencySqlDbConn;
                                agencyDB.dbConnect = buildConnString.ConnectionString;
                                agencyDB.dbName = agency;
                                agencyDB.defaultDBName = reg.DataBase;
                                agencyDB.defaultSqlDbConnection = defaultSqlDbConnection;
                                agencyDB.scopeID = scopeID;
                                aryAgencyList.Add(agencyDB);
                            }
                            else
                            {
                                sqlDbConnection.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // aryAgencyList keeps whatever was added before the failure.
                sqlDbConnection = null;
                errMessage = e.Message;
            }
            return errMessage;
        }

        /// <summary>
        /// Selects companies on the server named by DefaultDataSource plus the process digits,
        /// optionally filtered by the beta flag. It checks each agency over the default
        /// connection's string and throws on any failure. It returns the count of the whole
        /// collection, including items that were already in it.
        /// </summary>
        public int findAgencies(ref Collection<ZENVORIASystem> aryAgencyList)
        {
            string query, result;
            Hashtable agencyTable = new Hashtable();

            try
            {
                reg.regPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\ZENVORIA\\CurrentConfig";

                const string allowedChars = "01234567890";

                reg.sqlServerNo = new string(Process.GetCurrentProcess().ProcessName.Where(c => allowedChars.Contains(c)).ToArray());

                SQLConnect(ref defaultSqlDbConnection, reg.DbConnection, reg.DataBase);

                try
                {
                    // Contains is case-sensitive, so only a process name containing "Beta" in
                    // exactly that case counts as beta.
                    bool notBeta = true;
                    if (Process.GetCurrentProcess().ProcessName.Contains("Beta"))
                    {
                        notBeta = false;
                    }

                    // The beta filter applies only when Sys_Company has a CSrv_Beta column.
                    // Non-beta processes take rows whose flag is not 'Y', including NULL, and beta
                    // processes take only 'Y'.
                    if (Utility.IsColumnValid("Sys_Company", "CSrv_Beta", defaultSqlDbConnection))
                    {
                        if (notBeta == true)
                        {
                            query = "select [DataBase], DataSource FROM Sys_Company where (CSrv_Beta <> 'Y' or CSrv_Beta is null) and DataSource = @dataSource";
                        }
                        else
                        {
                            query = "select [DataBase], DataSource FROM Sys_Company where CSrv_Beta = 'Y' and DataSource = @dataSource";
                        }
                    }
                    else
                    {
                        query = "select [DataBase], DataSource FROM Sys_Company where DataSource = @dataSource";
                    }

                    using (cmd = new SqlCommand(query, defaultSqlDbConnection))
                    {
                        // For example, DefaultDataSource "SQLSRV" and process "Telephony3" match
                        // DataSource "SQLSRV3".
                        cmd.Parameters.AddWithValue("@dataSource", reg.DefaultDataSource + reg.sqlServerNo);

                        using (rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                dbName = (rdr["DataBase"] as string ?? string.Empty).Trim();
                                dbSource = (rdr["DataSource"] as string ?? string.Empty).Trim();
                                // A database name listed twice makes Add throw; the exception is
                                // wrapped twice on its way out.
                                agencyTable.Add(dbName, dbSource);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    throw new Exception("findAgencies: " + exception.ToString());
                }

                foreach (string agency in agencyTable.Keys)
                {
                    result = string.Empty;

                    // With no prefix to test, the loop ends and no agency is added.
                    if (String.IsNullOrEmpty(sysValue))
                    {
                        break;
                    }

                    // Same prefix test and qualifying rule as in GetEVVAgency: at least one
                    // matching row, with every text nonempty.
                    query = "use [" + agency.Replace("]", "]]") + "] select description, text from Sys_System where Description like @sysValue + '%' ";

                    // Every agency is queried through the default connection string, and the USE
                    // statement switches to the agency database.
                    using (sqlDbConnection = new SqlConnection(defaultSqlDbConnection.ConnectionString))
                    using (cmd = new SqlCommand(query, sqlDbConnection))
                    {
                        cmd.Parameters.AddWithValue("@sysValue", sysValue);
                        sqlDbConnection.Open();

                        using (rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                result = (rdr["text"] as string ?? string.Empty).Trim();

                                if (String.IsNullOrEmpty(result))
                                {
                                    break;
                                }
                            }
                        }

                        if (!String.IsNullOrEmpty(result))
                        {
                            result = string.Empty;

                            buildConnString = new SqlConnectionStringBuilder();
                            buildConnString.ConnectionString = sqlDbConnection.ConnectionString;
                            buildConnString.InitialCatalog = agency;
                            agencySqlDbConn = new SqlConnection(buildConnString.ConnectionString);

                            ZENVORIASystem agencyDB = new ZENVORIASystem(agencySqlDbConn);
                            agencyDB.sqlDbConnection = agencySqlDbConn;
                            agencyDB.dbConnect = buildConnString.ConnectionString;
                            agencyDB.dbName = agency;
                            agencyDB.defaultDBName = reg.DataBase;
                            agencyDB.defaultSqlDbConnection = defaultSqlDbConnection;
                            aryAgencyList.Add(agencyDB);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Concatenation calls e.ToString(), so the full inner trace follows the prefix
                // with no separator.
                throw new Exception("findAgencies failed" + e);
            }
            return aryAgencyList.Count;
        }

        /// <summary>
        /// Always replaces dbConn: it disposes the old object, then creates and opens new ones
        /// until one is open. Trace: attempt 1 fails (count 0→1); attempt 2 waits 10 s and fails
        /// (2→3); attempt 3 waits 10 s and fails, so 4 &gt; 2 throws. That makes three attempts
        /// with about 20 seconds of waiting.
        /// </summary>
        public void SQLConnect(ref SqlConnection dbConn, string dbConnection, string dbName)
        {
            int timesTried = 0;

            Utility.writeLog(sLogFileName, MaskPassword(dbConnection), true, false);

            if (dbConn != null)
            {
                // Any other holder of this same connection object, such as a ZENVORIASystem, now
                // holds a disposed connection.
                dbConn.Dispose();
            }

            // A disposed connection reports Closed, so the loop runs at least once.
            while (dbConn == null || dbConn.State != ConnectionState.Open)
            {
                if (timesTried != 0)
                {
                    timesTried++;
                    Thread.Sleep(10000);
                }

                dbConn = new SqlConnection(dbConnection);
                Utility.writeLog(sLogFileName, MaskPassword(dbConn.ConnectionString), true, false);
                try
                {
                    dbConn.Open();
                }

                catch (Exception e)
                {
                    // The failed connection is disposed, and the loop then builds a new one.
                    if (dbConn != null)
                    {
                        dbConn.Dispose();
                    }

                    if (timesTried++ > 2)
                    {
                        throw new Exception("SQL Connection did not open: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a nonempty password with five asterisks before the string is logged. A string
        /// that SqlConnectionStringBuilder cannot parse is logged as empty.
        /// </summary>
        private static string MaskPassword(string connection)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connection);

                if (!String.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "*****";
                }

                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// sqlDbConnection must already be open. If the table is absent from the given database,
        /// createString runs unchanged. Only a failing create returns false and sets errorMsg;
        /// errors during the existence check are thrown.
        /// </summary>
        public bool validateTable(string dbname, string tableName, string createString)
        {
            bool result = true;
            string query;

            // USE changes the session's database, so later commands on this connection run against
            // dbname.
            query = String.Format("use [{0}] select name from sys.tables where name = @tableName ", (dbname ?? string.Empty).Replace("]", "]]"));

            cmd = new SqlCommand(query, sqlDbConnection);
            cmd.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
            rdr = cmd.ExecuteReader();
            bool exists = rdr.HasRows;
            // The reader is closed before the next command, because a connection without MARS
            // allows only one open reader.
            rdr.Close();

            if (!exists)
            {
                cmd = new SqlCommand(createString, sqlDbConnection);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    result = false;
                    errorMsg = String.Format("ZENVORIADataBase:validateTable, {0}", e.Message);
                }
            }

            Utility.CleanupDataAccess(rdr, cmd);

            return result;
        }

        public bool updateTelephonyTable(string dbname, string tableName)
        {
            bool result = true;

            return result;
        }
    }

    /// <summary>
    /// Represents one agency database. The finder methods fill its fields after construction, and
    /// it caches Sys_System settings and care types on the first lookup.
    /// </summary>
    public class ZENVORIASystem
    {
        public SqlConnection sqlDbConnection;
        public SqlConnection defaultSqlDbConnection;
        private string sLogFileName = @"c:\windows\temp\" + Process.GetCurrentProcess().ProcessName + ".log";
        public string dbName;
        public string dbConnect;
        public string defaultDBName;
        public string scopeID;
        /// <summary>
        /// A cache is loaded only while it is empty, so an agency with no matching rows queries the
        /// database again on every lookup.
        /// </summary>
        public Dictionary<string, string> systemSettingList = new Dictionary<string, string>();
        /// <summary>
        /// Maps a care type code to its description.
        /// </summary>
        public Dictionary<string, string> careTypesList = new Dictionary<string, string>();
        public SqlCommand command;
        public SqlDataReader rdr;
        private string sName;
        /// <summary>
        /// Filled from sClinicalSiteName by GetSettings. It is null before the first getSystemValue
        /// call or when that setting is absent.
        /// </summary>
        public string siteName { get => sName; private set => sName = value; }

        /// <summary>
        /// Leaves the connections null, so the caller must set them along with dbName and dbConnect
        /// before any lookup.
        /// </summary>
        public ZENVORIASystem()
        {
        }

        public ZENVORIASystem(SqlConnection sqlConn)
        {
            sqlDbConnection = sqlConn;
        }

        /// <summary>
        /// Returns true when the code maps to a nonempty description. A null careType makes
        /// TryGetValue throw.
        /// </summary>
        public bool findCareType(string careType)
        {
            string value = string.Empty;

            if (careTypesList.Count == 0)
            {
                GetCareTypeSettings();
            }

            careTypesList.TryGetValue(careType, out value);
            return !String.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Returns the setting's trimmed text. A missing key gives null, not the empty string,
        /// because TryGetValue overwrites value.
        /// </summary>
        public string getSystemValue(string sysVal)
        {
            string value = string.Empty;

            try
            {
                if (systemSettingList.Count == 0)
                {
                    GetSettings();
                }

                systemSettingList.TryGetValue(sysVal, out value);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("ZENVORIASystem failed GetCareTypeSettings for db: {0} error: {1}", dbName, e.ToString()));
            }

            return value;
        }

        /// <summary>
        /// Each text is split at its first space, so "HHA Home Health Aide" gives key "HHA" and
        /// value "Home Health Aide". A code listed twice makes Add throw, and the error is rethrown
        /// with the database name.
        /// </summary>
        private void GetCareTypeSettings()
        {
            try
            {
                careTypesList.Clear();
                string value;
                string sKey;
                string sValue;
                var query = new StringBuilder();

                query.AppendFormat("use [{0}] ", dbName);
                query.Append("select text from Sys_System where Description LIKE 'sCareType%' ");
                query.Append("order by Description");

                using (command = new SqlCommand(query.ToString(), sqlDbConnection))
                {
                    // Only opens a closed connection; the USE in the query picks the database.
                    if (sqlDbConnection.State != ConnectionState.Open)
                    {
                        sqlDbConnection.Open();
                    }

                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            value = (rdr["text"] as string ?? "").Trim();

                            // a care type counts only with its description after the code
                            if (value.IndexOf(' ') < 0)
                            {
                                continue;
                            }

                            // The text is already trimmed, so the first space comes after the
                            // code, not before it.
                            sKey = value.Substring(0, value.IndexOf(' '));

                            sValue = value.Substring(value.IndexOf(' ')).Trim();
                            careTypesList.Add(sKey, sValue);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("ZENVORIASystem failed GetCareTypeSettings for db: {0} error: {1}", dbName, e.ToString()));
            }
        }

        /// <summary>
        /// Loads the settings whose Description contains "clinical", starts with sTelephony, sEvv,
        /// scfs or sCareType, or equals one of eight exact names. Whether LIKE is case-sensitive
        /// follows the database collation. A description listed twice after trimming makes Add
        /// throw.
        /// </summary>
        private void GetSettings()
        {
            string key = string.Empty;
            string value = string.Empty;

            try
            {
                systemSettingList.Clear();

                var query = new StringBuilder();

                query.AppendFormat("use [{0}] ", dbName);
                query.Append("select description, text ");
                query.Append("from Sys_System ");
                query.Append("where Description LIKE @clinical or Description LIKE @Telephony or Description LIKE @EVV or Description like @Sched or Description LIKE @careTypes or ");
                query.Append("Description = @AllowDupPats or ");
                query.Append("Description = @AllowOasisRapEdit or ");
                query.Append("Description = @CloudServer or ");
                query.Append("Description = @PrivateDuty or ");
                query.Append("Description = @CommonDatabase or ");
                query.Append("Description = @ServiceChgAuthUpdate or ");
                query.Append("Description = @Essentials or ");
                query.Append("Description = @SrvUpdateBillTo ");
                query.Append("order by Description");

                using (command = new SqlCommand(query.ToString(), sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@clinical", "%clinical%");
                    command.Parameters.AddWithValue("@Telephony", "sTelephony%");
                    command.Parameters.AddWithValue("@EVV", "sEvv%");
                    command.Parameters.AddWithValue("@Sched", "scfs%");
                    command.Parameters.AddWithValue("@careTypes", "sCareType%");
                    command.Parameters.AddWithValue("@AllowDupPats", "sAllowDupPats");
                    command.Parameters.AddWithValue("@AllowOasisRapEdit", "sAllowOasisRapEdit");
                    command.Parameters.AddWithValue("@CloudServer", "sCloudServer");
                    command.Parameters.AddWithValue("@PrivateDuty", "sPrivateDuty");
                    command.Parameters.AddWithValue("@CommonDatabase", "sCommonDatabase");
                    command.Parameters.AddWithValue("@ServiceChgAuthUpdate", "ServiceChgAuthUpdate");
                    command.Parameters.AddWithValue("@Essentials", "sEssentials");
                    command.Parameters.AddWithValue("@SrvUpdateBillTo", "sSrvUpdateBillTo");

                    // Close comes first because ConnectionString can be set only on a closed
                    // connection. Reopening from dbConnect and calling ChangeDatabase puts the
                    // connection on this agency's database.
                    if (sqlDbConnection.State != ConnectionState.Open || sqlDbConnection.Database != dbName)
                    {
                        sqlDbConnection.Close();
                        sqlDbConnection.ConnectionString = dbConnect;
                        sqlDbConnection.Open();
                        sqlDbConnection.ChangeDatabase(dbName);
                    }

                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            key = (rdr["description"] as string ?? string.Empty).Trim();

                            value = (rdr["text"] as string ?? string.Empty).Trim();

                            // The literal text "NULL" is treated as missing, while a database NULL
                            // arrives as an empty string and is kept.
                            if (value != "NULL")
                            {
                                systemSettingList.Add(key, value);
                            }
                        }
                    }
                }

                systemSettingList.TryGetValue("sClinicalSiteName", out sName);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("ZENVORIASystem failed GetSettings for db: {0} error: {1}", dbName, e.ToString()));
            }
        }
    }

    /// <summary>
    /// Writes audit rows to Sys_Log over sqlConnect, which the caller must assign and open.
    /// </summary>
    public class ZENVORIASystemLog
    {
        /// <summary>
        /// The getter assigns BillingModule through the do-nothing setter and returns it, so Module
        /// always reads BillingModule, and setting Module has no effect.
        /// </summary>
        public string Module { get => Module = BillingModule; set { } }
        public SqlConnection sqlConnect;
        private SqlCommand command;
        private string strUserId;

        /// <summary>
        /// Value written to Module_Name, such as one of the ModuleName constants; it is empty
        /// unless assigned.
        /// </summary>
        public string BillingModule = string.Empty;
        /// <summary>
        /// An empty or null action writes nothing. The Windows user id is looked up once and reused
        /// by this instance. Any exception from the insert is caught and dropped, so the caller
        /// gets no signal that it failed.
        /// </summary>
        public void Update(string strAction)
        {
            try
            {
                if (!String.IsNullOrEmpty(strAction))
                {
                    if (String.IsNullOrEmpty(strUserId))
                    {
                        strUserId = Utility.getWindowsUserId();
                    }

                    command = new SqlCommand("INSERT INTO Sys_Log (User_Login, Module_Name, Action_Performed, Time_Stamp) VALUES (@login, @module, @action, @time)", sqlConnect);
                    command.Parameters.AddWithValue("@login", strUserId);
                    command.Parameters.AddWithValue("@module", Module);
                    command.Parameters.AddWithValue("@action", strAction);
                    // DateTime.Now stores local time, not UTC.
                    command.Parameters.AddWithValue("@time", DateTime.Now);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Utility.CleanupDataAccess(command);
            }
        }

        /// <summary>
        /// Labels intended for BillingModule, for example BillingModule = ModuleName.Telephony.
        /// </summary>
        public class ModuleName
        {
            public const string Telephony = "Telephony";
            public const string ClinicalImport = "ClinicalImport";
            public const string HospiceDx = "Clinical Hospice Dx";
            public const string Level = "Clinical Hospice LOC";
            public const string Location = "Clinical Location";
            public const string Orders = "Clinical Documents";
            public const string Entity = "Clinical Entity";
            public const string Auth = "Clinical Authorization";
            public const string Cert = "Clinical Cert Period";
            public const string Visit = "Clinical Charges";
            public const string Insurance = "Clinical Insurance";
            public const string Oasis = "Clinical Oasis";
            public const string Patient = "Clinical Patient";
        }
    }

    /// <summary>
    /// Writes to the Windows Application event log, with a static lock so that concurrent callers
    /// in one process write one at a time.
    /// </summary>
    public class EventLogging
    {
        private static readonly object _filelockStatic = new object();

        /// <summary>
        /// An empty source falls back to the process name. 'E' maps to Error, 'W' to Warning, and
        /// 'I' or any other character to Information. If the source is not yet registered,
        /// WriteEntry tries to register it, which needs administrative rights.
        /// </summary>
        public static void writeEventLog(string msg, char eventType, string eventSource = "")
        {
            lock (_filelockStatic)
            {
                if (String.IsNullOrEmpty(eventSource))
                {
                    eventSource = Process.GetCurrentProcess().ProcessName;
                }

                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = eventSource;

                    switch (eventType)
                    {
                        case 'E':
                            eventLog.WriteEntry(msg, EventLogEntryType.Error);
                            break;

                        case 'W':
                            eventLog.WriteEntry(msg, EventLogEntryType.Warning);
                            break;

                        case 'I':
                            eventLog.WriteEntry(msg, EventLogEntryType.Information);
                            break;

                        default:
                            eventLog.WriteEntry(msg, EventLogEntryType.Information);
                            break;
                    }
                }
            }
        }
    }
}
