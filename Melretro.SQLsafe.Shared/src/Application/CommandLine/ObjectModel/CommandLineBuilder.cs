using System.Collections.Generic;
using System.IO;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    /// <summary>
    /// Helps with concatenation of arguments in to a command string. 
    /// </summary>
    public sealed class CommandLineBuilder
    {
        /// <summary>
        /// Never null; both the constructor and the setter turn null into string.Empty.
        /// </summary>
        string executable;
        readonly CommandLineArgumentCollection arguments;
        CommandLineArgumentFormatter formatter;

        /// <summary>
        /// Constructs a new instance of the <see cref="CommandLineBuilder"/> class.
        /// </summary>
        public CommandLineBuilder()
            : this(string.Empty)
        { }
        /// <summary>
        /// Constructs a new instance of the <see cref="CommandLineBuilder"/> class.
        /// </summary>
        /// <param name="executable">The executable that begins each command string.</param>
        /// <remarks><paramref name="executable"/> is optional and may be string.Empty.</remarks>
        public CommandLineBuilder(string executable)
        {
            this.executable = executable ?? string.Empty;
            arguments = new CommandLineArgumentCollection();
            formatter = CommandLineArgumentFormatters.Default;
        }

        /// <summary>
        /// Gets or sets the formatter that determines the format of the command string.  The default is <see cref="CommandLineArgumentFormatters.Default"/>.
        /// </summary>
        public CommandLineArgumentFormatter Formatter { get { return formatter; } set { formatter = value ?? CommandLineArgumentFormatters.Default; } }
        /// <summary>
        /// Gets or sets the path and file name of the current executable.
        /// </summary>
        public string Executable { get { return executable; } set { executable = value ?? string.Empty; } }
        /// <summary>
        /// Gets the argument collection.
        /// </summary>
        public CommandLineArgumentCollection Arguments { get { return arguments; } }

        /// <summary>
        /// Returns the current argument collection as an array of strings.
        /// </summary>
        /// <returns>An array of <see cref="string"/> objects.</returns>
        public string[] ToArray()
        {
            // Flattens to switch followed by its values in collection order. "*" arguments
            // contribute only their values.
            var list = new List<string>();
            foreach (var arg in arguments)
            {
                if (arg.Name != "*")
                    list.Add(arg.Name);
                foreach (var value in arg.Values)
                    list.Add(value);
            }

            return list.ToArray();
        }
        /// <summary>
        /// Returns the command string, using the current <see cref="Formatter"/>.
        /// </summary>
        public override string ToString()
        {
            using (var sw = new StringWriter())
            {
                if (!string.IsNullOrEmpty(executable))
                    sw.Write(executable);

                // A single state object is threaded through every formatter call, so formatters
                // can share options across one command string. Each ToString call starts fresh.
                object state = null;
                foreach (var x in arguments)
                {
                    // A space is written before every argument, even when there is no executable,
                    // so output without an executable starts with a space.
                    sw.Write(" ");
                    sw.Write(formatter(x.Name, x.Values, ref state));
                }

                return sw.ToString();
            }
        }
    }
}
