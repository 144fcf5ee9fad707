/*
 * Named date ranges, from the last 30 days down to today, plus Custom.
 */
namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public enum StatusTimeFrame
    {
        Last30Days,
        Last14Days,
        Last7Days,
        YesterdayAndToday,
        Today,
        Custom
    }
}
