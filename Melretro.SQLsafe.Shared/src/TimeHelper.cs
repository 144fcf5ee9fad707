using System;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Time zone and time span helpers. UTC offsets stored in the repository are whole hours
    /// (local minus UTC); archive headers use minutes.
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>The local time zone.</summary>
        public static TimeZone GetCurrentTimeZone()
        {
            return TimeZone.CurrentTimeZone;
        }

        /// <summary>Local time minus UTC, now.</summary>
        public static TimeSpan GetUtcOffset()
        {
            return GetCurrentTimeZone().GetUtcOffset(DateTime.Now);
        }

        public static int GetUtcOffsetHours()
        {
            return (int)GetUtcOffset().TotalHours;
        }

        public static int GetUtcOffsetMinutes()
        {
            return (int)GetUtcOffset().TotalMinutes;
        }

        /// <summary>
        /// Converts a UTC time to local time. DateTime.MinValue and MaxValue stand for "no time"
        /// and are returned unchanged.
        /// </summary>
        public static DateTime ToLocalTime(DateTime value)
        {
            if (value == DateTime.MinValue || value == DateTime.MaxValue)
            {
                return value;
            }
            return GetCurrentTimeZone().ToLocalTime(value);
        }

        /// <summary>
        /// Converts a time of this machine's zone to the wall-clock time of a zone that is
        /// utcOffsetHours away from UTC (for example a remote SQL Server's).
        /// </summary>
        public static DateTime ConvertLocalTimeToNonLocal(DateTime localTime, int utcOffsetHours)
        {
            if (localTime == DateTime.MinValue || localTime == DateTime.MaxValue)
            {
                return localTime;
            }
            DateTime local = localTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(localTime, DateTimeKind.Local) : localTime;
            DateTime utc = local.ToUniversalTime();
            return DateTime.SpecifyKind(utc.AddHours(utcOffsetHours), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Expresses a retention period as a count of the largest unit that divides it exactly:
        /// months (counted back from pointInTime), days, hours, else minutes.
        /// </summary>
        public static void GetTimeFrameInfo(DateTime pointInTime, TimeSpan period, out int scalar, out DeleteArchiveTimeframe timeframe)
        {
            if (period > TimeSpan.Zero)
            {
                DateTime start = pointInTime - period;
                int months = (pointInTime.Year - start.Year) * 12 + pointInTime.Month - start.Month;
                if (months > 0 && pointInTime.AddMonths(-months) == start)
                {
                    scalar = months;
                    timeframe = DeleteArchiveTimeframe.Months;
                    return;
                }
            }
            if (period.Ticks % TimeSpan.TicksPerDay == 0)
            {
                scalar = (int)period.TotalDays;
                timeframe = DeleteArchiveTimeframe.Days;
            }
            else if (period.Ticks % TimeSpan.TicksPerHour == 0)
            {
                scalar = (int)period.TotalHours;
                timeframe = DeleteArchiveTimeframe.Hours;
            }
            else
            {
                scalar = (int)Math.Round(period.TotalMinutes);
                timeframe = DeleteArchiveTimeframe.Minutes;
            }
        }

        /// <summary>
        /// A short reading of a span, for example "2 days 3 hours" or "45 minutes". Only the two
        /// largest non-zero units are shown.
        /// </summary>
        public static string GetTimeSpanElapsedString(TimeSpan span)
        {
            if (span < TimeSpan.Zero)
            {
                span = span.Negate();
            }
            string[] names = { "day", "hour", "minute", "second" };
            int[] values = { span.Days, span.Hours, span.Minutes, span.Seconds };

            StringBuilder sb = new StringBuilder();
            int shown = 0;
            for (int i = 0; i < values.Length && shown < 2; i++)
            {
                if (values[i] == 0)
                {
                    // Leading zero units are skipped; a zero after the first shown unit ends it.
                    if (shown > 0) break;
                    continue;
                }
                if (sb.Length > 0) sb.Append(' ');
                sb.AppendFormat("{0} {1}{2}", values[i], names[i], values[i] == 1 ? string.Empty : "s");
                shown++;
            }
            return sb.Length == 0 ? "0 seconds" : sb.ToString();
        }
    }
}
