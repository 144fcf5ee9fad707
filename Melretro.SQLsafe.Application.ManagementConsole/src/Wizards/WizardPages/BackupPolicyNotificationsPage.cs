using System.Collections.Generic;
using System.Net.Mail;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The backup policy wizard's notifications: the backup events that send an e-mail, whether
	/// on each occurrence or on the first, and the recipients (one address a line).
	/// </summary>
	internal class BackupPolicyNotificationsPage : PolicyNotificationsPage
	{
		private readonly PolicyWizardModel wizardModel;

		public BackupPolicyNotificationsPage(PolicyWizardModel wizardModel)
			: base(wizardModel.NotificationSettings,
				new[]
				{
					OperationStatusCode.Error, OperationStatusCode.Warning, OperationStatusCode.Skipped,
					OperationStatusCode.Cancelled, OperationStatusCode.NotStarted, OperationStatusCode.Success
				},
				new[]
				{
					"Backup fails", "Backup completes with warnings", "Backup is skipped", "Backup is cancelled by user",
					"Backup does not start as scheduled", "Backup succeeds"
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
			get { return wizardModel.Notify; }
		}

		protected override void SetRecipients(List<MailAddress> addresses)
		{
			wizardModel.NotificationEmailAddresses.Clear();
			wizardModel.NotificationEmailAddresses.AddRange(addresses);
		}

		protected override void OnPolicyChanged()
		{
			wizardModel.SetPolicyChanged();
		}
	}
}
