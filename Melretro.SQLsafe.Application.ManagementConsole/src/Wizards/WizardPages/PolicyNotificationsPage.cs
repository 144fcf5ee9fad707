/*
 * Shared notifications page: one check box per status code passed in, one frequency applied to all
 * checked events, and a multi-line recipients box. The event boxes and frequency write into the
 * shared PolicyNotificationEventSettings on every change except during load, while the recipients
 * are parsed and written only during a full validation, through the subclass's SetRecipients.
 * Subclasses supply the stored recipients, whether notification is on, and may override
 * OnPolicyChanged to mark their policy changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Mail;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// A policy wizard's notifications: the policy's events that send an e-mail, whether on each
	/// occurrence or on the first, and the recipients (one address a line). The kinds of policy
	/// differ in their events and in how they keep their recipients.
	/// </summary>
	internal abstract class PolicyNotificationsPage : WizardPage
	{
		/// <summary>
		/// The settings object the subclass passes; every event choice is written straight into it.
		/// </summary>
		private readonly PolicyNotificationEventSettings settings;
		/// <summary>
		/// Parallel to eventChecks: the box at index i stands for events[i].
		/// </summary>
		private readonly OperationStatusCode[] events;
		private readonly CheckBox[] eventChecks;
		private readonly ComboBox frequency;
		private readonly TextBox recipients;
		private bool loading;

		protected PolicyNotificationsPage(PolicyNotificationEventSettings settings, OperationStatusCode[] events, string[] eventTexts)
		{
			this.settings = settings;
			this.events = events;
			// eventTexts is read at the same indexes, so it needs at least events.Length entries.
			eventChecks = new CheckBox[events.Length];
			Title = "Notifications";
			Instructions = "Choose the events that send an e-mail, and who receives it.";
			Controls.Add(new Label { Text = "Send an e-mail when:", Location = new Point(6, 4), Width = 300 });
			for (int i = 0; i < events.Length; i++)
			{
				// Boxes stack 24 pixels apart from y 26: the sixth (i = 5) sits at y 146, above
				// the frequency row at 180.
				eventChecks[i] = new CheckBox { Name = "on" + events[i], Text = eventTexts[i], Location = new Point(20, 26 + 24 * i), Width = 300 };
				eventChecks[i].CheckedChanged += Settings_Changed;
				Controls.Add(eventChecks[i]);
			}
			frequency = new ComboBox { Name = "frequency", Location = new Point(130, 180), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
			frequency.Items.AddRange(new object[] { "Every time an event occurs", "The first time an event occurs" });
			recipients = new TextBox { Name = "recipients", Location = new Point(130, 212), Size = new Size(380, 90), Multiline = true, ScrollBars = ScrollBars.Vertical };
			Controls.AddRange(new Control[]
			{
				new Label { Text = "Send:", Location = new Point(6, 183), Width = 120 }, frequency,
				new Label { Text = "Recipients:", Location = new Point(6, 215), Width = 120 }, recipients
			});
			frequency.SelectedIndexChanged += Settings_Changed;
			// Typing recipients only marks the page changed; they are parsed at validation.
			recipients.TextChanged += delegate { OnPageChanged(); };
			PageLoaded += NotificationsPage_PageLoaded;
			PageValidating += NotificationsPage_PageValidating;
		}

		/// <summary>The policy's recipients.</summary>
		protected abstract IList<MailAddress> Recipients { get; }

		/// <summary>Whether an event sends an e-mail.</summary>
		protected abstract bool Notify { get; }

		/// <summary>Replaces the policy's recipients.</summary>
		protected abstract void SetRecipients(List<MailAddress> addresses);

		/// <summary>Tells the policy that it changed.</summary>
		protected virtual void OnPolicyChanged()
		{
		}

		private void NotificationsPage_PageLoaded(object sender, EventArgs e)
		{
			loading = true;
			for (int i = 0; i < events.Length; i++)
			{
				// A box is checked when its event's frequency is anything but Never.
				eventChecks[i].Checked = settings.GetEvent(events[i]) != NotificationFrequency.Never;
			}
			// One event set to Once is enough to show "first time"; mixed settings show one
			// choice, which the next change applies to every checked event.
			frequency.SelectedIndex = settings.IsAnyEventSet(NotificationFrequency.Once) ? 1 : 0;
			// Stored recipients are shown one per line, as MailAddress.ToString gives them.
			recipients.Text = string.Join(Environment.NewLine, new List<MailAddress>(Recipients).ConvertAll(a => a.ToString()).ToArray());
			loading = false;
		}

		private void Settings_Changed(object sender, EventArgs e)
		{
			if (loading)
			{
				return;
			}
			// Index 1 means Once; anything else means NoLimit.
			NotificationFrequency chosen = frequency.SelectedIndex == 1 ? NotificationFrequency.Once : NotificationFrequency.NoLimit;
			for (int i = 0; i < events.Length; i++)
			{
				// Every event is rewritten, unchecked ones as Never.
				settings.SetEvent(events[i], eventChecks[i].Checked ? chosen : NotificationFrequency.Never);
			}
			OnPolicyChanged();
			OnPageChanged();
		}

		/// <summary>
		/// The recipients are read from the box; with an event chosen there must be one, and each
		/// must be an e-mail address.
		/// </summary>
		private void NotificationsPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			var addresses = new List<MailAddress>();
			foreach (string line in recipients.Text.Split(new[] { '\r', '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Entries of spaces alone are skipped.
				if (line.Trim().Length == 0)
				{
					continue;
				}
				try
				{
					addresses.Add(new MailAddress(line.Trim()));
				}
				catch (FormatException)
				{
					// The first entry that is not an address stops validation, and the message
					// quotes it.
					e.CriticalMessages.Add(new ValidationMessage(string.Format("\"{0}\" is not an e-mail address.", line.Trim()), recipients));
					return;
				}
			}
			// An empty list is allowed while Notify is false.
			if (Notify && addresses.Count == 0)
			{
				e.CriticalMessages.Add(new ValidationMessage("Enter at least one recipient for the notifications.", recipients));
				return;
			}
			// Typed and stored lists are compared as joined strings, so the same addresses in the
			// same order cause no write, while a new order counts as a change.
			string typed = string.Join(";", addresses.ConvertAll(a => a.ToString()).ToArray());
			string stored = string.Join(";", new List<MailAddress>(Recipients).ConvertAll(a => a.ToString()).ToArray());
			// Recipients are written only on a full validation, and only when they differ.
			if (!e.Silent && typed != stored)
			{
				SetRecipients(addresses);
				OnPolicyChanged();
			}
		}
	}
}
