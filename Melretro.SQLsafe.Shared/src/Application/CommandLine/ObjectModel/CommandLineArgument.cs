using System;
using System.Collections.Generic;
using System.Text;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    /// <summary>
    /// Represents a parsed command-line argument consisting of a name (the switch)
    /// and values.
    /// </summary>
    public class CommandLineArgument
    {
        #region Fields

        private readonly string name;
        /// <summary>
        /// Left null until values are needed; the Values getter creates the list on first read and
        /// Value treats null as empty.
        /// </summary>
        private List<string> values;

        #endregion

        #region Constructors

        /// <summary>
        /// Instantiate a new instance of the CommandLineArgument class with the supplied name.
        /// </summary>
        /// <remarks>
        /// This constructor creates an instance that has no values.
        /// </remarks>
        /// <param name="name">The name of the new argument.</param>
        /// <exception cref="InvalidOperationException">Thrown when the object cannot be initialized due to invalid conditions or inputs.</exception>
        public CommandLineArgument(string name)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            this.name = name;
            // With no values, Value returns an empty string; the list is not created until Values
            // is read.
            this.values = null;
        }

        /// <summary>
        /// Instantiate a new instance of the CommandLineArgument class with the supplied name and values.
        /// </summary>
        /// <remarks>
        /// This constructor adds each value, if multiple values are specified, to the Values collection in order.
        /// </remarks>
        /// <param name="name">The name of the new argument.</param>
        /// <param name="values">An IEnumerable<string> indicating the values of the argument.</param>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the args.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the object cannot be initialized due to invalid conditions or inputs.</exception>
        public CommandLineArgument(string name, IEnumerable<string> values)
            : this(name)
        {
            // The supplied values are copied into a new list, so later changes to the caller's
            // sequence do not affect this argument.
            this.values = new List<string>(values);
        }

        /// <summary>
        /// Instantiate a new instance of the CommandLineArgument class with the supplied name and values.
        /// </summary>
        /// <remarks>
        /// This constructor chains to the CommandLineArgument(string) constructor and
        /// copies the values from the array.
        /// </remarks>
        /// <param name="name">The name of the new argument.</param>
        /// <param name="values">An array of strings indicating the values of the argument.</param>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the name.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the object cannot be initialized due to invalid conditions or inputs.</exception>
        public CommandLineArgument(string name, params string[] values)
            : this(name)
        {
            this.values = new List<string>(values);
        }

        /// <summary>
        /// Instantiate a new instance of the CommandLineArgument class with the name of the supplied token.
        /// </summary>
        /// <remarks>
        /// This constructor creates an instance that has no values.
        /// </remarks>
        /// <param name="token">The token whose name the new argument takes.</param>
        /// <exception cref="InvalidOperationException">Thrown when the object cannot be initialized due to invalid conditions or inputs.</exception>
        public CommandLineArgument(CommandLineArgumentToken token)
        {
            ArgumentHelper.AssertNotNull(token, "token");

            // This path does not check the token's name, unlike the string constructor, which
            // rejects a null or empty name.
            name = token.Name;
            values = null;
      
        }

        /// <summary>
        /// Instantiate a new instance of the CommandLineArgument class with the supplied token and values.
        /// </summary>
        /// <remarks>
        /// This constructor adds each value, if multiple values are specified, to the Values collection in order.
        /// </remarks>
        /// <param name="token">The token whose name the new argument takes.</param>
        /// <param name="values">An array of strings indicating the values of the argument.</param>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the token.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the object cannot be initialized due to invalid conditions or inputs.</exception>
        public CommandLineArgument(CommandLineArgumentToken token, params string[] values)
            : this(token)
        {
            this.values = new List<string>(values);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of the argument.
        /// </summary>
        /// <remarks>
        /// To access the values collection, see the Values property.
        /// </remarks>
        /// <value>String. The name of the argument</value>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the collection of values supplied to the argument.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If an argument is supplied more than once, this list will contain, in
        /// order, every value specified on the command-line for that argument.
        /// </para>
        /// <para>
        /// Values are case-sensitive in this collection.
        /// </para>
        /// </remarks>
        /// <value>A string list. The values of the argument, if any.</value>
        public List<string> Values
        {
            get
            {
                // The list is created on first read, so callers can add to Values even when the
                // argument started with none.
                if (values == null)
                {
                    // Create an empty list when the argument has no values yet.
                    values = new List<string>();
                }

                return values;
            }
        }

        /// <summary>
        /// Gets or sets the first value in the values collection.
        /// </summary>
        /// <remarks>
        /// If the supplied collection contains no items, this property will
        /// return a zero-length string. Setting a non-empty value replaces all values.
        /// </remarks>
        /// <value>A string. The first value of the values collection.</value>
        public string Value
        {
            get
            {
                // An argument with no values reads as an empty string, so the parsers that read
                // Value receive an empty string, not null.
                if (values == null || values.Count == 0)
                    return string.Empty;

                return values[0];
            }
            set
            {
                // Setting null or an empty string does nothing and keeps the old values. A
                // non-empty value drops every value after the first as well as replacing the
                // first.
                if (!String.IsNullOrEmpty(value))
                {
                    // Replace the values with the single supplied value.
                    values = new List<string>();
                    values.Add(value);
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Construct a new instance of the same type with the same name.
        /// </summary>
        /// <remarks>
        /// Because each type produces instances of itself, derived types should
        /// override this method to return the new instance.
        /// </remarks>
        /// <returns>A new instance with the name of the existing instance and no values.</returns>
        protected internal virtual CommandLineArgument New()
        {
            // Only the name is copied; the new instance has no values.
            return new CommandLineArgument(this.name);
        }

        /// <summary>
        /// Returns a string representation of the object, listing its name and values.
        /// </summary>
        /// <returns>A string describing the name and values of the argument.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Reading Values here creates the backing list, so the loop below can use the field
            // directly.
            if (Values.Count > 0)
            {
                sb.AppendFormat("[CommandLineArgument] Name: {0}, Values: ", Name);
                for (int i = 0; i < values.Count; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.AppendFormat("\"{0}\"", values[i]);
                }
            }
            else
            {
                sb.AppendFormat("[CommandLineArgument] Name: {0}, No Values", Name);
            }

            return sb.ToString();
        }

        #endregion
    }
}
