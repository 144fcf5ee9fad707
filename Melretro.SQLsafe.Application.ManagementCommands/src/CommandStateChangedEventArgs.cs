namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Represents an event argument sent out when a command state changes.
    /// </summary>
    public class CommandStateChangedEventArgs : CommandEventArgs
    {
        private CommandState state;

        public CommandState State
        {
            get { return state; }
            set { state = value; }
        }

        /// <summary>
        /// The state object is shared with the command, not copied.
        /// </summary>
        public CommandStateChangedEventArgs(int id, CommandState state)
            : base(id)
        {
            this.state = state;
        }
    }
}
