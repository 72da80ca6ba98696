// Stand-in for SQL Server (System.Data.SqlClient) over SQLite: splits a T-SQL batch into tokens
// and statements. T-SQL needs no semicolons, so a statement ends where the next one begins
// (SELECT, INSERT, UPDATE, ... at the outer level), and IF/ELSE and BEGIN/END become a tree.
namespace System.Data.SqlClient
{
    using System.Collections.Generic;
    using System.Text;

    internal enum TokenKind
    {
        Word,
        Name,
        String,
        Number,
        Variable,
        Symbol,
        Raw
    }

    internal sealed class Token
    {
        public Token(TokenKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public TokenKind Kind { get; private set; }

        // A Word's text, a Name without its brackets or quotes, a String without quotes or N prefix,
        // a Variable with its @, and for Raw the SQLite text to emit as it is.
        public string Text { get; private set; }

        public bool IsWord(string word)
        {
            return Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsWord(params string[] words)
        {
            if (Kind != TokenKind.Word)
            {
                return false;
            }
            foreach (string word in words)
            {
                if (string.Equals(Text, word, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsSymbol(string symbol)
        {
            return Kind == TokenKind.Symbol && Text == symbol;
        }

        public bool IsIdentifier
        {
            get { return Kind == TokenKind.Name || (Kind == TokenKind.Word && !TSqlParser.IsReserved(Text)); }
        }

        public override string ToString()
        {
            return Text;
        }
    }

    internal abstract class Statement
    {
    }

    internal sealed class SimpleStatement : Statement
    {
        public List<Token> Tokens = new List<Token>();
    }

    internal sealed class IfStatement : Statement
    {
        public List<Token> Condition;
        public Statement Then;
        public Statement Else;
    }

    internal sealed class BlockStatement : Statement
    {
        public List<Statement> Body = new List<Statement>();
    }

    internal sealed class UseStatement : Statement
    {
        public string Database;
    }

    internal sealed class TSqlParser
    {
        /// <summary>
        /// WITH is not one of these words, and Continues keeps a SELECT that follows ')' only for
        /// INSERT, CREATE or ALTER. So a common table expression such as WITH x AS (SELECT 1)
        /// SELECT * FROM x is split into two statements here, where SQL Server reads it as one.
        /// </summary>
        private static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "ELSE", "BEGIN", "END", "USE", "CREATE", "ALTER", "DROP",
            "DECLARE", "SET", "EXEC", "EXECUTE", "PRINT", "TRUNCATE", "RETURN", "WHILE", "COMMIT", "ROLLBACK",
            "MERGE", "GO", "SAVE"
        };

        private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "FROM", "WHERE", "AND", "OR", "NOT", "NULL", "IS", "IN", "LIKE",
            "BETWEEN", "EXISTS", "AS", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "FULL", "CROSS", "ORDER", "GROUP",
            "BY", "HAVING", "UNION", "ALL", "DISTINCT", "TOP", "CASE", "WHEN", "THEN", "ELSE", "END", "INTO", "VALUES",
            "SET", "IF", "BEGIN", "DESC", "ASC", "ESCAPE", "WITH", "COLLATE", "CURRENT_TIMESTAMP", "DEFAULT", "EXCEPT",
            "INTERSECT", "TABLE", "PRIMARY", "KEY", "FOREIGN", "REFERENCES", "CONSTRAINT", "IDENTITY", "UNIQUE", "CHECK",
            "USE", "CREATE", "ALTER", "DROP", "OVER", "PERCENT"
        };

        private readonly List<Token> tokens;
        private int pos;

        private TSqlParser(List<Token> tokens)
        {
            this.tokens = tokens;
        }

        public static bool IsReserved(string word)
        {
            return Reserved.Contains(word);
        }

        public static List<Statement> Parse(string sql)
        {
            var parser = new TSqlParser(Tokenize(sql));
            var statements = new List<Statement>();
            while (parser.SkipSemicolons())
            {
                statements.Add(parser.ParseStatement());
            }
            return statements;
        }

        public static List<Token> Tokenize(string sql)
        {
            var list = new List<Token>();
            int i = 0;
            int n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n')
                    {
                        i++;
                    }
                }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int depth = 0;
                    do
                    {
                        if (i + 1 < n && sql[i] == '/' && sql[i + 1] == '*')
                        {
                            depth++;
                            i += 2;
                        }
                        else if (i + 1 < n && sql[i] == '*' && sql[i + 1] == '/')
                        {
                            depth--;
                            i += 2;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    while (depth > 0 && i < n);
                    if (depth > 0)
                    {
                        throw new SqlException("Missing end comment mark '*/'.", 113);
                    }
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    int start = c == '\'' ? i : i + 1;
                    list.Add(new Token(TokenKind.String, ReadQuoted(sql, start, '\'', '\'', out i)));
                }
                else if (c == '[')
                {
                    list.Add(new Token(TokenKind.Name, ReadQuoted(sql, i, '[', ']', out i)));
                }
                else if (c == '"')
                {
                    // Double-quoted text is always a Name here. SQL Server does the same only
                    // while QUOTED_IDENTIFIER is ON; with it OFF, SQL Server reads "..." as a
                    // string.
                    list.Add(new Token(TokenKind.Name, ReadQuoted(sql, i, '"', '"', out i)));
                }
                else if (c == '@')
                {
                    int start = i++;
                    while (i < n && (IsIdentChar(sql[i]) || sql[i] == '@'))
                    {
                        i++;
                    }
                    list.Add(new Token(TokenKind.Variable, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    int start = i;
                    if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                    {
                        i += 2;
                        while (i < n && Uri.IsHexDigit(sql[i]))
                        {
                            i++;
                        }
                    }
                    else
                    {
                        while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.'))
                        {
                            i++;
                        }
                        if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n
                            && (char.IsDigit(sql[i + 1]) || ((sql[i + 1] == '-' || sql[i + 1] == '+') && i + 2 < n && char.IsDigit(sql[i + 2]))))
                        {
                            i += 2;
                            while (i < n && char.IsDigit(sql[i]))
                            {
                                i++;
                            }
                        }
                    }
                    list.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    int start = i;
                    while (i < n && IsIdentChar(sql[i]))
                    {
                        i++;
                    }
                    string word = sql.Substring(start, i - start);
                    list.Add(word[0] == '#' ? new Token(TokenKind.Name, word) : new Token(TokenKind.Word, word));
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : string.Empty;
                    if (two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "!<" || two == "!>" || two == "||")
                    {
                        list.Add(new Token(TokenKind.Symbol, two));
                        i += 2;
                    }
                    else
                    {
                        list.Add(new Token(TokenKind.Symbol, c.ToString()));
                        i++;
                    }
                }
            }
            return list;
        }

        private static bool IsIdentChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#' || c == '@';
        }

        private static string ReadQuoted(string sql, int start, char open, char close, out int end)
        {
            var sb = new StringBuilder();
            int i = start + 1;
            while (i < sql.Length)
            {
                if (sql[i] == close)
                {
                    if (i + 1 < sql.Length && sql[i + 1] == close)
                    {
                        sb.Append(close);
                        i += 2;
                        continue;
                    }
                    end = i + 1;
                    return sb.ToString();
                }
                sb.Append(sql[i++]);
            }
            string rest = sql.Substring(start + 1);
            if (open == '\'')
            {
                throw new SqlException("Unclosed quotation mark after the character string '" + rest + "'.", 105);
            }
            throw new SqlException("Unclosed quotation mark before the character string '" + rest + "'.", 105);
        }

        private Token Peek(int offset = 0)
        {
            return pos + offset < tokens.Count ? tokens[pos + offset] : null;
        }

        private bool SkipSemicolons()
        {
            while (Peek() != null && Peek().IsSymbol(";"))
            {
                pos++;
            }
            return Peek() != null;
        }

        private static SqlException SyntaxError(Token near)
        {
            return new SqlException(near == null
                ? "Incorrect syntax near the end of the batch."
                : "Incorrect syntax near '" + near.Text + "'.", 102);
        }

        private Statement ParseStatement()
        {
            Token t = Peek();
            if (t.IsWord("IF"))
            {
                pos++;
                var statement = new IfStatement { Condition = ReadCondition() };
                if (!SkipSemicolons())
                {
                    throw SyntaxError(null);
                }
                statement.Then = ParseStatement();
                int save = pos;
                SkipSemicolons();
                if (Peek() != null && Peek().IsWord("ELSE"))
                {
                    pos++;
                    if (!SkipSemicolons())
                    {
                        throw SyntaxError(null);
                    }
                    statement.Else = ParseStatement();
                }
                else
                {
                    pos = save;
                }
                return statement;
            }
            if (t.IsWord("BEGIN") && !(Peek(1) != null && Peek(1).IsWord("TRAN", "TRANSACTION", "DISTRIBUTED")))
            {
                pos++;
                var block = new BlockStatement();
                while (true)
                {
                    if (!SkipSemicolons())
                    {
                        throw SyntaxError(null);
                    }
                    if (Peek().IsWord("END"))
                    {
                        pos++;
                        return block;
                    }
                    block.Body.Add(ParseStatement());
                }
            }
            if (t.IsWord("USE"))
            {
                pos++;
                Token name = Peek();
                if (name == null || (name.Kind != TokenKind.Word && name.Kind != TokenKind.Name))
                {
                    throw SyntaxError(name);
                }
                pos++;
                return new UseStatement { Database = name.Text };
            }
            if (t.IsWord("ELSE", "END") || t.Kind != TokenKind.Word && !t.IsSymbol("("))
            {
                throw SyntaxError(t);
            }
            // No WHILE statement is built. WHILE and its condition become one simple statement
            // that ends at the next statement keyword, and the loop body is parsed as a separate
            // statement after it. In SQL Server, WHILE owns its body and repeats it.
            return ReadSimple();
        }

        // The condition of an IF: everything up to the statement that the IF runs.
        private List<Token> ReadCondition()
        {
            var condition = new List<Token>();
            int depth = 0;
            int cases = 0;
            while (Peek() != null)
            {
                Token t = Peek();
                if (depth == 0 && cases == 0 && t.Kind == TokenKind.Word && StatementStarts.Contains(t.Text) && condition.Count > 0)
                {
                    break;
                }
                Track(t, ref depth, ref cases);
                condition.Add(t);
                pos++;
            }
            if (condition.Count == 0)
            {
                throw SyntaxError(Peek());
            }
            return condition;
        }

        private static void Track(Token t, ref int depth, ref int cases)
        {
            if (t.IsSymbol("("))
            {
                depth++;
            }
            else if (t.IsSymbol(")"))
            {
                depth--;
            }
            else if (t.IsWord("CASE"))
            {
                cases++;
            }
            else if (t.IsWord("END") && cases > 0)
            {
                cases--;
            }
        }

        private SimpleStatement ReadSimple()
        {
            var statement = new SimpleStatement();
            Token first = Peek();
            statement.Tokens.Add(first);
            pos++;
            int depth = first.IsSymbol("(") ? 1 : 0;
            int cases = 0;
            bool seenValues = false;
            bool seenSelect = false;
            bool seenSet = false;
            Token previous = first;
            while (Peek() != null)
            {
                Token t = Peek();
                if (depth == 0 && t.IsSymbol(";"))
                {
                    break;
                }
                if (depth == 0 && t.Kind == TokenKind.Word)
                {
                    if (t.IsWord("END") && cases == 0)
                    {
                        break;
                    }
                    if (t.IsWord("ELSE") && cases == 0)
                    {
                        break;
                    }
                    if (cases == 0 && StatementStarts.Contains(t.Text) && !t.IsWord("ELSE", "END")
                        && !Continues(first, t, previous, seenValues, ref seenSelect, ref seenSet))
                    {
                        break;
                    }
                    if (t.IsWord("VALUES"))
                    {
                        seenValues = true;
                    }
                }
                Track(t, ref depth, ref cases);
                statement.Tokens.Add(t);
                previous = t;
                pos++;
            }
            return statement;
        }

        // Whether a statement keyword met at the outer level still belongs to the statement begun by
        // first, as the SELECT of INSERT ... SELECT or the SET of UPDATE ... SET does.
        private static bool Continues(Token first, Token t, Token previous, bool seenValues, ref bool seenSelect, ref bool seenSet)
        {
            if (previous.IsWord("ON"))
            {
                return true;
            }
            if (t.IsWord("SELECT"))
            {
                if (previous.IsWord("UNION", "ALL", "EXCEPT", "INTERSECT") || previous.IsSymbol("("))
                {
                    return true;
                }
                if (first.IsWord("INSERT") && !seenValues && !seenSelect)
                {
                    seenSelect = true;
                    return true;
                }
                return first.IsWord("CREATE", "ALTER") && previous.IsWord("AS");
            }
            if (t.IsWord("SET"))
            {
                if ((first.IsWord("UPDATE") && !seenSet) || first.IsWord("ALTER"))
                {
                    seenSet = true;
                    return true;
                }
                return false;
            }
            if (t.IsWord("IF"))
            {
                return first.IsWord("DROP");
            }
            if (t.IsWord("DROP", "ALTER"))
            {
                return first.IsWord("ALTER");
            }
            return false;
        }
    }
}
