/*
 * Edits one PolicyOperationSchedule: its occurrence (daily, weekly or monthly, every N units, on
 * chosen weekdays or a day of the month), its times within the day and its start date. Setting
 * Schedule loads the values into the controls while the loading flag is set. After that, every
 * control's change event runs Settings_Changed, which rewrites the whole occurrence, frequency and
 * start date from the controls, flags the wizard model's policy changed and raises
 * ScheduleChanged. UpdateControls shows the day boxes only for weekly schedules and the
 * day-of-month box only for monthly ones, and enables the repeat fields only when repeated is
 * chosen. Validate checks the stored schedule, not the controls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared.Application.Policy;
using DayOfWeek = Melretro.SQLsafe.Shared.Application.Policy.DayOfWeek;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// The schedule of one backup operation of a backup policy: daily, weekly (on chosen days) or
	/// monthly (on a day of the month), every so many days, weeks or months; once a day at a
	/// time or every so many minutes or hours between two times; from a start date.
	/// </summary>
	internal class DatabasePolicyScheduleSettingsControl : BaseControl
	{
		/// <summary>
		/// In the same order as the occurs combo's items, so a combo index is an index into this
		/// array.
		/// </summary>
		private static readonly SqlJobScheduleOccurrenceType[] OccurrenceTypes =
		{
			SqlJobScheduleOccurrenceType.Daily, SqlJobScheduleOccurrenceType.Weekly, SqlJobScheduleOccurrenceType.Monthly
		};

		/// <summary>
		/// Monday-first order of the day check boxes; each value is a flag that is combined into
		/// DaysOfWeek, and check box i stands for Days[i].
		/// </summary>
		private static readonly DayOfWeek[] Days =
		{
			DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
		};

		private readonly GroupHeaderPanel header;
		private readonly ComboBox occurs;
		private readonly NumericUpDown every;
		private readonly Label everyUnit;
		/// <summary>
		/// One check box for each entry of Days, at the same index.
		/// </summary>
		private readonly CheckBox[] dayChecks;
		private readonly Label dayOfMonthLabel;
		private readonly NumericUpDown dayOfMonth;
		private readonly RadioButton oncePerDay;
		private readonly RadioButton repeated;
		private readonly DateTimePicker startTime;
		private readonly NumericUpDown timesPerDay;
		private readonly ComboBox timeframe;
		private readonly DateTimePicker endTime;
		private readonly DateTimePicker startDate;
		private PolicyOperationSchedule schedule;
		private PolicyWizardModel wizardModel;
		private bool loading;

		public DatabasePolicyScheduleSettingsControl()
		{
			SuspendLayout();
			header = new GroupHeaderPanel { Dock = DockStyle.Top };
			occurs = new ComboBox { Name = "occurs", Location = new Point(110, 28), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
			occurs.Items.AddRange(new object[] { "Daily", "Weekly", "Monthly" });
			// Loaded values outside 1 to 100 are clamped into this range in LoadSchedule.
			every = new NumericUpDown { Name = "every", Location = new Point(110, 56), Width = 60, Minimum = 1, Maximum = 100 };
			everyUnit = new Label { Location = new Point(176, 58), Width = 100 };
			dayChecks = new CheckBox[Days.Length];
			for (int i = 0; i < Days.Length; i++)
			{
				// The text is the first three letters of the day's name, so Monday gives "Mon";
				// each box sits 62 pixels to the right of the one before it.
				dayChecks[i] = new CheckBox { Name = "day" + Days[i], Text = Days[i].ToString().Substring(0, 3), Location = new Point(110 + 62 * i, 84), Width = 60 };
			}
			// Shares its row with the day check boxes; UpdateControls shows only one of the two
			// for a given occurrence type.
			dayOfMonthLabel = new Label { Text = "Day of the month:", Location = new Point(6, 86), Width = 100 };
			dayOfMonth = new NumericUpDown { Name = "dayOfMonth", Location = new Point(110, 84), Width = 60, Minimum = 1, Maximum = 31 };
			// Both radio buttons sit in this control's Controls, so checking one unchecks the
			// other.
			oncePerDay = new RadioButton { Name = "oncePerDay", Text = "Once a day at", Location = new Point(6, 116), Width = 100, Checked = true };
			startTime = NewTimePicker("startTime", new Point(110, 116));
			repeated = new RadioButton { Name = "repeated", Text = "Every", Location = new Point(6, 146), Width = 100 };
			timesPerDay = new NumericUpDown { Name = "timesPerDay", Location = new Point(110, 146), Width = 60, Minimum = 1, Maximum = 1440 };
			timeframe = new ComboBox { Name = "timeframe", Location = new Point(176, 146), Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
			timeframe.Items.AddRange(new object[] { "minutes", "hours" });
			var untilLabel = new Label { Text = "until", Location = new Point(272, 148), Width = 35 };
			endTime = NewTimePicker("endTime", new Point(310, 146));
			startDate = new DateTimePicker { Name = "startDate", Location = new Point(110, 180), Width = 120, Format = DateTimePickerFormat.Short };
			Controls.AddRange(new Control[]
			{
				header, NewLabel("Occurs:", 30), occurs, NewLabel("Every:", 58), every, everyUnit, dayOfMonthLabel, dayOfMonth,
				oncePerDay, startTime, repeated, timesPerDay, timeframe, untilLabel, endTime, NewLabel("Starting on:", 182), startDate
			});
			// The day boxes are added after the other controls.
			Controls.AddRange(dayChecks);
			Size = new Size(647, 215);
			ResumeLayout(false);

			occurs.SelectedIndexChanged += Settings_Changed;
			every.ValueChanged += Settings_Changed;
			dayOfMonth.ValueChanged += Settings_Changed;
			// Only oncePerDay is wired, because checking either radio button changes
			// oncePerDay.Checked, so this one handler catches both.
			oncePerDay.CheckedChanged += Settings_Changed;
			startTime.ValueChanged += Settings_Changed;
			timesPerDay.ValueChanged += Settings_Changed;
			timeframe.SelectedIndexChanged += Settings_Changed;
			endTime.ValueChanged += Settings_Changed;
			startDate.ValueChanged += Settings_Changed;
			foreach (CheckBox check in dayChecks)
			{
				check.CheckedChanged += Settings_Changed;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PolicyOperationSchedule Schedule
		{
			get { return schedule; }
			set
			{
				schedule = value;
				// Assigning a schedule reloads every control from it; null leaves the controls as
				// they were.
				LoadSchedule();
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PolicyWizardModel WizardModel
		{
			get { return wizardModel; }
			set { wizardModel = value; }
		}

		/// <summary>Raised when the user changed the schedule.</summary>
		public event EventHandler ScheduleChanged;

		public string HeaderText
		{
			get { return header.Text; }
			set { header.Text = value; }
		}

		/// <summary>
		/// A weekly schedule needs a day; a schedule that repeats within the day must end after it
		/// starts.
		/// </summary>
		public void Validate(PageValidatingEventArgs e)
		{
			if (schedule == null)
			{
				return;
			}
			// DayOfWeek.None means no flag is set, that is, no day box is checked.
			if (schedule.Occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.Weekly && schedule.Occurrence.DaysOfWeek == DayOfWeek.None)
			{
				e.CriticalMessages.Add(new ValidationMessage(string.Format("Choose the days of the week of the {0} backups.", HeaderText), dayChecks[0]));
			}
			// Compares only times of day, so a start of 08:00 with an end of 08:00 fails, whatever
			// dates are stored with them; a once-a-day schedule skips this check.
			if (!schedule.Frequency.OncePerDay && schedule.Frequency.EndTime.TimeOfDay <= schedule.Frequency.StartTime.TimeOfDay)
			{
				e.CriticalMessages.Add(new ValidationMessage(string.Format("The {0} backups must end after they start each day.", HeaderText), endTime));
			}
		}

		private void LoadSchedule()
		{
			if (schedule == null)
			{
				return;
			}
			loading = true;
			try
			{
				SqlJobScheduleOccurrence occurrence = schedule.Occurrence;
				SqlJobScheduleFrequency frequency = schedule.Frequency;
				// IndexOf returns -1 for a type outside the three, which becomes index 0 (Daily).
				occurs.SelectedIndex = Math.Max(0, Array.IndexOf(OccurrenceTypes, occurrence.OccurrenceType));
				// Clamped before assigning because NumericUpDown.Value throws outside
				// Minimum..Maximum; for example, an Every of 0 shows as 1 and 250 shows as 100.
				every.Value = Math.Max(every.Minimum, Math.Min(every.Maximum, occurrence.Every));
				for (int i = 0; i < Days.Length; i++)
				{
					// A box is checked when its flag is in the mask, so Monday|Friday checks boxes
					// 0 and 4.
					dayChecks[i].Checked = (occurrence.DaysOfWeek & Days[i]) != 0;
				}
				dayOfMonth.Value = Math.Max(dayOfMonth.Minimum, Math.Min(dayOfMonth.Maximum, occurrence.DayOfMonth));
				oncePerDay.Checked = frequency.OncePerDay;
				repeated.Checked = !frequency.OncePerDay;
				// Only the time of day is used; it is placed on today's date because the picker
				// holds a full DateTime.
				startTime.Value = DateTime.Today + frequency.StartTime.TimeOfDay;
				timesPerDay.Value = Math.Max(timesPerDay.Minimum, Math.Min(timesPerDay.Maximum, frequency.TimesPerDay));
				// Any timeframe other than Minutes shows as hours (index 1).
				timeframe.SelectedIndex = frequency.TimesPerDayTimeframe == SqlJobScheduleDailyFrequencyTimeframe.Minutes ? 0 : 1;
				endTime.Value = DateTime.Today + frequency.EndTime.TimeOfDay;
				startDate.Value = schedule.ActiveStartDate.Date;
			}
			finally
			{
				// Cleared in finally so that an exception while loading does not leave the control
				// ignoring later edits.
				loading = false;
			}
			UpdateControls();
		}

		private void Settings_Changed(object sender, EventArgs e)
		{
			if (loading || schedule == null)
			{
				return;
			}
			SqlJobScheduleOccurrence occurrence = schedule.Occurrence;
			SqlJobScheduleFrequency frequency = schedule.Frequency;
			// Math.Max turns an unselected combo (-1) into Daily.
			occurrence.OccurrenceType = OccurrenceTypes[Math.Max(0, occurs.SelectedIndex)];
			occurrence.Every = (int)every.Value;
			DayOfWeek days = DayOfWeek.None;
			for (int i = 0; i < Days.Length; i++)
			{
				if (dayChecks[i].Checked)
				{
					days |= Days[i];
				}
			}
			occurrence.DaysOfWeek = days;
			// Monthly schedules are always stored as the same day of each month, the only monthly
			// form this control offers.
			occurrence.UseSameDayPerMonth = true;
			// The days and the day of the month are written whatever the type, so the values of
			// hidden fields are kept as well.
			occurrence.DayOfMonth = (int)dayOfMonth.Value;
			frequency.OncePerDay = oncePerDay.Checked;
			// Times are stored on today's date; only their time of day matters, since LoadSchedule
			// and Validate read just TimeOfDay.
			frequency.StartTime = DateTime.Today + startTime.Value.TimeOfDay;
			frequency.TimesPerDay = (int)timesPerDay.Value;
			// Index 0 maps to minutes and any other index to hours.
			frequency.TimesPerDayTimeframe = timeframe.SelectedIndex == 0 ? SqlJobScheduleDailyFrequencyTimeframe.Minutes : SqlJobScheduleDailyFrequencyTimeframe.Hours;
			frequency.EndTime = DateTime.Today + endTime.Value.TimeOfDay;
			schedule.ActiveStartDate = startDate.Value.Date;
			// The layout is updated before listeners are told of the change.
			UpdateControls();
			if (wizardModel != null)
			{
				wizardModel.SetPolicyChanged();
			}
			if (ScheduleChanged != null)
			{
				ScheduleChanged(this, EventArgs.Empty);
			}
		}

		private void UpdateControls()
		{
			SqlJobScheduleOccurrenceType type = OccurrenceTypes[Math.Max(0, occurs.SelectedIndex)];
			// For example, Weekly gives "week(s)".
			everyUnit.Text = type == SqlJobScheduleOccurrenceType.Daily ? "day(s)" : type == SqlJobScheduleOccurrenceType.Weekly ? "week(s)" : "month(s)";
			foreach (CheckBox check in dayChecks)
			{
				check.Visible = type == SqlJobScheduleOccurrenceType.Weekly;
			}
			dayOfMonthLabel.Visible = type == SqlJobScheduleOccurrenceType.Monthly;
			dayOfMonth.Visible = type == SqlJobScheduleOccurrenceType.Monthly;
			// The repeat count, unit and end time can be edited only when repeated is chosen.
			timesPerDay.Enabled = repeated.Checked;
			timeframe.Enabled = repeated.Checked;
			endTime.Enabled = repeated.Checked;
		}

		private static Label NewLabel(string text, int top)
		{
			return new Label { Text = text, Location = new Point(6, top), Width = 100 };
		}

		private static DateTimePicker NewTimePicker(string name, Point location)
		{
			return new DateTimePicker { Name = name, Location = location, Width = 100, Format = DateTimePickerFormat.Time, ShowUpDown = true };
		}
	}
}
