namespace PassthroughFilters
{
    /// <summary>
    /// A filter of an engine operation's data stream; it answers which operation it belongs to.
    /// </summary>
    internal abstract class FilterBase
    {
        internal abstract BackupTasks.EngineOperation GetOperation();
    }
}
