namespace Melretro.SQLsafe.Application.ManagementConsole
{
    using System;

    /// <summary>
    /// A class containing a id and a current task status.
    /// </summary>
    public class PolicyTaskStatus
    {
        private readonly PolicyTaskState state;
        private readonly Guid id;

        /// <summary>
        /// Initializes a new instance of the PolicyTaskStatus class.
        /// </summary>
        /// <param name="state">The status.</param>
        /// <param name="id">The arbitrary string id.</param>
        public PolicyTaskStatus(PolicyTaskState state, Guid id)
        {
            this.state = state;
            this.id = id;
        }

        /// <summary>
        /// Gets the current state.
        /// </summary>
        public PolicyTaskState State
        {
            get { return state; }
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        public Guid Id
        {
            get { return id; }
        }
    }
}
