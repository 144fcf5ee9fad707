/*
 * Value-like description of a command's state made of category, subcategory and message. Two
 * instances are equal when all three match, which is how Command decides whether a new state is a
 * real change. The shorter constructors fill the missing parts with Unknown and an empty message.
 */
namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Encapsulates a command state
    /// A command state constitutes a Category - which denotes command progress status
    /// A command state also has a SubCategory - which is optional
    /// A command state also has a Message - which is optional
    /// </summary>
    public sealed class CommandState
    {
        private CommandStateCategory category;
        private CommandStateSubCategory subCategory;
        private string message;

        #region Properties

        /// <summary>
        /// Command progress status
        /// </summary>
        public CommandStateCategory Category
        {
            get { return category; }
            // Setters change this instance in place; a state already passed to a command is the
            // very object it holds, and changing it raises no event.
            set { category = value; }
        }

        /// <summary>
        /// Optional
        /// </summary>
        public CommandStateSubCategory SubCategory
        {
            get { return subCategory; }
            set { subCategory = value; }
        }

        /// <summary>
        /// Optional
        /// </summary>
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        #endregion

        #region Constructors
        public CommandState()
            : this(CommandStateCategory.Unknown, CommandStateSubCategory.Unknown, string.Empty)
        {

        }

        public CommandState(CommandStateCategory category)
            : this(category, CommandStateSubCategory.Unknown, string.Empty)
        {

        }

        public CommandState(CommandStateCategory category, CommandStateSubCategory subCategory)
            : this(category, subCategory, string.Empty)
        {

        }

        public CommandState(CommandStateCategory category, string message)
            : this(category, CommandStateSubCategory.Unknown, message)
        {

        }
        public CommandState(CommandStateCategory category, CommandStateSubCategory subCategory, string message)
        {
            this.category = category;
            this.subCategory = subCategory;
            this.message = message;
        }
        #endregion
        #region Operators
        public static bool operator ==(CommandState c, object obj)
        {
            // Returns false for any right operand that is not a CommandState, null included, and
            // otherwise compares field by field.
            return obj is CommandState && c.Equals(obj);
        }

        public static bool operator !=(CommandState c, object obj)
        {
            // Exact negation of ==, so a right operand that is not a CommandState always counts as
            // different.
            return !(obj is CommandState) || !c.Equals(obj);
        }
        #endregion
        #region Overrides
        public override bool Equals(object obj)
        {
            if (obj is CommandState)
            {
                var commandState = obj as CommandState;
                // Message is compared by string value, so two separately built states with the
                // same text are equal.
                return commandState.Category == category
                       && commandState.SubCategory == subCategory
                       && commandState.Message == message ;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // XOR of the three field hashes, matching Equals so that equal states hash alike.
            return category.GetHashCode() ^
                   subCategory.GetHashCode() ^
                   message.GetHashCode();
        }
        #endregion
    }
}
