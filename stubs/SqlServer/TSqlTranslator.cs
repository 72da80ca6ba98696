// Stand-in for SQL Server (System.Data.SqlClient) over SQLite: turns one T-SQL statement into the
// SQLite statement that gives SQL Server's result. Names: [x] and db.dbo.t (another database is
// attached), dbo.t, sys.tables and INFORMATION_SCHEMA views. Values stored into non-text columns
// go through SQL Server's conversion; + joins strings; date +/- days; TOP becomes LIMIT; T-SQL
// functions map to SQLite's or to the stand-in's own (mf_*); CREATE TABLE types keep their T-SQL
// names so that reads give SqlClient's CLR types.
namespace System.Data.SqlClient
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    internal sealed class TSqlTranslator
    {
        /// <summary>
        /// Emit removes a hint list such as WITH (NOLOCK) or (UPDLOCK) after a table name from the
        /// text, so these words have no effect here. SQL Server applies them to locking and index
        /// choice.
        /// </summary>
        private static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "READUNCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "TABLOCK", "TABLOCKX", "NOWAIT",
            "READPAST", "PAGLOCK", "XLOCK", "INDEX", "FORCESEEK", "SERIALIZABLE", "REPEATABLEREAD", "READCOMMITTED"
        };

        /// <summary>
        /// DATALENGTH maps to SQLite's length(), which counts the characters of a text value. So
        /// DATALENGTH(N'abc') gives 3 here, where SQL Server counts bytes and gives 6.
        /// </summary>
        private static readonly Dictionary<string, string> Functions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ISNULL", "ifnull" }, { "LEN", "mf_len" }, { "DATALENGTH", "length" }, { "SUBSTRING", "mf_substring" },
            { "LEFT", "mf_left" }, { "RIGHT", "mf_right" }, { "CHARINDEX", "mf_charindex" }, { "NEWID", "mf_newid" },
            { "ISDATE", "mf_isdate" }, { "COUNT_BIG", "count" }, { "DATEADD", "mf_dateadd" }, { "DATEDIFF", "mf_datediff" },
            { "DATEPART", "mf_datepart" }, { "CONCAT", "mf_concat" }
        };

        private static readonly HashSet<string> TextFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LTRIM", "RTRIM", "TRIM", "UPPER", "LOWER", "SUBSTRING", "LEFT", "RIGHT", "REPLACE", "CONCAT", "SPACE",
            "REPLICATE", "CHAR", "NCHAR", "STR", "NEWID", "mf_substring", "mf_left", "mf_right", "mf_concat"
        };

        private static readonly HashSet<string> NumberFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LEN", "COUNT", "COUNT_BIG", "DATEDIFF", "DATEPART", "YEAR", "MONTH", "DAY", "CHARINDEX", "ABS", "ROUND",
            "SUM", "AVG", "FLOOR", "CEILING", "SCOPE_IDENTITY", "DATALENGTH", "mf_len", "mf_datediff", "mf_datepart"
        };

        private readonly SqlConnection connection;
        private readonly SqlParameterCollection parameters;
        private readonly int rowCount;
        private readonly Dictionary<SqlParameter, string> bound = new Dictionary<SqlParameter, string>();

        public TSqlTranslator(SqlConnection connection, SqlParameterCollection parameters, int rowCount)
        {
            this.connection = connection;
            this.parameters = parameters;
            this.rowCount = rowCount;
            Bindings = new List<KeyValuePair<string, object>>();
        }

        // The SQLite parameters (@p1, @p2, ...) and values that the translated text uses.
        public List<KeyValuePair<string, object>> Bindings { get; private set; }

        public string Translate(List<Token> statement)
        {
            List<Token> t = ResolveNames(statement);
            if (t[0].IsWord("INSERT"))
            {
                t = RewriteInsert(t);
            }
            else if (t[0].IsWord("UPDATE"))
            {
                t = RewriteUpdate(t);
            }
            else if (t[0].IsWord("DELETE") && t.Count > 1 && !t[1].IsWord("FROM"))
            {
                t.Insert(1, new Token(TokenKind.Word, "FROM"));
            }
            else if (t[0].IsWord("SELECT"))
            {
                t = NameColumns(t);
            }
            return Expression(t);
        }

        // The SQLite text of an expression or condition (IF conditions, PRINT, DEFAULT values).
        public string TranslateExpression(List<Token> tokens)
        {
            return Expression(ResolveNames(tokens));
        }

        private string Expression(List<Token> t)
        {
            RewriteOperators(t);
            RewriteCalls(t);
            return Emit(t);
        }

        // ---- names ----

        private List<Token> ResolveNames(List<Token> input)
        {
            var output = new List<Token>();
            for (int i = 0; i < input.Count; i++)
            {
                Token t = input[i];
                bool chain = (t.Kind == TokenKind.Name || t.Kind == TokenKind.Word) && i + 1 < input.Count && input[i + 1].IsSymbol(".");
                if (!chain)
                {
                    output.Add(t);
                    continue;
                }
                var parts = new List<Token> { t };
                int j = i + 1;
                while (j < input.Count && input[j].IsSymbol("."))
                {
                    Token next = j + 1 < input.Count ? input[j + 1] : null;
                    if (next != null && (next.Kind == TokenKind.Name || next.Kind == TokenKind.Word || next.IsSymbol("*")))
                    {
                        parts.Add(next);
                        j += 2;
                        if (next.IsSymbol("*"))
                        {
                            break;
                        }
                    }
                    else if (next != null && next.IsSymbol("."))
                    {
                        parts.Add(null);
                        j++;
                    }
                    else
                    {
                        break;
                    }
                }
                i = j - 1;
                output.AddRange(ResolveChain(parts));
            }
            return output;
        }

        private IEnumerable<Token> ResolveChain(List<Token> parts)
        {
            int n = parts.Count;
            Func<int, string> part = k => parts[k] == null ? string.Empty : parts[k].Text;
            if (n >= 2 && parts[n - 2] != null && !parts[n - 1].IsSymbol("*")
                && (Eq(part(n - 2), "INFORMATION_SCHEMA") || Eq(part(n - 2), "sys")))
            {
                return new[] { new Token(TokenKind.Raw, SystemView(part(n - 2), part(n - 1), n >= 3 ? part(n - 3) : null)) };
            }
            var result = new List<Token>();
            int first = 0;
            string schema = null;
            // In db.schema.name the schema part is dropped whatever it holds, so db.sales.t and
            // db.dbo.t name the same table here. In SQL Server each schema has its own tables.
            if (n >= 3 && !Eq(part(0), "dbo"))
            {
                schema = connection.AttachDatabase(part(0));
                first = 2;
            }
            else if (Eq(part(0), "dbo") && n >= 2)
            {
                first = 1;
            }
            if (schema != null)
            {
                result.Add(new Token(TokenKind.Name, schema));
                result.Add(new Token(TokenKind.Symbol, "."));
            }
            for (int k = first; k < n; k++)
            {
                if (k > first)
                {
                    result.Add(new Token(TokenKind.Symbol, "."));
                }
                result.Add(parts[k]);
            }
            return result;
        }

        private string SystemView(string schema, string view, string database)
        {
            string alias = database == null ? null : connection.AttachDatabase(database);
            string s = alias ?? "main";
            string master = Quote(s) + ".sqlite_master m";
            string info = "pragma_table_info(m.name, '" + s.Replace("'", "''") + "') p";
            string catalog = "'" + (database ?? connection.Database).Replace("'", "''") + "'";
            const string userTables = " m.name NOT LIKE 'sqlite!_%' ESCAPE '!'";
            // Every object is reported with schema_id 1 or TABLE_SCHEMA 'dbo', and object_id is
            // the rowid of its sqlite_master row. sys.objects lists only tables and views, where
            // SQL Server also lists procedures, constraints and other objects.
            switch (schema.ToLowerInvariant() + "." + view.ToLowerInvariant())
            {
                case "sys.tables":
                    return "(SELECT m.name COLLATE NOCASE AS name, m.rowid AS object_id, 1 AS schema_id, 'U' AS type, 'USER_TABLE' AS type_desc FROM "
                        + master + " WHERE m.type = 'table' AND" + userTables + ")";
                case "sys.views":
                    return "(SELECT m.name COLLATE NOCASE AS name, m.rowid AS object_id, 1 AS schema_id, 'V' AS type, 'VIEW' AS type_desc FROM "
                        + master + " WHERE m.type = 'view')";
                case "sys.objects":
                    return "(SELECT m.name COLLATE NOCASE AS name, m.rowid AS object_id, 1 AS schema_id, CASE m.type WHEN 'table' THEN 'U' ELSE 'V' END AS type, "
                        + "CASE m.type WHEN 'table' THEN 'USER_TABLE' ELSE 'VIEW' END AS type_desc FROM " + master
                        + " WHERE m.type IN ('table', 'view') AND" + userTables + ")";
                case "sys.columns":
                    return "(SELECT p.name COLLATE NOCASE AS name, m.rowid AS object_id, p.cid + 1 AS column_id, p.\"notnull\" = 0 AS is_nullable, "
                        + "CASE WHEN p.pk = 1 AND p.type = 'INTEGER' THEN 1 ELSE 0 END AS is_identity FROM " + master + " JOIN " + info
                        + " WHERE m.type = 'table' AND" + userTables + ")";
                case "information_schema.tables":
                    return "(SELECT " + catalog + " AS TABLE_CATALOG, 'dbo' COLLATE NOCASE AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, "
                        + "CASE m.type WHEN 'table' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM " + master
                        + " WHERE m.type IN ('table', 'view') AND" + userTables + ")";
                case "information_schema.columns":
                    return "(SELECT " + catalog + " AS TABLE_CATALOG, 'dbo' COLLATE NOCASE AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, "
                        + "p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, "
                        + "CASE WHEN p.\"notnull\" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, mf_typename(p.type) AS DATA_TYPE, "
                        + "mf_typelength(p.type) AS CHARACTER_MAXIMUM_LENGTH FROM " + master + " JOIN " + info
                        + " WHERE m.type = 'table' AND" + userTables + ")";
                default:
                    throw new SqlException("Invalid object name '" + schema + "." + view + "'.", 208);
            }
        }

        // ---- INSERT and UPDATE: INTO, the column list, and SQL Server's conversion of stored values ----

        private List<Token> RewriteInsert(List<Token> t)
        {
            if (t.Count < 2)
            {
                return t;
            }
            if (!t[1].IsWord("INTO"))
            {
                t.Insert(1, new Token(TokenKind.Word, "INTO"));
            }
            string schema;
            string table;
            int next;
            if (!ReadTable(t, 2, out schema, out table, out next))
            {
                return t;
            }
            TableInfo info = connection.GetTable(schema, table);
            if (info == null || next >= t.Count)
            {
                return t;
            }
            var columns = new List<string>();
            int body;
            if (t[next].IsSymbol("("))
            {
                int close = MatchClose(t, next);
                for (int k = next + 1; k < close; k++)
                {
                    if (t[k].Kind == TokenKind.Name || t[k].Kind == TokenKind.Word)
                    {
                        columns.Add(t[k].Text);
                    }
                }
                body = close + 1;
            }
            else if (t[next].IsWord("VALUES", "SELECT"))
            {
                var list = new List<Token> { new Token(TokenKind.Symbol, "(") };
                foreach (ColumnInfo c in info.Columns.Where(c => !c.Identity))
                {
                    if (list.Count > 1)
                    {
                        list.Add(new Token(TokenKind.Symbol, ","));
                    }
                    list.Add(new Token(TokenKind.Name, c.Name));
                    columns.Add(c.Name);
                }
                list.Add(new Token(TokenKind.Symbol, ")"));
                t.InsertRange(next, list);
                body = next + list.Count;
            }
            else
            {
                return t;
            }
            var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string column in columns)
            {
                if (!named.Add(column))
                {
                    throw DuplicateColumn(column);
                }
            }
            string[] types = columns.Select(c => info.Find(c) == null ? null : info.Find(c).Type).ToArray();
            if (body >= t.Count)
            {
                return t;
            }
            var output = t.GetRange(0, body);
            if (t[body].IsWord("VALUES"))
            {
                output.Add(t[body]);
                int k = body + 1;
                while (k < t.Count)
                {
                    if (!t[k].IsSymbol("("))
                    {
                        output.AddRange(t.GetRange(k, t.Count - k));
                        break;
                    }
                    int close = MatchClose(t, k);
                    output.Add(t[k]);
                    List<List<Token>> items = Split(t, k + 1, close);
                    for (int c = 0; c < items.Count; c++)
                    {
                        if (c > 0)
                        {
                            output.Add(new Token(TokenKind.Symbol, ","));
                        }
                        output.AddRange(Store(items[c], c < types.Length ? types[c] : null));
                    }
                    output.Add(t[close]);
                    k = close + 1;
                    if (k < t.Count && t[k].IsSymbol(","))
                    {
                        output.Add(t[k]);
                        k++;
                    }
                }
                return output;
            }
            if (t[body].IsWord("SELECT"))
            {
                int k = body + 1;
                output.Add(t[body]);
                while (k < t.Count && t[k].IsWord("DISTINCT", "ALL"))
                {
                    output.Add(t[k++]);
                }
                if (k < t.Count && t[k].IsWord("TOP"))
                {
                    int end = t[k + 1].IsSymbol("(") ? MatchClose(t, k + 1) : k + 1;
                    output.AddRange(t.GetRange(k, end - k + 1));
                    k = end + 1;
                }
                int stop = SelectListEnd(t, k, false);
                List<List<Token>> items = Split(t, k, stop);
                for (int c = 0; c < items.Count; c++)
                {
                    if (c > 0)
                    {
                        output.Add(new Token(TokenKind.Symbol, ","));
                    }
                    List<Token> item = items[c];
                    int alias = AliasStart(item);
                    output.AddRange(Store(item.GetRange(0, alias), c < types.Length ? types[c] : null));
                    output.AddRange(item.GetRange(alias, item.Count - alias));
                }
                output.AddRange(t.GetRange(stop, t.Count - stop));
                return output;
            }
            return t;
        }

        private List<Token> RewriteUpdate(List<Token> t)
        {
            string schema;
            string table;
            int next;
            if (!ReadTable(t, 1, out schema, out table, out next) || next >= t.Count || !t[next].IsWord("SET"))
            {
                return t;
            }
            TableInfo info = connection.GetTable(schema, table);
            int stop = next + 1;
            int depth = 0;
            while (stop < t.Count)
            {
                if (t[stop].IsSymbol("("))
                {
                    depth++;
                }
                else if (t[stop].IsSymbol(")"))
                {
                    depth--;
                }
                else if (depth == 0 && t[stop].IsWord("WHERE", "FROM", "OPTION"))
                {
                    break;
                }
                stop++;
            }
            var output = t.GetRange(0, next + 1);
            List<List<Token>> items = Split(t, next + 1, stop);
            var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < items.Count; c++)
            {
                List<Token> item = items[c];
                if (c > 0)
                {
                    output.Add(new Token(TokenKind.Symbol, ","));
                }
                int equals = item.FindIndex(x => x.IsSymbol("="));
                if (equals < 1)
                {
                    output.AddRange(item);
                    continue;
                }
                Token column = item[equals - 1];
                if (!assigned.Add(column.Text))
                {
                    throw DuplicateColumn(column.Text);
                }
                output.Add(column);
                output.Add(item[equals]);
                ColumnInfo target = info == null ? null : info.Find(column.Text);
                output.AddRange(Store(item.GetRange(equals + 1, item.Count - equals - 1), target == null ? null : target.Type));
            }
            output.AddRange(t.GetRange(stop, t.Count - stop));
            return output;
        }

        private static SqlException DuplicateColumn(string column)
        {
            return new SqlException("The column name '" + column + "' is specified more than once in the SET clause or column list of an INSERT. "
                + "A column cannot be assigned more than one value in the same clause. Modify the clause to make sure that a column is updated only once. "
                + "If this statement updates or inserts columns into a view, column aliasing can conceal the duplication in your code.", 264);
        }

        // Gives each plain column of the outer select list its name as written in the query, as
        // SQL Server does (SQLite would use the name the table declares).
        private static List<Token> NameColumns(List<Token> t)
        {
            int k = 1;
            while (k < t.Count && t[k].IsWord("DISTINCT", "ALL"))
            {
                k++;
            }
            if (k + 1 < t.Count && t[k].IsWord("TOP"))
            {
                k = t[k + 1].IsSymbol("(") ? MatchClose(t, k + 1) + 1 : k + 2;
                while (k < t.Count && t[k].IsWord("PERCENT", "WITH", "TIES"))
                {
                    k++;
                }
            }
            int stop = SelectListEnd(t, k, true);
            var output = t.GetRange(0, k);
            List<List<Token>> items = Split(t, k, stop);
            for (int c = 0; c < items.Count; c++)
            {
                if (c > 0)
                {
                    output.Add(new Token(TokenKind.Symbol, ","));
                }
                List<Token> item = items[c];
                output.AddRange(item);
                Token last = item[item.Count - 1];
                bool plain = (item.Count == 1 || (item.Count == 3 && item[1].IsSymbol("."))) && last.IsIdentifier;
                if (plain)
                {
                    output.Add(new Token(TokenKind.Word, "AS"));
                    output.Add(new Token(TokenKind.Name, last.Text));
                }
            }
            output.AddRange(t.GetRange(stop, t.Count - stop));
            return output;
        }

        // A value stored into a column: non-text columns get SQL Server's conversion (dates into the
        // stored form; 'abc' into an int column fails as on SQL Server).
        private static List<Token> Store(List<Token> value, string columnType)
        {
            ValueKind kind = TSqlValues.KindOfType(columnType);
            if (columnType == null || value.Count == 0 || kind == ValueKind.Unknown
                || (kind == ValueKind.Text && !columnType.StartsWith("uniqueidentifier", StringComparison.OrdinalIgnoreCase)))
            {
                return value;
            }
            var wrapped = new List<Token> { new Token(TokenKind.Word, "mf_cast"), new Token(TokenKind.Symbol, "(") };
            wrapped.AddRange(value);
            wrapped.Add(new Token(TokenKind.Symbol, ","));
            wrapped.Add(new Token(TokenKind.String, columnType));
            wrapped.Add(new Token(TokenKind.Symbol, ")"));
            return wrapped;
        }

        // Where the alias of a select item begins (item.Count when it has none).
        private static int AliasStart(List<Token> item)
        {
            int depth = 0;
            for (int k = 0; k < item.Count; k++)
            {
                if (item[k].IsSymbol("("))
                {
                    depth++;
                }
                else if (item[k].IsSymbol(")"))
                {
                    depth--;
                }
                else if (depth == 0 && item[k].IsWord("AS") && k > 0)
                {
                    return k;
                }
            }
            int last = item.Count - 1;
            if (last >= 1 && item[last].IsIdentifier && !item[last].IsWord("END") && IsOperandEnd(item[last - 1]))
            {
                return last;
            }
            return item.Count;
        }

        private static bool ReadTable(List<Token> t, int i, out string schema, out string table, out int next)
        {
            schema = null;
            table = null;
            next = i;
            if (i >= t.Count || !(t[i].Kind == TokenKind.Name || t[i].Kind == TokenKind.Word))
            {
                return false;
            }
            if (i + 2 < t.Count && t[i + 1].IsSymbol(".") && (t[i + 2].Kind == TokenKind.Name || t[i + 2].Kind == TokenKind.Word))
            {
                schema = t[i].Text;
                table = t[i + 2].Text;
                next = i + 3;
                return true;
            }
            table = t[i].Text;
            next = i + 1;
            return true;
        }

        // ---- operators: + joining strings, dates plus or minus days ----

        private void RewriteOperators(List<Token> t)
        {
            for (int i = 1; i < t.Count - 1; i++)
            {
                Token op = t[i];
                if (!(op.IsSymbol("+") || op.IsSymbol("-")) || !IsOperandEnd(t[i - 1]))
                {
                    continue;
                }
                int start;
                int end;
                ValueKind left = LeftOperand(t, i - 1, out start);
                ValueKind right = RightOperand(t, i + 1, out end);
                if (op.IsSymbol("+") && (left == ValueKind.Text || right == ValueKind.Text))
                {
                    // Any text operand turns + into ||, so '1' + 1 gives '11' here. SQL Server
                    // converts the string to int and gives 2, and 'a' + 1 fails there.
                    t[i] = new Token(TokenKind.Symbol, "||");
                }
                else if (left == ValueKind.Date && right == ValueKind.Number && start >= 0 && end >= 0)
                {
                    var replacement = new List<Token>
                    {
                        new Token(TokenKind.Word, "mf_dateadd"), new Token(TokenKind.Symbol, "("),
                        new Token(TokenKind.String, "arith"), new Token(TokenKind.Symbol, ",")
                    };
                    if (op.IsSymbol("-"))
                    {
                        replacement.Add(new Token(TokenKind.Symbol, "-"));
                    }
                    replacement.Add(new Token(TokenKind.Symbol, "("));
                    replacement.AddRange(t.GetRange(i + 1, end - i));
                    replacement.Add(new Token(TokenKind.Symbol, ")"));
                    replacement.Add(new Token(TokenKind.Symbol, ","));
                    replacement.AddRange(t.GetRange(start, i - start));
                    replacement.Add(new Token(TokenKind.Symbol, ")"));
                    t.RemoveRange(start, end - start + 1);
                    t.InsertRange(start, replacement);
                    i = start;
                }
            }
        }

        private static bool IsOperandEnd(Token t)
        {
            switch (t.Kind)
            {
                case TokenKind.String:
                case TokenKind.Number:
                case TokenKind.Variable:
                case TokenKind.Name:
                case TokenKind.Raw:
                    return true;
                case TokenKind.Symbol:
                    return t.Text == ")";
                default:
                    return t.IsIdentifier || t.IsWord("END", "CURRENT_TIMESTAMP", "NULL");
            }
        }

        private ValueKind LeftOperand(List<Token> t, int j, out int start)
        {
            Token tok = t[j];
            start = j;
            switch (tok.Kind)
            {
                case TokenKind.String:
                    return ValueKind.Text;
                case TokenKind.Number:
                    return ValueKind.Number;
                case TokenKind.Variable:
                    return VariableKind(tok);
                case TokenKind.Name:
                case TokenKind.Word:
                    if (tok.IsWord("CURRENT_TIMESTAMP"))
                    {
                        return ValueKind.Date;
                    }
                    if (!tok.IsIdentifier)
                    {
                        start = -1;
                        return ValueKind.Unknown;
                    }
                    while (start >= 2 && t[start - 1].IsSymbol(".") && (t[start - 2].Kind == TokenKind.Name || t[start - 2].Kind == TokenKind.Word))
                    {
                        start -= 2;
                    }
                    return connection.ColumnKind(tok.Text);
                case TokenKind.Symbol:
                    if (tok.Text == ")")
                    {
                        int open = MatchOpen(t, j);
                        start = open;
                        if (open > 0 && t[open - 1].Kind == TokenKind.Word && t[open - 1].IsIdentifier)
                        {
                            start = open - 1;
                            return CallKind(t, open - 1, open, j);
                        }
                        return GroupKind(t, open, j);
                    }
                    break;
            }
            start = -1;
            return ValueKind.Unknown;
        }

        private ValueKind RightOperand(List<Token> t, int j, out int end)
        {
            end = -1;
            if (j >= t.Count)
            {
                return ValueKind.Unknown;
            }
            Token tok = t[j];
            end = j;
            switch (tok.Kind)
            {
                case TokenKind.String:
                    return ValueKind.Text;
                case TokenKind.Number:
                    return ValueKind.Number;
                case TokenKind.Variable:
                    return VariableKind(tok);
                case TokenKind.Raw:
                    return ValueKind.Unknown;
                case TokenKind.Name:
                case TokenKind.Word:
                    if (tok.IsWord("CURRENT_TIMESTAMP"))
                    {
                        return ValueKind.Date;
                    }
                    if (tok.Kind == TokenKind.Word && j + 1 < t.Count && t[j + 1].IsSymbol("("))
                    {
                        end = MatchClose(t, j + 1);
                        return CallKind(t, j, j + 1, end);
                    }
                    if (!tok.IsIdentifier)
                    {
                        end = -1;
                        return ValueKind.Unknown;
                    }
                    while (end + 2 < t.Count && t[end + 1].IsSymbol(".") && (t[end + 2].Kind == TokenKind.Name || t[end + 2].Kind == TokenKind.Word))
                    {
                        end += 2;
                    }
                    return connection.ColumnKind(t[end].Text);
                case TokenKind.Symbol:
                    if (tok.Text == "(")
                    {
                        end = MatchClose(t, j);
                        return GroupKind(t, j, end);
                    }
                    if (tok.Text == "-" || tok.Text == "+")
                    {
                        return RightOperand(t, j + 1, out end);
                    }
                    break;
            }
            end = -1;
            return ValueKind.Unknown;
        }

        private ValueKind CallKind(List<Token> t, int name, int open, int close)
        {
            string f = t[name].Text;
            if (Eq(f, "GETDATE") || Eq(f, "SYSDATETIME") || Eq(f, "GETUTCDATE") || Eq(f, "SYSUTCDATETIME") || Eq(f, "DATEADD") || Eq(f, "mf_dateadd"))
            {
                return ValueKind.Date;
            }
            if (TextFunctions.Contains(f))
            {
                return ValueKind.Text;
            }
            if (NumberFunctions.Contains(f))
            {
                return ValueKind.Number;
            }
            if (Eq(f, "CAST"))
            {
                int depth = 0;
                for (int k = close - 1; k > open; k--)
                {
                    if (t[k].IsSymbol(")"))
                    {
                        depth++;
                    }
                    else if (t[k].IsSymbol("("))
                    {
                        depth--;
                    }
                    else if (depth == 0 && t[k].IsWord("AS"))
                    {
                        return TypeKind(t[k + 1].Text);
                    }
                }
            }
            if (Eq(f, "CONVERT") && open + 1 < close)
            {
                return TypeKind(t[open + 1].Text);
            }
            if (Eq(f, "mf_cast") && t[close - 1].Kind == TokenKind.String)
            {
                return TypeKind(t[close - 1].Text);
            }
            if (Eq(f, "ISNULL") || Eq(f, "COALESCE") || Eq(f, "MAX") || Eq(f, "MIN") || Eq(f, "NULLIF") || Eq(f, "ifnull"))
            {
                int end;
                return RightOperand(t, open + 1, out end);
            }
            return ValueKind.Unknown;
        }

        private ValueKind GroupKind(List<Token> t, int open, int close)
        {
            int k = open + 1;
            if (k < close && t[k].IsWord("SELECT"))
            {
                k++;
                while (k < close && t[k].IsWord("DISTINCT", "ALL"))
                {
                    k++;
                }
                if (k < close && t[k].IsWord("TOP"))
                {
                    k = t[k + 1].IsSymbol("(") ? MatchClose(t, k + 1) + 1 : k + 2;
                }
            }
            int end;
            return k < close ? RightOperand(t, k, out end) : ValueKind.Unknown;
        }

        private static ValueKind TypeKind(string type)
        {
            switch (MapType(type, null).Kind)
            {
                case ValueKind.Text:
                    return ValueKind.Text;
                case ValueKind.Date:
                    return ValueKind.Date;
                default:
                    return ValueKind.Number;
            }
        }

        private ValueKind VariableKind(Token t)
        {
            if (t.Text.StartsWith("@@", StringComparison.Ordinal))
            {
                return ValueKind.Number;
            }
            SqlParameter p = parameters == null ? null : parameters.Find(t.Text);
            return p == null ? ValueKind.Unknown : TSqlValues.KindOf(p);
        }

        // ---- calls whose arguments change form ----

        private void RewriteCalls(List<Token> t)
        {
            for (int i = t.Count - 2; i >= 0; i--)
            {
                Token tok = t[i];
                if (tok.Kind != TokenKind.Word || !t[i + 1].IsSymbol("("))
                {
                    continue;
                }
                int open = i + 1;
                int close = MatchClose(t, open);
                string f = tok.Text.ToUpperInvariant();
                if (f == "CAST")
                {
                    int depth = 0;
                    int asIndex = -1;
                    for (int k = open + 1; k < close; k++)
                    {
                        if (t[k].IsSymbol("("))
                        {
                            depth++;
                        }
                        else if (t[k].IsSymbol(")"))
                        {
                            depth--;
                        }
                        else if (depth == 0 && t[k].IsWord("AS"))
                        {
                            asIndex = k;
                        }
                    }
                    if (asIndex < 0)
                    {
                        throw new SqlException("Incorrect syntax near 'CAST', expected 'AS'.", 102);
                    }
                    string type = TypeText(t, asIndex + 1, close);
                    t.RemoveRange(asIndex, close - asIndex);
                    t.Insert(asIndex, new Token(TokenKind.Symbol, ","));
                    t.Insert(asIndex + 1, new Token(TokenKind.String, type));
                    t[i] = new Token(TokenKind.Word, "mf_cast");
                }
                else if (f == "CONVERT")
                {
                    int comma = open + 1;
                    int depth = 0;
                    while (comma < close && !(depth == 0 && t[comma].IsSymbol(",")))
                    {
                        if (t[comma].IsSymbol("("))
                        {
                            depth++;
                        }
                        else if (t[comma].IsSymbol(")"))
                        {
                            depth--;
                        }
                        comma++;
                    }
                    string type = TypeText(t, open + 1, comma);
                    t.RemoveRange(open + 1, comma - open - 1);
                    t.Insert(open + 1, new Token(TokenKind.String, type));
                    t[i] = new Token(TokenKind.Word, "mf_convert");
                }
                else if ((f == "DATEADD" || f == "DATEDIFF" || f == "DATEPART" || f == "DATENAME")
                    && open + 2 < close && t[open + 1].Kind == TokenKind.Word && t[open + 2].IsSymbol(","))
                {
                    t[open + 1] = new Token(TokenKind.String, t[open + 1].Text);
                    if (f == "DATENAME")
                    {
                        t[i] = new Token(TokenKind.Word, "mf_datepart");
                    }
                }
                else if (f == "YEAR" || f == "MONTH" || f == "DAY")
                {
                    t[i] = new Token(TokenKind.Word, "mf_datepart");
                    t.Insert(open + 1, new Token(TokenKind.String, f.ToLowerInvariant()));
                    t.Insert(open + 2, new Token(TokenKind.Symbol, ","));
                }
                else if (f == "OBJECT_ID")
                {
                    // Only the last part of the name is looked up, and only among tables and
                    // views. A schema part and any second argument (the object type) are dropped,
                    // and a procedure or other object gives NULL, where SQL Server would find it.
                    if (t[open + 1].Kind != TokenKind.String)
                    {
                        throw new SqlException("OBJECT_ID takes only a string literal in the SQLite stand-in.", 102);
                    }
                    string[] names = t[open + 1].Text.Split('.').Select(x => x.Trim().Trim('[', ']', '"')).ToArray();
                    string alias = names.Length >= 3 && names[0].Length > 0 ? connection.AttachDatabase(names[0]) : null;
                    string sql = "(SELECT rowid FROM " + Quote(alias ?? "main") + ".sqlite_master WHERE type IN ('table', 'view') AND name = '"
                        + names[names.Length - 1].Replace("'", "''") + "' COLLATE NOCASE)";
                    t.RemoveRange(i, close - i + 1);
                    t.Insert(i, new Token(TokenKind.Raw, sql));
                }
            }
        }

        private static string TypeText(List<Token> t, int from, int to)
        {
            var sb = new StringBuilder();
            for (int k = from; k < to; k++)
            {
                if (sb.Length > 0 && (t[k].Kind == TokenKind.Word || t[k].Kind == TokenKind.Name) && char.IsLetter(sb[sb.Length - 1]))
                {
                    sb.Append(' ');
                }
                sb.Append(t[k].Text);
            }
            return sb.ToString();
        }

        // ---- emitting SQLite text ----

        private string Emit(List<Token> t)
        {
            var sb = new StringBuilder();
            var limits = new Dictionary<int, string>();
            int depth = 0;
            Token previous = null;
            for (int i = 0; i < t.Count; i++)
            {
                Token tok = t[i];
                switch (tok.Kind)
                {
                    case TokenKind.Symbol:
                        if (tok.Text == "(")
                        {
                            if (i + 2 < t.Count && t[i + 1].Kind == TokenKind.Word && Hints.Contains(t[i + 1].Text)
                                && previous != null && (previous.IsIdentifier || previous.IsWord("WITH")))
                            {
                                i = MatchClose(t, i);
                                continue;
                            }
                            depth++;
                            Add(sb, "(");
                        }
                        else if (tok.Text == ")")
                        {
                            string limit;
                            if (limits.TryGetValue(depth, out limit))
                            {
                                Add(sb, "LIMIT " + limit);
                                limits.Remove(depth);
                            }
                            depth--;
                            Add(sb, ")");
                        }
                        else if (tok.Text == "!<")
                        {
                            Add(sb, ">=");
                        }
                        else if (tok.Text == "!>")
                        {
                            Add(sb, "<=");
                        }
                        else
                        {
                            Add(sb, tok.Text);
                        }
                        break;
                    case TokenKind.String:
                        Add(sb, "'" + tok.Text.Replace("'", "''") + "'");
                        break;
                    case TokenKind.Name:
                        Add(sb, Quote(tok.Text));
                        break;
                    case TokenKind.Number:
                        // 0x literals become SQLite blob literals X'...'. SQLite refuses an odd
                        // count of hex digits, so 0x1, which SQL Server reads as one byte, fails
                        // here.
                        Add(sb, tok.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? "X'" + tok.Text.Substring(2) + "'" : tok.Text);
                        break;
                    case TokenKind.Variable:
                        Add(sb, Bind(tok.Text));
                        break;
                    case TokenKind.Raw:
                        Add(sb, tok.Text);
                        break;
                    default:
                        if (tok.IsWord("TOP") && previous != null && previous.IsWord("SELECT", "DISTINCT", "ALL"))
                        {
                            List<Token> count;
                            if (i + 1 < t.Count && t[i + 1].IsSymbol("("))
                            {
                                int close = MatchClose(t, i + 1);
                                count = t.GetRange(i + 2, close - i - 2);
                                i = close;
                            }
                            else
                            {
                                count = t.GetRange(i + 1, 1);
                                i++;
                            }
                            if (i + 1 < t.Count && t[i + 1].IsWord("PERCENT"))
                            {
                                throw new SqlException("TOP ... PERCENT is not supported by the SQLite stand-in.", 102);
                            }
                            // WITH TIES is skipped, so the LIMIT cuts off rows that tie with the
                            // last row kept, which SQL Server would also return.
                            if (i + 2 < t.Count && t[i + 1].IsWord("WITH") && t[i + 2].IsWord("TIES"))
                            {
                                i += 2;
                            }
                            limits[depth] = Emit(count);
                            previous = tok;
                            continue;
                        }
                        if (tok.IsWord("WITH") && i + 2 < t.Count && t[i + 1].IsSymbol("(") && Hints.Contains(t[i + 2].Text))
                        {
                            i = MatchClose(t, i + 1);
                            continue;
                        }
                        if (tok.IsWord("CURRENT_TIMESTAMP"))
                        {
                            Add(sb, TSqlValues.NowSql);
                            break;
                        }
                        if (i + 1 < t.Count && t[i + 1].IsSymbol("("))
                        {
                            string f = tok.Text.ToUpperInvariant();
                            if (f == "GETDATE" || f == "SYSDATETIME" || f == "GETUTCDATE" || f == "SYSUTCDATETIME")
                            {
                                Add(sb, f.Contains("UTC") ? TSqlValues.UtcNowSql : TSqlValues.NowSql);
                                i = MatchClose(t, i + 1);
                                break;
                            }
                            if (f == "SCOPE_IDENTITY" || f == "IDENT_CURRENT")
                            {
                                // SCOPE_IDENTITY() and IDENT_CURRENT(...) both become
                                // last_insert_rowid() and their arguments are dropped, so
                                // IDENT_CURRENT ignores its table name. The value is the
                                // connection's last inserted rowid from any table or scope, and 0
                                // before any insert, where SQL Server gives the scope's or the
                                // named table's identity and NULL when there is none.
                                Add(sb, "last_insert_rowid()");
                                i = MatchClose(t, i + 1);
                                break;
                            }
                            string mapped;
                            Add(sb, Functions.TryGetValue(f, out mapped) ? mapped : tok.Text);
                            break;
                        }
                        Add(sb, tok.Text);
                        break;
                }
                previous = tok;
            }
            string last;
            if (limits.TryGetValue(0, out last))
            {
                Add(sb, "LIMIT " + last);
            }
            return sb.ToString();
        }

        private static void Add(StringBuilder sb, string text)
        {
            if (sb.Length > 0)
            {
                char last = sb[sb.Length - 1];
                char next = text[0];
                if (last != '(' && last != '.' && next != ')' && next != ',' && next != '.')
                {
                    sb.Append(' ');
                }
            }
            sb.Append(text);
        }

        private string Bind(string variable)
        {
            if (variable.StartsWith("@@", StringComparison.Ordinal))
            {
                switch (variable.ToUpperInvariant())
                {
                    // Like SCOPE_IDENTITY here, this is the last rowid inserted into any table,
                    // and 0 before any insert. SQL Server gives NULL when no identity value was
                    // made.
                    case "@@IDENTITY":
                        return "last_insert_rowid()";
                    case "@@ROWCOUNT":
                        return rowCount.ToString(CultureInfo.InvariantCulture);
                    // @@TRANCOUNT is always 0 and @@SPID always 1 here. SQL Server gives the
                    // session's count of open transactions and its own session id.
                    case "@@TRANCOUNT":
                        return "0";
                    case "@@SPID":
                        return "1";
                    case "@@VERSION":
                        return "'Microsoft SQL Server 2019 (15.0.2000) - SQLite stand-in'";
                    case "@@SERVERNAME":
                        return "'" + connection.DataSource.Replace("'", "''") + "'";
                    default:
                        throw new SqlException("Must declare the scalar variable \"" + variable + "\".", 137);
                }
            }
            SqlParameter p = parameters == null ? null : parameters.Find(variable);
            if (p == null)
            {
                throw new SqlException("Must declare the scalar variable \"" + variable + "\".", 137);
            }
            string name;
            if (!bound.TryGetValue(p, out name))
            {
                if (p.Value == null)
                {
                    throw new SqlException("The parameterized query expects the parameter '" + p.ParameterName + "', which was not supplied.", 8178);
                }
                object value;
                try
                {
                    SqlDbType type = p.SqlDbType; // as SqlClient, refuses a value of no SQL type (a char)
                    value = TSqlValues.ToSqlite(p.Value, p.HasExplicitType ? (SqlDbType?)type : null);
                }
                catch (FormatException e)
                {
                    throw new SqlException("Error converting parameter " + p.ParameterName + ": " + e.Message, 8114, e);
                }
                name = "@p" + (bound.Count + 1).ToString(CultureInfo.InvariantCulture);
                bound[p] = name;
                Bindings.Add(new KeyValuePair<string, object>(name, value));
            }
            return name;
        }

        // ---- DDL ----

        internal sealed class MappedType
        {
            public string Declared;
            public ValueKind Kind;
            public int MaxLength;
        }

        // A T-SQL column type as the SQLite declared type that keeps its name (and SQLite's matching
        // affinity): dates and uniqueidentifier get " text" added, varchar(max) loses its length.
        internal static MappedType MapType(string name, string args)
        {
            string t = (name ?? string.Empty).Trim().ToLowerInvariant();
            int paren = t.IndexOf('(');
            if (paren >= 0)
            {
                args = t.Substring(paren + 1).TrimEnd(')', ' ');
                t = t.Substring(0, paren).Trim();
            }
            args = args == null ? null : args.Replace(" ", string.Empty);
            switch (t)
            {
                case "int":
                case "integer":
                    return new MappedType { Declared = "int", Kind = ValueKind.Number };
                case "bigint":
                case "smallint":
                case "tinyint":
                case "bit":
                case "money":
                case "smallmoney":
                case "float":
                case "real":
                    return new MappedType { Declared = t, Kind = ValueKind.Number };
                case "decimal":
                case "dec":
                case "numeric":
                    return new MappedType { Declared = (t == "dec" ? "decimal" : t) + (args == null ? string.Empty : "(" + args + ")"), Kind = ValueKind.Number };
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                    if (args != null && args.Equals("max", StringComparison.OrdinalIgnoreCase))
                    {
                        return new MappedType { Declared = t, Kind = ValueKind.Text };
                    }
                    int length;
                    if (args == null || !int.TryParse(args, out length))
                    {
                        length = 1;
                    }
                    return new MappedType { Declared = t + "(" + length + ")", Kind = ValueKind.Text, MaxLength = length };
                case "sysname":
                    return new MappedType { Declared = "nvarchar(128)", Kind = ValueKind.Text, MaxLength = 128 };
                case "text":
                case "ntext":
                case "xml":
                    return new MappedType { Declared = t, Kind = ValueKind.Text };
                case "datetime":
                case "smalldatetime":
                case "date":
                case "datetime2":
                case "datetimeoffset":
                    return new MappedType { Declared = t + " text", Kind = ValueKind.Date };
                case "time":
                    return new MappedType { Declared = "time text", Kind = ValueKind.Unknown };
                case "uniqueidentifier":
                    return new MappedType { Declared = "uniqueidentifier text", Kind = ValueKind.Text };
                case "binary":
                case "varbinary":
                case "image":
                case "timestamp":
                case "rowversion":
                    // binary(n), timestamp and rowversion all become plain varbinary with no
                    // length, so there is no padding and no truncation check. A rowversion column
                    // also gets no value on insert or update, whereas SQL Server pads binary(n)
                    // with zero bytes and fills rowversion itself.
                    return new MappedType { Declared = t == "image" ? "image" : "varbinary", Kind = ValueKind.Unknown };
                default:
                    throw new SqlException("Cannot find data type " + name + ".", 2715);
            }
        }

        // CREATE TABLE: the SQLite statements that make the table (and set a first identity value
        // other than 1).
        public List<string> CreateTable(List<Token> statement)
        {
            List<Token> t = ResolveNames(statement);
            string schema;
            string table;
            int next;
            if (!ReadTable(t, 2, out schema, out table, out next) || next >= t.Count || !t[next].IsSymbol("("))
            {
                throw new SqlException("Incorrect syntax near 'TABLE'.", 102);
            }
            int close = MatchClose(t, next);
            var definitions = new List<string>();
            var constraints = new List<string>();
            List<string> primaryKey = null;
            string identity = null;
            long seed = 1;
            foreach (List<Token> d in Split(t, next + 1, close))
            {
                int k = d[0].IsWord("CONSTRAINT") ? 2 : 0;
                if (k >= d.Count)
                {
                    continue;
                }
                if (d[k].IsWord("PRIMARY"))
                {
                    primaryKey = NameList(d, k);
                }
                else if (d[k].IsWord("UNIQUE"))
                {
                    // SQLite's UNIQUE lets any number of rows hold NULL, while SQL Server's UNIQUE
                    // allows one NULL per key. This holds for every UNIQUE made in this class.
                    constraints.Add("UNIQUE (" + string.Join(", ", NameList(d, k).Select(Quote)) + ")");
                }
                else if (!d[k].IsWord("FOREIGN", "CHECK", "INDEX"))
                {
                    bool isIdentity;
                    long columnSeed;
                    definitions.Add(Column(d, table, out isIdentity, out columnSeed));
                    if (isIdentity)
                    {
                        identity = d[0].Text;
                        seed = columnSeed;
                    }
                }
            }
            if (primaryKey != null)
            {
                if (identity == null)
                {
                    // SQLite lets NULL into the columns of a PRIMARY KEY that is not an INTEGER
                    // PRIMARY KEY unless NOT NULL is given, while SQL Server makes every primary
                    // key column NOT NULL. The same holds for a column-level PRIMARY KEY, since
                    // int is declared as int, not INTEGER.
                    constraints.Add("PRIMARY KEY (" + string.Join(", ", primaryKey.Select(Quote)) + ")");
                }
                else if (!(primaryKey.Count == 1 && Eq(primaryKey[0], identity)))
                {
                    constraints.Add("UNIQUE (" + string.Join(", ", primaryKey.Select(Quote)) + ")");
                }
            }
            string prefix = schema == null ? string.Empty : Quote(schema) + ".";
            var result = new List<string>
            {
                "CREATE " + (table.StartsWith("#", StringComparison.Ordinal) ? "TEMP " : string.Empty) + "TABLE " + prefix + Quote(table)
                    + " (" + string.Join(", ", definitions.Concat(constraints)) + ")"
            };
            if (identity != null && seed != 1)
            {
                result.Add("INSERT INTO " + prefix + "sqlite_sequence (name, seq) VALUES ('" + table.Replace("'", "''") + "', "
                    + (seed - 1).ToString(CultureInfo.InvariantCulture) + ")");
            }
            return result;
        }

        // One column definition of CREATE TABLE or ALTER TABLE ADD.
        private string Column(List<Token> d, string table, out bool identity, out long seed)
        {
            identity = false;
            seed = 1;
            string name = d[0].Text;
            if (d.Count < 2 || d[1].IsWord("AS"))
            {
                throw new SqlException("Column '" + name + "': computed columns and columns without a type are not supported by the SQLite stand-in.", 102);
            }
            int k = 2;
            string args = null;
            if (k < d.Count && d[k].IsSymbol("("))
            {
                int close = MatchClose(d, k);
                args = TypeText(d, k + 1, close);
                k = close + 1;
            }
            MappedType type = MapType(d[1].Text, args);
            bool notNull = false;
            bool primaryKey = false;
            bool unique = false;
            bool caseSensitive = false;
            string defaultValue = null;
            while (k < d.Count)
            {
                Token a = d[k];
                if (a.IsWord("IDENTITY"))
                {
                    identity = true;
                    k++;
                    if (k < d.Count && d[k].IsSymbol("("))
                    {
                        int close = MatchClose(d, k);
                        long value;
                        // Only the seed of IDENTITY(seed, increment) is read. The increment is
                        // ignored and values step by 1, as SQLite AUTOINCREMENT does, where SQL
                        // Server steps by the increment.
                        if (k + 1 < close && long.TryParse(d[k + 1].Text, out value))
                        {
                            seed = value;
                        }
                        k = close + 1;
                    }
                }
                else if (a.IsWord("NOT") && k + 1 < d.Count && d[k + 1].IsWord("NULL"))
                {
                    notNull = true;
                    k += 2;
                }
                else if (a.IsWord("NOT") && k + 2 < d.Count && d[k + 1].IsWord("FOR") && d[k + 2].IsWord("REPLICATION"))
                {
                    k += 3;
                }
                else if (a.IsWord("NULL", "CLUSTERED", "NONCLUSTERED", "ASC", "DESC", "ROWGUIDCOL", "SPARSE", "FILESTREAM"))
                {
                    k++;
                }
                else if (a.IsWord("CONSTRAINT"))
                {
                    k += 2;
                }
                else if (a.IsWord("PRIMARY") && k + 1 < d.Count && d[k + 1].IsWord("KEY"))
                {
                    primaryKey = true;
                    k += 2;
                }
                else if (a.IsWord("UNIQUE"))
                {
                    unique = true;
                    k++;
                }
                else if (a.IsWord("DEFAULT"))
                {
                    k++;
                    int end = k;
                    if (end < d.Count && (d[end].IsSymbol("-") || d[end].IsSymbol("+")))
                    {
                        end++;
                    }
                    if (end + 1 < d.Count && d[end].Kind == TokenKind.Word && d[end + 1].IsSymbol("("))
                    {
                        end = MatchClose(d, end + 1);
                    }
                    else if (end < d.Count && d[end].IsSymbol("("))
                    {
                        end = MatchClose(d, end);
                    }
                    defaultValue = "(" + TranslateExpression(d.GetRange(k, end - k + 1)) + ")";
                    k = end + 1;
                }
                else if (a.IsWord("CHECK") && k + 1 < d.Count && d[k + 1].IsSymbol("("))
                {
                    // A column CHECK is skipped and never enforced, unlike in SQL Server.
                    k = MatchClose(d, k + 1) + 1;
                }
                else if (a.IsWord("FOREIGN") || a.IsWord("REFERENCES"))
                {
                    // REFERENCES and its ON DELETE / ON UPDATE actions are read past and dropped,
                    // so neither the key nor any cascade is enforced.
                    k++;
                    while (k < d.Count && (d[k].IsWord("KEY", "REFERENCES") || d[k].Kind == TokenKind.Name || d[k].IsSymbol(".")
                        || (d[k].Kind == TokenKind.Word && d[k].IsIdentifier)))
                    {
                        k++;
                    }
                    if (k < d.Count && d[k].IsSymbol("("))
                    {
                        k = MatchClose(d, k) + 1;
                    }
                    while (k + 1 < d.Count && d[k].IsWord("ON") && d[k + 1].IsWord("DELETE", "UPDATE"))
                    {
                        k += 2;
                        while (k < d.Count && d[k].IsWord("NO", "ACTION", "CASCADE", "SET", "NULL", "DEFAULT"))
                        {
                            k++;
                        }
                    }
                }
                else if (a.IsWord("COLLATE") && k + 1 < d.Count)
                {
                    // Only whether the collation name contains _CS counts: case-sensitive gives
                    // BINARY, anything else gives NOCASE. Accent sensitivity and the other
                    // settings in a SQL Server collation name have no effect.
                    caseSensitive = d[k + 1].Text.IndexOf("_CS", StringComparison.OrdinalIgnoreCase) >= 0;
                    k += 2;
                }
                else
                {
                    throw new SqlException("Incorrect syntax near '" + a.Text + "'.", 102);
                }
            }
            if (identity)
            {
                // An identity column always becomes the table's INTEGER PRIMARY KEY, so its values
                // are unique and it is the key even without PRIMARY KEY. A SQL Server identity
                // column is neither unique nor a key by itself.
                return Quote(name) + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL";
            }
            var sb = new StringBuilder(Quote(name) + " " + type.Declared);
            if (primaryKey)
            {
                sb.Append(" PRIMARY KEY");
            }
            if (notNull)
            {
                sb.Append(" NOT NULL");
            }
            if (unique)
            {
                sb.Append(" UNIQUE");
            }
            if (defaultValue != null)
            {
                sb.Append(" DEFAULT " + defaultValue);
            }
            if (type.Kind == ValueKind.Text)
            {
                sb.Append(caseSensitive ? " COLLATE BINARY" : " COLLATE NOCASE");
            }
            else if (type.Kind == ValueKind.Date)
            {
                sb.Append(" COLLATE mf_date");
            }
            if (type.MaxLength > 0)
            {
                sb.Append(" CONSTRAINT " + Quote("String or binary data would be truncated in table '" + table + "', column '" + name + "'")
                    + " CHECK (length(rtrim(" + Quote(name) + ")) <= " + type.MaxLength.ToString(CultureInfo.InvariantCulture) + ")");
            }
            return sb.ToString();
        }

        // CREATE [UNIQUE] [CLUSTERED | NONCLUSTERED] INDEX name ON table (columns) [...]
        public string CreateIndex(List<Token> statement)
        {
            List<Token> t = ResolveNames(statement);
            int on = t.FindIndex(x => x.IsWord("ON"));
            int index = t.FindIndex(x => x.IsWord("INDEX"));
            if (on < 0 || index < 0 || index + 1 >= on)
            {
                throw new SqlException("Incorrect syntax near 'INDEX'.", 102);
            }
            string schema;
            string table;
            int next;
            if (!ReadTable(t, on + 1, out schema, out table, out next) || next >= t.Count || !t[next].IsSymbol("("))
            {
                throw new SqlException("Incorrect syntax near 'ON'.", 102);
            }
            bool unique = t.Take(index).Any(x => x.IsWord("UNIQUE"));
            // Only the first parenthesised column list is kept. INCLUDE columns and a WHERE filter
            // are dropped, so a filtered UNIQUE index enforces uniqueness over all rows here.
            List<string> columns = NameList(t, next - 1);
            string prefix = schema == null ? string.Empty : Quote(schema) + ".";
            return "CREATE " + (unique ? "UNIQUE " : string.Empty) + "INDEX " + prefix + Quote(t[index + 1].Text) + " ON "
                + Quote(table) + " (" + string.Join(", ", columns.Select(Quote)) + ")";
        }

        // ALTER TABLE: ADD columns, ADD PRIMARY KEY/UNIQUE (as a unique index), DROP COLUMN; foreign
        // keys, checks and enabling or disabling constraints are let pass, as SQLite keeps none here.
        public List<string> AlterTable(List<Token> statement)
        {
            List<Token> t = ResolveNames(statement);
            var result = new List<string>();
            string schema;
            string table;
            int k;
            if (t.Count < 3 || !t[1].IsWord("TABLE") || !ReadTable(t, 2, out schema, out table, out k))
            {
                throw new SqlException("ALTER is supported only as ALTER TABLE by the SQLite stand-in.", 102);
            }
            string target = (schema == null ? string.Empty : Quote(schema) + ".") + Quote(table);
            if (k < t.Count && t[k].IsWord("WITH"))
            {
                k += 2;
            }
            if (k >= t.Count)
            {
                throw new SqlException("Incorrect syntax near '" + table + "'.", 102);
            }
            if (t[k].IsWord("ADD"))
            {
                foreach (List<Token> d in Split(t, k + 1, t.Count))
                {
                    int c = d[0].IsWord("CONSTRAINT") ? 2 : 0;
                    if (c < d.Count && d[c].IsWord("PRIMARY", "UNIQUE"))
                    {
                        string name = c == 2 ? d[1].Text : table + "_" + d[c].Text;
                        // A PRIMARY KEY added here is only a unique index, so its columns stay
                        // nullable, unlike a SQL Server primary key.
                        result.Add("CREATE UNIQUE INDEX " + Quote(name) + " ON " + target + " (" + string.Join(", ", NameList(d, c).Select(Quote)) + ")");
                    }
                    else if (c < d.Count && d[c].IsWord("DEFAULT"))
                    {
                        throw new SqlException("ALTER TABLE ... ADD DEFAULT ... FOR is not supported by the SQLite stand-in; put the DEFAULT in CREATE TABLE.", 102);
                    }
                    else if (c < d.Count && !d[c].IsWord("FOREIGN", "CHECK"))
                    {
                        bool isIdentity;
                        long seed;
                        string column = Column(d, table, out isIdentity, out seed);
                        if (isIdentity)
                        {
                            throw new SqlException("Adding an identity column with ALTER TABLE is not supported by the SQLite stand-in.", 102);
                        }
                        result.Add("ALTER TABLE " + target + " ADD COLUMN " + column);
                    }
                }
            }
            else if (t[k].IsWord("DROP") && k + 1 < t.Count && t[k + 1].IsWord("COLUMN"))
            {
                foreach (List<Token> d in Split(t, k + 2, t.Count))
                {
                    result.Add("ALTER TABLE " + target + " DROP COLUMN " + Quote(d[d.Count - 1].Text));
                }
            }
            else if (t[k].IsWord("DROP") && k + 1 < t.Count && t[k + 1].IsWord("CONSTRAINT"))
            {
                // Only an index of that name is dropped, and IF EXISTS makes a name with no index
                // pass silently. SQL Server raises an error for a constraint that does not exist.
                result.Add("DROP INDEX IF EXISTS " + Quote(t[t.Count - 1].Text));
            }
            else if (!t[k].IsWord("CHECK", "NOCHECK", "ENABLE", "DISABLE"))
            {
                throw new SqlException("ALTER TABLE ... " + t[k].Text + " is not supported by the SQLite stand-in.", 102);
            }
            return result;
        }

        // The names inside the first parenthesis after position start (ASC and DESC left out).
        private static List<string> NameList(List<Token> t, int start)
        {
            int open = t.FindIndex(start, x => x.IsSymbol("("));
            var names = new List<string>();
            if (open < 0)
            {
                return names;
            }
            int close = MatchClose(t, open);
            for (int k = open + 1; k < close; k++)
            {
                if ((t[k].Kind == TokenKind.Name || t[k].Kind == TokenKind.Word) && !t[k].IsWord("ASC", "DESC"))
                {
                    names.Add(t[k].Text);
                }
            }
            return names;
        }

        // ---- helpers ----

        // The comma-separated items of t[from..to) at the outer level.
        private static List<List<Token>> Split(List<Token> t, int from, int to)
        {
            var items = new List<List<Token>>();
            var current = new List<Token>();
            int depth = 0;
            for (int k = from; k < to; k++)
            {
                if (t[k].IsSymbol("("))
                {
                    depth++;
                }
                else if (t[k].IsSymbol(")"))
                {
                    depth--;
                }
                else if (depth == 0 && t[k].IsSymbol(","))
                {
                    items.Add(current);
                    current = new List<Token>();
                    continue;
                }
                current.Add(t[k]);
            }
            if (current.Count > 0)
            {
                items.Add(current);
            }
            return items;
        }

        private static int MatchClose(List<Token> t, int open)
        {
            int depth = 0;
            for (int k = open; k < t.Count; k++)
            {
                if (t[k].IsSymbol("("))
                {
                    depth++;
                }
                else if (t[k].IsSymbol(")") && --depth == 0)
                {
                    return k;
                }
            }
            throw new SqlException("Incorrect syntax near '('.", 102);
        }

        private static int MatchOpen(List<Token> t, int close)
        {
            int depth = 0;
            for (int k = close; k >= 0; k--)
            {
                if (t[k].IsSymbol(")"))
                {
                    depth++;
                }
                else if (t[k].IsSymbol("(") && --depth == 0)
                {
                    return k;
                }
            }
            throw new SqlException("Incorrect syntax near ')'.", 102);
        }

        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static bool Eq(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Where the select list that starts at k ends: the first FROM, WHERE, GROUP, ORDER, HAVING or
        /// set operator outside brackets, and with intoEnds also INTO or ;.
        /// </summary>
        private static int SelectListEnd(List<Token> t, int k, bool intoEnds)
        {
            int depth = 0;
            for (; k < t.Count; k++)
            {
                if (t[k].IsSymbol("("))
                {
                    depth++;
                }
                else if (t[k].IsSymbol(")"))
                {
                    depth--;
                }
                else if (depth == 0 && (t[k].IsWord("FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT")
                    || intoEnds && (t[k].IsSymbol(";") || t[k].IsWord("INTO"))))
                {
                    break;
                }
            }
            return k;
        }
    }
}
