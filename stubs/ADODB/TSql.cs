// Stand-in for SQL Server's dialect: adapts the T-SQL that the code (and the schema scripts) send to SQLite.
// Only these constructs are adapted: N'..' literals, [bracketed] names, string + next to a literal (-> ||),
// TOP n (-> LIMIT n, top level and in parenthesised subqueries), ISNULL (-> COALESCE),
// STUFF((SELECT ',' + x FROM ... FOR XML PATH('')), 1, 0, '') (-> group_concat, leading comma kept),
// DELETE without FROM, db.schema.table, schema prefixes (CHXD is the main file; views live in temp),
// IF COLUMNPROPERTY(OBJECT_ID('t'), 'c', 'ColumnId') IS NULL BEGIN ALTER TABLE t ADD ...; END,
// the Œ¿ separator, ? parameters (-> @p1, @p2...), and in CREATE TABLE the column types.
// GETDATE, CHARINDEX, LEFT, RIGHT and LEN are SQLite functions registered by the Connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ADODB
{
    internal static class TSql
    {
        // One statement to run; Column set: run it only when Table has no such column yet.
        internal sealed class Stmt
        {
            public string Sql, Table, Column;
        }

        internal static readonly string[] Schemas = { "CHXD", "dbo", "MD", "BOS", "HQ" };

        const RegexOptions I = RegexOptions.IgnoreCase;
        const RegexOptions IS = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex LitRx = new Regex("\u0001(\\d+)\u0001");
        static readonly Regex IfColRx = new Regex(@"\bIF\s+COLUMNPROPERTY\s*\(\s*OBJECT_ID\s*\([^)]*\)\s*,[^)]*\)\s*IS\s+NULL\s+BEGIN\s+ALTER\s+TABLE\s+([\w.]+)\s+ADD\s+(.*?)\s*;?\s*END\b\s*;?", IS);
        static readonly Regex StuffRx = new Regex(@"\bSTUFF\s*(\()\s*(\()\s*SELECT\s+", I);
        static readonly Regex TopRx = new Regex(@"\bSELECT\s+TOP\s+(\d+)\s+", I);
        static readonly Regex ThreeRx = new Regex(@"(?<![\w.])([A-Za-z_]\w*)\.([A-Za-z_]\w*)\.(?=[A-Za-z_])");
        static readonly Regex SchemaRx = new Regex(@"(?<![\w.])(CHXD|dbo|MD|BOS|HQ)\.([A-Za-z_]\w*)", I);

        // Adapts a batch and splits it into statements. views: names of the database's (temp) views;
        // attach receives "Db.Schema" for every db.schema.table name of another database.
        internal static List<Stmt> Translate(string text, string db, ICollection<string> views, ICollection<string> attach)
        {
            var lits = new List<string>();
            string s = Mask(text, lits).Replace("Œ¿", ";");
            s = IfColRx.Replace(s, m => ";" + string.Concat(SplitTop(m.Groups[2].Value, ',')
                .Select(c => "\u0002ALTER TABLE " + m.Groups[1].Value + " ADD COLUMN " + c.Trim() + ";")));
            s = Regex.Replace(s, "(?<!\\w)N(?=\u0001)", "");
            s = Regex.Replace(s, @"\[(\w+)\]", "$1");
            s = Stuff(s);
            s = Regex.Replace(s, "(\u0001\\s*)\\+", "$1||");
            s = Regex.Replace(s, "\\+(\\s*\u0001)", "||$1");
            s = Regex.Replace(s, @"\bISNULL\s*\(", "COALESCE(", I);
            s = ThreeRx.Replace(s, m =>
            {
                if (!IsSchema(m.Groups[2].Value) || IsSchema(m.Groups[1].Value)) return m.Value;
                if (m.Groups[1].Value.Equals(db, StringComparison.OrdinalIgnoreCase)) return m.Groups[2].Value + ".";
                attach.Add(m.Groups[1].Value + "." + m.Groups[2].Value);
                return m.Groups[1].Value + "_" + m.Groups[2].Value + ".";
            });
            s = SchemaRx.Replace(s, m => views.Contains(m.Groups[2].Value) ? "temp." + m.Groups[2].Value
                : m.Groups[1].Value.Equals("CHXD", StringComparison.OrdinalIgnoreCase) ? "main." + m.Groups[2].Value : m.Value);
            int p = 0;
            s = Regex.Replace(s, @"\?", m => "@p" + (++p));

            var list = new List<Stmt>();
            foreach (string piece in Regex.Split(s, @";|(?=\bCREATE\s+TABLE\b|\bINSERT\s+INTO\b)", I))
            {
                string t = piece.Trim();
                if (t.Length == 0) continue;
                var st = new Stmt();
                if (t[0] == '\u0002')
                {
                    t = t.Substring(1);
                    Match m = Regex.Match(t, @"^ALTER TABLE ([\w.]+) ADD COLUMN (\w+)");
                    st.Table = m.Groups[1].Value;
                    st.Column = m.Groups[2].Value;
                }
                t = Regex.Replace(t, @"^DELETE\s+(?!FROM\b)", "DELETE FROM ", I);
                t = Top(t);
                if (Regex.IsMatch(t, @"^CREATE\s+TABLE\b", I)) t = TableTypes(t);
                st.Sql = LitRx.Replace(t, m => lits[int.Parse(m.Groups[1].Value)]);
                list.Add(st);
            }
            return list;
        }

        internal static bool IsSchema(string name)
        {
            return Schemas.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        // Replaces each '...' literal with \u0001n\u0001 so that the rewrites never touch literal text; drops -- comments.
        static string Mask(string text, List<string> lits)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    while (i + 1 < text.Length && text[i + 1] != '\n') i++;
                    continue;
                }
                if (text[i] != '\'') { sb.Append(text[i]); continue; }
                int j = i + 1;
                while (j < text.Length && (text[j] != '\'' || (j + 1 < text.Length && text[j + 1] == '\''))) j += text[j] == '\'' ? 2 : 1;
                j = Math.Min(j, text.Length - 1);
                sb.Append('\u0001').Append(lits.Count).Append('\u0001');
                lits.Add(text.Substring(i, j - i + 1));
                i = j;
            }
            return sb.ToString();
        }

        static int Close(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')' && --depth == 0) return i;
            }
            return s.Length;
        }

        static List<string> SplitTop(string s, char sep)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')') depth--;
                else if (s[i] == sep && depth == 0) { parts.Add(s.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        // STUFF((SELECT list FROM ... FOR XML PATH('')), 1, 0, '') -> (SELECT group_concat(list, '') FROM ...)
        static string Stuff(string s)
        {
            Match m;
            while ((m = StuffRx.Match(s)).Success)
            {
                int inner = Close(s, m.Groups[2].Index), outer = Close(s, m.Groups[1].Index);
                string body = Regex.Replace(s.Substring(m.Index + m.Length, inner - m.Index - m.Length), @"\s*FOR\s+XML\s+PATH\s*\([^)]*\)\s*$", "", I);
                int from = Regex.Matches(body, @"\bFROM\b", I).Cast<Match>()
                    .First(f => body.Take(f.Index).Count(c => c == '(') == body.Take(f.Index).Count(c => c == ')')).Index;
                s = s.Substring(0, m.Index) + "(SELECT group_concat(" + body.Substring(0, from).Trim() + ", '') " + body.Substring(from) + ")"
                    + s.Substring(Math.Min(outer + 1, s.Length));
            }
            return s;
        }

        // SELECT TOP n ... -> SELECT ... LIMIT n, at the end of the statement or of the enclosing parentheses.
        static string Top(string s)
        {
            Match m;
            while ((m = TopRx.Match(s)).Success)
            {
                int k = m.Index - 1;
                while (k >= 0 && char.IsWhiteSpace(s[k])) k--;
                int end = k >= 0 && s[k] == '(' ? Close(s, k) : s.Length;
                s = s.Substring(0, end).TrimEnd() + " LIMIT " + m.Groups[1].Value + s.Substring(end);
                s = s.Substring(0, m.Index) + "SELECT " + s.Substring(m.Index + m.Length);
            }
            return s;
        }

        // Column types of CREATE TABLE. The declared type names keep what the Field values are typed after:
        // IDENTITY -> INTEGER PRIMARY KEY AUTOINCREMENT; DECIMAL/NUMERIC/MONEY -> DECIMAL_REAL etc. (REAL affinity,
        // so that money and quantity arithmetic never becomes integer division); REAL -> FLOAT (so that a "REAL"
        // type name always means an expression); (MAX) is dropped.
        static string TableTypes(string s)
        {
            s = Regex.Replace(s, @"\b(?:BIG|SMALL|TINY)?INT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(?:\s+NOT\s+NULL)?\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
            s = Regex.Replace(s, @"\(\s*MAX\s*\)", "", I);
            s = Regex.Replace(s, @"(?<=\w\s+)REAL\b", "FLOAT", I);
            return Regex.Replace(s, @"(?<=\w\s+)(DECIMAL|NUMERIC|MONEY)\b", "$1_REAL", I);
        }
    }
}
