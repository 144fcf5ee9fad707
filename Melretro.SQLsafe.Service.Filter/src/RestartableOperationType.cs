/*
 * Enumerates restartable operation kinds; InstantRestore is currently the only member.
 */
namespace Melretro.SQLsafe.Service.Filter
{
    public enum RestartableOperationType
    {
        InstantRestore

    }
}
