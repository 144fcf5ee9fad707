/*
 * Names the four periods that savings statistics are kept for.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public enum RoiStatisticType
    {
        Total,
        Today,
        Monthly,
        Yearly
    }
}
