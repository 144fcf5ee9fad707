/*
 * Serializable collection of database file infos keyed by file ID; adding a second item with the
 * same ID throws.
 */
using System;
using System.Collections.ObjectModel;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    [Serializable]
    public class RestorableDatabaseFileInfoCollection : KeyedCollection<int,RestorableDatabaseFileInfo>
    {
        protected override int GetKeyForItem(RestorableDatabaseFileInfo item)
        {
            return item.ID;
        }
    }
}
