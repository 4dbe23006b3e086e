// Stand-in for SQL Server (an ADO.NET provider over PostgreSQL), written for this project.
// TSqlRewriter turns the T-SQL that Entity Framework 4's SqlClient generator and the project's own
// raw SQL send into PostgreSQL. Self-contained on purpose (no Npgsql, no other file of the stand-in):
// the TDS listener links this file as it is.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Rewrites T-SQL into PostgreSQL: bracketed identifiers, EF identity inserts (RETURNING), DELETE/INSERT
    /// without FROM/INTO, TOP -> LIMIT, APPLY -> LATERAL, bit literals and casts, N'' strings, COUNT,
    /// date functions, CONVERT, NULL ordering of ORDER BY ... ASC/DESC (SQL Server sorts NULL lowest),
    /// stored-procedure calls. [Bracketed] names are lower-cased: tables and columns are expected lower-case in
    /// PostgreSQL. PostgreSQL's own syntax passes: "double-quoted" names keep their case, $$ bodies, E'' strings
    /// and array subscripts are left alone, and a batch starting with the line "-- PostgreSQL" is not touched.
    /// </summary>
    public static class TSqlRewriter
    {
        private enum K { Space, Comment, String, Ident, Word, Number, Param, Punct }

        private sealed class Tok
        {
            public K Kind;
            public string Text;
            public string Orig; // identifiers: the original spelling (case kept)

            public Tok(K kind, string text, string orig = null)
            {
                Kind = kind;
                Text = text;
                Orig = orig ?? text;
            }

            public override string ToString() { return Text; }
        }

        // ------------------------------------------------------------------ public API

        /// <summary>Rewrites a T-SQL batch into PostgreSQL.</summary>
        public static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;
            if (IsPostgreSqlBatch(sql))
                return sql;

            try
            {
                List<Tok> t = Tokenize(sql);
                FixDml(t);
                RewriteFunctions(t);
                RewriteApply(t);
                RewriteTop(t);
                RewriteNullOrdering(t);
                return Join(t, 0, t.Count);
            }
            catch (ArgumentException)
            {
                return sql; // malformed input: let the database report it
            }
            catch (IndexOutOfRangeException)
            {
                return sql;
            }
        }

        /// <summary>Marker for text that is PostgreSQL already: a batch whose first line is this comment passes unchanged.</summary>
        public const string PostgreSqlMarker = "-- PostgreSQL";

        private static bool IsPostgreSqlBatch(string sql)
        {
            string trimmed = sql.TrimStart();
            return trimmed.StartsWith(PostgreSqlMarker, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a stored-procedure call (name as T-SQL writes it: <c>[dbo].[spX]</c>, <c>dbo.spX</c>, <c>spX</c>)
        /// with its parameters in order into <c>SELECT * FROM "dbo"."spx"(@a, @b)</c>.
        /// </summary>
        public static string RewriteProcedureCall(string procedureName, IEnumerable<string> parameterNames)
        {
            var sb = new StringBuilder("SELECT * FROM ");
            sb.Append(QuoteName(procedureName));
            sb.Append('(');
            bool first = true;
            if (parameterNames != null)
            {
                foreach (string name in parameterNames)
                {
                    if (string.IsNullOrEmpty(name))
                        continue;
                    if (!first)
                        sb.Append(", ");
                    first = false;
                    sb.Append(name[0] == '@' || name[0] == ':' ? name : "@" + name);
                }
            }
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>Quotes a (possibly multi-part, possibly bracketed) T-SQL name the PostgreSQL way, lower-cased.</summary>
        public static string QuoteName(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            List<Tok> t = Tokenize(name.Trim());
            var parts = new List<string>();
            foreach (Tok tok in t)
            {
                if (tok.Kind == K.Ident)
                    parts.Add(tok.Text);
                else if (tok.Kind == K.Word)
                    parts.Add(Quote(tok.Text.ToLowerInvariant()));
            }
            return string.Join(".", parts.ToArray());
        }

        // ------------------------------------------------------------------ tokenizer

        private static bool IsIdentStart(char c) { return char.IsLetter(c) || c == '_' || c == '#'; }
        private static bool IsIdentPart(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@'; }

        private static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        private static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < n && char.IsWhiteSpace(s[i])) i++;
                    list.Add(new Tok(K.Space, s.Substring(start, i - start)));
                }
                else if (c == '-' && i + 1 < n && s[i + 1] == '-')
                {
                    while (i < n && s[i] != '\n' && s[i] != '\r') i++;
                    list.Add(new Tok(K.Comment, s.Substring(start, i - start)));
                }
                else if (c == '/' && i + 1 < n && s[i + 1] == '*')
                {
                    int depth = 0;
                    while (i < n)
                    {
                        if (i + 1 < n && s[i] == '/' && s[i + 1] == '*') { depth++; i += 2; }
                        else if (i + 1 < n && s[i] == '*' && s[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; }
                        else i++;
                    }
                    list.Add(new Tok(K.Comment, s.Substring(start, i - start)));
                }
                else if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'')
                {
                    i++; // drop the N prefix: PostgreSQL strings are Unicode anyway
                    list.Add(ReadString(s, ref i));
                }
                else if (c == '\'')
                {
                    list.Add(ReadString(s, ref i));
                }
                else if ((c == 'E' || c == 'e') && i + 1 < n && s[i + 1] == '\'' && (i == 0 || !IsIdentPart(s[i - 1])))
                {
                    // PostgreSQL escape string E'..\'..': opaque
                    i += 2;
                    while (i < n)
                    {
                        if (s[i] == '\\' && i + 1 < n) { i += 2; continue; }
                        if (s[i] == '\'')
                        {
                            if (i + 1 < n && s[i + 1] == '\'') { i += 2; continue; }
                            i++;
                            break;
                        }
                        i++;
                    }
                    list.Add(new Tok(K.String, s.Substring(start, i - start)));
                }
                else if (c == '$' && DollarTagLength(s, i) > 0)
                {
                    // PostgreSQL dollar quoting ($$..$$, $body$..$body$): opaque, function bodies are left alone
                    int tagLength = DollarTagLength(s, i);
                    string tag = s.Substring(i, tagLength);
                    int endTag = s.IndexOf(tag, i + tagLength, StringComparison.Ordinal);
                    i = endTag < 0 ? n : endTag + tagLength;
                    list.Add(new Tok(K.String, s.Substring(start, i - start)));
                }
                else if (c == '[' && i > 0 && (IsIdentPart(s[i - 1]) || s[i - 1] == ')' || s[i - 1] == ']'))
                {
                    // PostgreSQL array subscript (a[1], ARRAY[..]), not a T-SQL identifier
                    i++;
                    list.Add(new Tok(K.Punct, "["));
                }
                else if (c == '[')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (s[i] == ']')
                        {
                            if (i + 1 < n && s[i + 1] == ']') { sb.Append(']'); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    string orig = sb.ToString();
                    list.Add(new Tok(K.Ident, Quote(orig.ToLowerInvariant()), orig));
                }
                else if (c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (s[i] == '"')
                        {
                            if (i + 1 < n && s[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    // "quoted" identifiers keep their spelling (PostgreSQL's own scripts rely on it)
                    list.Add(new Tok(K.Ident, s.Substring(start, i - start), sb.ToString()));
                }
                else if (c == '@')
                {
                    i++;
                    if (i < n && s[i] == '@') i++;
                    while (i < n && IsIdentPart(s[i])) i++;
                    list.Add(new Tok(K.Param, s.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                    {
                        i += 2;
                        while (i < n && Uri.IsHexDigit(s[i])) i++;
                        string hex = s.Substring(start + 2, i - start - 2);
                        list.Add(new Tok(K.String, "'\\x" + hex + "'::bytea"));
                        continue;
                    }
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n &&
                        (char.IsDigit(s[i + 1]) || ((s[i + 1] == '+' || s[i + 1] == '-') && i + 2 < n && char.IsDigit(s[i + 2]))))
                    {
                        i += 2;
                        while (i < n && char.IsDigit(s[i])) i++;
                    }
                    list.Add(new Tok(K.Number, s.Substring(start, i - start)));
                }
                else if (IsIdentStart(c))
                {
                    while (i < n && IsIdentPart(s[i])) i++;
                    list.Add(new Tok(K.Word, s.Substring(start, i - start)));
                }
                else
                {
                    if (i + 1 < n)
                    {
                        string two = s.Substring(i, 2);
                        if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "!<" || two == "!>")
                        {
                            i += 2;
                            list.Add(new Tok(K.Punct, two == "!<" ? ">=" : two == "!>" ? "<=" : two));
                            continue;
                        }
                    }
                    i++;
                    list.Add(new Tok(K.Punct, c.ToString()));
                }
            }
            return list;
        }

        /// <summary>Length of a dollar-quote tag ($$ or $tag$) at i, 0 if there is none ($1 is a parameter).</summary>
        private static int DollarTagLength(string s, int i)
        {
            if (i > 0 && IsIdentPart(s[i - 1])) return 0;
            int j = i + 1;
            if (j < s.Length && (char.IsLetter(s[j]) || s[j] == '_'))
                while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
            return j < s.Length && s[j] == '$' ? j - i + 1 : 0;
        }

        private static Tok ReadString(string s, ref int i)
        {
            // s[i] == '\''
            int n = s.Length;
            var sb = new StringBuilder("'");
            i++;
            while (i < n)
            {
                if (s[i] == '\'')
                {
                    if (i + 1 < n && s[i + 1] == '\'') { sb.Append("''"); i += 2; continue; }
                    i++;
                    break;
                }
                sb.Append(s[i++]);
            }
            sb.Append('\'');
            return new Tok(K.String, sb.ToString());
        }

        // ------------------------------------------------------------------ token helpers

        private static bool Insignificant(Tok t) { return t.Kind == K.Space || t.Kind == K.Comment || t.Text.Length == 0; }

        private static int Next(List<Tok> t, int i)
        {
            for (int j = i + 1; j < t.Count; j++)
                if (!Insignificant(t[j])) return j;
            return t.Count;
        }

        private static int Prev(List<Tok> t, int i)
        {
            for (int j = i - 1; j >= 0; j--)
                if (!Insignificant(t[j])) return j;
            return -1;
        }

        private static bool IsWord(List<Tok> t, int i, string w)
        {
            return i >= 0 && i < t.Count && t[i].Kind == K.Word && string.Equals(t[i].Text, w, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWordIn(List<Tok> t, int i, params string[] words)
        {
            if (i < 0 || i >= t.Count || t[i].Kind != K.Word) return false;
            foreach (string w in words)
                if (string.Equals(t[i].Text, w, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool IsPunct(List<Tok> t, int i, string p)
        {
            return i >= 0 && i < t.Count && t[i].Kind == K.Punct && t[i].Text == p;
        }

        private static int MatchParen(List<Tok> t, int open)
        {
            int depth = 0;
            for (int j = open; j < t.Count; j++)
            {
                if (t[j].Kind != K.Punct) continue;
                if (t[j].Text == "(") depth++;
                else if (t[j].Text == ")") { depth--; if (depth == 0) return j; }
            }
            return -1;
        }

        private static string Join(List<Tok> t, int from, int to)
        {
            var sb = new StringBuilder();
            for (int j = from; j < to && j < t.Count; j++) sb.Append(t[j].Text);
            return sb.ToString();
        }

        private static string JoinTrim(List<Tok> t, int from, int to)
        {
            return Join(t, from, to).Trim();
        }

        /// <summary>Replaces t[from..to] (inclusive) by one token.</summary>
        private static void Replace(List<Tok> t, int from, int to, Tok with)
        {
            t.RemoveRange(from, to - from + 1);
            t.Insert(from, with);
        }

        private static Tok Raw(string text) { return new Tok(K.Word, text); }

        /// <summary>Splits the tokens between an opening parenthesis and its match at top-level commas.</summary>
        private static List<KeyValuePair<int, int>> SplitArgs(List<Tok> t, int open, int close)
        {
            var args = new List<KeyValuePair<int, int>>();
            int depth = 0, start = open + 1;
            for (int j = open + 1; j < close; j++)
            {
                if (t[j].Kind != K.Punct) continue;
                if (t[j].Text == "(") depth++;
                else if (t[j].Text == ")") depth--;
                else if (t[j].Text == "," && depth == 0)
                {
                    args.Add(new KeyValuePair<int, int>(start, j));
                    start = j + 1;
                }
            }
            args.Add(new KeyValuePair<int, int>(start, close));
            return args;
        }

        private static readonly string[] StatementStarters =
        {
            "INSERT", "UPDATE", "DELETE", "SELECT", "DECLARE", "IF", "WHILE", "BEGIN", "RETURN", "EXEC",
            "EXECUTE", "MERGE", "TRUNCATE", "CREATE", "ALTER", "DROP", "GRANT", "OPTION", "SET", "PRINT"
        };

        private static readonly string[] SetOperators = { "UNION", "EXCEPT", "INTERSECT" };

        // ------------------------------------------------------------------ DML: INSERT/DELETE, EF's identity insert

        private static void FixDml(List<Tok> t)
        {
            RemoveGeneratedKeysTable(t);
            RemoveDummyUpdateVariable(t);

            // EF: insert/update ... select [cols] from [t] where @@ROWCOUNT > 0 and ... -> ... returning cols
            for (int r = 0; r < t.Count; r++)
            {
                if (t[r].Kind == K.Param && string.Equals(t[r].Text, "@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
                {
                    if (ToReturning(t, r))
                        r = 0;
                }
            }

            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind != K.Word) continue;
                bool isDelete = IsWord(t, i, "DELETE");
                bool isInsert = IsWord(t, i, "INSERT");
                if (!isDelete && !isInsert) continue;
                int p = Prev(t, i);
                if (IsWordIn(t, p, "ON", "FOR", "AFTER", "BEFORE", "OF", "OR", "GRANT", "REVOKE") || IsPunct(t, p, ","))
                    continue; // ON DELETE CASCADE, triggers, permissions
                int nx = Next(t, i);
                if (nx >= t.Count) continue;
                if (IsWordIn(t, nx, "OR", "ON", "OF", "TO", "AND", "TRIGGER", "AS", "TOP")) continue;
                if (isDelete && !IsWord(t, nx, "FROM") && (t[nx].Kind == K.Ident || t[nx].Kind == K.Word))
                {
                    // DELETE t FROM t JOIN ... (T-SQL join form) cannot be expressed like this; leave it alone.
                    int after = SkipName(t, nx);
                    if (IsWord(t, after, "FROM")) continue;
                    t.Insert(i + 1, Raw(" FROM"));
                }
                else if (isInsert && !IsWord(t, nx, "INTO") && (t[nx].Kind == K.Ident || t[nx].Kind == K.Word))
                {
                    t.Insert(i + 1, Raw(" INTO"));
                }
            }
        }

        /// <summary>
        /// EF (keys that are not integer identities): "declare @generated_keys table(..)" and
        /// "output inserted.[Id] into @generated_keys" go; the final "select t.[..] from @generated_keys as g join ..
        /// where @@ROWCOUNT > 0" then becomes RETURNING like the identity form.
        /// </summary>
        private static void RemoveGeneratedKeysTable(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!IsWord(t, i, "DECLARE")) continue;
                int v = Next(t, i);
                if (v >= t.Count || t[v].Kind != K.Param || !string.Equals(t[v].Text, "@generated_keys", StringComparison.OrdinalIgnoreCase)) continue;
                int tbl = Next(t, v);
                if (!IsWord(t, tbl, "TABLE")) continue;
                int open = Next(t, tbl);
                int close = IsPunct(t, open, "(") ? MatchParen(t, open) : -1;
                if (close < 0) continue;
                int end = close;
                if (IsPunct(t, Next(t, close), ";")) end = Next(t, close);
                t.RemoveRange(i, end - i + 1);

                for (int j = i; j < t.Count; j++)
                {
                    if (!IsWord(t, j, "OUTPUT")) continue;
                    for (int k = j + 1; k < t.Count; k++)
                    {
                        if (t[k].Kind == K.Param && string.Equals(t[k].Text, "@generated_keys", StringComparison.OrdinalIgnoreCase) &&
                            IsWord(t, Prev(t, k), "INTO"))
                        {
                            t.RemoveRange(j, k - j + 1);
                            break;
                        }
                    }
                    break;
                }
                return;
            }
        }

        /// <summary>EF: "declare @p int update [t] set @p = 0 where ([Id] = @0) select .." -> "update "t" set "id" = "id" where .."</summary>
        private static void RemoveDummyUpdateVariable(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!IsWord(t, i, "DECLARE")) continue;
                int v = Next(t, i);
                int type = Next(t, v);
                if (v >= t.Count || t[v].Kind != K.Param || !IsWord(t, type, "INT")) continue;
                string variable = t[v].Text;
                // find "set @p = 0" and the first column of the WHERE that follows it
                int set = -1;
                for (int j = type + 1; j < t.Count; j++)
                    if (IsWord(t, j, "SET") && t[Next(t, j)].Kind == K.Param &&
                        string.Equals(t[Next(t, j)].Text, variable, StringComparison.OrdinalIgnoreCase)) { set = j; break; }
                if (set < 0) continue;
                int pv = Next(t, set), eq = Next(t, pv), zero = Next(t, eq);
                if (!IsPunct(t, eq, "=") || zero >= t.Count) continue;
                string column = null;
                for (int j = zero + 1; j < t.Count && column == null; j++)
                {
                    if (!IsWord(t, j, "WHERE")) continue;
                    for (int k = j + 1; k < t.Count; k++)
                        if (t[k].Kind == K.Ident) { column = t[k].Text; break; }
                }
                if (column == null) continue;
                Replace(t, pv, zero, Raw(column + " = " + column));
                int end = type;
                if (IsPunct(t, Next(t, type), ";")) end = Next(t, type);
                t.RemoveRange(i, end - i + 1);
                return;
            }
        }

        /// <summary>Skips a possibly dotted name starting at i; returns the index of the next significant token.</summary>
        private static int SkipName(List<Tok> t, int i)
        {
            int j = i;
            while (j < t.Count && (t[j].Kind == K.Ident || t[j].Kind == K.Word))
            {
                int nx = Next(t, j);
                if (IsPunct(t, nx, ".")) { j = Next(t, nx); continue; }
                return nx;
            }
            return j;
        }

        private static bool ToReturning(List<Tok> t, int r)
        {
            // Find the SELECT that owns @@ROWCOUNT (same depth, backwards).
            int depth = 0, sel = -1, from = -1;
            for (int j = r - 1; j >= 0; j--)
            {
                if (t[j].Kind == K.Punct)
                {
                    if (t[j].Text == ")") depth++;
                    else if (t[j].Text == "(") { depth--; if (depth < 0) return false; }
                    else if (t[j].Text == ";" && depth == 0) return false;
                }
                else if (depth == 0 && IsWord(t, j, "FROM") && from < 0) from = j;
                else if (depth == 0 && IsWord(t, j, "SELECT")) { sel = j; break; }
            }
            if (sel < 0 || from < 0) return false;

            // The statement before must be an INSERT, UPDATE or DELETE.
            int prev = Prev(t, sel);
            if (prev < 0) return false;
            bool dml = false;
            depth = 0;
            for (int j = prev; j >= 0; j--)
            {
                if (t[j].Kind == K.Punct)
                {
                    if (t[j].Text == ")") depth++;
                    else if (t[j].Text == "(") depth--;
                    else if (t[j].Text == ";" && depth == 0 && j != prev) break;
                }
                else if (t[j].Kind == K.Param && string.Equals(t[j].Text, "@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) break;
                else if (depth == 0 && IsWordIn(t, j, "INSERT", "UPDATE", "DELETE")) { dml = true; break; }
            }
            if (!dml) return false;

            // End of the SELECT statement.
            int end = StatementEnd(t, r, false);

            // Columns between SELECT and FROM, each aliased with its original spelling (EF reads them by name).
            var items = new List<string>();
            foreach (KeyValuePair<int, int> a in SplitArgs(t, sel, from))
            {
                int first = Next(t, a.Key - 1);
                // t.[Id] -> "id": RETURNING sees the target table only
                int dot = Next(t, first);
                if (first < a.Value && (t[first].Kind == K.Word || t[first].Kind == K.Ident) && IsPunct(t, dot, ".") &&
                    Next(t, dot) == Prev(t, a.Value) && t[Next(t, dot)].Kind == K.Ident)
                    first = Next(t, dot);
                string text = JoinTrim(t, first, a.Value);
                if (text.Length == 0) continue;
                int last = Prev(t, a.Value);
                bool hasAlias = false;
                int d = 0;
                for (int j = a.Key; j < a.Value; j++)
                {
                    if (IsPunct(t, j, "(")) d++;
                    else if (IsPunct(t, j, ")")) d--;
                    else if (d == 0 && IsWord(t, j, "AS")) hasAlias = true;
                }
                if (!hasAlias && last >= a.Key && (t[last].Kind == K.Ident || t[last].Kind == K.Word))
                    text += " AS " + Quote(t[last].Orig);
                items.Add(text);
            }

            bool semicolonAtEnd = IsPunct(t, end, ";");
            // Remove from just after the previous statement to the end of the SELECT (keep a closing ';').
            int removeFrom = prev + 1;
            if (IsPunct(t, prev, ";"))
            {
                removeFrom = prev;
            }
            int removeTo = end - 1; // end is ';' / ')' / next statement / t.Count
            t.RemoveRange(removeFrom, removeTo - removeFrom + 1);
            t.Insert(removeFrom, Raw("\nreturning " + string.Join(", ", items.ToArray()) + (semicolonAtEnd ? "" : "\n")));
            return true;
        }

        /// <summary>
        /// End (exclusive) of the statement or query level that contains index start: a ';' or unmatched ')' at
        /// depth 0, the start of a new statement, or (if stopAtSetOperator) UNION/EXCEPT/INTERSECT.
        /// </summary>
        private static int StatementEnd(List<Tok> t, int start, bool stopAtSetOperator)
        {
            int depth = 0, caseDepth = 0;
            for (int j = start + 1; j < t.Count; j++)
            {
                Tok k = t[j];
                if (k.Kind == K.Punct)
                {
                    if (k.Text == "(") depth++;
                    else if (k.Text == ")") { depth--; if (depth < 0) return j; }
                    else if (k.Text == ";" && depth == 0) return j;
                    continue;
                }
                if (k.Kind != K.Word || depth != 0) continue;
                if (IsWord(t, j, "CASE")) { caseDepth++; continue; }
                if (IsWord(t, j, "END"))
                {
                    if (caseDepth > 0) caseDepth--;
                    else return j;
                    continue;
                }
                if (IsWordIn(t, j, SetOperators))
                {
                    if (stopAtSetOperator) return j;
                    continue;
                }
                if (IsWordIn(t, j, StatementStarters))
                {
                    // SELECT after a set operator belongs to the same query
                    int p = Prev(t, j);
                    if (IsWord(t, j, "SELECT") && (IsWordIn(t, p, SetOperators) || IsWord(t, p, "ALL"))) continue;
                    return j;
                }
            }
            return t.Count;
        }

        // ------------------------------------------------------------------ functions, casts, literals

        private static void RewriteFunctions(List<Tok> t)
        {
            // Right to left: inner calls are rewritten before the calls around them.
            for (int i = t.Count - 1; i >= 0; i--)
            {
                if (i >= t.Count || t[i].Kind != K.Word) continue;
                string w = t[i].Text.ToUpperInvariant();
                int open = Next(t, i);
                bool call = IsPunct(t, open, "(");
                if (!call)
                {
                    continue;
                }
                int close = MatchParen(t, open);
                if (close < 0) continue;

                switch (w)
                {
                    case "CAST":
                        RewriteCast(t, i, open, close);
                        break;
                    case "CONVERT":
                        RewriteConvert(t, i, open, close);
                        break;
                    case "COUNT":
                        WrapCount(t, i, open, close);
                        break;
                    case "COUNT_BIG":
                        t[i] = Raw("COUNT");
                        break;
                    case "LEN":
                        // SQL Server's LEN leaves trailing spaces out of the count and
                        // PostgreSQL's length counts them, so LEN('ab  ') is 2 there and gives 4
                        // here.
                        t[i] = Raw("length");
                        break;
                    case "DATALENGTH":
                        // octet_length counts bytes in the database's encoding, while DATALENGTH
                        // of an nvarchar counts two bytes per UTF-16 unit. For N'abc', SQL Server
                        // gives 6 and a UTF-8 database gives 3 here.
                        t[i] = Raw("octet_length");
                        break;
                    case "ISNULL":
                        // COALESCE takes its result type from all its arguments, whereas SQL
                        // Server's ISNULL returns the type of its first argument. There, a
                        // replacement longer than a varchar(2) first argument is cut to two
                        // characters; here it is not.
                        t[i] = Raw("COALESCE");
                        break;
                    case "SYSDATETIME":
                        // localtimestamp (like now() below) is the start time of the current
                        // transaction and stays the same across its statements, unlike
                        // SYSDATETIME, which reads the clock again in each statement.
                        if (Next(t, open) == close) Replace(t, i, close, Raw("localtimestamp"));
                        break;
                    case "SYSUTCDATETIME":
                    case "GETUTCDATE":
                        if (Next(t, open) == close) Replace(t, i, close, Raw("(now() at time zone 'utc')"));
                        break;
                    case "SYSDATETIMEOFFSET":
                        if (Next(t, open) == close) Replace(t, i, close, Raw("now()"));
                        break;
                    case "NEWID":
                        if (Next(t, open) == close) Replace(t, i, close, Raw("gen_random_uuid()"));
                        break;
                    case "SCOPE_IDENTITY":
                        // lastval() is the value most recently taken from any sequence in the
                        // session, including one advanced by a trigger, while SCOPE_IDENTITY is
                        // limited to the identity inserted in the current scope.
                        if (Next(t, open) == close) Replace(t, i, close, Raw("lastval()"));
                        break;
                    case "DATEPART":
                        RewriteDatePart(t, i, open, close);
                        break;
                    case "DATEADD":
                        RewriteDateAdd(t, i, open, close);
                        break;
                    case "DATEDIFF":
                        RewriteDateDiff(t, i, open, close);
                        break;
                }
            }
        }

        private static void RewriteCast(List<Tok> t, int i, int open, int close)
        {
            int asIdx = -1, depth = 0;
            for (int j = open + 1; j < close; j++)
            {
                if (IsPunct(t, j, "(")) depth++;
                else if (IsPunct(t, j, ")")) depth--;
                else if (depth == 0 && IsWord(t, j, "AS")) asIdx = j;
            }
            if (asIdx < 0) return;

            string type = Join(t, asIdx + 1, close).Trim();
            string baseType = type;
            int paren = baseType.IndexOf('(');
            if (paren >= 0) baseType = baseType.Substring(0, paren);
            baseType = baseType.Trim().ToLowerInvariant();
            if (baseType.StartsWith("\"", StringComparison.Ordinal)) baseType = baseType.Trim('"');

            string inner = JoinTrim(t, open + 1, asIdx);
            if (baseType == "bit" && (inner == "1" || inner == "0"))
            {
                Replace(t, i, close, Raw(inner == "1" ? "TRUE" : "FALSE"));
                return;
            }
            string innerNoSpace = inner.Replace(" ", "").ToLowerInvariant();
            if ((baseType == "datetime2" || baseType == "datetime") &&
                (innerNoSpace == "sysdatetime()" || innerNoSpace == "localtimestamp"))
            {
                Replace(t, i, close, Raw("localtimestamp"));
                return;
            }

            string mapped = MapType(baseType, type);
            if (mapped != null)
            {
                t.RemoveRange(asIdx + 1, close - asIdx - 1);
                t.Insert(asIdx + 1, Raw(" " + mapped));
            }
        }

        private static readonly HashSet<string> TSqlTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bit", "tinyint", "smallint", "int", "bigint", "decimal", "numeric", "money", "smallmoney", "float", "real",
            "date", "time", "datetime", "datetime2", "smalldatetime", "datetimeoffset", "char", "varchar", "nchar",
            "nvarchar", "text", "ntext", "binary", "varbinary", "image", "uniqueidentifier", "xml", "sysname", "rowversion"
        };

        private static bool IsTSqlType(string baseType) { return TSqlTypes.Contains(baseType); }

        /// <summary>Maps a T-SQL type (as in CAST ... AS type) to PostgreSQL; null keeps it.</summary>
        private static string MapType(string baseType, string full)
        {
            switch (baseType)
            {
                case "bit": return "boolean";
                case "datetime":
                case "datetime2":
                // PostgreSQL's timestamp keeps microseconds, while SQL Server's datetime rounds to
                // steps of about 3 ms (.000, .003, .007), so the same value can compare
                // differently.
                case "smalldatetime": return "timestamp";
                // timestamptz stores the instant only and drops the offset the value was written
                // with, whereas SQL Server's datetimeoffset keeps that offset.
                case "datetimeoffset": return "timestamptz";
                case "nvarchar":
                case "varchar":
                case "nchar":
                case "char":
                case "ntext":
                case "text":
                case "sysname":
                // Any length is dropped with the type: CAST('abcdef' AS varchar(3)) gives 'abc' in
                // SQL Server but stays 'abcdef' as text here.
                case "xml": return "text";
                case "tinyint": return "smallint";
                case "uniqueidentifier": return "uuid";
                case "varbinary":
                case "binary":
                case "image":
                case "rowversion": return "bytea";
                case "money":
                case "smallmoney": return "numeric(19,4)";
                // In SQL Server, float(n) with n up to 24 is a real, but here every float becomes
                // double precision whatever its precision.
                case "float": return "double precision";
                default: return null;
            }
        }

        /// <summary>to_char/to_date formats of the CONVERT styles EF and the project use for dates.</summary>
        private static string DateStyleFormat(string style, out bool dateOnly)
        {
            dateOnly = false;
            switch (style)
            {
                case "102": dateOnly = true; return "YYYY.MM.DD";
                case "111": dateOnly = true; return "YYYY/MM/DD";
                case "112": dateOnly = true; return "YYYYMMDD";
                case "101": dateOnly = true; return "MM/DD/YYYY";
                case "103": dateOnly = true; return "DD/MM/YYYY";
                case "104": dateOnly = true; return "DD.MM.YYYY";
                case "110": dateOnly = true; return "MM-DD-YYYY";
                case "23": dateOnly = true; return "YYYY-MM-DD";
                case "108": return "HH24:MI:SS";
                case "20":
                case "120": return "YYYY-MM-DD HH24:MI:SS";
                case "21":
                case "25":
                case "121": return "YYYY-MM-DD HH24:MI:SS.MS";
                case "126":
                case "127": return "YYYY-MM-DD\"T\"HH24:MI:SS.MS";
                default: return null;
            }
        }

        /// <summary>CONVERT(type, expr[, style]) -> CAST(expr AS type), to_char / to_date / to_timestamp for date styles.</summary>
        private static void RewriteConvert(List<Tok> t, int i, int open, int close)
        {
            List<KeyValuePair<int, int>> args = SplitArgs(t, open, close);
            if (args.Count < 2 || args.Count > 3) return;
            string type = JoinTrim(t, args[0].Key, args[0].Value);
            string baseType = type;
            int paren = baseType.IndexOf('(');
            if (paren >= 0) baseType = baseType.Substring(0, paren);
            baseType = baseType.Trim().Trim('"').ToLowerInvariant();
            if (!IsTSqlType(baseType)) return; // e.g. PostgreSQL's convert(bytea, name, name)
            string mapped = MapType(baseType, type) ?? type;
            string expr = JoinTrim(t, args[1].Key, args[1].Value);
            string style = args.Count == 3 ? JoinTrim(t, args[2].Key, args[2].Value) : null;
            bool dateOnly = false;
            string format = style == null ? null : DateStyleFormat(style, out dateOnly);
            string text;
            // A style with no format above, or no style at all, gives a plain CAST. So
            // CONVERT(varchar, a datetime) yields PostgreSQL's ISO-like text where SQL Server's
            // default style writes the month name, as in 'Jan  1 2024 12:00AM'.
            if (format != null && mapped == "text")
                text = "to_char(" + expr + ", '" + format.Replace("'", "''") + "')";
            else if (format != null && (mapped == "timestamp" || baseType == "date"))
                text = dateOnly
                    ? "CAST(to_date(" + expr + ", '" + format.Replace("'", "''") + "') AS " + mapped + ")"
                    : "CAST(to_timestamp(" + expr + ", '" + format.Replace("'", "''") + "') AS " + mapped + ")";
            else
                text = "CAST(" + expr + " AS " + mapped + ")";
            Replace(t, i, close, Raw(text));
        }

        private static void WrapCount(List<Tok> t, int i, int open, int close)
        {
            // already CAST(COUNT(..) AS ..)?
            int p = Prev(t, i);
            if (IsPunct(t, p, "(") && IsWord(t, Prev(t, p), "CAST")) return;
            int end = close;
            int nx = Next(t, close);
            if (IsWord(t, nx, "OVER"))
            {
                int o = Next(t, nx);
                if (IsPunct(t, o, "("))
                {
                    int oc = MatchParen(t, o);
                    if (oc > 0) end = oc;
                }
            }
            t.Insert(end + 1, Raw(" AS int)"));
            t.Insert(i, Raw("CAST("));
        }

        private static string DatePartUnit(string unit)
        {
            switch (unit.Trim().Trim('"').ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "year";
                case "quarter": case "qq": case "q": return "quarter";
                case "month": case "mm": case "m": return "month";
                case "dayofyear": case "dy": case "y": return "doy";
                case "day": case "dd": case "d": return "day";
                case "week": case "wk": case "ww": return "week";
                case "weekday": case "dw": return "dow";
                case "hour": case "hh": return "hour";
                case "minute": case "mi": case "n": return "minute";
                case "second": case "ss": case "s": return "second";
                case "millisecond": case "ms": return "millisecond";
                default: return null;
            }
        }

        private static void RewriteDatePart(List<Tok> t, int i, int open, int close)
        {
            List<KeyValuePair<int, int>> args = SplitArgs(t, open, close);
            if (args.Count != 2) return;
            string unit = DatePartUnit(JoinTrim(t, args[0].Key, args[0].Value));
            if (unit == null) return;
            string x = JoinTrim(t, args[1].Key, args[1].Value);
            // PostgreSQL's date_part('week') is the ISO week number, while SQL Server's
            // DATEPART(week) counts from January 1: for 2021-01-01 SQL Server gives 1 and this
            // gives 53.
            string text;
            // Adding 1 to PostgreSQL's dow (Sunday 0) numbers Sunday as 1 always, which matches
            // SQL Server only under SET DATEFIRST 7. SQL Server's weekday follows whatever
            // DATEFIRST is set.
            if (unit == "dow") text = "(CAST(date_part('dow', " + x + ") AS int) + 1)";
            else if (unit == "second") text = "CAST(floor(date_part('second', " + x + ")) AS int)";
            else if (unit == "millisecond") text = "(CAST(floor(date_part('milliseconds', " + x + ")) AS int) % 1000)";
            else text = "CAST(date_part('" + unit + "', " + x + ") AS int)";
            Replace(t, i, close, Raw(text));
        }

        private static void RewriteDateAdd(List<Tok> t, int i, int open, int close)
        {
            List<KeyValuePair<int, int>> args = SplitArgs(t, open, close);
            if (args.Count != 3) return;
            string unit = DatePartUnit(JoinTrim(t, args[0].Key, args[0].Value));
            if (unit == null || unit == "dow" || unit == "doy") unit = unit == null ? null : "day";
            if (unit == null) return;
            string n = JoinTrim(t, args[1].Key, args[1].Value);
            string x = JoinTrim(t, args[2].Key, args[2].Value);
            string interval = unit == "quarter" ? "interval '3 month'" : "interval '1 " + unit + "'";
            // SQL Server truncates a fractional count toward zero, so DATEADD(day, 1.5, x) adds
            // one day there, but here it multiplies the interval and adds 36 hours.
            Replace(t, i, close, Raw("(" + x + " + (" + n + ") * " + interval + ")"));
        }

        private static void RewriteDateDiff(List<Tok> t, int i, int open, int close)
        {
            List<KeyValuePair<int, int>> args = SplitArgs(t, open, close);
            if (args.Count != 3) return;
            string unit = DatePartUnit(JoinTrim(t, args[0].Key, args[0].Value));
            if (unit == null) return;
            string a = JoinTrim(t, args[1].Key, args[1].Value);
            string b = JoinTrim(t, args[2].Key, args[2].Value);
            string years = "(date_part('year', " + b + ") - date_part('year', " + a + "))";
            string text;
            switch (unit)
            {
                case "year": text = "CAST(" + years + " AS int)"; break;
                case "quarter":
                    text = "CAST(" + years + " * 4 + (date_part('quarter', " + b + ") - date_part('quarter', " + a + ")) AS int)";
                    break;
                case "month":
                    text = "CAST(" + years + " * 12 + (date_part('month', " + b + ") - date_part('month', " + a + ")) AS int)";
                    break;
                case "day":
                case "doy":
                case "dow":
                    text = "(CAST(" + b + " AS date) - CAST(" + a + " AS date))";
                    break;
                case "week":
                    text = "CAST(floor((CAST(" + b + " AS date) - CAST(" + a + " AS date) + CAST(date_part('dow', CAST(" + a +
                           " AS date)) AS int)) / 7.0) AS int)";
                    break;
                case "hour":
                case "minute":
                case "second":
                {
                    int div = unit == "hour" ? 3600 : unit == "minute" ? 60 : 1;
                    text = "CAST(floor(date_part('epoch', date_trunc('" + unit + "', CAST(" + b + " AS timestamp)) - date_trunc('" + unit +
                           "', CAST(" + a + " AS timestamp))) / " + div.ToString(CultureInfo.InvariantCulture) + ") AS int)";
                    break;
                }
                case "millisecond":
                    text = "CAST(floor(date_part('epoch', date_trunc('milliseconds', CAST(" + b +
                           " AS timestamp)) - date_trunc('milliseconds', CAST(" + a + " AS timestamp))) * 1000) AS int)";
                    break;
                default: return;
            }
            Replace(t, i, close, Raw(text));
        }

        // ------------------------------------------------------------------ APPLY -> LATERAL

        private static readonly string[] NotAnAlias =
        {
            "WHERE", "ON", "ORDER", "GROUP", "HAVING", "OUTER", "CROSS", "INNER", "LEFT", "RIGHT", "FULL", "JOIN",
            "UNION", "EXCEPT", "INTERSECT", "LIMIT", "WITH"
        };

        private static void RewriteApply(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                bool outer = IsWord(t, i, "OUTER"), cross = IsWord(t, i, "CROSS");
                if (!outer && !cross) continue;
                int a = Next(t, i);
                if (!IsWord(t, a, "APPLY")) continue;

                t[i] = Raw(outer ? "LEFT JOIN" : "CROSS JOIN");
                t[a] = Raw("LATERAL");
                if (cross) continue;

                // find the end of the applied item and its alias
                int item = Next(t, a);
                int end;
                if (IsPunct(t, item, "("))
                {
                    end = MatchParen(t, item);
                }
                else
                {
                    int afterName = SkipName(t, item);
                    end = Prev(t, afterName);
                    if (IsPunct(t, afterName, "(")) end = MatchParen(t, afterName);
                }
                if (end < 0) continue;
                int al = Next(t, end);
                if (IsWord(t, al, "AS")) al = Next(t, al);
                if (al < t.Count && (t[al].Kind == K.Ident || (t[al].Kind == K.Word && !IsWordIn(t, al, NotAnAlias))))
                    end = al;
                t.Insert(end + 1, Raw(" ON TRUE"));
            }
        }

        // ------------------------------------------------------------------ TOP -> LIMIT

        private static void RewriteTop(List<Tok> t)
        {
            bool again = true;
            while (again)
            {
                again = false;
                for (int i = 0; i < t.Count; i++)
                {
                    if (!IsWord(t, i, "TOP")) continue;
                    int p = Prev(t, i);
                    int sel = p;
                    if (IsWordIn(t, p, "DISTINCT", "ALL")) sel = Prev(t, p);
                    if (!IsWord(t, sel, "SELECT")) continue;

                    int x = Next(t, i);
                    if (x >= t.Count) continue;
                    int xEnd;
                    string limit;
                    if (IsPunct(t, x, "("))
                    {
                        xEnd = MatchParen(t, x);
                        if (xEnd < 0) continue;
                        limit = JoinTrim(t, x + 1, xEnd);
                        bool simple = true;
                        for (int j = x + 1; j < xEnd; j++)
                            if (!Insignificant(t[j]) && t[j].Kind != K.Number && t[j].Kind != K.Param) simple = false;
                        if (!simple) limit = "(" + limit + ")";
                    }
                    else if (t[x].Kind == K.Number || t[x].Kind == K.Param)
                    {
                        xEnd = x;
                        limit = t[x].Text;
                    }
                    else continue;

                    int after = Next(t, xEnd);
                    if (IsWord(t, after, "PERCENT")) continue; // cannot be expressed with LIMIT
                    // WITH TIES is removed along with TOP, so LIMIT returns exactly n rows,
                    // whereas SQL Server also returns the rows that tie with the last one in the
                    // ORDER BY.
                    if (IsWord(t, after, "WITH") && IsWord(t, Next(t, after), "TIES"))
                        xEnd = Next(t, after);

                    // remove "TOP (n)" (and its trailing space)
                    int removeTo = xEnd;
                    if (removeTo + 1 < t.Count && t[removeTo + 1].Kind == K.Space) removeTo++;
                    t.RemoveRange(i, removeTo - i + 1);

                    int end = StatementEnd(t, sel, true);
                    bool wrap = IsWordIn(t, end, SetOperators);
                    int before = Prev(t, sel);
                    if (IsWord(t, before, "ALL")) before = Prev(t, before);
                    if (IsWordIn(t, before, SetOperators)) wrap = true;

                    // insert before trailing whitespace of the level
                    int at = end;
                    while (at - 1 > sel && Insignificant(t[at - 1])) at--;
                    t.Insert(at, Raw(" LIMIT " + limit + (wrap ? ")" : "")));
                    if (wrap) t.Insert(sel, Raw("("));
                    again = true;
                    break;
                }
            }
        }

        // ------------------------------------------------------------------ ORDER BY ... ASC/DESC: SQL Server's NULL order

        private static void RewriteNullOrdering(List<Tok> t)
        {
            for (int i = t.Count - 1; i >= 0; i--)
            {
                bool asc = IsWord(t, i, "ASC"), desc = IsWord(t, i, "DESC");
                // Only items written with ASC or DESC get a NULLS clause. A bare ORDER BY x keeps
                // PostgreSQL's ascending default with NULLs last, while SQL Server puts them
                // first.
                if (!asc && !desc) continue;
                if (IsWord(t, Next(t, i), "NULLS")) continue;
                if (!InOrderBy(t, i)) continue;
                t.Insert(i + 1, Raw(asc ? " NULLS FIRST" : " NULLS LAST"));
            }
        }

        private static bool InOrderBy(List<Tok> t, int i)
        {
            int depth = 0;
            for (int j = i - 1; j >= 0; j--)
            {
                if (t[j].Kind == K.Punct)
                {
                    if (t[j].Text == ")") depth++;
                    else if (t[j].Text == "(") { depth--; if (depth < 0) return false; }
                    else if (t[j].Text == ";" && depth == 0) return false;
                    continue;
                }
                if (depth != 0 || t[j].Kind != K.Word) continue;
                if (IsWord(t, j, "BY") && IsWord(t, Prev(t, j), "ORDER")) return true;
                if (IsWordIn(t, j, "SELECT", "FROM", "WHERE", "ON", "CREATE", "TABLE", "KEY", "CONSTRAINT", "INDEX")) return false;
            }
            return false;
        }
    }
}
