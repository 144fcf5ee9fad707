using System.Text;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    public static partial class CommandLineArgumentFormatters
    {
        private sealed partial class FormatterOptions
        {
            /// <summary>Characters cmd.exe treats specially outside quotes.</summary>
            const string BatchSpecials = "^&|<>()";

            /// <summary>
            /// Quotes and escapes a value so that <see cref="CommandLineParser.Split"/> gives it back: a value
            /// with blanks or quotes (or, in batch mode, cmd.exe specials) is quoted, a literal quote becomes
            /// \", and the backslashes before a quote are doubled. In batch mode % is doubled, and after an
            /// odd number of literal quotes (counted over the whole command line, where cmd.exe believes
            /// the quoting has ended) the cmd.exe specials get a caret, which the parser removes again.
            /// </summary>
            public string Backslash(string value)
            {
                if (value.Length == 0)
                    return "\"\"";

                bool quote = value.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0
                    || (batchMode && value.IndexOfAny(BatchSpecials.ToCharArray()) >= 0);

                var sb = new StringBuilder(value.Length + 8);
                if (quote)
                    sb.Append('"');

                int slashes = 0;
                foreach (char c in value)
                {
                    if (c == '\\')
                    {
                        slashes++;
                        continue;
                    }

                    if (c == '"')
                    {
                        sb.Append('\\', slashes * 2 + 1);
                        sb.Append('"');
                        slashes = 0;
                        bc++;
                        continue;
                    }

                    if (slashes > 0)
                    {
                        sb.Append('\\', slashes);
                        slashes = 0;
                    }

                    if (batchMode)
                    {
                        if (c == '%')
                            sb.Append('%');
                        else if (bc % 2 != 0 && BatchSpecials.IndexOf(c) >= 0)
                            sb.Append('^');
                    }
                    sb.Append(c);
                }

                if (quote)
                {
                    sb.Append('\\', slashes * 2);
                    sb.Append('"');
                }
                else
                    sb.Append('\\', slashes);

                return sb.ToString();
            }
        }
    }
}
