// Part of the SQL Server stand-in (see Program.cs), used on machines without SQL Server.
// The small T-SQL to PostgreSQL rewrite applied to SQL text (batches and sp_executesql).
// Only what the product's own SQL text needs; stored procedure calls are not rewritten here.

using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Melretro.SQLsafe.Stubs.SqlServer
{
    internal static class SqlText
    {
        private static readonly Regex Use = new Regex(@"^\s*use\s+(\[[^\]]+\]|""[^""]+""|[\w$#]+)\s*;?", RegexOptions.IgnoreCase);
        private static readonly Regex GlobalVariable = new Regex(@"@@(\w+)");
        private static readonly Regex DatabasePrefix = new Regex(@"(""[^""]*""|\b\w+)\s*\.\s*(""dbo""|\bdbo\b|""sys""|\bsys\b)?\s*\.(?=\s*[""\w])", RegexOptions.IgnoreCase);
        private static readonly Regex DboPrefix = new Regex(@"(""dbo""|\bdbo)\s*\.", RegexOptions.IgnoreCase);
        private static readonly Regex NoLock = new Regex(@"\bwith\s*\(\s*nolock\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex NVarCharMax = new Regex(@"\bn?varchar\s*\(\s*max\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex NVarChar = new Regex(@"\bnvarchar\b", RegexOptions.IgnoreCase);
        private static readonly Regex DateDiff = new Regex(@"\bdatediff\s*\(\s*(\w+)\s*,", RegexOptions.IgnoreCase);
        private static readonly Regex DateAdd = new Regex(@"\bdateadd\s*\(\s*(\w+)\s*,", RegexOptions.IgnoreCase);
        private static readonly Regex SelectTop = new Regex(@"^(\s*(?:--[^\n]*\n\s*)*select\s+)top\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase);
        private static readonly Regex QueryHint = new Regex(@"\boption\s*\(\s*maxdop\s+\d+\s*\)\s*;?\s*$", RegexOptions.IgnoreCase);
        private const string ExecArgument = @"@\w+\s*=\s*N?'(?:[^']|'')*'";
        private static readonly Regex ExecOnly = new Regex(@"^\s*exec(?:ute)?\s+((?:(?:\[[^\]]+\]|""[^""]+""|[\w$#]+)?\s*\.\s*)*(?:\[[^\]]+\]|""[^""]+""|[\w$#]+))"
            + @"(\s+" + ExecArgument + @"(?:\s*,\s*" + ExecArgument + @")*)?\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Argument = new Regex(@"(@\w+)\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.IgnoreCase);

        /// <summary>
        /// The procedure a batch that is only "EXEC name [@p = literal, ...]" calls, brackets and
        /// quotes removed, with its named arguments (string literals) added to
        /// arguments; null for any other batch.
        /// </summary>
        public static string ExecProcedure(string sql, List<RpcParam> arguments)
        {
            var m = ExecOnly.Match(sql);
            if (!m.Success)
                return null;
            foreach (Match a in Argument.Matches(m.Groups[2].Value))
                arguments.Add(new RpcParam { Name = a.Groups[1].Value, Value = a.Groups[2].Value.Replace("''", "'"), Ordinal = arguments.Count });
            return Regex.Replace(m.Groups[1].Value, @"[\[\]""\s]", "");
        }

        /// <summary>Splits a leading "USE db" off the text; returns the database name or null.</summary>
        public static string SplitUse(ref string sql)
        {
            var m = Use.Match(sql);
            if (!m.Success)
                return null;
            sql = sql.Substring(m.Length);
            return m.Groups[1].Value.Trim('[', ']', '"');
        }

        /// <summary>
        /// [name] becomes "name"; @@NAME becomes sys.atat_name(); db.dbo.x, db..x and dbo.x become x,
        /// db.sys.x becomes sys.x;
        /// WITH (NOLOCK) is dropped; NVARCHAR(n) becomes varchar(n), (N)VARCHAR(MAX) text;
        /// DATEDIFF(part, a, b) becomes sys.datediff('part', a, b), DATEADD likewise sys.dateadd; a query
        /// SELECT TOP n ... takes LIMIT n at its end instead, and OPTION (MAXDOP n) is dropped. String
        /// literals and comments are left alone.
        /// </summary>
        public static string Translate(string sql)
        {
            sql = QueryHint.Replace(sql, "");
            var top = SelectTop.Match(sql);
            if (top.Success)
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[2].Value;
            var result = new StringBuilder();
            var code = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
                int end = -1;
                if (c == '\'')
                {
                    end = i + 1;
                    while (end < sql.Length && !(sql[end] == '\'' && (end + 1 >= sql.Length || sql[end + 1] != '\'')))
                        end += sql[end] == '\'' ? 2 : 1;
                    end = System.Math.Min(end + 1, sql.Length);
                }
                else if (c == '-' && next == '-')
                {
                    end = sql.IndexOf('\n', i);
                    end = end < 0 ? sql.Length : end;
                }
                else if (c == '/' && next == '*')
                {
                    end = sql.IndexOf("*/", i + 2);
                    end = end < 0 ? sql.Length : end + 2;
                }
                else if (c == '[')
                {
                    int close = sql.IndexOf(']', i);
                    if (close > 0)
                    {
                        code.Append('"').Append(sql, i + 1, close - i - 1).Append('"');
                        i = close + 1;
                        continue;
                    }
                }

                if (end < 0)
                {
                    code.Append(c);
                    i++;
                    continue;
                }
                result.Append(TranslateCode(code.ToString()));
                code.Clear();
                result.Append(sql, i, end - i);
                i = end;
            }
            result.Append(TranslateCode(code.ToString()));
            return result.ToString();
        }

        private static string TranslateCode(string s)
        {
            s = GlobalVariable.Replace(s, m => "sys.atat_" + m.Groups[1].Value.ToLowerInvariant() + "()");
            s = DatabasePrefix.Replace(s, m => m.Groups[2].Value.Trim('"').ToLowerInvariant() == "sys" ? "sys." : "");
            s = DboPrefix.Replace(s, "");
            s = NoLock.Replace(s, "");
            s = NVarCharMax.Replace(s, "text");
            s = NVarChar.Replace(s, "varchar");
            s = DateDiff.Replace(s, m => "sys.datediff('" + m.Groups[1].Value.ToLowerInvariant() + "',");
            s = DateAdd.Replace(s, m => "sys.dateadd('" + m.Groups[1].Value.ToLowerInvariant() + "',");
            return s;
        }
    }
}
