/*
 * Lets an item supply an integer key for itself.
 */
namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public interface IKeyable
    {
        int GetKeyForItem();
    }
}
