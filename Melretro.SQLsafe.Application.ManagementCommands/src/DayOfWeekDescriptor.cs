/*
 * Wraps each policy DayOfWeek value, None included, in one shared descriptor and maps it to an
 * English display text. GetDescription picks the text with a switch, giving "(not specified)" for
 * None and "Unknown" for any value outside the named cases. The static ToString reaches that
 * instance method through the None field, so its result depends only on the argument and not on
 * the receiving descriptor.
 */
using System;
using DayOfWeek = Melretro.SQLsafe.Shared.Application.Policy.DayOfWeek;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
	public sealed class DayOfWeekDescriptor : Indispensable.ValueDescriptor<DayOfWeek>
	{
		public static readonly DayOfWeekDescriptor None = new DayOfWeekDescriptor(DayOfWeek.None);
		public static readonly DayOfWeekDescriptor Monday = new DayOfWeekDescriptor(DayOfWeek.Monday);
		public static readonly DayOfWeekDescriptor Tuesday = new DayOfWeekDescriptor(DayOfWeek.Tuesday);
		public static readonly DayOfWeekDescriptor Wednesday = new DayOfWeekDescriptor(DayOfWeek.Wednesday);
		public static readonly DayOfWeekDescriptor Thursday = new DayOfWeekDescriptor(DayOfWeek.Thursday);
		public static readonly DayOfWeekDescriptor Friday = new DayOfWeekDescriptor(DayOfWeek.Friday);
		public static readonly DayOfWeekDescriptor Saturday = new DayOfWeekDescriptor(DayOfWeek.Saturday);
		public static readonly DayOfWeekDescriptor Sunday = new DayOfWeekDescriptor(DayOfWeek.Sunday);

		/// <summary>
		/// Private, so the eight static fields are the only instances of this type.
		/// </summary>
		private DayOfWeekDescriptor(DayOfWeek dayOfWeek)
			: base(dayOfWeek)
		{
		}
		protected override string GetDescription(DayOfWeek value)
		{
			switch (value)
			{
				case DayOfWeek.None: return "(not specified)";
				case DayOfWeek.Monday: return "Monday";
				case DayOfWeek.Tuesday: return "Tuesday";
				case DayOfWeek.Wednesday: return "Wednesday";
				case DayOfWeek.Thursday: return "Thursday";
				case DayOfWeek.Friday: return "Friday";
				case DayOfWeek.Saturday: return "Saturday";
				case DayOfWeek.Sunday: return "Sunday";
				// A value not named above, such as an integer cast to the enum, gets "Unknown"
				// here rather than an exception.
				default: return "Unknown";
			}
		}

		/// <summary>
		/// Gets the description for the given value.
		/// </summary>
		/// <param name="value">The value to access.</param>
		/// <returns>The description for the given value.</returns>
		public static string ToString(DayOfWeek value)
		{
			// None serves only as the receiver; any of the eight instances returns the same text
			// for the same value.
			return None.GetDescription(value);
		}
	}
}
