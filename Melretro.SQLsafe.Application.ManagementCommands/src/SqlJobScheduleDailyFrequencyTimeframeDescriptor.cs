/*
 * Gives each daily frequency timeframe of a job schedule (minutes, hours, days) one shared
 * descriptor and a lowercase unit text such as "hour(s)". GetDescription produces the text with a
 * switch that falls back to "unknown" for other values. The static ToString calls it through the
 * Minutes field, whose own value plays no part in the result.
 */
using SqlJobScheduleDailyFrequencyTimeframe = Melretro.SQLsafe.Shared.Application.Policy.SqlJobScheduleDailyFrequencyTimeframe;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
	public sealed class SqlJobScheduleDailyFrequencyTimeframeDescriptor : Indispensable.ValueDescriptor<SqlJobScheduleDailyFrequencyTimeframe>
	{
		public static readonly SqlJobScheduleDailyFrequencyTimeframeDescriptor Minutes = new SqlJobScheduleDailyFrequencyTimeframeDescriptor(SqlJobScheduleDailyFrequencyTimeframe.Minutes);
		public static readonly SqlJobScheduleDailyFrequencyTimeframeDescriptor Hours = new SqlJobScheduleDailyFrequencyTimeframeDescriptor(SqlJobScheduleDailyFrequencyTimeframe.Hours);
		public static readonly SqlJobScheduleDailyFrequencyTimeframeDescriptor Days = new SqlJobScheduleDailyFrequencyTimeframeDescriptor(SqlJobScheduleDailyFrequencyTimeframe.Days);

		/// <summary>
		/// Private, so the three static fields are the only instances.
		/// </summary>
		private SqlJobScheduleDailyFrequencyTimeframeDescriptor(SqlJobScheduleDailyFrequencyTimeframe value)
			: base(value)
		{
		}

		protected override string GetDescription(SqlJobScheduleDailyFrequencyTimeframe value)
		{
			switch (value)
			{
				case SqlJobScheduleDailyFrequencyTimeframe.Minutes: return "minute(s)";
				case SqlJobScheduleDailyFrequencyTimeframe.Hours: return "hour(s)";
				case SqlJobScheduleDailyFrequencyTimeframe.Days: return "day(s)";
				default: return "unknown";
			}
		}

		public static string ToString(SqlJobScheduleDailyFrequencyTimeframe value)
		{
			// Minutes is only the receiver, so for example ToString(Days) returns "day(s)".
			return Minutes.GetDescription(value);
		}
	}
}
