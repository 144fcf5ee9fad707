/*
 * Sets up the notifications page for restore policies. The constructor passes the model's
 * notification settings, five operation status codes and one label for each code, paired by
 * position, so the second code goes with the second label. The overrides read the model's
 * recipients and alert flag. SetRecipients writes the list back into the model.
 */
using System.Collections.Generic;
using System.Net.Mail;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The restore policy wizard's notifications: the restore events that send an e-mail, and the
	/// recipients.
	/// </summary>
	internal class RestorePolicyWizardNotificationsPage : PolicyNotificationsPage
	{
		private readonly RestorePolicyWizardModel wizardModel;

		public RestorePolicyWizardNotificationsPage(RestorePolicyWizardModel wizardModel)
			: base(wizardModel.NotificationSettings,
				new[]
				{
					OperationStatusCode.Failure, OperationStatusCode.SuccessWithWarnings, OperationStatusCode.Cancelled,
					OperationStatusCode.NotStarted, OperationStatusCode.Success
				},
				new[]
				{
					"Restore fails", "Restore completes with warnings", "Restore is cancelled by user",
					"Restore does not start as scheduled", "Restore succeeds"
				})
		{
			this.wizardModel = wizardModel;
		}

		protected override IList<MailAddress> Recipients
		{
			get { return wizardModel.NotificationEmailAddresses; }
		}

		protected override bool Notify
		{
			get { return wizardModel.AlertsEnabled; }
		}

		protected override void SetRecipients(List<MailAddress> addresses)
		{
			// Clearing first makes the new list replace the saved recipients rather than extend
			// them, and an empty list leaves none.
			wizardModel.ClearAlertEmailAddresses();
			foreach (MailAddress address in addresses)
			{
				wizardModel.AddAlertEmailAddress(address);
			}
		}
	}
}
