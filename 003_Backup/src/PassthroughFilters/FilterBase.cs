namespace PassthroughFilters
{
    /// <summary>
    /// A filter of an engine operation's data stream; it answers which operation it belongs to,
    /// and the geometry of that operation's archive writes.
    /// </summary>
    internal abstract class FilterBase : SectorInfoProvider
    {
        internal abstract BackupTasks.EngineOperation GetOperation();

        public SectorGeometry GetGeometry()
        {
            return GetOperation().GetGeometry();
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
