using System;
using System.Globalization;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Shows times in the console's time zone.
	/// </summary>
	public static class DateTimeHelper
	{
		/// <summary>
		/// The time in the console's time zone (a time not marked local counts as UTC), in the current
		/// culture's short date and time.
		/// </summary>
		public static string ToLocalTimeCurrentCultureString(this DateTime time)
		{
			return time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
		}
	}
}
