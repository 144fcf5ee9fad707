using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
	/// <summary>
	/// On which days a policy operation runs: every n days, every n weeks on some weekdays, or every n
	/// months on a day of the month or an ordinal weekday.
	/// </summary>
	[Serializable]
	public class SqlJobScheduleOccurrence : IEquatable<SqlJobScheduleOccurrence>
	{
		private SqlJobScheduleOccurrenceType occurrenceType = SqlJobScheduleOccurrenceType.Daily;
		private int every = 1;
		private DayOfWeek daysOfWeek = DayOfWeek.None;
		private bool useSameDayPerMonth = true;
		private int dayOfMonth = 1;
		private SqlJobScheduleMonthlyOccurrenceOrdinal monthlyOccurrenceOrdinal = SqlJobScheduleMonthlyOccurrenceOrdinal.First;
		private SqlJobScheduleMonthlyOccurrenceOrdinalType monthlyOccurrenceOrdinalType = SqlJobScheduleMonthlyOccurrenceOrdinalType.Sunday;

		public SqlJobScheduleOccurrenceType OccurrenceType
		{
			get { return occurrenceType; }
			set { occurrenceType = value; }
		}

		/// <summary>The interval in days, weeks or months, following <see cref="OccurrenceType"/>.</summary>
		public int Every
		{
			get { return every; }
			set { every = value; }
		}

		/// <summary>The days a weekly schedule runs on.</summary>
		public DayOfWeek DaysOfWeek
		{
			get { return daysOfWeek; }
			set { daysOfWeek = value; }
		}

		/// <summary>True: a monthly schedule runs on <see cref="DayOfMonth"/>; false: on the ordinal weekday.</summary>
		public bool UseSameDayPerMonth
		{
			get { return useSameDayPerMonth; }
			set { useSameDayPerMonth = value; }
		}

		public int DayOfMonth
		{
			get { return dayOfMonth; }
			set { dayOfMonth = value; }
		}

		public SqlJobScheduleMonthlyOccurrenceOrdinal MonthlyOccurrenceOrdinal
		{
			get { return monthlyOccurrenceOrdinal; }
			set { monthlyOccurrenceOrdinal = value; }
		}

		public SqlJobScheduleMonthlyOccurrenceOrdinalType MonthlyOccurrenceOrdinalType
		{
			get { return monthlyOccurrenceOrdinalType; }
			set { monthlyOccurrenceOrdinalType = value; }
		}

		public SqlJobScheduleOccurrence Clone()
		{
			return (SqlJobScheduleOccurrence)MemberwiseClone();
		}

		public bool Equals(SqlJobScheduleOccurrence other)
		{
			if (other == null)
				return false;
			return occurrenceType == other.occurrenceType
				&& every == other.every
				&& daysOfWeek == other.daysOfWeek
				&& useSameDayPerMonth == other.useSameDayPerMonth
				&& dayOfMonth == other.dayOfMonth
				&& monthlyOccurrenceOrdinal == other.monthlyOccurrenceOrdinal
				&& monthlyOccurrenceOrdinalType == other.monthlyOccurrenceOrdinalType;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SqlJobScheduleOccurrence);
		}

		public override int GetHashCode()
		{
			return ArgumentHelper.GetHashCode(occurrenceType, every, daysOfWeek, useSameDayPerMonth, dayOfMonth,
				monthlyOccurrenceOrdinal, monthlyOccurrenceOrdinalType);
		}
	}
}
