namespace Backup
{
    /// <summary>
    /// The engine side of an operation, as its device streams see it.
    /// </summary>
    internal interface DeviceEngines
    {
        /// <summary>True once the operation has failed; the streams then stop writing.</summary>
        bool HasFailed();
    }
}
