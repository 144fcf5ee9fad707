/*
 * Translates a policy schedule into the numeric codes of a job schedule record.
 * UpdateJobScheduleInfo fills a caller-supplied PolicyJobScheduleInfo from the start and end
 * dates, the occurrence pattern and the daily frequency. Clone produces an independent copy
 * through the base copy constructor.
 */
using System;

using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    [Serializable]
    public class DatabasePolicyOperationSchedule : PolicySchedule
    {

        #region Constructor

        public DatabasePolicyOperationSchedule()
        {

        }

        /// <summary>
        /// Copy used by Clone, and all state is copied by the base constructor.
        /// </summary>
        private DatabasePolicyOperationSchedule(DatabasePolicyOperationSchedule original) : base(original)
        {

        }

        #endregion

        /// <summary>
        /// Writes into the given info object and sets only the fields that each branch needs. For
        /// example, ActiveEndDate stays as it was when there is no end date, as does ActiveEndTime
        /// when the schedule runs once per day. Dates and times are packed as digits, so a start
        /// time of 14:30:00 becomes 143000.
        /// </summary>
        public void UpdateJobScheduleInfo(PolicyJobScheduleInfo info)
        {
            info.Name = "Melretro SQLsafe policy job schedule.";

            info.ActiveStartDate = int.Parse(activeStartDate.ToString("yyyyMMdd"));
            info.ActiveStartTime = int.Parse(frequency.StartTime.ToString("HHmmss"));
            if (hasEndDate)
            {
                info.ActiveEndDate = int.Parse(activeEndDate.ToString("yyyyMMdd"));
            }

            // Set the specific occurrence
            switch (occurrence.OccurrenceType)
            {
                // DAILY
                case SqlJobScheduleOccurrenceType.DAILY:
                    info.Frequencytype = 4;
                    info.FrequencyInterval = occurrence.Every;
                    break;

                // WEEKLY
                case SqlJobScheduleOccurrenceType.WEEKLY:
                    info.Frequencytype = 8;
                    // The days-of-week value is passed through as its integer value.
                    info.FrequencyInterval = (int)occurrence.DaysOfWeek;
                    info.FrequencyRecurrenceFactor = occurrence.Every;
                    break;

                // MONTHLY
                case SqlJobScheduleOccurrenceType.MONTHLY:
                    if (occurrence.UseSameDayPerMonth) // Day n of every m months
                    {
                        info.Frequencytype = 16;
                        info.FrequencyInterval = occurrence.DayOfMonth;
                        info.FrequencyRecurrenceFactor = occurrence.Every;
                    }
                    else // The nth [day of week | weekday | weekend day] of every m months
                    {
                        info.Frequencytype = 32;
                        info.FrequencyInterval = (int)occurrence.MonthlyOccurrenceOrdinalType + 1; // The enumeration has specifc value (1,2,3,4) that we need to use and not its index (0,1,2,3)
                        info.FrequencyRecurrenceFactor = occurrence.Every;
                        // Encodes the ordinal as a single bit, so ordinal 0 gives 1 and ordinal 3
                        // gives 2^3 = 8.
                        info.FrequencyRelativeInterval = Convert.ToInt32(Math.Pow(2, (double)occurrence.MonthlyOccurrenceOrdinal));
                    }
                    break;

                // ON DEMAND
                case SqlJobScheduleOccurrenceType.ON_DEMAND:
                    info.Frequencytype = 0;
                    break;
            }

            // Set the daily frequency
            if (!frequency.OncePerDay)
            {
                // Repeating within a day needs an end time and an interval count, such as
                // TimesPerDay 15 with MINUTES.
                info.ActiveEndTime = int.Parse(frequency.EndTime.ToString("HHmmss"));
                info.FrequencySubdayInterval = frequency.TimesPerDay;
                // A timeframe other than HOURS or MINUTES leaves FrequencySubdayType unchanged.
                switch (frequency.TimesPerDayTimeframe)
                {
                    case SqlJobScheduleDailyFrequencyTimeframe.HOURS:
                        info.FrequencySubdayType = 8;
                        break;
                    case SqlJobScheduleDailyFrequencyTimeframe.MINUTES:
                        info.FrequencySubdayType = 4;
                        break;
                }
            }
            else
            {
                info.FrequencySubdayType = 1;
            }
        }

        /// <summary>
        /// Returns a separate schedule object, so edits to the copy do not affect this one.
        /// </summary>
        public DatabasePolicyOperationSchedule Clone()
        {
            return new DatabasePolicyOperationSchedule(this);
        }

    }
}
