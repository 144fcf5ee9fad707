namespace PassthroughFilters
{
    /// <summary>
    /// A filter of an engine operation's data stream; it answers which operation it belongs to,
    /// and the geometry of that operation's archive writes. It is the engine of the virtual
    /// device whose data it carries.
    /// </summary>
    internal abstract class FilterBase : BackupEngine
    {
    }

    /// <summary>
    /// The engine of one virtual device's data, as the archive's read streams see it: the
    /// operation and device it belongs to, the context of the operation's configuration, and
    /// where a failure on the device's data path is reported.
    /// </summary>
    internal abstract class BackupEngine : SectorInfoProvider
    {
        internal abstract BackupTasks.EngineOperation GetOperation();

        internal abstract int GetDeviceNumber();

        /// <summary>Records a failure of the device's data path; the device stops at its next command.</summary>
        internal abstract void ReportException(System.Exception exception);

        public SectorGeometry GetGeometry()
        {
            return GetOperation().GetGeometry();
        }

        internal Devices.OperationContext GetOperationContext()
        {
            return GetOperation().GetOperationContext();
        }
    }

    /// <summary>
    /// What an engine stream checks its archive writes against: the write block size must be a
    /// multiple of the disk's sector size.
    /// </summary>
    internal interface SectorInfoProvider
    {
        SectorGeometry GetGeometry();
    }

    /// <summary>The block size an operation writes its archive in.</summary>
    internal sealed class SectorGeometry
    {
        private readonly int blockSize;

        internal SectorGeometry(int blockSize)
        {
            this.blockSize = blockSize;
        }

        internal int GetBlockSize()
        {
            return blockSize;
        }
    }
}
