namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Provides an interface for performing sychronous and asynchronous operations.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Executes the command synchronously.
        /// </summary>
        void Execute();

        /// <summary>
        /// Executes the command asynchronously.
        /// </summary>
        void ExecuteAsync();
    }

    /// <summary>
    /// A <see cref="ICommand"/> that can output its results.
    /// </summary>
    /// <typeparam name="TOut">The out type.</typeparam>
    public interface ICommand<TOut> : ICommand
    {
        /// <summary>
        /// Executes the command.
        /// </summary>
        void Execute(out TOut t);
    }
}
