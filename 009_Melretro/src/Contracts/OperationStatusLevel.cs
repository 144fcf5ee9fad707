namespace Contracts
{
    /// <summary>
    /// The level of operation status at which a policy notifies.
    /// </summary>
    internal enum OperationStatusLevel
    {
    }
}
