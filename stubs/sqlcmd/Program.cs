// Stand-in for SQL Server's sqlcmd over SQLite (the System.Data.SqlClient stand-in in ../SqlServer).
// Usage: mono sqlcmd.exe -S <dataFolder> -d <database> [-i <script.sql> ...] [-Q "<query>"] [-h -1]
// -S names the folder of the databases and -d the database (<dataFolder>/<database>.db); both are
// created when missing. A script is split into batches at lines that hold only GO. Result rows are
// printed tab-separated after a header line (-h -1 leaves the header out), NULL as NULL. An error
// is printed to stderr and ends the run with exit code 1.
namespace SqlCmd
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Reads the options, then runs each script's batches in order and then the -Q query over one
    /// connection, stopping at the first batch that fails.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Flags outside this set, such as -b or -E, are skipped, and the values of -U, -P, -o and
        /// -v are read but ignored, whereas real sqlcmd uses them to log in, write to a file or set
        /// variables.
        /// </summary>
        private static readonly HashSet<string> ValueOptions = new HashSet<string>
        {
            "-S", "-d", "-i", "-Q", "-q", "-U", "-P", "-h", "-s", "-o", "-l", "-t", "-v", "-f", "-w", "-a"
        };

        private static int Main(string[] args)
        {
            string server = null;
            string database = "master";
            string query = null;
            bool header = true;
            string separator = "\t";
            var scripts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i];
                if (!ValueOptions.Contains(option))
                {
                    continue;
                }
                if (i + 1 >= args.Length)
                {
                    Console.Error.WriteLine("sqlcmd: option " + option + " needs a value");
                    return 1;
                }
                string value = args[++i];
                switch (option)
                {
                    case "-S":
                        server = value;
                        break;
                    case "-d":
                        database = value;
                        break;
                    case "-i":
                        scripts.Add(value);
                        break;
                    case "-Q":
                    case "-q":
                        query = value;
                        break;
                    case "-h":
                        header = value.Trim() != "-1";
                        break;
                    case "-s":
                        separator = value;
                        break;
                }
            }
            if (server == null || (scripts.Count == 0 && query == null))
            {
                Console.Error.WriteLine("usage: sqlcmd -S <dataFolder> -d <database> (-i <script.sql> | -Q \"<query>\")");
                return 1;
            }

            try
            {
                string folder = SqlConnection.FolderOf(server);
                Directory.CreateDirectory(folder);
                if (!string.Equals(database, "master", StringComparison.OrdinalIgnoreCase) && SqlConnection.FindDatabaseFile(folder, database) == null)
                {
                    SqlConnection.CreateDatabaseFile(folder, database);
                }
                var builder = new SqlConnectionStringBuilder();
                builder.DataSource = folder;
                builder.InitialCatalog = database;
                builder.IntegratedSecurity = true;
                using (var connection = new SqlConnection(builder.ConnectionString))
                {
                    connection.Open();
                    connection.Message = Console.WriteLine;
                    foreach (string script in scripts)
                    {
                        foreach (string batch in Batches(File.ReadAllText(script)))
                        {
                            Run(connection, batch, header, separator);
                        }
                    }
                    if (query != null)
                    {
                        Run(connection, query, header, separator);
                    }
                }
                return 0;
            }
            catch (SqlException e)
            {
                // Severity, state and line are fixed here, while real sqlcmd reports those of the
                // error; without -b, real sqlcmd also goes on to the next batch and exits with 0.
                Console.Error.WriteLine("Msg " + e.Number + ", Level 16, State 1, Server " + server + ", Line 1");
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("sqlcmd: " + e.Message);
                return 1;
            }
        }

        private static IEnumerable<string> Batches(string script)
        {
            var batch = new StringBuilder();
            foreach (string line in script.Replace("\r\n", "\n").Split('\n'))
            {
                // A count after GO, as in GO 5, does not match, so that line stays in the batch,
                // whereas real sqlcmd runs the batch that many times.
                if (Regex.IsMatch(line, @"^\s*GO\s*(--.*)?$", RegexOptions.IgnoreCase))
                {
                    if (batch.ToString().Trim().Length > 0)
                    {
                        yield return batch.ToString();
                    }
                    batch.Clear();
                }
                else
                {
                    batch.AppendLine(line);
                }
            }
            if (batch.ToString().Trim().Length > 0)
            {
                yield return batch.ToString();
            }
        }

        private static void Run(SqlConnection connection, string batch, bool header, string separator)
        {
            using (var command = new SqlCommand(batch, connection))
            {
                command.CommandTimeout = 0;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }
                        if (header)
                        {
                            var names = new string[reader.FieldCount];
                            for (int i = 0; i < names.Length; i++)
                            {
                                names[i] = reader.GetName(i);
                            }
                            // Real sqlcmd underlines the header with dashes, pads columns and ends
                            // each result with a rows-affected count, none of which this stub
                            // prints.
                            Console.WriteLine(string.Join(separator, names));
                        }
                        while (reader.Read())
                        {
                            var values = new string[reader.FieldCount];
                            for (int i = 0; i < values.Length; i++)
                            {
                                values[i] = Format(reader.GetValue(i));
                            }
                            Console.WriteLine(string.Join(separator, values));
                        }
                    }
                    while (reader.NextResult());
                }
            }
        }

        private static string Format(object value)
        {
            if (value is DBNull)
            {
                return "NULL";
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
