using System;

// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Shared.Application.Policy
{
	/// <summary>
	/// How often a policy operation runs. Stored as an integer (occurrence_type) in the repository.
	/// </summary>
	public enum SqlJobScheduleOccurrenceType
	{
		ON_DEMAND = OnDemand,
		OnDemand = 0,
		Daily = 1,
		Weekly = 2,
		Monthly = 3,
		/// <summary>Set by nothing in this product; tested by the console's schedule summary.</summary>
		Recurring = 4,

		DAILY = Daily,
		WEEKLY = Weekly,
		MONTHLY = Monthly,
	}

	/// <summary>
	/// Which occurrence in the month a monthly schedule picks. The job schedule writes 2 to the power of
	/// the value, the SQL Agent relative interval (1 first, 2 second, 4 third, 8 fourth, 16 last).
	/// </summary>
	public enum SqlJobScheduleMonthlyOccurrenceOrdinal
	{
		First = 0,
		Second = 1,
		Third = 2,
		Fourth = 3,
		Last = 4,
	}

	/// <summary>
	/// Which kind of day a monthly schedule picks. The job schedule writes the value plus one, the SQL
	/// Agent interval (1 Sunday to 7 Saturday, 8 day, 9 weekday, 10 weekend day).
	/// </summary>
	public enum SqlJobScheduleMonthlyOccurrenceOrdinalType
	{
		Sunday = 0,
		Monday = 1,
		Tuesday = 2,
		Wednesday = 3,
		Thursday = 4,
		Friday = 5,
		Saturday = 6,
		Day = 7,
		Weekday = 8,
		WeekendDay = 9,
	}

	/// <summary>
	/// The unit of the interval between runs within a day. Stored as an integer (times_per_day_timeframe).
	/// </summary>
	public enum SqlJobScheduleDailyFrequencyTimeframe
	{
		Minutes = 0,
		Hours = 1,
		Days = 2,

		MINUTES = Minutes,
		HOURS = Hours,
	}

	/// <summary>
	/// Days of the week a weekly schedule runs on, as the SQL Agent weekly interval bitmask (Sunday 1 to
	/// Saturday 64). Stored as an integer (days_of_week) in the repository.
	/// </summary>
	[Flags]
	public enum DayOfWeek
	{
		None = 0,
		Monday = 2,
		Tuesday = 4,
		Wednesday = 8,
		Thursday = 16,
		Friday = 32,
		Saturday = 64,
		Sunday = 1,
	}
}
