/*
 * Describes the ordinal of a monthly job schedule occurrence, first through fourth plus last, with
 * one shared descriptor per value and a lowercase word for each. GetDescription maps the value
 * through a switch and returns "unknown" for anything outside these five cases. The static
 * ToString uses the First field purely as the receiver of that instance method, so the returned
 * word depends only on the argument passed in.
 */
using SqlJobScheduleMonthlyOccurrenceOrdinal = Melretro.SQLsafe.Shared.Application.Policy.SqlJobScheduleMonthlyOccurrenceOrdinal;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
	public sealed class SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor : Indispensable.ValueDescriptor<SqlJobScheduleMonthlyOccurrenceOrdinal>
	{
		public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor First = new SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinal.First);
		public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor Second = new SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinal.Second);
		public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor Third = new SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinal.Third);
		public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor Fourth = new SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinal.Fourth);
		public static readonly SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor Last = new SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinal.Last);

		/// <summary>
		/// Private, so the five static fields are the only instances of this type.
		/// </summary>
		private SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor(SqlJobScheduleMonthlyOccurrenceOrdinal value)
			: base(value)
		{
		}

		protected override string GetDescription(SqlJobScheduleMonthlyOccurrenceOrdinal value)
		{
			switch (value)
			{
				case SqlJobScheduleMonthlyOccurrenceOrdinal.First: return "first";
				case SqlJobScheduleMonthlyOccurrenceOrdinal.Second: return "second";
				case SqlJobScheduleMonthlyOccurrenceOrdinal.Third: return "third";
				case SqlJobScheduleMonthlyOccurrenceOrdinal.Fourth: return "fourth";
				case SqlJobScheduleMonthlyOccurrenceOrdinal.Last: return "last";
				// Any value outside the five named cases, such as an undefined integer cast to the
				// enum, yields "unknown" instead of throwing.
				default: return "unknown";
			}
		}

		public static string ToString(SqlJobScheduleMonthlyOccurrenceOrdinal value)
		{
			// Returns, for example, "last" for Last even though the call goes through First.
			return First.GetDescription(value);
		}
	}
}
