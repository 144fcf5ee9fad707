/*
 * Builds the restore wizard's summary text. A header gives the operation, source and target. A
 * block follows for each source database, giving its new name, replace flag and end state when it
 * is really restored. The block then lists its point in time, its enabled backup sets and any file
 * whose target path differs. The text ends with the notification settings.
 */
using System;
using System.IO;
using Melretro.SQLsafe.Application.ManagementCommands;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The restore wizard's last page: what the restore will do. Finish submits it.
	/// </summary>
	internal class RestoreWizardSummaryPage : WizardSummaryPage
	{
		private readonly RestoreWizardModel wizardModel;

		public RestoreWizardSummaryPage(RestoreWizardModel wizardModel) : base("restore")
		{
			this.wizardModel = wizardModel;
		}

		protected override string GetSummaryText()
		{
			var writer = new StringWriter();
			writer.WriteLine("Operation: {0}", wizardModel.VerifyOnly ? "verify the backup sets" : "restore");
			writer.WriteLine("From: {0}", wizardModel.SourceInstanceName);
			writer.WriteLine("To: {0}", wizardModel.TargetInstance == null ? "(none)" : wizardModel.TargetInstance.SqlServerName);
			for (int i = 0; i < wizardModel.SourceDatabases.Length; i++)
			{
				RestorableDatabaseInfo database = wizardModel.SourceDatabases[i];
				writer.WriteLine();
				writer.WriteLine("Database: {0}", database.Name);
				// A verify-only run restores nothing, so the name and state lines are left out.
				if (!wizardModel.VerifyOnly)
				{
					writer.WriteLine("    Restored as: {0}{1}", database.RestoreAsName, database.RestoreReplace ? " (replaced if it exists)" : string.Empty);
					writer.WriteLine("    Left: {0}", database.RecoveryStateString);
				}
				if (database.UsePointInTime)
				{
					writer.WriteLine("    Point in time: {0:yyyy-MM-dd HH:mm:ss}", database.PointInTime);
				}
				foreach (RestorableDatabaseBackupsetInfo backupSet in wizardModel.GetBackupSets(i))
				{
					if (backupSet.Enabled)
					{
						writer.WriteLine("    {0} backup of {1:yyyy-MM-dd HH:mm:ss}: {2}", BackupTypeDescriptor.ToString(backupSet.BackupType), backupSet.StartTime, backupSet.FilenamesString);
					}
				}
				foreach (RestorableDatabaseFileInfo file in database.GetFiles(RestoreType.Database))
				{
					// Only moved files are listed, and a path differing only in case counts as
					// unchanged; for example, C:\Data\a.mdf and c:\data\A.MDF match.
					if (!wizardModel.VerifyOnly && !string.Equals(file.PhysicalFilename, file.PhysicalFilenameRestoreAs, StringComparison.OrdinalIgnoreCase))
					{
						writer.WriteLine("    File {0} moved to {1}", file.LogicalFilename, file.PhysicalFilenameRestoreAs);
					}
				}
			}
			writer.WriteLine();
			WriteNotifications(writer, wizardModel.Notify, wizardModel.NotificationEmailAddresses);
			return writer.ToString();
		}
	}
}
