/*
 * Gives each SqlJobScheduleMonthlyOccurrenceOrdinalType value a display word and exposes one
 * shared descriptor instance per value. The seven weekday values map to capitalised day names.
 * Day, Weekday and WeekendDay map to the lower-case words "day", "weekday" and "weekend day". Any
 * other value maps to "Unknown". The private constructor means the ten static fields are the only
 * instances. The static ToString borrows one of those instances to reach GetDescription, whose
 * result depends only on its argument.
 */
using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public sealed class SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor :
        Indispensable.ValueDescriptor<SqlJobScheduleMonthlyOccurrenceOrdinalType>
    {
        private SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor
            (SqlJobScheduleMonthlyOccurrenceOrdinalType value) : base(value)
        {
        }

        /// <summary>
        /// The result depends only on the value passed in, not on the value this instance was built
        /// with, so any instance gives the same text.
        /// </summary>
        protected override string GetDescription(SqlJobScheduleMonthlyOccurrenceOrdinalType value)
        {
            switch (value)
            {
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Sunday:
                    return "Sunday";
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Monday:
                    return "Monday";
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Tuesday:
                    return "Tuesday";
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Wednesday:
                    return "Wednesday";
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Thursday:
                    return "Thursday";
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Friday:
                    return "Friday";
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Saturday:
                    return "Saturday";
                // The three grouping values return lower-case words, while the weekday names are
                // capitalised.
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Day:
                    return "day";
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Weekday:
                    return "weekday";
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.WeekendDay:
                    return "weekend day";
                // A value outside the ten named members, such as an integer cast to the enum, gets
                // "Unknown".
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Routes through the Sunday instance only to call the instance method. For example,
        /// ToString(WeekendDay) returns "weekend day", not "Sunday".
        /// </summary>
        public static string ToString(SqlJobScheduleMonthlyOccurrenceOrdinalType value)
        {
            return Sunday.GetDescription(value);
        }

        /// <summary>
        /// Reading this static field makes the runtime run the type's field initializers first, so
        /// ToString never sees it as null.
        /// </summary>
        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor Sunday =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.Sunday);

        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor Monday =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.Monday);

        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor Tuesday =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.Tuesday);

        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor Wednesday =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.Wednesday);

        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor Thursday =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.Thursday);

        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor Friday =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.Friday);

        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor Saturday =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.Saturday);

        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor Day =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.Day);

        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor Weekday =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.Weekday);

        public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor WeekendDay =
            new SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinalType.WeekendDay);
    }
}
