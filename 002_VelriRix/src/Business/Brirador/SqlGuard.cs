using System;
using System.Collections.Generic;
using System.Text;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// Syntax guard for the read path. It does not parse SQL. It walks the scripts with a lexer that
    /// understands quoted text, quoted identifiers, square brackets and comments, rejects a denylist of
    /// words anywhere in the script, and admits a table or view only after FROM or JOIN, spelled as
    /// <c>schema.name</c>.
    /// </summary>
    public static class SqlGuard
    {
        /// <summary>
        /// The message for a script that ends inside an open quote or a block comment.
        /// </summary>
        public const string UnterminatedMessage = "Unterminated string literal, quoted identifier or comment.";

        private static readonly HashSet<string> ForbiddenWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "INSERT", "UPDATE", "DELETE", "MERGE", "EXEC", "EXECUTE", "DROP", "ALTER", "CREATE", "GRANT",
            "REVOKE", "DENY", "TRUNCATE", "INTO", "OPENROWSET", "OPENQUERY", "OPENDATASOURCE", "OPENXML",
            "WAITFOR", "SHUTDOWN", "DBCC", "BACKUP", "RESTORE", "KILL", "RECONFIGURE", "BULK", "USE",
            "DECLARE", "SET", "COMMIT", "ROLLBACK", "BEGIN", "SAVE", "TRAN", "TRANSACTION",
            // T-SQL runs these after a SELECT without a semicolon between: reserved words that begin a statement that
            // is not a read (TRIGGER, of ENABLE and DISABLE TRIGGER), never a name in a SELECT.
            "ADD", "CHECKPOINT", "CLOSE", "DEALLOCATE", "DUMP", "LOAD", "OPEN", "RAISERROR", "REVERT", "SETUSER",
            "TRIGGER", "UPDATETEXT", "WRITETEXT",
        };

        /// <summary>Keywords that end the comma-separated FROM list a second source may follow.</summary>
        private static readonly HashSet<string> FromClauseTerminators = new HashSet<string>(StringComparer.Ordinal)
        {
            "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "OPTION", "WINDOW", "SELECT",
        };

        /// <summary>
        /// The one relation a statement may read that the table allowlist need not name.
        /// </summary>
        private static readonly string InformationSchemaColumns = CanonicalName("INFORMATION_SCHEMA", "COLUMNS");

        /// <summary>
        /// Refuses the script with a <see cref="ConnectorException"/> when anything above is violated.
        /// </summary>
        /// <param name="sql">The script to examine.</param>
        /// <param name="allowedTables">
        /// The table allowlist, as canonical <c>[schema].[name]</c> names. <c>null</c> allows no table
        /// besides the column catalog.
        /// </param>
        public static void Check(string sql, ICollection<string> allowedTables)
        {
            string refusal = Evaluate(sql, allowedTables);
            if (refusal != null)
            {
                throw new ConnectorException("policy", refusal);
            }
        }

        /// <summary>
        /// The same scan as <see cref="Check(string, ICollection{string})"/>, reporting a refusal as its
        /// message instead of throwing.
        /// </summary>
        /// <param name="sql">The script to examine.</param>
        /// <param name="allowedTables">
        /// The table allowlist, as canonical <c>[schema].[name]</c> names. <c>null</c> allows no table
        /// besides the column catalog.
        /// </param>
        /// <returns>The message a caller's script would be refused with, or <c>null</c> when it passes.</returns>
        public static string Evaluate(string sql, ICollection<string> allowedTables)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return "Empty SQL.";
            }

            string error;
            List<Token> tokens = Tokenize(sql, out error);
            if (tokens == null)
            {
                return error;
            }

            // A statement is the text at the start of the batch or after a semicolon; its first word must be SELECT.
            bool atStatementStart = true;
            bool sawStatement = false;
            foreach (Token token in tokens)
            {
                if (token.Is(';'))
                {
                    atStatementStart = true;
                    continue;
                }
                if (!atStatementStart)
                {
                    continue;
                }
                if (!token.IsWord("SELECT"))
                {
                    return "Only SELECT statements are allowed.";
                }
                atStatementStart = false;
                sawStatement = true;
            }

            if (!sawStatement)
            {
                return "Empty SQL.";
            }

            foreach (Token token in tokens)
            {
                if (token.Kind != TokenKind.Word)
                {
                    continue;
                }
                if (ForbiddenWords.Contains(token.Upper))
                {
                    return "Keyword " + token.Upper + " is not allowed.";
                }
                if (token.Upper.StartsWith("SP_", StringComparison.Ordinal)
                    || token.Upper.StartsWith("XP_", StringComparison.Ordinal))
                {
                    return "Procedure-style names (sp_, xp_) are not allowed.";
                }
            }

            // For each open parenthesis the stack holds the word before it, so a FROM inside TRIM(...) is not
            // read as a table source.
            Stack<string> subquery = new Stack<string>();
            for (int i = 0; i < tokens.Count; i++)
            {
                Token token = tokens[i];
                if (token.Is('('))
                {
                    subquery.Push(i > 0 && tokens[i - 1].Kind == TokenKind.Word ? tokens[i - 1].Upper : null);
                    continue;
                }
                if (token.Is(')'))
                {
                    if (subquery.Count > 0)
                    {
                        subquery.Pop();
                    }
                    continue;
                }
                if (token.Kind != TokenKind.Word)
                {
                    continue;
                }

                string refusal = null;
                if (token.Upper == "JOIN" || token.Upper == "APPLY")
                {
                    refusal = CheckTableSource(tokens, i + 1, allowedTables);
                }
                else if (token.Upper == "FROM")
                {
                    if (IsDistinctFrom(tokens, i) || (subquery.Count > 0 && subquery.Peek() == "TRIM"))
                    {
                        continue;
                    }
                    refusal = CheckTableSource(tokens, i + 1, allowedTables) ?? CheckCommaSeparatedSources(tokens, i + 1, allowedTables);
                }

                if (refusal != null)
                {
                    return refusal;
                }
            }

            return null;
        }

        /// <summary>
        /// Reduces a configured name to the canonical <c>[schema].[name]</c> form used in the allowlist.
        /// A one-part name is read as <c>dbo.name</c>.
        /// </summary>
        public static string NormalizeTableName(string configured)
        {
            if (string.IsNullOrWhiteSpace(configured))
            {
                return null;
            }
            string error;
            List<Token> tokens = Tokenize(configured, out error);
            if (tokens == null || tokens.Count == 0)
            {
                return null;
            }

            List<string> parts = new List<string>();
            int index = 0;
            if (!IsNamePart(tokens[0]))
            {
                return null;
            }
            parts.Add(tokens[0].Text);
            index++;

            while (index < tokens.Count && tokens[index].Is('.'))
            {
                index++;
                if (index < tokens.Count && IsNamePart(tokens[index]))
                {
                    parts.Add(tokens[index].Text);
                    index++;
                }
                else
                {
                    parts.Add(string.Empty);
                }
            }
            if (index != tokens.Count)
            {
                return null;
            }
            foreach (string part in parts)
            {
                if (part.Length == 0)
                {
                    return null;
                }
            }

            if (parts.Count == 1)
            {
                return CanonicalName("dbo", parts[0]);
            }
            if (parts.Count == 2)
            {
                return CanonicalName(parts[0], parts[1]);
            }
            return null;
        }

        private static string CanonicalName(string schema, string name)
        {
            return "[" + schema.ToLowerInvariant().Replace("]", "]]") + "].[" + name.ToLowerInvariant().Replace("]", "]]") + "]";
        }

        private static string CheckTableSource(List<Token> tokens, int start, ICollection<string> allowedTables)
        {
            if (start >= tokens.Count)
            {
                return "Missing object name after FROM/JOIN.";
            }
            Token first = tokens[start];
            if (first.Is('('))
            {
                // A derived table, or a parenthesised joined table whose first relation is checked like any other.
                Token inner = start + 1 < tokens.Count ? tokens[start + 1] : null;
                return inner == null || inner.IsWord("SELECT") || inner.IsWord("VALUES") ? null : CheckTableSource(tokens, start + 1, allowedTables);
            }
            if (!IsNamePart(first))
            {
                return "Only two-part names (schema.name) are allowed after FROM/JOIN.";
            }

            List<string> parts = new List<string> { first.Text };
            int index = start + 1;
            while (index < tokens.Count && tokens[index].Is('.'))
            {
                index++;
                if (index < tokens.Count && IsNamePart(tokens[index]))
                {
                    parts.Add(tokens[index].Text);
                    index++;
                }
                else
                {
                    // A dot with no name after it leaves an empty part, which is refused below.
                    parts.Add(string.Empty);
                }
            }

            if (index < tokens.Count && tokens[index].Kind == TokenKind.Other)
            {
                // A character outside T-SQL right after the name could hide a second relation.
                return "Unsupported character next to an object name; use [schema].[name].";
            }
            if (parts.Count > 2)
            {
                return "Three- and four-part names are not allowed.";
            }
            if (parts.Count < 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                return "Only two-part names (schema.name) are allowed after FROM/JOIN.";
            }

            string canonical = CanonicalName(parts[0], parts[1]);
            if (canonical == InformationSchemaColumns)
            {
                return null;
            }
            if (allowedTables != null && allowedTables.Contains(canonical))
            {
                return null;
            }
            return "Object " + parts[0] + "." + parts[1] + " is not on this connection's table allowlist.";
        }

        private static string CheckCommaSeparatedSources(List<Token> tokens, int start, ICollection<string> allowedTables)
        {
            int depth = 0;
            for (int i = start; i < tokens.Count; i++)
            {
                Token token = tokens[i];
                if (token.Is('('))
                {
                    depth++;
                    continue;
                }
                if (token.Is(')'))
                {
                    depth--;
                    if (depth < 0)
                    {
                        return null;
                    }
                    continue;
                }
                if (depth > 0)
                {
                    continue;
                }
                if (token.Is(';'))
                {
                    return null;
                }
                if (token.Kind == TokenKind.Word && EndsFromClause(tokens, i))
                {
                    return null;
                }
                if (token.Is(','))
                {
                    string refusal = CheckTableSource(tokens, i + 1, allowedTables);
                    if (refusal != null)
                    {
                        return refusal;
                    }
                }
            }
            return null;
        }

        private static bool EndsFromClause(List<Token> tokens, int index)
        {
            string upper = tokens[index].Upper;
            if (FromClauseTerminators.Contains(upper))
            {
                return true;
            }
            // FOR XML, FOR JSON and FOR BROWSE end the FROM clause.
            if (upper == "FOR" && index + 1 < tokens.Count && tokens[index + 1].Kind == TokenKind.Word)
            {
                string next = tokens[index + 1].Upper;
                return next == "XML" || next == "JSON" || next == "BROWSE";
            }
            return false;
        }

        /// <summary>The FROM of <c>IS DISTINCT FROM</c> or <c>IS NOT DISTINCT FROM</c> names no source.</summary>
        private static bool IsDistinctFrom(List<Token> tokens, int fromIndex)
        {
            return fromIndex >= 2
                && tokens[fromIndex - 1].IsWord("DISTINCT")
                && (tokens[fromIndex - 2].IsWord("IS") || tokens[fromIndex - 2].IsWord("NOT"));
        }

        // ---------- lexer ----------

        private sealed class Token
        {
            public TokenKind Kind;
            public string Text;
            public string Upper;

            public bool Is(char symbol)
            {
                return Kind == TokenKind.Symbol && Text.Length == 1 && Text[0] == symbol;
            }

            public bool IsWord(string upper)
            {
                return Kind == TokenKind.Word && Upper == upper;
            }
        }

        private enum TokenKind
        {
            Word,       // unquoted identifier or keyword; Text is the raw text, Upper is its uppercase form
            Delimited,  // [..] or ".."; Text is the unquoted content
            Literal,    // string literal '..' or N'..'; never an admissible name part
            Number,
            Variable,   // @name
            Symbol,     // one ASCII character
            Other,      // one character outside ASCII
        }

        private static bool IsNamePart(Token token)
        {
            return token.Kind == TokenKind.Word || token.Kind == TokenKind.Delimited;
        }

        /// <summary>
        /// Reads <paramref name="sql"/> into tokens. Comments are consumed here and never become tokens, and
        /// quoted text becomes a single token, which keeps their content out of the keyword scan. Returns
        /// <c>null</c> with <paramref name="error"/> set only for a script that ends inside a quote or a block
        /// comment, which fails closed.
        /// </summary>
        private static List<Token> Tokenize(string sql, out string error)
        {
            error = null;
            List<Token> tokens = new List<Token>();
            int i = 0;
            int n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    i += 2;
                    while (i < n && !IsLineBreak(sql[i]))
                    {
                        i++;
                    }
                    continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int depth = 1;
                    i += 2;
                    while (i < n && depth > 0)
                    {
                        if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*')
                        {
                            depth++;
                            i += 2;
                        }
                        else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/')
                        {
                            depth--;
                            i += 2;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    if (depth > 0)
                    {
                        error = UnterminatedMessage;
                        return null;
                    }
                    continue;
                }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char delimiter = c == '[' ? ']' : c; // '' and "" are doubled escapes in T-SQL
                    string content;
                    if (!ReadDelimited(sql, ref i, delimiter, out content))
                    {
                        error = UnterminatedMessage;
                        return null;
                    }
                    tokens.Add(new Token { Kind = c == '\'' ? TokenKind.Literal : TokenKind.Delimited, Text = content });
                    continue;
                }
                if (c == '@')
                {
                    int start = i++;
                    while (i < n && IsWordChar(sql[i]))
                    {
                        i++;
                    }
                    tokens.Add(new Token { Kind = TokenKind.Variable, Text = sql.Substring(start, i - start) });
                    continue;
                }
                if (IsAsciiLetter(c) || c == '_' || c == '#')
                {
                    int start = i++;
                    while (i < n && IsWordChar(sql[i]))
                    {
                        i++;
                    }
                    string word = sql.Substring(start, i - start);
                    if ((word == "N" || word == "n") && i < n && sql[i] == '\'')
                    {
                        string content;
                        if (!ReadDelimited(sql, ref i, '\'', out content))
                        {
                            error = UnterminatedMessage;
                            return null;
                        }
                        tokens.Add(new Token { Kind = TokenKind.Literal, Text = content });
                        continue;
                    }
                    tokens.Add(new Token { Kind = TokenKind.Word, Text = word, Upper = word.ToUpperInvariant() });
                    continue;
                }
                if (IsAsciiDigit(c) || (c == '.' && i + 1 < n && IsAsciiDigit(sql[i + 1])))
                {
                    int start = i;
                    i = ScanNumber(sql, i);
                    tokens.Add(new Token { Kind = TokenKind.Number, Text = sql.Substring(start, i - start) });
                    continue;
                }
                tokens.Add(new Token { Kind = c < 128 ? TokenKind.Symbol : TokenKind.Other, Text = c.ToString() });
                i++;
            }
            return tokens;
        }

        /// <summary>Reads a quoted run starting at the opening quote; a doubled close quote is one quote inside.</summary>
        private static bool ReadDelimited(string s, ref int i, char close, out string content)
        {
            StringBuilder sb = new StringBuilder();
            int j = i + 1;
            while (j < s.Length)
            {
                if (s[j] == close)
                {
                    if (j + 1 < s.Length && s[j + 1] == close)
                    {
                        sb.Append(close);
                        j += 2;
                        continue;
                    }
                    i = j + 1;
                    content = sb.ToString();
                    return true;
                }
                sb.Append(s[j]);
                j++;
            }
            content = null;
            return false;
        }

        /// <summary>Number literals only matter so that an exponent's sign is not read as an operator.</summary>
        private static int ScanNumber(string s, int i)
        {
            int n = s.Length;
            if (s[i] == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            {
                i += 2;
                while (i < n && IsHexDigit(s[i]))
                {
                    i++;
                }
                return i;
            }
            while (i < n && IsAsciiDigit(s[i]))
            {
                i++;
            }
            if (i < n && s[i] == '.')
            {
                i++;
                while (i < n && IsAsciiDigit(s[i]))
                {
                    i++;
                }
            }
            if (i < n && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i + 1 < n && (s[i] == '+' || s[i] == '-') && IsAsciiDigit(s[i + 1]))
                {
                    i++;
                }
                while (i < n && IsAsciiDigit(s[i]))
                {
                    i++;
                }
            }
            return i;
        }

        /// <summary>Line comments end where T-SQL ends them: at a carriage return or a line feed.</summary>
        private static bool IsLineBreak(char c)
        {
            return c == '\n' || c == '\r';
        }

        private static bool IsAsciiLetter(char c) { return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'); }
        private static bool IsAsciiDigit(char c) { return c >= '0' && c <= '9'; }
        private static bool IsHexDigit(char c) { return IsAsciiDigit(c) || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'); }
        private static bool IsWordChar(char c) { return IsAsciiLetter(c) || IsAsciiDigit(c) || c == '_' || c == '@' || c == '#' || c == '$'; }
    }
}
