using System.Collections.Generic;
using System.Text;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    /// <summary>
    /// Defines static <see cref="CommandLineArgumentFormatter"/> delegates that may be used as an argument to a <see cref="CommandLineBuilder"/> instance.
    /// </summary>
    public static partial class CommandLineArgumentFormatters
    {
        /// <summary>
        /// The default formatter applied by all <see cref="CommandLineBuilder"/> instances upon creation.
        /// </summary>
        public static CommandLineArgumentFormatter Default = Format;

        /// <summary>
        /// A sample formatter that converts the command line string in to a format that might be used as the contents of a cmd.exe batch file.
        /// </summary>
        public static CommandLineArgumentFormatter BatchFile = FormatBatch;
        /// <summary>
        /// A sample formatter that converts the command line arguments in to a format that might be sent as a T-SQL command string.
        /// </summary>
        public static CommandLineArgumentFormatter Tsql = FormatTSql;

        /// <summary>
        /// Builds "name value value" with each value passed through the shared options' Backslash
        /// step. The free name "*" writes no name and no leading space before its first value.
        /// </summary>
        static string Format(string name, IEnumerable<string> values, ref object sharedState)
        {
            var sb = new StringBuilder();
            // The options object rides in the caller's ref state, so one instance is reused for
            // every argument of a single command string; the first call creates it.
            var state = sharedState as FormatterOptions ?? new FormatterOptions();
            sharedState = state;

            if (name != "*")
                sb.AppendFormat("{0}", name);
            var multiple = false;
            foreach (var value in values)
            {
                // Null values are dropped entirely, so they leave neither a value nor a separator
                // behind.
                if (value == null)
                    continue;

                // Under a named switch every value gets a leading space. Under "*" only the second
                // and later values do, because the builder already writes the space before each
                // argument.
                if (name != "*" || multiple)
                    sb.Append(" ");
                sb.Append(state.Backslash(value));
                multiple = true;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same output as Default, except the shared options are switched to batch mode first. The
        /// flag stays set on the shared state for the rest of the command string.
        /// </summary>
        static string FormatBatch(string name, IEnumerable<string> values, ref object sharedState)
        {
            var state = sharedState as FormatterOptions ?? new FormatterOptions();
            state.batchMode = true;
            sharedState = state;

            // Calls through the Default field rather than Format, so reassigning Default also
            // changes what BatchFile produces.
            return Default.Invoke(name, values, ref sharedState);
        }

        static string FormatTSql(string name, IEnumerable<string> values, ref object state)
        {
            var sb = new StringBuilder();

            if (name != "*")
            {
                sb.AppendLine();
                sb.Append('\t');

                // Move, RetryWrites and RetryReads collapse all their values into one parameter
                // instead of repeating the parameter once per value.
                if (ArgumentHelper.AnyMatch(CliOption.Move, name))
                {
                    sb.Append("@withmove = N'");
                    foreach (var value in values)
                    {
                        if (value == null)
                            continue;
                        // Single quotes are doubled so a value cannot close the N'...' literal.
                        // Each move value is also wrapped in double quotes.
                        sb.AppendFormat("\"{0}\" ", value.Replace("'", "''"));
                    }
                    // remove trailing space
                    sb.Length -= 1;
                    // close the quoted value
                    sb.Append("',");
                }
                else if (ArgumentHelper.AnyMatch(CliOption.RetryWrites, name))
                {
                    sb.Append("@retrywrites = N'");
                    foreach (var value in values)
                    {
                        if (value == null)
                            continue;
                        sb.AppendFormat("{0} ", value.Replace("'", "''"));
                    }
                    // remove trailing space
                    sb.Length -= 1;
                    // close the quoted value
                    sb.Append("',");
                }
                else if (ArgumentHelper.AnyMatch(CliOption.RetryReads, name))
                {
                    sb.Append("@retryreads = N'");
                    foreach (var value in values)
                    {
                        if (value == null)
                            continue;
                        sb.AppendFormat("{0} ", value.Replace("'", "''"));
                    }
                    // remove trailing space
                    sb.Length -= 1;
                    // close the quoted value
                    sb.Append("',");
                }
                else
                {
                    // "-backup" becomes "@backup". A name that starts with neither "-" nor "@"
                    // gets no parameter name written, leaving only " = N'...'" on the line.
                    if (name.StartsWith("-"))
                    {
                        name = "@" + name.Substring(1).ToLower();
                        sb.Append(name);
                    }
                    else if (name.StartsWith("@"))
                    {
                        name = name.ToLower();
                        sb.Append(name);
                    }
                    var multiple = false;
                    foreach (var value in values)
                    {
                        if (value == null)
                            continue;

                        var replaced_val = value.Replace("'", "''");
                        // A repeated value repeats the parameter, for example "-db a b" gives "@db
                        // = N'a'," and then "@db = N'b',".
                        if (multiple)
                        {
                            sb.AppendLine();
                            sb.Append('\t');
                            sb.Append(name.ToLower());
                        }
                        sb.AppendFormat(" = N'{0}',", replaced_val);
                        multiple = true;
                    } // end for each value

                    // handle the no parameter case
                    if (!multiple)
                        sb.Append(" = N'1',");
                } // end else
            } // end if !*

            return sb.ToString();
        }

        private sealed partial class FormatterOptions
        {
            public bool batchMode;
            int bc;
        }
    }
}
