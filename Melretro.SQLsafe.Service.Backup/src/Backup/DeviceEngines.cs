namespace Backup
{
    /// <summary>
    /// The engine side of an operation, as its device streams see it.
    /// </summary>
    internal interface DeviceEngines
    {
        /// <summary>True once the operation has failed; the streams then stop writing.</summary>
        bool HasFailed();

        /// <summary>The engines of the operation's virtual devices, by device number.</summary>
        PassthroughFilters.BackupEngine[] GetEngines();

        /// <summary>The failure of the engine of a virtual device; null while it runs.</summary>
        System.Exception GetEngineException(int device);

        bool HasEngineStopped(int device);

        /// <summary>Size of the largest buffer one block of the operation's data needs (also the size of an archive read).</summary>
        int GetMaxOutputBufferSize();
    }
}
