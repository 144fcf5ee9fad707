/*
 * Keys each stored command by the int its GetKeyForItem returns, which for commands is their ID.
 */
using System.Collections.ObjectModel;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class CommandCollection : KeyedCollection<int, IKeyable>
    {
        protected override int GetKeyForItem(IKeyable item)
        {
            return item.GetKeyForItem();
        }
    }
}
