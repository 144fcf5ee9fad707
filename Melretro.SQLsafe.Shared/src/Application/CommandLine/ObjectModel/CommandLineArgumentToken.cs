using System;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    /// <summary>
    /// Represents a token that may occur in the command string.  This type is serializable.
    /// </summary>
    [Serializable]
    public class CommandLineArgumentToken
    {
        /// <summary>
        /// Default minimum size of an argument value.
        /// </summary>
        const int DefaultMinSize = 0;
        /// <summary>
        /// Default maximum size of an argument value.
        /// </summary>
        const int DefaultMaxSize = 0;
        /// <summary>
        /// Default minimum number of argument occurances allowed.
        /// </summary>
        const int DefaultMinOccurance = 0;
        /// <summary>
        /// Default maximum number of argument occurances allowed.
        /// </summary>
        const int DefaultMaxOccurance = 1;
        /// <summary>
        /// Analagous to <see cref="DefaultMaxOccurance"/> has no limit on the number of occurances.
        /// </summary>
        const int NoMaxOccurance = -1;

        /// <summary>
        /// Each limit is fixed at construction. The initializers here are overwritten by every
        /// constructor.
        /// </summary>
        readonly string name;
        readonly int minSize;
        readonly int maxSize = DefaultMaxSize;
        readonly int minOccurance = DefaultMinOccurance;
        readonly int maxOccurance = DefaultMaxOccurance;
        /// <summary>
        /// -1 means the token may appear at any position. Any other value pins it to that index in
        /// the argument array passed to Parse.
        /// </summary>
        readonly int ordinalPosition = NoMaxOccurance;

        /// <summary>
        /// Constructs a new instance of the <see cref="CommandLineArgumentToken"/> class.
        /// </summary>
        /// <param name="name">Name (or switch) of the argument expected in the command string</param>
        /// <param name="minSize">Minimum number of values expected to appear immediately after <paramref name="name"/>.  This paramter may be either <see cref="DefaultMinSize"/> or any non-negative integer.</param>
        /// <param name="maxSize">Maximum number of values expected to appear immediately after <paramref name="name"/>.  This paramter may be either <see cref="DefaultMaxSize"/> or any non-negative integer.</param>
        /// <param name="minOccurance">Minimum number of <paramref name="name"/> occurances.  This paramter may be either <see cref="DefaultMinOccurance"/> or any non-negative integer.</param>
        /// <param name="maxOccurance">Maximum number of <paramref name="name"/> occurances.  This paramter may be either <see cref="DefaultMaxOccurance"/> or any positive integer.</param>
        /// <param name="ordinalPosition">Specific position <paramref name="name"/> argument is expected <paramref name="minOccurance"/>.  This paramter may be either <see cref="NoMaxOccurance"/> or any non-negative integer.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="name"/> is an empty string; or, <paramref name="minSize"/>, <paramref name="maxSize"/> or <paramref name="minOccurance"/> is a negative integer; or, <paramref name="maxOccurance"/> is equal to or less than zero.</exception>
        public CommandLineArgumentToken(string name,
            int minSize,
            int maxSize,
            int minOccurance,
            int maxOccurance,
            int ordinalPosition)
        {
            // The range checks for minSize and maxSize report the names "minOccurance" and
            // "maxOccurance", so exception messages name the wrong parameter for those two.
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            ArgumentHelper.AssertNotOutOfRange(minSize, 0, Int32.MaxValue, "minOccurance");
            ArgumentHelper.AssertNotOutOfRange(maxSize, 0, Int32.MaxValue, "maxOccurance");
            ArgumentHelper.AssertNotOutOfRange(minOccurance, 0, Int32.MaxValue, "minOccurance");
            // maxOccurance must be at least 1, so a defined token can never be forbidden outright.
            // There is also no "unlimited" value here; int.MaxValue serves that purpose.
            ArgumentHelper.AssertNotOutOfRange(maxOccurance, 1, Int32.MaxValue, "maxOccurance");
            // The only negative value allowed is -1, the unpinned case.
            ArgumentHelper.AssertNotOutOfRange(ordinalPosition, -1, Int32.MaxValue, "ordinalPosition");

            this.name = name;
            this.minSize = minSize;
            this.maxSize = maxSize;
            this.minOccurance = minOccurance;
            this.maxOccurance = maxOccurance;
            this.ordinalPosition = ordinalPosition;
        }
        /// <summary>
        /// Same as calling <see cref="CommandLineArgumentToken(string,int,int,int,int,int)"/> with <paramref name="ordinalPosition"/> passed as <see cref="NoMaxOccurance"/>.
        /// </summary>
        /// <param name="name">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int,int)"/>.</param>
        /// <param name="minSize">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int,int)"/>.</param>
        /// <param name="maxSize">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int,int)"/>.</param>
        /// <param name="minOccurance">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int,int)"/>.</param>
        /// <param name="maxOccurance">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int,int)"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="name"/> is an empty string; or, <paramref name="minSize"/>, <paramref name="maxSize"/> or <paramref name="minOccurance"/> is a negative integer; or, <paramref name="maxOccurance"/> is equal to or less than zero.</exception>
        public CommandLineArgumentToken(string name,
            int minSize,
            int maxSize,
            int minOccurance,
            int maxOccurance)
            : this(name, minSize, maxSize, minOccurance, maxOccurance, NoMaxOccurance)
        { }
        /// <summary>
        /// Same as calling <see cref="CommandLineArgumentToken(string,int,int,int,int)"/> with both <paramref name="minSize"/> and <paramref name="maxSize"/> passed as <paramref name="size"/>.
        /// </summary>
        /// <param name="name">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int)"/>.</param>
        /// <param name="size">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int)"/>.</param>
        /// <param name="minOccurance">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int)"/>.</param>
        /// <param name="maxOccurance">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int)"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="name"/> is an empty string; or, <paramref name="size"/> or <paramref name="minOccurance"/> is a negative integer; or, <paramref name="maxOccurance"/> is equal to or less than zero.</exception>
        public CommandLineArgumentToken(string name,
            int size,
            int minOccurance,
            int maxOccurance)
            : this(name, size, size, minOccurance, maxOccurance)
        { }
        /// <summary>
        /// Same as calling <see cref="CommandLineArgumentToken(string,int,int,int,int)"/> with <paramref name="minOccurance"/> and <paramref name="maxOccurance"/> passed as <see cref="DefaultMinOccurance"/> and <see cref="DefaultMaxOccurance"/>, respectively.
        /// </summary>
        /// <param name="name">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int)"/>.</param>
        /// <param name="size">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int)"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="name"/> is an empty string or <paramref name="size"/> is a negative integer.</exception>
        public CommandLineArgumentToken(string name,
            int size)
            : this(name, size, size, DefaultMinOccurance, DefaultMaxOccurance)
        { }
        /// <summary>
        /// Same as calling <see cref="CommandLineArgumentToken(string,int,int,int,int)"/> with the sizes passed as <see cref="DefaultMinSize"/> and <see cref="DefaultMaxSize"/>.
        /// </summary>
        /// <param name="name">Passed to <see cref="CommandLineArgumentToken(string,int,int,int,int)"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="name"/> is an empty string.</exception>
        public CommandLineArgumentToken(string name)
            : this(name, DefaultMinSize, DefaultMaxSize, DefaultMinOccurance, DefaultMaxOccurance)
        { }

        /// <summary>
        /// Gets the argument name this token instance represents.
        /// </summary>
        public string Name { get { return name; } }
        /// <summary>
        /// Gets the minimum number of argument values expected for an argument name to be considered valid.
        /// </summary>
        public int MinSize { get { return minSize; } }
        /// <summary>
        /// Gets the maximum number of argument values expected for an argument name to be considered valid.
        /// </summary>
        public int MaxSize { get { return maxSize; } }
        /// <summary>
        /// Gets the minimum number of argument occurances that may exist in a parsed command string for it to be considered valid.
        /// </summary>
        public int MinOccurance { get { return minOccurance; } }
        /// <summary>
        /// Gets the maximum number of argument occurances that may exist in a parsed command string for it to be considered valid.
        /// </summary>
        public int MaxOccurance { get { return maxOccurance; } }
        /// <summary>
        /// Gets the specific position <see cref="Name"/> argument is expected.
        /// </summary>
        public int OrdinalPosition { get { return ordinalPosition; } }

        /// <summary>
        /// Determines whether <paramref name="name"/> is equal to this instance, ignoring case, using the current system culture.
        /// </summary>
        /// <param name="name">A string for comparison.</param>
        /// <returns><b>true</b> if <paramref name="name"/> is equal to <see cref="Name"/>; otherwise, <b>false</b>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        public bool IsMatch(string name)
        {
            return IsMatch(name, false);
        }
        /// <summary>
        /// Determines whether <paramref name="name"/> is equal to this instance, using either a case-sensitive or a case-insensitive comparison.
        /// </summary>
        /// <param name="name">A string for comparison.</param>
        /// <param name="caseSensitive"><b>true</b> to use a case-sensitive search; <b>false</b> to use a case-insensitive search</param>
        /// <returns><b>true</b> if <paramref name="name"/> is equal to <see cref="Name"/>; otherwise, <b>false</b>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        public bool IsMatch(string name, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            // String.Compare with ignoreCase uses the current culture, so matching can vary with
            // the machine's culture settings.
            return String.Compare(name, this.name, !caseSensitive) == 0;
        }

        /// <summary>
        /// Provides an implicit conversion from <see cref="Name"/> to <see cref="String"/>.
        /// </summary>
        /// <returns>The <see cref="Name"/> of <paramref name="token"/>.</returns>
        public static implicit operator string(CommandLineArgumentToken token)
        {
            // A null token throws NullReferenceException here.
            return token.name;
        }
        /// <summary>
        /// Returns a representation of the <see cref="Name"/>.
        /// </summary>
        /// <returns>The <see cref="Name"/>.</returns>
        public override string ToString()
        {
            return name;
        }
    }
}
