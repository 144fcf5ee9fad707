/*
 * Models a job schedule for one policy operation: an occurrence pattern, a daily frequency window,
 * and an active date range with an optional end. Instances are filled from a DataRow or a
 * SqlDataReader, or read and written through two stored procedures keyed by policy id and
 * operation id. InOutagePeriod tests a moment against the active range and the daily window, and
 * GetFrequencyTimeSpan turns the frequency into an interval. ToString and ToShortString render the
 * schedule as text using the static word maps, and equality compares all five pieces of state.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Text;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
	/// <summary>
	/// Occurrence and frequency are held by reference and changed in place by the Load methods; the
	/// copy constructor clones them so that copies don't share them.
	/// </summary>
	[Serializable]
	public class PolicySchedule : IEquatable<PolicySchedule>
	{
		/// <summary>
		/// Text used by the two string renderings. A key missing from these maps makes the indexer
		/// throw KeyNotFoundException.
		/// </summary>
		protected static readonly Dictionary<SqlJobScheduleMonthlyOccurrenceOrdinal, string> monthlyOrdinals =
			new Dictionary<SqlJobScheduleMonthlyOccurrenceOrdinal, string>();
		protected static readonly Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string> timeFrames =
			new Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string>();
		/// <summary>
		/// Abbreviated words, used only by ToShortString.
		/// </summary>
		protected static readonly Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string> timeFramesShort =
			new Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string>();

		/// <summary>
		/// Readonly only fixes the references; their contents still change through Load and through
		/// callers of Occurrence and Frequency.
		/// </summary>
		protected readonly SqlJobScheduleOccurrence occurrence;
		protected readonly SqlJobScheduleFrequency frequency;
		/// <summary>
		/// When false, InOutagePeriod ignores activeEndDate and ToString leaves it out.
		/// </summary>
		protected bool hasEndDate;
		protected DateTime activeStartDate;
		protected DateTime activeEndDate;

		static PolicySchedule()
		{
			monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.First, "1st");
			monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Second, "2nd");
			monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Third, "3rd");
			monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Fourth, "4th");
			monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Last, "last");

			timeFrames.Add(SqlJobScheduleDailyFrequencyTimeframe.Minutes, "minute");
			timeFrames.Add(SqlJobScheduleDailyFrequencyTimeframe.Hours, "hour");
			timeFrames.Add(SqlJobScheduleDailyFrequencyTimeframe.Days, "day");

			timeFramesShort.Add(SqlJobScheduleDailyFrequencyTimeframe.Minutes, "min");
			timeFramesShort.Add(SqlJobScheduleDailyFrequencyTimeframe.Hours, "hr");
			timeFramesShort.Add(SqlJobScheduleDailyFrequencyTimeframe.Days, "day");
		}

		/// <summary>
		/// Both dates pass through their setters: the start keeps the current time because it falls
		/// on today, and the end becomes 23:59:59 today.
		/// </summary>
		public PolicySchedule()
		{
			this.ActiveEndDate = DateTime.Now;
			this.ActiveStartDate = DateTime.Now;
			this.hasEndDate = false;
			frequency = new SqlJobScheduleFrequency();
			occurrence = new SqlJobScheduleOccurrence();
		}

		/// <summary>
		/// Assigns the date fields directly, so their values are copied without the setters'
		/// normalization.
		/// </summary>
		protected PolicySchedule(PolicySchedule original)
		{
			this.activeEndDate = original.activeEndDate;
			this.activeStartDate = original.activeStartDate;
			this.hasEndDate = original.hasEndDate;
			frequency = original.frequency.Clone();
			occurrence = original.occurrence.Clone();
		}

		public SqlJobScheduleOccurrence Occurrence
		{
			get { return occurrence; }
		}

		public SqlJobScheduleFrequency Frequency
		{
			get { return frequency; }
		}

		public bool HasEndDate
		{
			get { return hasEndDate; }
			set { hasEndDate = value; }
		}

		public DateTime ActiveStartDate
		{
			get { return activeStartDate; }
			set
			{
				// A start on today keeps its time of day; any other day is cut to midnight, so
				// tomorrow at 15:30 is stored as tomorrow at 00:00.
				if (DateTime.Now.Date.Equals(value.Date))
				{
					activeStartDate = value;
				}
				else
				{
					activeStartDate = value.Date;
				}
			}
		}

		public DateTime ActiveEndDate
		{
			get { return activeEndDate; }
			set { activeEndDate = value.Date.AddDays(1).AddSeconds(-1); } // set end date to one second before next day
		}
		
		public bool InOutagePeriod()
		{
			return InOutagePeriod(DateTime.Now);
		}

		/// <summary>
		/// Only the active date range and the daily StartTime to EndTime window are checked; the
		/// occurrence settings are not consulted.
		/// </summary>
		public bool InOutagePeriod(DateTime datetime)
		{
			// get start time and build a date from it
			DateTime frequencyStart = frequency.StartTime;
			DateTime frequencyEnd = frequency.EndTime;

			// The time-of-day parts of the frequency bounds are moved onto the tested day, so only
			// their hour, minute and second matter.
			DateTime startTime = new DateTime(datetime.Year, datetime.Month, datetime.Day, frequencyStart.Hour, frequencyStart.Minute, frequencyStart.Second);
			DateTime endTime = new DateTime(datetime.Year, datetime.Month, datetime.Day, frequencyEnd.Hour, frequencyEnd.Minute, frequencyEnd.Second);
			
			// acquire start and end timestamps
			DateTime start = this.ActiveStartDate;
			DateTime end = this.ActiveEndDate;

			// extract only day
			DateTime startDay = start.Subtract(start.TimeOfDay);
			DateTime endDay = end.Subtract(end.TimeOfDay);

			// A moment before midnight of the start day counts as outage, but a moment on the
			// start day itself passes this check even if ActiveStartDate carries a later time.
			if (startDay > datetime)
			{
				return true;
			}

			// endDay is midnight of the end day, so outage starts at midnight after that day.
			if (endDay.AddDays(1) <= datetime && HasEndDate)
			{
				return true;
			}

			// Both bounds are inclusive: with a window of 08:00 to 18:00, 18:00 is in service and
			// 18:00:01 is outage.
			if (datetime < startTime || datetime > endTime)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Tests the current local time after TimeHelper.ConvertLocalTimeToNonLocal applies the
		/// offset; the next overload does the same for a given time.
		/// </summary>
		public bool InOutagePeriod(int utcOffset)
		{
			return InOutagePeriod(TimeHelper.ConvertLocalTimeToNonLocal(DateTime.Now, utcOffset));
		}

		public bool InOutagePeriod(DateTime datetime, int utcOffset)
		{
			return InOutagePeriod(TimeHelper.ConvertLocalTimeToNonLocal(datetime, utcOffset));
		}
		
		/// <summary>
		/// TimesPerDay is used as the interval length in the chosen unit, so 15 with Minutes gives
		/// 15 minutes and 2 with Hours gives 2 hours. OncePerDay overrides this and gives one day.
		/// </summary>
		public TimeSpan GetFrequencyTimeSpan()
		{
			if (frequency.OncePerDay)
			{
				return TimeSpan.FromDays(1);
			}

			switch (frequency.TimesPerDayTimeframe)
			{
				case SqlJobScheduleDailyFrequencyTimeframe.Minutes:
					return TimeSpan.FromMinutes(frequency.TimesPerDay);
				case SqlJobScheduleDailyFrequencyTimeframe.Hours:
					return TimeSpan.FromHours(frequency.TimesPerDay);
				case SqlJobScheduleDailyFrequencyTimeframe.Days:
					return TimeSpan.FromDays(frequency.TimesPerDay);
				default:
					throw new InvalidOperationException("Invalid TimesPerDayTimeframe");
			}
		}

		public string ToShortString()
		{
			StringBuilder sb = new StringBuilder();

			if (frequency.OncePerDay)
			{
				sb.AppendFormat("Once per day at {0}", frequency.StartTime.ToShortTimeString());
			}
			else
			{
				// Builds text such as "Every 15 mins, 8:00 AM to 6:00 PM" in en-US; the plural s
				// is dropped only when TimesPerDay is 1.
				sb.AppendFormat("Every {0} {1}{2}, {3} to {4}", frequency.TimesPerDay, timeFramesShort[frequency.TimesPerDayTimeframe],
					frequency.TimesPerDay == 1 ? string.Empty : "s", frequency.StartTime.ToShortTimeString(), frequency.EndTime.ToShortTimeString());
			}

			return sb.ToString();
		}

		/// <summary>
		/// Writes every schedule field under the given policy and operation ids through
		/// mc_save_policy_operation_schedule, inside the caller's transaction.
		/// </summary>
		public void Save(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId)
		{
			List<SqlParameter> parms = new List<SqlParameter>();
			parms.Add(new SqlParameter("@policy_id", DbType.Int32));
			parms.Add(new SqlParameter("@operation_id", DbType.Int32));
			parms.Add(new SqlParameter("@occurrence_type", DbType.Int32));
			parms.Add(new SqlParameter("@every", DbType.Int32));
			parms.Add(new SqlParameter("@days_of_week", DbType.Int32));
			parms.Add(new SqlParameter("@use_same_day_per_month", DbType.Boolean));
			parms.Add(new SqlParameter("@day_of_month", DbType.Int32));
			parms.Add(new SqlParameter("@monthly_occurrence_ordinal", DbType.Int32));
			parms.Add(new SqlParameter("@monthly_occurrence_ordinal_type", DbType.Int32));
			parms.Add(new SqlParameter("@once_per_day", DbType.Boolean));
			parms.Add(new SqlParameter("@start_time", DbType.DateTime));
			parms.Add(new SqlParameter("@end_time", DbType.DateTime));
			parms.Add(new SqlParameter("@times_per_day", DbType.Int32));
			parms.Add(new SqlParameter("@times_per_day_timeframe", DbType.Int32));
			parms.Add(new SqlParameter("@has_end_date", DbType.Boolean));
			parms.Add(new SqlParameter("@active_start_date", DbType.DateTime));
			parms.Add(new SqlParameter("@active_end_date", DbType.DateTime));

			// Values are set by index, so each index must match the order of the Add calls above;
			// enums are sent as their int values.
			parms[0].Value = policyId;
			parms[1].Value = operationId;
			parms[2].Value = (int)occurrence.OccurrenceType;
			parms[3].Value = occurrence.Every;
			parms[4].Value = (int)occurrence.DaysOfWeek;
			parms[5].Value = occurrence.UseSameDayPerMonth;
			parms[6].Value = occurrence.DayOfMonth;
			parms[7].Value = (int)occurrence.MonthlyOccurrenceOrdinal;
			parms[8].Value = (int)occurrence.MonthlyOccurrenceOrdinalType;
			parms[9].Value = frequency.OncePerDay;
			parms[10].Value = frequency.StartTime;
			parms[11].Value = frequency.EndTime;
			parms[12].Value = frequency.TimesPerDay;
			parms[13].Value = (int)frequency.TimesPerDayTimeframe;
			parms[14].Value = hasEndDate;
			parms[15].Value = activeStartDate;
			parms[16].Value = activeEndDate;

			// execute stp, no results for this call
			using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_save_policy_operation_schedule", parms.ToArray()))
			{}
		}

		/// <summary>
		/// Only the first returned row is used; a null or empty result is logged and then raised as
		/// ApplicationException.
		/// </summary>
		public void Load(SqlConnection connection, int operationId, int policyId)
		{
			List<SqlParameter> parms = new List<SqlParameter>();
			parms.Add(new SqlParameter("@policy_id", DbType.Int32));
			parms.Add(new SqlParameter("@operation_id", DbType.Int32));

			parms[0].Value = policyId;
			parms[1].Value = operationId;

			using (DataTable dataTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_get_policy_operation_schedule", parms.ToArray()))
			{
				if (dataTable != null && dataTable.Rows.Count != 0)
				{
					this.Load(dataTable.Rows[0]);
				}
				else
				{
					Logger.Error("Failed to load schedule for policy id = " + policyId + ", operation id = " + operationId);
					throw new ApplicationException("Failed to load schedule for policy id = " + policyId + ", operation id = " + operationId);
				}
			}
		}

		/// <summary>
		/// Each column goes through ToString before conversion, so text that doesn't parse throws
		/// FormatException; a DBNull, for example, becomes an empty string and fails this way.
		/// DateTime.Parse reads text in the current culture.
		/// </summary>
		public void Load(DataRow row)
		{
			ArgumentHelper.AssertNotNull(row, "row");

			occurrence.OccurrenceType = (SqlJobScheduleOccurrenceType)Convert.ToInt32(row["occurrence_type"].ToString());
			occurrence.Every = Convert.ToInt32(row["every"].ToString());
			occurrence.DaysOfWeek = (DayOfWeek)Convert.ToInt32(row["days_of_week"].ToString());
			occurrence.UseSameDayPerMonth = Convert.ToBoolean(row["use_same_day_per_month"].ToString());
			occurrence.DayOfMonth = Convert.ToInt32(row["day_of_month"].ToString());
			occurrence.MonthlyOccurrenceOrdinal = (SqlJobScheduleMonthlyOccurrenceOrdinal)Convert.ToInt32(row["monthly_occurrence_ordinal"].ToString());
			occurrence.MonthlyOccurrenceOrdinalType = (SqlJobScheduleMonthlyOccurrenceOrdinalType)Convert.ToInt32(row["monthly_occurrence_ordinal_type"].ToString());
			frequency.OncePerDay = Convert.ToBoolean(row["once_per_day"].ToString());
			frequency.StartTime = DateTime.Parse(row["start_time"].ToString());
			frequency.EndTime = DateTime.Parse(row["end_time"].ToString());
			frequency.TimesPerDay = Convert.ToInt32(row["times_per_day"].ToString());
			frequency.TimesPerDayTimeframe = (SqlJobScheduleDailyFrequencyTimeframe)Convert.ToInt32(row["times_per_day_timeframe"].ToString());

			hasEndDate = Convert.ToBoolean(row["has_end_date"].ToString());

			// The date fields are assigned directly, bypassing the ActiveStartDate and
			// ActiveEndDate setters, so the stored values are kept exactly.
			activeStartDate = DateTime.Parse(row["active_start_date"].ToString());
			activeEndDate = DateTime.Parse(row["active_end_date"].ToString());
		}

		/// <summary>
		/// The reader must already be positioned on a row. Values are unboxed directly, so each
		/// column must hold exactly the expected type (int, bit as bool, datetime); DBNull or
		/// another numeric type throws InvalidCastException. As in Load(DataRow), the dates bypass
		/// the setters.
		/// </summary>
		public void Load(SqlDataReader reader)
		{
			ArgumentHelper.AssertNotNull(reader, "reader");

			occurrence.OccurrenceType = (SqlJobScheduleOccurrenceType)reader["occurrence_type"];
			occurrence.Every = (int)reader["every"];
			occurrence.DaysOfWeek = (DayOfWeek)reader["days_of_week"];
			occurrence.UseSameDayPerMonth = (bool)reader["use_same_day_per_month"];
			occurrence.DayOfMonth = (int)reader["day_of_month"];
			occurrence.MonthlyOccurrenceOrdinal = (SqlJobScheduleMonthlyOccurrenceOrdinal)reader["monthly_occurrence_ordinal"];
			occurrence.MonthlyOccurrenceOrdinalType = (SqlJobScheduleMonthlyOccurrenceOrdinalType)reader["monthly_occurrence_ordinal_type"];
			frequency.OncePerDay = (bool)reader["once_per_day"];
			frequency.StartTime = (DateTime)reader["start_time"];
			frequency.EndTime = (DateTime)reader["end_time"];
			frequency.TimesPerDay = (int)reader["times_per_day"];
			frequency.TimesPerDayTimeframe = (SqlJobScheduleDailyFrequencyTimeframe)reader["times_per_day_timeframe"];

			hasEndDate = (bool)reader["has_end_date"];

			activeStartDate = (DateTime)reader["active_start_date"];
			activeEndDate = (DateTime)reader["active_end_date"];
		}

		/// <summary>
		/// Any object that is not a PolicySchedule, including null, compares unequal; otherwise the
		/// typed Equals decides.
		/// </summary>
		public override bool Equals(object obj)
		{
			PolicySchedule o = obj as PolicySchedule;
			if (o == null)
				return false;
			return Equals(o);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			// OnDemand returns fixed text at once; occurrence types with no case below skip the
			// pattern part and begin with the frequency text.
			if (occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.OnDemand)
				return "Not Scheduled";

			StringBuilder sb = new StringBuilder();

			switch (occurrence.OccurrenceType)
			{
				case SqlJobScheduleOccurrenceType.Daily:
					if (occurrence.Every == 1)
					{
						sb.Append("every day, ");
					}
					else
					{
						sb.AppendFormat("every {0} days, ", occurrence.Every);
					}
					break;
				case SqlJobScheduleOccurrenceType.Weekly:
					if (occurrence.Every == 1)
					{
						sb.AppendFormat("every week on {0}, ", occurrence.DaysOfWeek);
					}
					else
					{
						sb.AppendFormat("every {0} weeks on {1}, ", occurrence.Every, occurrence.DaysOfWeek);
					}
					break;
				case SqlJobScheduleOccurrenceType.Monthly:
					if (occurrence.UseSameDayPerMonth)
					{
						if (occurrence.Every == 1)
						{
							sb.AppendFormat("every month on day {0} of that month, ", occurrence.DayOfMonth);
						}
						else
						{
							// For example, Every 3 with DayOfMonth 15 yields "every 3 months on
							// day 15 of that month, ".
							sb.AppendFormat("every {0} months on day {1} of that month, ", occurrence.Every, occurrence.DayOfMonth);
						}
					}
					else
					{
						if (occurrence.Every == 1)
						{
							// The ordinal word comes from monthlyOrdinals, and the ordinal type is
							// printed by its enum name.
							sb.AppendFormat("every month on the {0} {1} of that month, ", monthlyOrdinals[occurrence.MonthlyOccurrenceOrdinal], occurrence.MonthlyOccurrenceOrdinalType);
						}
						else
						{
							sb.AppendFormat("every {0} months on the {1} {2} of that month, ", occurrence.Every, monthlyOrdinals[occurrence.MonthlyOccurrenceOrdinal], occurrence.MonthlyOccurrenceOrdinalType);
						}
					}
					break;
			}
			// Example in en-US: Daily, Every 1, OncePerDay at 08:00 and no end date gives "every
			// day, at 8:00 AM.  Schedule will be used starting on" followed by the short start
			// date.
			if (frequency.OncePerDay)
			{
				sb.AppendFormat("at {0}", frequency.StartTime.ToShortTimeString());
			}
			else
			{
				sb.AppendFormat("every {0} {1}{2} between {3} and {4}", frequency.TimesPerDay, timeFrames[frequency.TimesPerDayTimeframe],
						frequency.TimesPerDay == 1 ? string.Empty : "s", frequency.StartTime.ToShortTimeString(), frequency.EndTime.ToShortTimeString());
			}

			// The end date is shown only when hasEndDate is set; both dates use the culture's
			// short date pattern.
			if (!hasEndDate)
			{
				sb.AppendFormat(".  Schedule will be used starting on {0:d}.", activeStartDate);
			}
			else
			{
				sb.AppendFormat(".  Schedule will be used between {0:d} and {1:d}.", activeStartDate, activeEndDate);
			}

			return sb.ToString();
		}

		#region IEquatable<PolicySchedule> Members
		/// <summary>
		/// Compares the frequency and the occurrence through their own Equals, then both active
		/// dates exactly (including time of day), and then the end-date flag.
		/// </summary>
		public bool Equals(PolicySchedule other)
		{
			if (other == null)
				return false;
			return frequency.Equals(other.frequency)
			       && occurrence.Equals(other.occurrence)
			       && activeEndDate.Equals(other.activeEndDate)
			       && activeStartDate.Equals(other.activeStartDate)
			       && hasEndDate.Equals(other.hasEndDate);
		}
		#endregion
	}
}
