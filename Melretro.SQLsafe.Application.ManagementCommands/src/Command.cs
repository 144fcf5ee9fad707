/*
 * Holds the state machinery shared by the commands: a per-type ID, a CommandState and a progress
 * value, each change of which raises an event carrying the command's ID. Derived commands call the
 * UpdateState overloads and UpdateProgress, and the setters raise only when the new value differs,
 * so repeating a state or progress value raises nothing.
 */
using System;
using System.Threading;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Represents a Command to be executed on a remote Agent.
    /// A command can either be executed sync or async, and can expose it's state - Progress, 
    /// Failure, Completion - using publicly available events.
    /// </summary>
    public class Command<TModel> : IKeyable where TModel : class,new()
    {
        protected TModel model;
        protected int id;
        /// <summary>
        /// Separate locks let state and progress updates from different threads proceed
        /// independently.
        /// </summary>
        private readonly object stateLock = new object();
        private readonly object progressLock = new object();
        private CommandState state;
        private int progress;
        /// <summary>
        /// Static in a generic class, so each TModel has its own counter and the first command of
        /// each model type gets ID 1.
        /// </summary>
        private static int commandCounter;
        #region Events

        public event EventHandler<CommandStateChangedEventArgs> StateChanged;
        public event EventHandler<CommandProgressChangedEventArgs> ProgressChanged;
        #endregion

        #region properties
        public int ID
        {
            get { return id; }
        }

        public CommandState State
        {
            get { return state; }
            private set
            {
                lock (stateLock)
                {
                    // Uses CommandState's value comparison, so a state equal in category,
                    // subcategory and message raises no StateChanged.
                    if (value != state)
                    {
                        state = value;
                        // The event is raised while stateLock is held, so handlers run inside the
                        // lock.
                        EventHelper.Raise(StateChanged, this, new CommandStateChangedEventArgs(id,state));
                    }
                }
            }
        }

        public int Progress
        {
            get
            {
                lock (progressLock)
                {
                    return progress;
                }
            }
            private set
            {
                lock (progressLock)
                {
                    if (value != progress)
                    {
                        progress = value;
                        EventHelper.Raise(ProgressChanged, this, new CommandProgressChangedEventArgs(id,progress));
                    }
                }
            }
        }

        public TModel Model
        {
            get { return model; }
        }

        #endregion

        #region Constructors & destructors

        public Command()
        {
            state = new CommandState();
            model = new TModel();
            progress = 0;
            // Interlocked keeps IDs distinct when commands of the same type are created on several
            // threads.
            id = Interlocked.Increment(ref commandCounter);
        }

        #endregion

        #region Methods

        protected void UpdateState(CommandState state)
        {
            State = state;
        }

        protected void UpdateState(CommandStateCategory category)
        {
            UpdateState(new CommandState(category, CommandStateSubCategory.Unknown, string.Empty));
        }

        protected void UpdateState(CommandStateSubCategory subCategory)
        {
            // Keeps the current category but resets the message to empty.
            UpdateState(new CommandState(state.Category, subCategory, string.Empty));
        }

        protected void UpdateState(string message)
        {
            // Keeps category and subcategory; for example, a message set after Completed raises a
            // second StateChanged with the same Completed category.
            UpdateState(new CommandState(state.Category, state.SubCategory, message));
        }

        protected void UpdateProgress(int progress)
        {
            Progress = progress;   
        }
        #endregion
        #region IKeyable Members

        public int GetKeyForItem()
        {
            return id;
        }

        #endregion
    }
}
