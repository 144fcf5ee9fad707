/*
 * Sets up the shared notifications page for log shipping. It passes the model's notification
 * settings with six status codes and their check box texts, and maps the recipients, the Notify
 * flag and the recipient replacement to the model's alert e-mail members.
 */
using System.Collections.Generic;
using System.Net.Mail;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The log shipping policy wizard's notifications: the events of the primary's backups and the
	/// secondaries' restores that send an e-mail, and the recipients.
	/// </summary>
	internal class LogShippingNotificationsPage : PolicyNotificationsPage
	{
		private readonly LogShippingWizardModel wizardModel;

		/// <summary>
		/// The two arrays are read in pairs by index, so they must keep the same length and order.
		/// </summary>
		public LogShippingNotificationsPage(LogShippingWizardModel wizardModel)
			: base(wizardModel.NotificationSettings,
				new[]
				{
					OperationStatusCode.Failure, OperationStatusCode.SuccessWithWarnings, OperationStatusCode.Skipped,
					OperationStatusCode.Cancelled, OperationStatusCode.NotStarted, OperationStatusCode.Success
				},
				new[]
				{
					"Backup or restore fails", "Logs ship with warnings", "Backup is skipped", "Backup or restore is cancelled by a user",
					"Backup or restore data is too old", "Logs ship successfully"
				})
		{
			this.wizardModel = wizardModel;
		}

		protected override IList<MailAddress> Recipients
		{
			get { return wizardModel.AlertEmailAddresses; }
		}

		protected override bool Notify
		{
			// The base requires at least one recipient only while this is true.
			get { return wizardModel.AlertsEnabled; }
		}

		protected override void SetRecipients(List<MailAddress> addresses)
		{
			// Clearing first, then adding each address in turn, replaces the whole list with the
			// one given.
			wizardModel.ClearAlertEmailAddresses();
			foreach (MailAddress address in addresses)
			{
				wizardModel.AddAlertEmailAddress(address);
			}
		}
	}
}
