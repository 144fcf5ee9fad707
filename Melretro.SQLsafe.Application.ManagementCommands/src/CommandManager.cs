using System;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// This class is responsible for managing all commands
    /// which could either be executed locally - that is
    /// if the current thread of execution itself is a engine service thread
    /// or could be remotely that is executed on some other machine
    /// either as a separate process or just by making calls to the engine
    /// </summary>
    public class CommandManager
    {

        /// <summary>
        /// Single shared instance; the private constructor stops others from being built.
        /// </summary>
        private static readonly CommandManager instance = new CommandManager();

        public CommandManager Instance
        {
            get { return instance; }
        }

        private CommandManager()
        {
            
        }
        public void ExecuteCommand(ICommand command)
        {
            
        }

        /// <summary>
        /// Returns a new default state (Unknown, Unknown, empty message) for any id.
        /// </summary>
        public CommandState QueryCommandState(Guid id)
        {
            return new CommandState();
        }

        public void CancelCommand(Guid id)
        {
            
        }
    }
}
