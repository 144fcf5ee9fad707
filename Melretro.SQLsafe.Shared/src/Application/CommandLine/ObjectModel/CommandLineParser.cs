using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    /// <summary>
    /// Parses a command string in to an argument collection and validates the results. This type is serializable.
    /// </summary>
    [Serializable]
    public sealed class CommandLineParser
    {
        /// <summary>
        /// Tokens are keyed by Name using the comparer chosen at construction, so duplicate names
        /// differing only by case collide when matching is case-insensitive.
        /// </summary>
        [Serializable]
        sealed class TokenCollection : KeyedCollection<string, CommandLineArgumentToken>
        {
            public TokenCollection(IEqualityComparer<string> comparer)
                : base(comparer)
            { }

            protected override string GetKeyForItem(CommandLineArgumentToken item)
            {
                return item.Name;
            }
        }

        readonly char switchChar;
        readonly bool caseSensitive;
        readonly TokenCollection tokenCollection;
        bool ignoreInvalidArguments;

        /// <summary>
        /// Constructs a new instance of the <see cref="CommandLineParser"/> class.
        /// </summary>
        /// <param name="switchChar">Character that identifies the start of a new argument and specifying a value of either '-' (dash) or '/' (slash).</param>
        /// <param name="caseSensitive"><b>true</b> to use case-sensitivity in argument matching; otherwise, <b>false</b>.</param>
        public CommandLineParser(char switchChar, bool caseSensitive)
        {
            this.switchChar = switchChar;
            this.caseSensitive = caseSensitive;
            // KeyedCollection doesn't support changing comparers at runtime - hence the case sensitivity must be defined during construction.
            this.tokenCollection = caseSensitive
                ? new TokenCollection(StringComparer.CurrentCulture)
                : new TokenCollection(StringComparer.CurrentCultureIgnoreCase);
        }
        /// <summary>
        /// Constructs a new instance of the <see cref="CommandLineParser"/> class using the specified arguments and constructed <see cref="CommandLineParser"/> objects.
        /// </summary>
        /// <param name="switchChar">Character that identifies the start of a new argument and specifying a value of either '-' (dash) or '/' (slash).</param>
        /// <param name="caseSensitive"><b>true</b> to use case-sensitivity in argument matching; otherwise, <b>false</b>.</param>
        /// <param name="parsers">A parameter list of <see cref="CommandLineParser"/> objects to aggregate.</param>
        /// <exception cref="ArgumentNullException">An element of <paramref name="parsers"/> is a null reference.</exception>
        public CommandLineParser(char switchChar, bool caseSensitive, params CommandLineParser[] parsers)
            : this(switchChar, caseSensitive)
        {
            // Later parsers override earlier ones on name clashes, because Define replaces
            // existing tokens.
            if (parsers != null)
                foreach (var parser in parsers)
                    Define(parser);
        }
        /// <summary>
        /// Constructs a new instance of the <see cref="CommandLineParser"/> class using the specified arguments and constructed <see cref="CommandLineParser"/> objects.
        /// </summary>
        /// <param name="switchChar">Character that identifies the start of a new argument and specifying a value of either '-' (dash) or '/' (slash).</param>
        /// <param name="caseSensitive"><b>true</b> to use case-sensitivity in argument matching; otherwise, <b>false</b>.</param>
        /// <param name="parsers">An array of <see cref="CommandLineParser"/> objects to aggregate.</param>
        /// <param name="arguments">A parameter list of <see cref="CommandLineArgumentToken"/> arguments that compose the structure of the command string.</param>
        /// <exception cref="ArgumentNullException">An element of <paramref name="parsers"/> or <paramref name="arguments"/> is a null reference.</exception>
        public CommandLineParser(char switchChar, bool caseSensitive, CommandLineParser[] parsers, CommandLineArgumentToken[] arguments)
            : this(switchChar, caseSensitive, arguments, (IEnumerable<CommandLineParser>)parsers)
        { }
        /// <summary>
        /// Constructs a new instance of the <see cref="CommandLineParser"/> class using the specified arguments and constructed <see cref="CommandLineParser"/> objects.
        /// </summary>
        /// <param name="switchChar">Character that identifies the start of a new argument and specifying a value of either '-' (dash) or '/' (slash).</param>
        /// <param name="caseSensitive"><b>true</b> to use case-sensitivity in argument matching; otherwise, <b>false</b>.</param>
        /// <param name="parsers">A collection of <see cref="CommandLineParser"/> objects to aggregate.</param>
        /// <param name="arguments">A parameter list of <see cref="CommandLineArgumentToken"/> arguments that compose the structure of the command string.</param>
        /// <exception cref="ArgumentNullException">An element of <paramref name="parsers"/> or <paramref name="arguments"/> is a null reference.</exception>
        public CommandLineParser(char switchChar, bool caseSensitive, CommandLineArgumentToken[] arguments, IEnumerable<CommandLineParser> parsers)
            : this(switchChar, caseSensitive, arguments)
        {
            // Explicit arguments are defined first, so a parser that defines the same name
            // replaces them.
            if (parsers != null)
            {
                foreach (var parser in parsers)
                    Define(parser);
            }
        }
        /// <summary>
        /// Constructs a new instance of the <see cref="CommandLineParser"/> class using the specified arguments.
        /// </summary>
        /// <param name="switchChar">Character that identifies the start of a new argument and specifying a value of either '-' (dash) or '/' (slash).</param>
        /// <param name="caseSensitive"><b>true</b> to use case-sensitivity in argument matching; otherwise, <b>false</b>.</param>
        /// <param name="arguments">A parameter list of <see cref="CommandLineArgumentToken"/> objects.</param>
        /// <exception cref="ArgumentNullException">An element of <paramref name="arguments"/> is a null reference.</exception>
        public CommandLineParser(char switchChar, bool caseSensitive, params CommandLineArgumentToken[] arguments)
            : this(switchChar, caseSensitive)
        {
            if (arguments != null)
                foreach (var arg in arguments)
                    Define(arg);
        }

        /// <summary>
        /// Gets the switch character.
        /// </summary>
        public char SwitchCharacter { get { return this.switchChar; } }
        /// <summary>
        /// Gets a value indicating whether case-sensitive is used.
        /// </summary>
        public bool IsCaseSensitive { get { return caseSensitive; } }
        /// <summary>
        /// Gets or sets a value indicating whether unknown arguments are ignored.
        /// </summary>
        /// <remarks><b>true</b> to ignore arguments that do not apply to <see cref="Define(string)"/>; otherwise <b>false</b>.</remarks>
        /// <seealso cref="Define(string)"/>
        public bool IgnoreInvalidArguments { get { return ignoreInvalidArguments; } set { ignoreInvalidArguments = value; } }

        /// <summary>
        /// Defines a new argument to be added to the collection of arguments officially used when calling <see cref="Validate"/>.
        /// </summary>
        /// <param name="name">The argument name.</param>
        /// <param name="minSize">The minimum number of argument values expected for the argument to be considered valid.</param>
        /// <param name="maxSize">The maximum number of argument values expected for the argument to be considered valid.</param>
        /// <param name="minOccurance">The minimum number of times the argument may occur in a parsed command string for it to be considered valid.</param>
        /// <param name="maxOccurance">The maximum number of times the argument may occur in a parsed command string for it to be considered valid.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="name"/> is an empty string; or, <paramref name="minSize"/>, <paramref name="maxSize"/> or <paramref name="minOccurance"/> is a negative integer; or, <paramref name="maxOccurance"/> is equal to or less than zero.</exception>
        /// <seealso cref="Validate"/>
        public void Define(string name,
            int minSize,
            int maxSize,
            int minOccurance,
            int maxOccurance)
        {
            // Remove then Add gives replace-or-insert semantics. A name that is not yet defined is
            // simply added.
            tokenCollection.Remove(name);
            tokenCollection.Add(new CommandLineArgumentToken(name, minSize, maxSize, minOccurance, maxOccurance));
        }
        /// <summary>
        /// Same as <see cref="Define(string,int,int,int,int)"/> except that <paramref name="minSize"/> and <paramref name="maxSize"/> has the same value, <paramref name="size"/>.
        /// </summary>
        /// <seealso cref="Define(string,int,int,int,int)"/>
        public void Define(string name,
            int size,
            int minOccurance,
            int maxOccurance)
        {
            tokenCollection.Remove(name);
            tokenCollection.Add(new CommandLineArgumentToken(name, size, minOccurance, maxOccurance));
        }
        /// <summary>
        /// Same as <see cref="Define(string,int,int,int,int)"/> except that both <paramref name="minSize"/> and <paramref name="maxSize"/> equal <paramref name="size"/> and <paramref name="minOccurance"/> and <paramref name="maxOccurance"/> equal 0 and 1, respectively.
        /// </summary>
        /// <seealso cref="Define(string,int,int,int,int)"/>
        public void Define(string name,
            int size)
        {
            tokenCollection.Remove(name);
            tokenCollection.Add(new CommandLineArgumentToken(name, size));
        }
        /// <summary>
        /// Same as <see cref="Define(string,int,int,int,int)"/> except that <paramref name="minSize"/> and <paramref name="maxSize"/> both equal 0; and, <paramref name="minOccurance"/> and <paramref name="maxOccurance"/> equal 0 and 1, respectively.
        /// </summary>
        /// <seealso cref="Define(string,int,int,int,int)"/>
        public void Define(string name)
        {
            tokenCollection.Remove(name);
            tokenCollection.Add(new CommandLineArgumentToken(name));
        }
        /// <summary>
        /// Defines the specified <see cref="CommandLineArgumentToken"/> as an argument. If an argument with the same <see cref="CommandLineArgumentToken.Name"/> exists, it is removed from 
        /// the collection of arguments and replaced with this new argument.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="token"/> is a null reference.</exception>
        /// <seealso cref="Define(string,int,int,int,int)"/>
        public void Define(CommandLineArgumentToken token)
        {
            ArgumentHelper.AssertNotNull(token, "token");
            tokenCollection.Remove(token.Name);
            tokenCollection.Add(token);
        }
        /// <summary>
        /// Defines all of the arguments found in <paramref name="parser"/>. If any arguments in this instance have the same <see cref="CommandLineArgumentToken.Name"/> as any arguments in <paramref name="parser"/>,
        /// they are removed from the collection of arguments and are replaced with the new arguments. 
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="parser"/> is a null reference.</exception>
        /// <seealso cref="Define"/>
        public void Define(CommandLineParser parser)
        {
            ArgumentHelper.AssertNotNull(parser, "parser");
            // Copies the token objects themselves; tokens are immutable, so sharing them between
            // parsers is harmless.
            foreach (var arg in parser.tokenCollection)
                Define(arg);
        }

        /// <summary>
        /// Determines the minimum number of values expected for an argument, <paramref name="name"/>.
        /// </summary>
        /// <param name="name">The argument name to find defined with <see cref="Define(string,int,int,int,int)"/>.</param>
        /// <returns>The minimum number of argument values expected for <paramref name="name"/> to be considered valid if defined; otherwise, -1.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <seealso cref="Define"/>
        public int GetMinSize(string name)
        {
            if (!tokenCollection.Contains(name))
                return -1;
            return tokenCollection[name].MinSize;
        }
        /// <summary>
        /// Determines the maximum number of values expected for an argument, <paramref name="name"/>.
        /// </summary>
        /// <param name="name">The argument name to find defined with <see cref="Define(string,int,int,int,int)"/>.</param>
        /// <returns>The maximum number of argument values expected for <paramref name="name"/> to be considered valid if defined; otherwise, -1.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <seealso cref="Define"/>
        public int GetMaxSize(string name)
        {
            if (!tokenCollection.Contains(name))
                return -1;
            return tokenCollection[name].MaxSize;
        }
        /// <summary>
        /// Determines the minimum number of occurances of an argument, <paramref name="name"/>.
        /// </summary>
        /// <param name="name">The argument name to find defined with <see cref="Define(string,int,int,int,int)"/>.</param>
        /// <returns>The minimum number of occurances that <paramref name="name"/> may have in a parsed command string for it to be considered valid if defined; otherwise, -1.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <remarks>This method returns <b>-1</b> if <paramref name="name"/> is not found. Otherwise, the returned value is a non-negative integer.</remarks>
        /// <seealso cref="Define"/>
        public int GetMinOccurance(string name)
        {
            if (!tokenCollection.Contains(name))
                return -1;
            return tokenCollection[name].MinOccurance;
        }
        /// <summary>
        /// Determines the maximum number of occurances of an argument, <paramref name="name"/>.
        /// </summary>
        /// <param name="name">The argument name to find defined with <see cref="Define(string,int,int,int,int)"/>.</param>
        /// <returns>The maximum number of occurances that <paramref name="name"/> may have in a parsed command string for it to be considered valid if defined; otherwise, -1.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <remarks>This method returns <b>-1</b> if <paramref name="name"/> is not found. Otherwise, the returned value is a positive integer.</remarks>
        /// <seealso cref="Define"/>
        public int GetMaxOccurance(string name)
        {
            if (!tokenCollection.Contains(name))
                return -1;
            return tokenCollection[name].MaxOccurance;
        }
        /// <summary>
        /// Determines whether <paramref name="name"/> are defined as arguments with <see cref="Define(string,int,int,int,int)"/>.
        /// </summary>
        /// <param name="name">The argument to seek defined with <see cref="Define(string,int,int,int,int)"/>.</param>
        /// <returns><b>true</b> if <paramref name="name"/> is found; otherwise, <b>false</b>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        public bool IsDefined(string name)
        {
            return tokenCollection.Contains(name);
        }
        /// <summary>
        /// Determines whether a specified argument exists and is cased appropriately.
        /// </summary>
        /// <param name="name">The argument to seek defined with <see cref="Define(string,int,int,int,int)"/>.</param>
        /// <param name="token">When this method returns, contains the token associated with <paramref name="name"/>> if found; otherwise, <b>null</b>.</param>
        /// <returns><b>true</b> if <paramref name="name"/> is found; otherwise, <b>false</b>.  If <see cref="IgnoreInvalidArguments"/> is <b>false</b>, 
        /// <b>true</b> is returned only if <paramref name="name"/> is "defined" - see <see cref="IsDefined(string)"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        public bool IsDefined(string name, out CommandLineArgumentToken token)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (tokenCollection.Contains(name))
            {
                token = tokenCollection[name];
                return true;
            }
            // With IgnoreInvalidArguments on, any unknown string starting with the switch
            // character is accepted. It gets a synthetic token allowing 0 to int.MaxValue values
            // and occurrences, so it passes every later check.
            if (name.Length > 0 && ignoreInvalidArguments && name[0] == switchChar)
            {
                token = new CommandLineArgumentToken(name, 0, int.MaxValue, 0, int.MaxValue);
                return true;
            }
            token = null;
            return false;
        }
        /// <summary>
        /// Validates the <paramref name="arguments"/> against the structured expected by calls to <see cref="Define(string,int,int,int,int)"/>.
        /// </summary>
        /// <param name="arguments">The arguments to validate.</param>
        /// <param name="messages">Diagnostics messages providing insight in to why <paramref name="arguments"/> is a valid or invalid structure whe validated against those defined with <see cref="Define(string,int,int,int,int)"/>.</param>
        /// <returns><b>true</b> if <paramref name="arguments"/> is validated against those defined with <see cref="Define(string,int,int,int,int)"/>; otherwise, <b>false</b>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="arguments"/> is a null reference.</exception>
        public bool Validate(CommandLineArgumentCollection arguments, out string[] messages)
        {
            ArgumentHelper.AssertNotNull(arguments, "arguments");
            var messageList = new List<string>();

            CommandLineArgumentCollection argList;
            foreach (var token in tokenCollection)
            {
                // GetAll uses this parser's case setting, so occurrence counts agree with how
                // tokens are looked up.
                argList = arguments.GetAll(token.Name, this.caseSensitive);
                // MaxOccurance is always at least 1, so this check always applies. The message
                // shows the last occurrence's spelling of the name.
                if (token.MaxOccurance > -1 && argList.Count > token.MaxOccurance)
                    messageList.Add(String.Format("{0} occurs too many times ({1}).  Maximum allowed is {2}.", argList[argList.Count - 1].Name, argList.Count, token.MaxOccurance));
                else if (argList.Count < token.MinOccurance)
                    messageList.Add(String.Format("Missing required argument: {0}", token.Name));
            }

            CommandLineArgumentToken argToken;
            foreach (var arg in arguments)
            {
                if (IsDefined(arg.Name, out argToken))
                {
                    // Only a shortfall is reported. Values beyond MinSize never produce a message
                    // here, because a negative difference matches neither branch, and MaxSize is
                    // not checked.
                    if (argToken.MinSize > -1 && arg.Values.Count != argToken.MinSize)
                    {
                        var val = argToken.MinSize - arg.Values.Count;
                        if (val == 1)
                            messageList.Add(String.Format("{0} is missing {1} required value.", arg.Name, val));
                        else if (val > 1)
                            messageList.Add(String.Format("{0} is missing {1} required values.", arg.Name, val));
                    }
                }
                else if (arg.Name != "*")
                    messageList.Add(String.Format("Invalid argument: {0}", arg.Name));
            }

            messages = messageList.ToArray();

            return messageList.Count == 0;
        }

        /// <summary>
        /// Returns a collection of <see cref="CommandLineArgument"/> objects containing <paramref name="args"/> values.  Values that are not arguments get the free argument name "*",
        /// and the use of this method is often suggested when parsing arguments that are to be passed to applications that don't support the same syntax.
        /// </summary>
        /// <param name="args">An array of strings containing argument values and optionally switch characters.</param>
        /// <returns>The context collection of arguments.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="args"/> is a null reference.</exception>
        public CommandLineArgumentCollection ParseFree(string[] args)
        {
            // Unlike Parse, no definitions are consulted. Any string starting with the switch
            // character starts a new argument, and every other non-empty string becomes its own
            // "*" argument.
            ArgumentHelper.AssertNotNull(args, "args");
            var arguments = new CommandLineArgumentCollection();

            CommandLineArgument currentArg = null;
            bool isArgument;
            foreach (var arg in args)
            {
                isArgument = false;
                if (arg.Length > 0 && arg[0] == switchChar)
                { // do we have an argument?
                    // Always true once currentArg exists, because every stored name starts with
                    // the switch character. A repeated switch therefore always starts a new
                    // argument.
                    if ((currentArg == null || String.Compare(currentArg.Name, arg, !caseSensitive) != 0 || currentArg.Name[0] == switchChar))
                    { // ok we found an argument - but is it just another "new" argument?
                        currentArg = new CommandLineArgument(arg);
                        arguments.Add(currentArg);
                        isArgument = true;
                    }
                }

                // Values never attach to a switch here. A non-empty value after a switch becomes
                // "*" and ends the switch, and an empty one only ends it.
                if (!isArgument && currentArg != null)
                { // looks like maybe this is a value
                    if (arg.Length > 0)
                    {
                        currentArg = null;
                        arguments.Add(new CommandLineArgument("*", new[] { arg }));
                    }
                    else
                        currentArg = null;
                }
                else if (!isArgument && arg.Length > 0)
                    arguments.Add(new CommandLineArgument("*", new[] { arg }));
            }// end for each sest of tokens

            return arguments;
        }
        /// <summary>
        /// Attempts to parses the specified argument string in to a collection of actual arguments.
        /// </summary>
        /// <param name="argString">The argument string.</param>
        /// <param name="arguments">The resulting arguments parsed.</param>
        /// <param name="messages">The messages diagnostics.</param>
        /// <returns><b>true</b> if the argument string was parsed and validated successfully; otherwise, <b>false</b>.</returns>
        public bool Parse(string argString, out CommandLineArgumentCollection arguments, out string[] messages)
        {
            // A null string splits to an empty array, so it is validated as no arguments rather
            // than throwing.
            return Parse(CommandLineParser.Split(argString), out arguments, out messages);
        }
        /// <summary>
        /// Attempts to parses the specified array of arguments in to a collection of actual arguments.
        /// </summary>
        /// <param name="args">An string array of arguments.</param>
        /// <param name="arguments">The resulting arguments parsed.</param>
        /// <param name="messages">The messages diagnostics.</param>
        /// <returns><b>true</b> if the arguments were parsed and validated successfully; otherwise, <b>false</b>.</returns>
        public bool Parse(string[] args, out CommandLineArgumentCollection arguments, out string[] messages)
        {
            ArgumentHelper.AssertNotNull(args, "args");

            var arguments_ = new CommandLineArgumentCollection();
            var messageList = new List<string>();

            CommandLineArgument currentArg = null;
            // expSize is the MaxSize of the open switch. expPos is the index of the current
            // element in args and is compared against OrdinalPosition.
            int expSize = -1, expPos = 0;
            bool isArgument;
            CommandLineArgumentToken token;
            foreach (var arg in args)
            {
                isArgument = false;

                // Is this new argument?
                if (IsDefined(arg, out token))
                {
                    // A defined name whose OrdinalPosition differs from its index is not treated
                    // as a switch. It falls through and may be taken as a value of the open
                    // switch.
                    if ((currentArg == null || String.Compare(currentArg.Name, arg, !caseSensitive) != 0 || currentArg.Name[0] == switchChar)
                        && (token.OrdinalPosition == -1 || (token.OrdinalPosition > -1
                        && token.OrdinalPosition == expPos)))
                    { // ok we found an argument - but is it just another "new" argument?
                        currentArg = new CommandLineArgument(arg);
                        arguments_.Add(currentArg);
                        expSize = token.MaxSize;
                        isArgument = true;
                    }
                }

                // some else?
                if (!isArgument && currentArg != null)
                { // looks like maybe this is a value
                    // Once MaxSize values have been taken, the next element closes the switch. If
                    // it looks like a switch, it is reported as invalid rather than opening a new
                    // argument.
                    if (currentArg.Values.Count == expSize)
                    { // size limit reached
                        currentArg = null;
                        if (arg.Length > 0)
                        {
                            if (arg[0] != switchChar) // value does not start with switch character
                                arguments_.Add(new CommandLineArgument("*", new[] { arg }));
                            else if (!ignoreInvalidArguments)
                                messageList.Add(String.Format("Invalid argument: {0}", arg));
                        }
                    }
                    else
                        currentArg.Values.Add(arg);
                }
                else if (!isArgument && arg.Length > 0)
                {
                    if (arg[0] != switchChar) // value does not start with switch character
                        arguments_.Add(new CommandLineArgument("*", new[] { arg }));
                    else if (!ignoreInvalidArguments)
                        messageList.Add(String.Format("Invalid argument: {0}", arg));
                }

                expPos += 1;
            }// end for each sest of tokens

            string[] validateMsgs;
            // Validation runs even when parsing already failed, so messages contain both parse and
            // validation problems. The collection is returned either way.
            var isValid = Validate(arguments_, out validateMsgs) && messageList.Count == 0;
            messageList.AddRange(validateMsgs);
            messages = messageList.ToArray();
            arguments = arguments_;

            return isValid;
        }
        /// <summary>
        /// Splits up the string in to a string array as determined by white space characters (if any are found).
        /// </summary>
        /// <param name="commandString">A single contguous command string.</param>
        /// <returns>An array of strings retrieved from parsing <paramref name="commandString"/>, 
        /// or an empty array if <paramref name="commandString"/> is a null reference or empty.</returns>
        /// <seealso cref="ParseFree"/>
        public static string[] Split(string commandString)
        {
            var list = new List<string>();
            if (commandString != null && commandString.Length > 0)
            {
                // Leading whitespace of any kind is skipped, but later splitting only happens on
                // the ' ' character, so tabs inside the string stay in tokens.
                var index = 0;
                for (; index < commandString.Length; index++)
                    if (!Char.IsWhiteSpace(commandString[index]))
                        break;

                var token = new StringBuilder();
                var inQuotes = false;
                int quoteCount = 0, postSlashCount = 0;
                for (; index < commandString.Length; index++)
                {
                    if (commandString[index] == '"')
                    {
                        // Backslashes are counted until the next character decides what they mean.
                        // Before a quote, 2n backslashes give n backslashes and toggle quoting;
                        // 2n+1 give n backslashes and a literal quote. For example \\\" gives \".
                        // Backslashes before any other character are kept as they are.
                        if (postSlashCount % 2 == 0)
                        {
                            token.Append('\\', postSlashCount / 2);
                            inQuotes = !inQuotes;
                        }
                        else
                        {
                            token.Append('\\', postSlashCount / 2);
                            token.Append('"');
                        }
                        postSlashCount = 0;
                    }
                    else if (commandString[index] == '\\')
                    {
                        postSlashCount++;
                    }
                    else
                    {
                        if (postSlashCount > 0)
                        {
                            token.Append('\\', postSlashCount);
                            postSlashCount = 0;
                        }
                        if (commandString[index] == ' ' && !inQuotes)
                        { // new argument?
                            argFinalize(token, ref quoteCount);
                            list.Add(token.ToString());
                            token.Length = 0;
                            // Runs of spaces are consumed, then the index is stepped back so the
                            // for loop's increment lands on the next character.
                            do ++index; while (index < commandString.Length && commandString[index] == ' ');
                            index -= 1;
                        }
                        else // append character
                        {
                            token.Append(commandString[index]);
                        }
                    }
                }
                // Trailing backslashes are kept literally.
                if (postSlashCount > 0)
                    token.Append('\\', postSlashCount);
                // An unclosed quote, such as a trailing "", still yields a token, possibly an
                // empty one.
                if (token.Length > 0 || inQuotes)
                {
                    argFinalize(token, ref quoteCount);
                    list.Add(token.ToString());
                }
            }// end more than one char?

            return list.ToArray();
        }
        /// <summary>
        /// Removes a caret that is not itself escaped by a preceding caret, but only while the
        /// count of '"' characters seen so far is odd.
        /// </summary>
        static void argFinalize(StringBuilder token, ref int quoteCount)
        {
            var escaped = false;

            for (var i = 0; i < token.Length; ++i)
            {
                var c = token[i];

                switch (c)
                {
                    case '"':
                        // quoteCount is passed by ref and never reset in Split, so the quote
                        // parity carries over from earlier tokens into later ones.
                        quoteCount += 1;
                        escaped = false;
                        break;
                    case '^':
                        if (escaped == false && (quoteCount % 2) != 0)
                            token.Remove(i--, 1);
                        escaped = !escaped;
                        break;
                    default:
                        escaped = false;
                        break;
                }
            }
        }
    }
}
