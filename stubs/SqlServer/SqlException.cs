// Stand-in for SQL Server (System.Data.SqlClient) over SQLite: the error raised for a failed
// statement or connection. Number holds the SQL Server error number where one is known.
namespace System.Data.SqlClient
{
    using System.Data.Common;

    public sealed class SqlException : DbException
    {
        internal SqlException(string message, int number = 50000, Exception inner = null)
            : base(message, inner)
        {
            Number = number;
            HResult = unchecked((int)0x80131904);
        }

        public int Number { get; private set; }

        public byte Class
        {
            get { return 16; }
        }

        public byte State
        {
            get { return 1; }
        }

        public int LineNumber
        {
            get { return 1; }
        }

        public string Procedure
        {
            get { return string.Empty; }
        }

        public string Server { get; internal set; }

        // Turns an error from SQLite (or from one of the stand-in's SQL functions) into a SqlException
        // with SQLite's message and the SQL Server number that matches it best.
        internal static SqlException FromSqlite(Exception e)
        {
            string message = e.Message ?? string.Empty;
            int newline = message.LastIndexOf('\n');
            if (newline >= 0)
            {
                message = message.Substring(newline + 1);
            }

            int number = 50000;
            if (message.StartsWith("no such table", StringComparison.OrdinalIgnoreCase))
            {
                number = 208;
            }
            else if (message.StartsWith("no such column", StringComparison.OrdinalIgnoreCase))
            {
                number = 207;
            }
            else if (message.IndexOf("syntax error", StringComparison.OrdinalIgnoreCase) >= 0 || message.StartsWith("incomplete input", StringComparison.OrdinalIgnoreCase))
            {
                number = 102;
            }
            else if (message.IndexOf("UNIQUE constraint failed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                number = 2627;
            }
            else if (message.IndexOf("NOT NULL constraint failed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                number = 515;
            }
            else if (message.IndexOf("would be truncated", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                number = 8152;
            }
            else if (message.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                number = 2714;
            }
            else if (message.IndexOf("Conversion failed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                number = 245;
            }
            return new SqlException(message, number, e);
        }
    }
}
