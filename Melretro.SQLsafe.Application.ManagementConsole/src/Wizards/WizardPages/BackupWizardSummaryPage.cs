/*
 * Renders the BackupWizardModel as plain text for the base summary page. On validation it turns
 * each message from the model's TryValidate into a critical message. The text runs in blocks
 * separated by blank lines: server and databases, destination, the run options, then the
 * notifications written by the base WriteNotifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The backup wizard's last page: what the backup will do. Finish submits it.
	/// </summary>
	internal class BackupWizardSummaryPage : WizardSummaryPage
	{
		private readonly BackupWizardModel wizardModel;

		public BackupWizardSummaryPage(BackupWizardModel wizardModel) : base("backup")
		{
			this.wizardModel = wizardModel;
			PageValidating += BackupWizardSummaryPage_PageValidating;
		}

		private void BackupWizardSummaryPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			List<string> messages;
			if (!wizardModel.TryValidate(out messages))
			{
				foreach (string message in messages)
				{
					// Each message becomes a critical one; WizardDialog joins them one per line in
					// a single error dialog and keeps the wizard open.
					e.CriticalMessages.Add(new ValidationMessage(message));
				}
			}
		}

		protected override string GetSummaryText()
		{
			var writer = new StringWriter();
			// "(none)" stands in for a missing instance, and also for an empty database list.
			// Otherwise the names are joined with commas, e.g. "Databases: master, msdb".
			writer.WriteLine("SQL Server: {0}", wizardModel.Instance == null ? "(none)" : wizardModel.Instance.SqlServerName);
			var names = new List<string>();
			foreach (DatabaseNode database in wizardModel.Databases)
			{
				names.Add(database.DatabaseName);
			}
			writer.WriteLine("Databases: {0}", names.Count == 0 ? "(none)" : string.Join(", ", names.ToArray()));
			writer.WriteLine("Backup type: {0}", BackupTypeDescriptor.ToString(wizardModel.BackupType));
			writer.WriteLine();
			writer.WriteLine("Destination: {0}", BackupDestinationTypeDescriptor.ToString(wizardModel.BackupDestinationType));
			if (wizardModel.BackupDestinationType == BackupDestinationType.Tsm)
			{
				// The TSM high and low levels are written only when there is at least one
				// destination. The client options file line is written for every TSM backup.
				if (wizardModel.BackupDestinations.Count > 0)
				{
					TsmConfigModel tsm = wizardModel.GetTsmConfig();
					writer.WriteLine("    High level: {0}", tsm.HighLevel);
					writer.WriteLine("    Low level: {0}", tsm.LowLevel);
				}
				writer.WriteLine("    Client options file: {0}", wizardModel.TsmConfigurationFilename);
			}
			else
			{
				foreach (string destination in wizardModel.BackupDestinations)
				{
					writer.WriteLine("    {0}", destination);
				}
				if (wizardModel.Mirror)
				{
					// Mirror lines appear only when mirroring is on, and empty ones are skipped.
					// With only MirrorDestination2 set, a single Mirror line is written.
					foreach (string mirror in new[] { wizardModel.MirrorDestination1, wizardModel.MirrorDestination2 })
					{
						if (!string.IsNullOrEmpty(mirror))
						{
							writer.WriteLine("    Mirror: {0}", mirror);
						}
					}
				}
			}
			// True prints "overwritten", false prints "appended to".
			writer.WriteLine("Existing archives: {0}", wizardModel.Overwrite ? "overwritten" : "appended to");
			writer.WriteLine();
			writer.WriteLine("Compression: {0}", CompressionLevelDescriptor.ToString(wizardModel.CompressionLevel));
			writer.WriteLine("Encryption: {0}", EncryptionTypeDescriptor.ToString(wizardModel.EncryptionType));
			writer.WriteLine("Threads: {0}", ThreadCountDescriptor.ToString(wizardModel.ThreadCount));
			writer.WriteLine("Verify: {0}", wizardModel.Verify ? "yes" : "no");
			writer.WriteLine();
			WriteNotifications(writer, wizardModel.Notify, wizardModel.NotificationEmailAddresses);
			return writer.ToString();
		}
	}
}
