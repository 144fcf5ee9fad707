using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    /// <summary>
    /// Represents a collection of (a) parsed command-line argument objects (CommandLineArgument).
    /// </summary>
    /// <remarks>
    /// <para>
    /// This collection derives from the Collection<T> type.
    /// </para>
    /// </remarks>
    public sealed class CommandLineArgumentCollection : Collection<CommandLineArgument>
    {
        #region Constructors

        /// <summary>
        /// Instantiate a new instance of the CommandLineArgumentCollection class.
        /// </summary>
        public CommandLineArgumentCollection()
            : base()
        {
        }

        /// <summary>
        /// Instantiate a new instance of the CommandLineArgumentCollection class that holds the arguments of
        /// one or more command line argument collections.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This constructor creates an instance of the CommandLineArgumentCollection class, then adds the arguments
        /// of one or more command-line argument collection instances to the collection.
        /// </para>
        /// </remarks>
        /// <param name="collections">An array of CommandLineArgumentCollection instances to add.</param>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the collections.</exception>
        public CommandLineArgumentCollection(params CommandLineArgumentCollection[] collections)
            : base()
        {
            // A null array throws NullReferenceException; a null collection inside it makes
            // AddRange throw ArgumentNullException.
            foreach (CommandLineArgumentCollection range in collections)
                AddRange(range);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds a command-line argument to the end of the collection.
        /// </summary>
        /// <param name="token">The token whose name the new argument takes.</param>
        /// <returns>The added argument.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        public CommandLineArgument Add(CommandLineArgumentToken token)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            // Only the token's name is stored; the argument keeps no link to the token.
            CommandLineArgument arg = new CommandLineArgument(token.Name);
            Add(arg);

            return arg;
        }

        /// <summary>
        /// Adds a command-line argument to the end of the collection.
        /// </summary>
        /// <param name="token">The token whose name the new argument takes.</param>
        /// <param name="values">An array of values to add.</param>
        /// <returns>The added argument.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the object cannot be initialized due to invalid conditions or inputs.</exception>
        public CommandLineArgument Add(CommandLineArgumentToken token, params string[] values)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            CommandLineArgument arg = new CommandLineArgument(token.Name, values);
            Add(arg);

            return arg;
        }

        /// <summary>
        /// Add the supplied range of command-line arguments to the end of the collection.
        /// </summary>
        /// <param name="range">The range of command-line argument instances to add.</param>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the range.</exception>
        public void AddRange(IEnumerable<CommandLineArgument> range)
        {
            if (range == null)
                throw new ArgumentNullException("range");

            // Each argument is added by reference, so changing an argument through this collection
            // also changes it in the source collection.
            foreach (CommandLineArgument arg in range)
                // Add an item.
                Add(arg);
        }

        /// <summary>
        /// Get a collection of command-line arguments by token that contains zero or
        /// more arguments that match the specified name in the current collection.
        /// </summary>
        /// <remarks>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </remarks>
        /// <param name="token">A token whose name to match.</param>
        /// <returns>An CommandLineArgumentCollection. The collection of matching arguments.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public CommandLineArgumentCollection GetAll(CommandLineArgumentToken token)
        {
            ArgumentHelper.AssertNotNull(token, "token");
            
            return GetAll(token.Name);
        }

        /// <summary>
        /// Get a collection of command-line arguments that contains zero or
        /// more arguments that match the specified name in the current collection.
        /// </summary>
        /// <remarks>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </remarks>
        /// <param name="name">The name to match.</param>
        /// <returns>An CommandLineArgumentCollection. The collection of matching arguments.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public CommandLineArgumentCollection GetAll(string name)
        {
            return GetAll(name, false);
        }

        /// <summary>
        /// Get a collection of command-line arguments by token that contains zero or
        /// more arguments that match the specified name (optionally case-sensitive)
        /// in the current collection.
        /// </summary>
        /// <remarks>
        /// If argument names are case-sensitive, a binary (good for POSIX) comparison
        /// is used, otherwise a case-insensitive (good for Windows) comparison is used.
        /// </remarks>
        /// <param name="token">A token whose name to match.</param>
        /// <param name="caseSensitive">A value indicating if the name match should be case-sensitive or not.</param>
        /// <returns>An CommandLineArgumentCollection. The collection of matching arguments.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public CommandLineArgumentCollection GetAll(CommandLineArgumentToken token, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNull(token, "token");

            return GetAll(token.Name, caseSensitive);
        }

        /// <summary>
        /// Get a collection of command-line arguments that contains zero or
        /// more arguments that match the specified name (optionally case-sensitive)
        /// in the current collection.
        /// </summary>
        /// <remarks>
        /// If argument names are case-sensitive, a binary (good for POSIX) comparison
        /// is used, otherwise a case-insensitive (good for Windows) comparison is used.
        /// </remarks>
        /// <param name="name">The name to match.</param>
        /// <param name="caseSensitive">A value indicating if the name match should be case-sensitive or not.</param>
        /// <returns>An CommandLineArgumentCollection. The collection of matching arguments.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public CommandLineArgumentCollection GetAll(string name, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            // The result is a new collection that holds the same argument objects, so changes made
            // through it reach the original arguments.
            CommandLineArgumentCollection matching = new CommandLineArgumentCollection();
            foreach (CommandLineArgument arg in this)
                if (string.Compare(name, arg.Name, !caseSensitive) == 0)
                    matching.Add(arg);

            return matching;
        }

        /// <summary>
        /// Gets a reference to the first command-line argument in the collection that
        /// matches the specified token.
        /// </summary>
        /// <remarks>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </remarks>
        /// <param name="token">The token whose name to search for.</param>
        /// <returns>An CommandLineArgument. The first matching argument in the collection.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        public CommandLineArgument GetFirst(CommandLineArgumentToken token)
        {
            return GetFirst(token, false);
        }

        /// <summary>
        /// Gets a reference to the first command-line argument in the collection that
        /// matches the specified argument name.
        /// </summary>
        /// <remarks>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </remarks>
        /// <param name="name">The name of the argument to search for.</param>
        /// <returns>An CommandLineArgument. The first matching argument in the collection.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        public CommandLineArgument GetFirst(string name)
        {
            return GetFirst(name, false);
        }

        /// <summary>
        /// Gets a reference to the first command-line argument in the collection
        /// that matches the specified token, optionally performing a
        /// case-sensitive match.
        /// </summary>
        /// <remarks>
        /// If argument names are case-sensitive, a binary (good for POSIX) comparison
        /// is used, otherwise a case-insensitive (good for Windows) comparison is used.
        /// </remarks>
        /// <param name="token">The token whose name to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <returns>An CommandLineArgument. The first matching argument in the collection.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        public CommandLineArgument GetFirst(CommandLineArgumentToken token, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNull(token, "token");

            return GetFirst(token.Name, caseSensitive);
        }

        /// <summary>
        /// Gets a reference to the first command-line argument in the collection
        /// that matches the specified name, optionally performing a
        /// case-sensitive match.
        /// </summary>
        /// <remarks>
        /// If argument names are case-sensitive, a binary (good for POSIX) comparison
        /// is used, otherwise a case-insensitive (good for Windows) comparison is used.
        /// </remarks>
        /// <param name="name">The name of the argument to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <returns>An CommandLineArgument. The first matching argument in the collection.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public CommandLineArgument GetFirst(string name, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            // The first match in collection order wins, so with repeated options the earliest one
            // on the command line is returned. Null means no match.
            foreach (CommandLineArgument arg in this)
                if (string.Compare(name, arg.Name, !caseSensitive) == 0)
                    return arg;

            return null;
        }

        /// <summary>
        /// Gets a reference to the last command-line argument in the collection that
        /// matches the specified token.
        /// </summary>
        /// <remarks>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </remarks>
        /// <param name="token">The name to search for.</param>
        /// <returns>An CommandLineArgument. The last matching argument in the collection.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        public CommandLineArgument GetLast(CommandLineArgumentToken token)
        {
            return GetLast(token, false);
        }

        /// <summary>
        /// Gets a reference to the last command-line argument in the collection that
        /// matches the specified name.
        /// </summary>
        /// <remarks>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </remarks>
        /// <param name="name">The name to search for.</param>
        /// <returns>An CommandLineArgument. The last matching argument in the collection.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public CommandLineArgument GetLast(string name)
        {
            return GetLast(name, false);
        }

        /// <summary>
        /// Gets a reference to the last command-line argument in the collection
        /// that matches the specified token, optionally performing a
        /// case-sensitive match.
        /// </summary>
        /// <remarks>
        /// If argument names are case-sensitive, a binary (good for POSIX) comparison
        /// is used, otherwise a case-insensitive (good for Windows) comparison is used.
        /// </remarks>
        /// <param name="token">The name to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <returns>An CommandLineArgument. The last matching argument in the collection.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public CommandLineArgument GetLast(CommandLineArgumentToken token, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNull(token, "token");

            return GetLast(token.Name, caseSensitive);
        }

        /// <summary>
        /// Gets a reference to the last command-line argument in the collection
        /// that matches the specified name, optionally performing a
        /// case-sensitive match.
        /// </summary>
        /// <remarks>
        /// If argument names are case-sensitive, a binary (good for POSIX) comparison
        /// is used, otherwise a case-insensitive (good for Windows) comparison is used.
        /// </remarks>
        /// <param name="name">The name of the argument to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <returns>An CommandLineArgument. The last matching argument in the collection.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public CommandLineArgument GetLast(string name, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            // The search runs from the end, so the latest repeat of an option is found first.
            for (int i = this.Count - 1; i > -1; i--)
                if (string.Compare(name, base[i].Name, !caseSensitive) == 0)
                    return base[i];

            return null;
        }

        /// <summary>
        /// Performs a case-insensitive search across every command-line argument that
        /// has a matching name and invokes the supplied action, until exhaustion, with
        /// the matching argument.
        /// </summary>
        /// <remarks>
        /// <para>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </para>
        /// <para>
        /// <code>
        /// foreach (CommandLineArgument arg in this.GetAll(token))
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="token">The token whose name to search for.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed at least once; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        public bool ProcessAll(CommandLineArgumentToken token, Action<CommandLineArgument> action)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            return ProcessAll(token.Name, false, action);
        }

        /// <summary>
        /// Performs a case-insensitive search across every command-line argument that
        /// has a matching name and invokes the supplied action, until exhaustion, with
        /// the matching argument.
        /// </summary>
        /// <remarks>
        /// <para>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </para>
        /// <para>
        /// <code>
        /// foreach (CommandLineArgument arg in this.GetAll(name))
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="name">The name to search for.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed at least once; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public bool ProcessAll(string name, Action<CommandLineArgument> action)
        {
            return ProcessAll(name, false, action);
        }

        /// <summary>
        /// Performs a search across every command-line argument that
        /// has a matching name and invokes the supplied action, until exhaustion, with
        /// the matching argument.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <code>
        /// foreach (CommandLineArgument arg in this.GetAll(token, caseSensitive))
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="token">The token whose name to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed at least once; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        public bool ProcessAll(CommandLineArgumentToken token, bool caseSensitive, Action<CommandLineArgument> action)
        {
            if (token == null)
                throw new ArgumentNullException("token");
            
            return ProcessAll(token.Name, caseSensitive, action);
        }

        /// <summary>
        /// Performs a search across every command-line argument that
        /// has a matching name and invokes the supplied action, until exhaustion, with
        /// the matching argument.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <code>
        /// foreach (CommandLineArgument arg in this.GetAll(name, caseSensitive))
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="name">The name to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed at least once; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public bool ProcessAll(string name, bool caseSensitive, Action<CommandLineArgument> action)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            ArgumentHelper.AssertNotNull(action, "action");

            bool matched = false;
            // The action runs on a snapshot of the matches taken before the loop starts. That lets
            // the action change an argument's values safely, though arguments added to the
            // collection during the loop are not visited.
            foreach (CommandLineArgument arg in GetAll(name, caseSensitive))
            {
                matched = true;
                action(arg);
            }

            return matched;
        }

        /// <summary>
        /// Performs a case-insensitive search for the first command-line argument
        /// that has the supplied token's name, and if found, performs the supplied
        /// action with the arg as the sole parameter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </para>
        /// <para>
        /// <code>
        /// CommandLineArgument arg = this.GetFirst(token);
        /// if (arg != null)
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="token">The token whose name to search for.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        public bool ProcessFirst(CommandLineArgumentToken token, Action<CommandLineArgument> action)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            return ProcessFirst(token.Name, false, action);
        }

        /// <summary>
        /// Performs a case-insensitive search for the first command-line argument
        /// that has the supplied name, and if found, performs the supplied
        /// action with the arg as the sole parameter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </para>
        /// <para>
        /// <code>
        /// CommandLineArgument arg = this.GetFirst(name);
        /// if (arg != null)
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="name">The name to search for.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public bool ProcessFirst(string name, Action<CommandLineArgument> action)
        {
            return ProcessFirst(name, false, action);
        }

        /// <summary>
        /// Performs a search for the first command-line argument
        /// that has the supplied token's name, and if found, performs the supplied
        /// action with the arg as the sole parameter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <code>
        /// CommandLineArgument arg = this.GetFirst(token, caseSensitive);
        /// if (arg != null)
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="token">The token whose name to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        public bool ProcessFirst(CommandLineArgumentToken token, bool caseSensitive, Action<CommandLineArgument> action)
        {
            ArgumentHelper.AssertNotNull(token, "token");
            
            return ProcessFirst(token.Name, caseSensitive, action);
        }

        /// <summary>
        /// Performs a search for the first command-line argument
        /// that has the supplied name, and if found, performs the supplied
        /// action with the arg as the sole parameter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <code>
        /// CommandLineArgument arg = this.GetFirst(name, caseSensitive);
        /// if (arg != null)
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="name">The name to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public bool ProcessFirst(string name, bool caseSensitive, Action<CommandLineArgument> action)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            ArgumentHelper.AssertNotNull(action, "action");

            // The search stops at the first match, so the action runs at most once; later repeats
            // of the option are never seen.
            foreach (CommandLineArgument arg in this)
            {
                if (string.Compare(name, arg.Name, !caseSensitive) == 0)
                {
                    action(arg);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Performs a case-insensitive search for the last command-line argument
        /// that has the supplied token's name, and if found, performs the supplied
        /// action with the arg as the sole parameter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </para>
        /// <para>
        /// <code>
        /// CommandLineArgument arg = this.GetLast(token);
        /// if (arg != null)
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="token">The token whose name to search for.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        public bool ProcessLast(CommandLineArgumentToken token, Action<CommandLineArgument> action)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            return ProcessLast(token.Name, false, action);
        }

        /// <summary>
        /// Performs a case-insensitive search for the last command-line argument
        /// that has the supplied name, and if found, performs the supplied
        /// action with the arg as the sole parameter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// By default, this method performs a case-insensitive comparison of the
        /// argument names in the collection.
        /// </para>
        /// <para>
        /// <code>
        /// CommandLineArgument arg = this.GetLast(name);
        /// if (arg != null)
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="name">The name to search for.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public bool ProcessLast(string name, Action<CommandLineArgument> action)
        {
            return ProcessLast(name, false, action);
        }

        /// <summary>
        /// Performs a search for the last command-line argument
        /// that has the supplied token's name, and if found, performs the supplied
        /// action with the arg as the sole parameter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <code>
        /// CommandLineArgument arg = this.GetLast(token, caseSensitive);
        /// if (arg != null)
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="token">The token whose name to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        public bool ProcessLast(CommandLineArgumentToken token, bool caseSensitive, Action<CommandLineArgument> action)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            return ProcessLast(token.Name, caseSensitive, action);
        }

        /// <summary>
        /// Performs a search for the last command-line argument
        /// that has the supplied name, and if found, performs the supplied
        /// action with the arg as the sole parameter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <code>
        /// CommandLineArgument arg = this.GetLast(name, caseSensitive);
        /// if (arg != null)
        ///     action(arg);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="name">The name to search for.</param>
        /// <param name="caseSensitive">A value indicating to match the argument name in a case-sensitive fashion.</param>
        /// <param name="action">An ArgumentAction the perform against matching arguments.</param>
        /// <returns>True if a match was found and the action executed; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when an argument falls outside the acceptable values.</exception>
        public bool ProcessLast(string name, bool caseSensitive, Action<CommandLineArgument> action)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            ArgumentHelper.AssertNotNull(action, "action");

            // Scans from the end and stops at the first match, so only the latest occurrence is
            // processed.
            for (int i = Count - 1; i > -1; i--)
            {
                if (string.Compare(name, base[i].Name, !caseSensitive) == 0)
                {
                    action(base[i]);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the name without regard to case, so -nowindow and -NoWindow count as the same
        /// option.
        /// </summary>
        public bool Contains(CommandLineArgumentToken token)
        {
            return (GetFirst(token) != null);
        }

        /// <summary>
        /// Create a list of various backup set configurations based upon the differential and transaction log
        /// templates.
        /// </summary>
        /// <returns>A list of configuration collections, each representing a backup set.</returns>
        public List<CommandLineArgumentCollection> SplitIntoBackupSets()
        {
            // Index 0 always holds the options that come before the first Diff or Log. It can be
            // empty, and the list therefore never has fewer than one entry.
            List<CommandLineArgumentCollection> containers = new List<CommandLineArgumentCollection>();
            int current = 0;

            // Add an empty backup set configuration.
            containers.Add(new CommandLineArgumentCollection());
            foreach (CommandLineArgument arg in this)
            {
                // DIFFERENTIAL and LOG have somewhat special significance, these two options are at the
                // root of a given backup set configuration if seen, start a new backup set, and are
                // stored within.
                if (string.Compare(arg.Name, CliOption.Diff.Name, true) == 0 ||
                    string.Compare(arg.Name, CliOption.Log.Name, true) == 0)
                {
                    containers.Add(new CommandLineArgumentCollection());
                    containers[++current].Add(arg);
                }
                else
                {
                    containers[current].Add(arg);
                }
            }

            return containers;
        }

        #endregion
    }
}
