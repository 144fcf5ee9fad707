namespace Contracts
{
    /// <summary>
    /// The level of operation status at which a policy notifies.
    /// </summary>
    internal enum OperationStatusLevel
    {
        Information = 0,
        Warning = 1,
        Error = 2
    }
}
