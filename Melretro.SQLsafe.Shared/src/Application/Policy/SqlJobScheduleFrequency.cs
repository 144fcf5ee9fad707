using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
	/// <summary>
	/// When a policy operation runs on a day it is scheduled: once at <see cref="StartTime"/>, or every
	/// <see cref="TimesPerDay"/> units of <see cref="TimesPerDayTimeframe"/> between the start and end time.
	/// Only the time of day of the two times is used.
	/// </summary>
	[Serializable]
	public class SqlJobScheduleFrequency : IEquatable<SqlJobScheduleFrequency>
	{
		private bool oncePerDay = true;
		private DateTime startTime = DateTime.Today;
		private DateTime endTime = DateTime.Today.AddDays(1).AddSeconds(-1);
		private int timesPerDay = 1;
		private SqlJobScheduleDailyFrequencyTimeframe timesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Hours;

		public bool OncePerDay
		{
			get { return oncePerDay; }
			set { oncePerDay = value; }
		}

		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		public DateTime EndTime
		{
			get { return endTime; }
			set { endTime = value; }
		}

		/// <summary>The interval between runs, counted in <see cref="TimesPerDayTimeframe"/> units.</summary>
		public int TimesPerDay
		{
			get { return timesPerDay; }
			set { timesPerDay = value; }
		}

		public SqlJobScheduleDailyFrequencyTimeframe TimesPerDayTimeframe
		{
			get { return timesPerDayTimeframe; }
			set { timesPerDayTimeframe = value; }
		}

		public SqlJobScheduleFrequency Clone()
		{
			return (SqlJobScheduleFrequency)MemberwiseClone();
		}

		public bool Equals(SqlJobScheduleFrequency other)
		{
			if (other == null)
				return false;
			return oncePerDay == other.oncePerDay
				&& startTime == other.startTime
				&& endTime == other.endTime
				&& timesPerDay == other.timesPerDay
				&& timesPerDayTimeframe == other.timesPerDayTimeframe;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SqlJobScheduleFrequency);
		}

		public override int GetHashCode()
		{
			return ArgumentHelper.GetHashCode(oncePerDay, startTime, endTime, timesPerDay, timesPerDayTimeframe);
		}
	}
}
