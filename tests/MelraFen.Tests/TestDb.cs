/*
 * Builds two fresh databases for each test from the schema script in a new temp folder, by running
 * sqlcmd under mono, and seeds the clinical settings the jobs need. The static constructor points
 * Mono's registry and event log at temp folders once per run. The assembly attribute turns off
 * parallel test runs, as all tests share that registry and log. Exec and Count run parameterized
 * SQL, Import runs one record through an Exportable, and Dispose closes the System's two
 * connections before deleting the folder.
 */
extern alias prog;
using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using prog::Common;
using Xunit;
using SqlConnection = prog::System.Data.SqlClient.SqlConnection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraFen.Tests
{
    /// <summary>
    /// A data folder holding the default database ZENVORIA and the agency database AGENCY, both made from the
    /// schema by the sqlcmd stand-in, and the agency as findAgencies hands it to the jobs.
    /// </summary>
    internal sealed class TestDb : IDisposable
    {
        /// <summary>
        /// Five levels up from the output folder; Schema is found from there.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string Schema = Path.Combine(RepoRoot, "src/MelraFen/Database/Schema.sql");
        /// <summary>
        /// A new GUID per instance keeps each test's databases and clinical files apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "melrafen-" + Guid.NewGuid().ToString("N"));
        public readonly string DataFolder;
        public readonly string ClinicalFolder;
        public readonly ZENVORIASystem System;

        /// <summary>Mono's registry and event log for the whole run, set before anything reads them.</summary>
        public static readonly string RegistryFolder = Path.Combine(Path.GetTempPath(), "melrafen-registry-" + Guid.NewGuid().ToString("N"));
        public static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "melrafen-eventlog-" + Guid.NewGuid().ToString("N"));

        static TestDb()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
            // "local:" plus a folder selects Mono's file-based event log there; ServiceTests lists
            // its *.log files to find new entries.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
        }

        public TestDb()
        {
            DataFolder = Path.Combine(Folder, "data");
            // The trailing "/" matters, as the code appends names such as "XML\\" directly to
            // sClinicalFolder.
            ClinicalFolder = Path.Combine(Folder, "clinical") + "/";
            Directory.CreateDirectory(ClinicalFolder);
            SqlCmd("ZENVORIA", "-i", Schema);
            SqlCmd("AGENCY", "-i", Schema);
            // These rows go into AGENCY, Exec's default catalog.
            Exec("insert into Sys_System (Description, Text) values ('sClinicalFolder', @p0)", ClinicalFolder);
            Exec("insert into Sys_System (Description, Text) values ('sClinicalXML', 'N')");
            Exec("insert into Sys_System (Description, Text) values ('sClinicalDatabase', 'AGENCY')");

            // The data folder is the server for both catalogs; both connections are opened here
            // and closed in Dispose.
            string connect = "Data Source=" + DataFolder + ";Initial Catalog=AGENCY;Integrated Security=True";
            System = new ZENVORIASystem(new SqlConnection(connect))
            {
                dbConnect = connect,
                dbName = "AGENCY",
                defaultDBName = "ZENVORIA",
                defaultSqlDbConnection = new SqlConnection("Data Source=" + DataFolder + ";Initial Catalog=ZENVORIA")
            };
            System.sqlDbConnection.Open();
            System.defaultSqlDbConnection.Open();
        }

        /// <summary>Runs the sqlcmd stand-in on a database of the data folder.</summary>
        public void SqlCmd(string database, string option, string value)
        {
            // Program, folder and value are quoted, and double quotes inside value are
            // backslash-escaped so it stays one argument.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" -S \"{1}\" -d {2} {3} \"{4}\"",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sqlcmd.exe"), DataFolder, database, option, value.Replace("\"", "\\\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process sqlcmd = Process.Start(start))
            {
                // Standard error is read to the end before WaitForExit so a full pipe cannot block
                // the child; its text becomes the message on a non-zero exit code.
                string errors = sqlcmd.StandardError.ReadToEnd();
                sqlcmd.WaitForExit();
                Assert.True(sqlcmd.ExitCode == 0, errors);
            }
        }

        /// <summary>Runs a statement on the agency database (or ZENVORIA when it starts with "use"), values as @p0, @p1...</summary>
        public object Exec(string sql, params object[] values)
        {
            // A new connection per call. ExecuteScalar returns the first column of the first row,
            // or null when there is none, which lets Count convert count(*) and Maintenance read
            // Date.
            using (var connection = new SqlConnection("Data Source=" + DataFolder + ";Initial Catalog=AGENCY"))
            using (DbCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    // Null values are sent as DBNull.Value, SQL NULL.
                    parameter.Value = values[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                return command.ExecuteScalar();
            }
        }

        public int Count(string table, string where = "1 = 1", params object[] values)
        {
            // table and where go into the SQL text as given; only values become parameters.
            return Convert.ToInt32(Exec("select count(*) from " + table + " where " + where, values));
        }

        /// <summary>Runs one record through the job as HHWebToHAS.process does: parseXml, validate, export.</summary>
        public bool Import(string recordType, string xml, out prog::MelraFen.Exportable record)
        {
            record = prog::MelraFen.CONFIG.getNewExportable(recordType);
            record.parseXml(xml, System);
            record.validate();
            return record.export();
        }

        public void Dispose()
        {
            System.sqlDbConnection.Close();
            System.defaultSqlDbConnection.Close();
            try
            {
                // An IOException is ignored, so a file still held open does not fail a test whose
                // assertions passed.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
