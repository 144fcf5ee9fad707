/*
 * Numbers the selectable backup set ranges, from thirty days down to today, plus a custom range.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public enum BackupSetRange
    {
        Days30 = 0,
        Days14 = 1,
        Days7 = 2,
        YesterdayAndToday = 3,
        Today = 4,
        Custom = 5
    }
}
