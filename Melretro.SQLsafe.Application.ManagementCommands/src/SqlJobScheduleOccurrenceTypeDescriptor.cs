/*
 * Describes the occurrence type of a job schedule (daily, weekly or monthly) with one shared
 * descriptor each and a capitalised name; other values map to "Unknown". The static ToString
 * reaches GetDescription through the Daily field, so its result depends only on the argument.
 */
using SqlJobScheduleOccurrenceType = Melretro.SQLsafe.Shared.Application.Policy.SqlJobScheduleOccurrenceType;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
	public sealed class SqlJobScheduleOccurrenceTypeDescriptor : Indispensable.ValueDescriptor<SqlJobScheduleOccurrenceType>
	{
		public static readonly SqlJobScheduleOccurrenceTypeDescriptor Daily = new SqlJobScheduleOccurrenceTypeDescriptor(SqlJobScheduleOccurrenceType.Daily);
		public static readonly SqlJobScheduleOccurrenceTypeDescriptor Weekly = new SqlJobScheduleOccurrenceTypeDescriptor(SqlJobScheduleOccurrenceType.Weekly);
		public static readonly SqlJobScheduleOccurrenceTypeDescriptor Monthly = new SqlJobScheduleOccurrenceTypeDescriptor(SqlJobScheduleOccurrenceType.Monthly);

		/// <summary>
		/// Private, so the three static fields are the only instances.
		/// </summary>
		private SqlJobScheduleOccurrenceTypeDescriptor(SqlJobScheduleOccurrenceType value)
			: base(value)
		{
		}

		protected override string GetDescription(SqlJobScheduleOccurrenceType value)
		{
			switch (value)
			{
				case SqlJobScheduleOccurrenceType.Daily: return "Daily";
				case SqlJobScheduleOccurrenceType.Weekly: return "Weekly";
				case SqlJobScheduleOccurrenceType.Monthly: return "Monthly";
				default: return "Unknown";
			}
		}

		public static string ToString(SqlJobScheduleOccurrenceType value)
		{
			// Daily is only the receiver; ToString(Weekly) still returns "Weekly".
			return Daily.GetDescription(value);
		}
	}
}
