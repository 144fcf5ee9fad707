/*
 * Each pass of a periodic worker opens a connection to the repository of the configuration in
 * force, loads the policies into an index with their e-mail addresses, and records missed runs
 * unless the registry turns that off. It then attaches the notifiable run records to their
 * policies and puts each policy's report on the queue that Start was given. A missed run is found
 * by walking the policy's schedule back day by day from the current time on the instance's clock,
 * less the grace period, to its latest due run. That run is missed when no pending, successful or
 * failed run came at or after it. All misses of a pass go to the repository as one XML document.
 * Stop relies on Start having created the worker.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Service.Management;

using Callbacks;
using Contracts;

namespace Notifications
{
    /// <summary>
    /// Watches the policies: at the configuration's policy refresh interval it records the scheduled
    /// runs that did not happen (ms_EnumPolicyMissedCandidates, ms_MergePolicyMisses), reads the runs
    /// and misses that the policies' alert settings ask to be told of (ms_EnumNotifiableStatus; each
    /// is read once) and queues one alert a policy for the message server.
    /// </summary>
    internal static partial class PolicyEnumerator
    {
        /// <summary>How far back a schedule is searched for its last run.</summary>
        private const int MaxScheduleDays = 400;

        private static PeriodicWorker m_worker;
        /// <summary>
        /// Set in Start before the worker starts, so every pass queues its reports on the message
        /// server's queue.
        /// </summary>
        private static RequestQueueHost m_queue;

        /// <summary>Starts the passes, at the policy refresh interval of the configuration in force.</summary>
        internal static void Start(RequestQueueHost queue)
        {
            m_queue = queue;
            // Both delegates read the configuration in force each time they are called, so a
            // changed configuration applies from the next pass or wait onwards.
            m_worker = new PeriodicWorker("PolicyEnumerator", "The policies could not be checked for alerts.",
                delegate { Enumerate(ServiceCore.Service.Configuration); },
                delegate { return TimeSpan.FromSeconds(ServiceCore.Service.Configuration.PolicyRefreshInterval); });
            m_worker.Start();
        }

        internal static void Stop(TimeSpan timeout)
        {
            m_worker.Stop(timeout);
        }

        /// <summary>One pass: misses recorded, notifiable runs read, one alert a policy queued.</summary>
        private static void Enumerate(ManagementServiceConfig config)
        {
            SqlConnection connection;
            // Without a connection the pass ends and queues nothing.
            if (!config.TryRepositoryConnection(out connection))
                return;

            PolicyIndex index = new PolicyIndex();
            using (connection)
            {
                // Each reader is disposed before the next query, because a connection holds only
                // one open reader unless multiple active result sets are enabled.
                using (SqlDataReader reader = Query(connection, config, sp_ms_EnumPolicies))
                {
                    while (reader.Read())
                        index.Add(Policy2.Read(reader));
                }

                using (SqlDataReader reader = Query(connection, config, sp_ms_EnumPolicyEmailAddresses))
                {
                    while (reader.Read())
                    {
                        // Addresses and runs whose policy is not in the index are dropped.
                        Policy2 policy = index.Find((Guid)reader["policy_guid"]);
                        if (policy != null)
                            policy.AddAddress((string)reader["email_address"]);
                    }
                }

                // Misses are merged before the notifiable-status query, so that the misses written
                // here can be read back in the same pass.
                if (!RegistrySettings.ManagementService.DisableAlertsForMissed)
                    MergeMisses(connection, config);

                using (SqlDataReader reader = Query(connection, config, sp_ms_EnumNotifiableStatus))
                {
                    while (reader.Read())
                    {
                        Policy2 policy = index.Find((Guid)reader["policy_guid"]);
                        if (policy != null)
                            policy.AddRun(new PolicyRunRecord(policy, reader));
                    }
                }
            }

            // Reports are built after the connection is disposed; a null report means the policy
            // has nothing to send.
            foreach (Policy2 policy in index.Policies)
            {
                ReportGroup report = policy.CreateReport(config.NotifyWindowsEventLog);
                if (report != null)
                    m_queue.Enqueue(report);
            }
        }

        /// <summary>
        /// The caller owns the reader and disposes it; the timeout comes from the configuration.
        /// </summary>
        private static SqlDataReader Query(SqlConnection connection, ManagementServiceConfig config, string procedure)
        {
            SqlCommand command = new SqlCommand(procedure, connection);
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = config.SqlQueryTimeout;
            return command.ExecuteReader();
        }

        /// <summary>Records, as missed, the last scheduled run of each candidate that did not happen.</summary>
        private static void MergeMisses(SqlConnection connection, ManagementServiceConfig config)
        {
            // All candidates are read into memory first, so the reader is closed before the merge
            // procedure runs on the same connection.
            List<PolicyStatisticRow> rows = new List<PolicyStatisticRow>();
            using (SqlDataReader reader = Query(connection, config, sp_ms_EnumPolicyMissedCandidates))
            {
                while (reader.Read())
                    rows.Add(new PolicyStatisticRow(reader));
            }

            StringBuilder xml = new StringBuilder();
            int count = 0;
            // One instant for the whole pass, so every row is judged against the same time.
            DateTime now = DateTime.UtcNow;
            using (XmlReportWriter writer = new XmlReportWriter(xml))
            {
                foreach (PolicyStatisticRow row in rows)
                {
                    DateTime? missed = FindMissedRun(row, now);
                    if (missed.HasValue)
                    {
                        writer.WriteMiss(row, OperationStatusCode.Overdue, missed.Value);
                        count++;
                    }
                }
            }

            // The procedure is called only when at least one miss was written.
            if (count > 0)
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, config.SqlQueryTimeout, sp_ms_MergePolicyMisses,
                    SqlServerHelper.NewParameter("@extended_params", SqlDbType.NText, xml.ToString()));
        }

        /// <summary>
        /// The last run (UTC) that the row's schedule set before its grace period, when no run of the
        /// row's policy, database and kind started at or after it; null otherwise.
        /// </summary>
        private static DateTime? FindMissedRun(PolicyStatisticRow row, DateTime utcNow)
        {
            // The row is stamped with the pass time whether or not a miss is found.
            row.lastChecked = utcNow;
            // Example: utcNow 12:00, utcOffsetHours 2 and a 30-minute grace period give 13:30 on
            // the instance's clock; a run due at 13:00 there is found and becomes 11:00 UTC on the
            // next step.
            DateTime? scheduled = LastScheduledRun(row.schedule, utcNow.AddHours(row.utcOffsetHours) - row.gracePeriod);
            if (!scheduled.HasValue)
                return null;

            DateTime scheduledUtc = scheduled.Value.AddHours(-row.utcOffsetHours);
            DateTime lastRun = Max(row.lastPending, Max(row.lastSuccess, row.lastFailure));
            // With the last run at 10:00 UTC, the 11:00 run counts as missed; a run at 11:00 or
            // later means no miss.
            return lastRun >= scheduledUtc ? (DateTime?)null : scheduledUtc;
        }

        private static DateTime Max(DateTime x, DateTime y)
        {
            return x > y ? x : y;
        }

        /// <summary>The schedule's last run at or before <paramref name="time"/> (both on the instance's clock); null when none.</summary>
        private static DateTime? LastScheduledRun(PolicySchedule schedule, DateTime time)
        {
            if (schedule.Occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.OnDemand)
                return null;

            SqlJobScheduleFrequency frequency = schedule.Frequency;
            TimeSpan first = frequency.StartTime.TimeOfDay;
            // A once-a-day schedule has a single time, so its first and last slots are the same.
            TimeSpan last = frequency.OncePerDay ? first : frequency.EndTime.TimeOfDay;
            TimeSpan step = frequency.OncePerDay ? TimeSpan.FromDays(1) : schedule.GetFrequencyTimeSpan();
            // A zero step would divide by zero in the slot loop below, and a negative one would
            // never end it.
            if (step <= TimeSpan.Zero)
                return null;

            // Walks back from the day of the given time, stopping at the active start date or
            // after 400 days, counting that day.
            for (DateTime day = time.Date; day >= schedule.ActiveStartDate.Date && day > time.Date.AddDays(-MaxScheduleDays); day = day.AddDays(-1))
            {
                // Days after the end date, or days the schedule does not run on, are passed over.
                if ((schedule.HasEndDate && day > schedule.ActiveEndDate) || !IsRunDay(schedule, day))
                    continue;

                // Starts at the last slot of the day: with first 08:00, last 17:00 and a 4-hour
                // step, nine hours divided by four is two steps, so 16:00, then 12:00 and 08:00.
                for (TimeSpan at = first + TimeSpan.FromTicks((last - first).Ticks / step.Ticks * step.Ticks); at >= first; at -= step)
                {
                    DateTime run = day + at;
                    // This drops today's slots after the time and, on the start date, the slots
                    // before the start time.
                    if (run <= time && run >= schedule.ActiveStartDate)
                        return run;
                }
            }
            return null;
        }

        /// <summary>Whether the schedule runs on the day (daily, weekly or monthly, every n of them from its start).</summary>
        private static bool IsRunDay(PolicySchedule schedule, DateTime day)
        {
            SqlJobScheduleOccurrence occurrence = schedule.Occurrence;
            DateTime start = schedule.ActiveStartDate.Date;
            // An every value below 1 is treated as 1, so the modulo below never divides by zero.
            int every = Math.Max(1, occurrence.Every);
            switch (occurrence.OccurrenceType)
            {
                case SqlJobScheduleOccurrenceType.Daily:
                    // With every 3, the days 0, 3, 6 … after the start date run.
                    return (day - start).Days % every == 0;

                case SqlJobScheduleOccurrenceType.Weekly:
                    // DaysOfWeek is a bit mask with one bit for each day, Sunday in bit 0.
                    if (((int)occurrence.DaysOfWeek & (1 << (int)day.DayOfWeek)) == 0)
                        return false;
                    // Weeks count from the Sunday on or before the start. Example: a Wednesday
                    // start's week begins three days earlier, so a day eleven days after the start
                    // is 14 days on, in week 2, and runs when every is 1 or 2.
                    return ((day - start.AddDays(-(int)start.DayOfWeek)).Days / 7) % every == 0;

                case SqlJobScheduleOccurrenceType.Monthly:
                    if (((day.Year - start.Year) * 12 + day.Month - start.Month) % every != 0)
                        return false;
                    if (occurrence.UseSameDayPerMonth)
                        return day.Day == Math.Min(occurrence.DayOfMonth, DateTime.DaysInMonth(day.Year, day.Month));
                    List<int> days = new List<int>();
                    for (int d = 1; d <= DateTime.DaysInMonth(day.Year, day.Month); d++)
                    {
                        if (IsOrdinalDay(occurrence.MonthlyOccurrenceOrdinalType, new DateTime(day.Year, day.Month, d).DayOfWeek))
                            days.Add(d);
                    }
                    // Last picks the last matching day. Any other ordinal is used by its numeric
                    // value as a zero-based index into the month's matching days.
                    int index = occurrence.MonthlyOccurrenceOrdinal == SqlJobScheduleMonthlyOccurrenceOrdinal.Last
                        ? days.Count - 1 : (int)occurrence.MonthlyOccurrenceOrdinal;
                    // A month with fewer matching days than the index has no run.
                    return index >= 0 && index < days.Count && days[index] == day.Day;

                default:
                    return false;
            }
        }

        private static bool IsOrdinalDay(SqlJobScheduleMonthlyOccurrenceOrdinalType type, System.DayOfWeek day)
        {
            switch (type)
            {
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Day:
                    return true;
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.Weekday:
                    return day != System.DayOfWeek.Saturday && day != System.DayOfWeek.Sunday;
                case SqlJobScheduleMonthlyOccurrenceOrdinalType.WeekendDay:
                    return day == System.DayOfWeek.Saturday || day == System.DayOfWeek.Sunday;
                default:
                    // Any other type is matched against the day by numeric value, so it must share
                    // DayOfWeek's numbering, Sunday being 0.
                    return (int)type == (int)day;
            }
        }

        /// <summary>
        /// Success is information; a run that ended with warnings, was cancelled or skipped is a
        /// warning; any other end (a failure, a missed run) is an error.
        /// </summary>
        private static OperationStatusLevel LevelOf(OperationStatusCode code)
        {
            switch (code)
            {
                case OperationStatusCode.Success:
                    return OperationStatusLevel.Information;
                case OperationStatusCode.Warning:
                case OperationStatusCode.Cancelled:
                case OperationStatusCode.Skipped:
                    return OperationStatusLevel.Warning;
                default:
                    return OperationStatusLevel.Error;
            }
        }

        /// <summary>
        /// Orders statuses by seriousness, the most serious first.
        /// </summary>
        private static int CompareStatus(OperationStatusCode x, OperationStatusCode y)
        {
            return OperationStatus.RankOperationStatusCode(x).CompareTo(OperationStatus.RankOperationStatusCode(y));
        }

        private partial class XmlReportWriter
        {
            /// <summary>A missed run: &lt;miss policy_guid="" database_id="" stat_type="" status="" time=""/&gt;.</summary>
            public void WriteMiss(PolicyStatisticRow row, OperationStatusCode status, DateTime scheduledUtc)
            {
                xml.WriteStartElement("miss");
                xml.WriteAttributeString("policy_guid", row.policyGuid.ToString());
                xml.WriteAttributeString("database_id", XmlConvert.ToString(row.databaseId));
                xml.WriteAttributeString("stat_type", XmlConvert.ToString((int)row.statisticType));
                xml.WriteAttributeString("status", XmlConvert.ToString((int)status));
                // XmlConvert writes the values culture-invariantly, and the time in UTC form, as
                // the merge procedure receives them.
                xml.WriteAttributeString("time", XmlConvert.ToString(scheduledUtc, XmlDateTimeSerializationMode.Utc));
                xml.WriteEndElement();
            }

            /// <summary>Closes the root element and flushes the document into the StringBuilder.</summary>
            private void CloseNode()
            {
                xml.WriteEndElement();
                xml.WriteEndDocument();
                // Closing the writer flushes the document into the StringBuilder, so the XML is
                // complete only after this call.
                xml.Close();
            }
        }
    }
}
