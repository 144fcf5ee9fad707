/*
 * Lets the user pick a backed-up instance and database, then one of the backup policy locations
 * holding that database's archives, and writes the choice into the model's RestoreSource. On page
 * load the policy locations are read into one locations model, and its instances fill the first
 * combo. Selecting an instance refills the database combo from the same model. Choose_Click copies
 * the chosen policy's expanded location or tape settings and its encryption flag into the source.
 * ShowLocation then refreshes the read-only location box and enables the password box only for
 * encrypted archives. Validation requires a location and a database, and a password for encrypted
 * archives.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The restore policy wizard's source: a database that a backup policy backs up, and the
	/// location of that policy's archives (chosen in NetworkPathRepostioryDialog), with the
	/// archives' password when they are encrypted.
	/// </summary>
	internal class RestorePolicyWizardSourcePage : WizardPage
	{
		private readonly RestorePolicyWizardModel wizardModel;
		/// <summary>
		/// Read on page load; ShowDatabases and Choose_Click query it afterwards, so they depend on
		/// that load having run.
		/// </summary>
		private readonly BackupPoliciesLocationModel locations = new BackupPoliciesLocationModel();
		private readonly ComboBox instance;
		private readonly ComboBox database;
		private readonly TextBox location;
		private readonly TextBox password;

		public RestorePolicyWizardSourcePage(RestorePolicyWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Source";
			Instructions = "Choose the backed up database and the location of its backup policy's archives.";
			instance = new ComboBox { Name = "sourceInstance", Location = new Point(130, 12), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, Sorted = true };
			// Items are BackupPolicyDatabaseInfo objects, shown through their FormattedName
			// property.
			database = new ComboBox { Name = "sourceDatabase", Location = new Point(130, 42), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "FormattedName" };
			// Read-only and filled only by ShowLocation, so an empty box in validation means no
			// location has been picked.
			location = new TextBox { Name = "location", Location = new Point(130, 72), Width = 380, ReadOnly = true };
			var choose = new Button { Name = "chooseLocation", Text = "Choose...", Location = new Point(520, 70), Size = new Size(80, 23) };
			// Stays disabled until ShowLocation finds the source's archives encrypted.
			password = new TextBox { Name = "password", Location = new Point(130, 102), Width = 250, UseSystemPasswordChar = true, Enabled = false };
			Controls.AddRange(new Control[]
			{
				new Label { Text = "SQL Server:", Location = new Point(6, 15), Width = 120 }, instance,
				new Label { Text = "Database:", Location = new Point(6, 45), Width = 120 }, database,
				new Label { Text = "Backup location:", Location = new Point(6, 75), Width = 120 }, location, choose,
				new Label { Text = "Backup password:", Location = new Point(6, 105), Width = 120 }, password
			});
			instance.SelectedIndexChanged += delegate { ShowDatabases(); };
			choose.Click += Choose_Click;
			// Each keystroke is written straight into the source, so validation sees the current
			// password without a separate save step.
			password.TextChanged += delegate
			{
				wizardModel.RestoreSource.BackupPassword = password.Text;
				OnPageChanged();
			};
			PageLoaded += SourcePage_PageLoaded;
			PageValidating += SourcePage_PageValidating;
		}

		/// <summary>The backup policies' locations are read; the source chosen before is shown.</summary>
		private void SourcePage_PageLoaded(object sender, EventArgs e)
		{
			RestorePolicySource source = wizardModel.RestoreSource;
			Cursor = Cursors.WaitCursor;
			locations.Load();
			Cursor = Cursors.Default;
			foreach (string name in locations.GetInstances())
			{
				instance.Items.Add(name);
			}
			// Names match ignoring case, so a stored "SQL01" selects a listed "sql01". Selecting
			// raises SelectedIndexChanged, which fills the database combo before the loop below
			// searches it.
			foreach (string name in instance.Items)
			{
				if (string.Equals(name, source.Instance, StringComparison.OrdinalIgnoreCase))
				{
					instance.SelectedItem = name;
				}
			}
			// This search depends on the selection above having filled the combo; if no instance
			// matched, the list is empty and no database is selected.
			foreach (BackupPolicyDatabaseInfo info in database.Items)
			{
				if (info.Equals(source.Database))
				{
					database.SelectedItem = info;
				}
			}
			ShowLocation();
			// Setting the text raises TextChanged, which writes the same password back into the
			// source and raises a page change.
			password.Text = source.BackupPassword;
		}

		private void ShowDatabases()
		{
			// Cleared first so a new instance never shows the previous instance's databases; with
			// no instance selected the combo stays empty.
			database.Items.Clear();
			if (instance.SelectedItem != null)
			{
				foreach (BackupPolicyDatabaseInfo info in locations.GetDatabases((string)instance.SelectedItem))
				{
					database.Items.Add(info);
				}
			}
		}

		private void ShowLocation()
		{
			RestorePolicySource source = wizardModel.RestoreSource;
			// Tape sources show their TSM names, e.g. "High Level: A, Low Level: B"; any other
			// type shows the plain location path.
			location.Text = source.LocationType == PolicyLocationType.Tape
				? string.Format("High Level: {0}, Low Level: {1}", source.TsmConfig.HighLevel, source.TsmConfig.LowLevel)
				: source.Location;
			password.Enabled = source.BackupEncrypted;
		}

		/// <summary>
		/// Lists the locations of the backup policies of the database chosen; the one picked, its
		/// macros expanded for the database, becomes the source.
		/// </summary>
		private void Choose_Click(object sender, EventArgs e)
		{
			var info = database.SelectedItem as BackupPolicyDatabaseInfo;
			// Both choices are needed because the dialog lists that database's policies and
			// expands the location for its instance and name.
			if (instance.SelectedItem == null || info == null)
			{
				MessageDialog.Show(this, "Choose the backed up SQL Server and database first.", ParentForm == null ? Title : ParentForm.Text, MessageBoxType.Error);
				return;
			}
			var instanceName = (string)instance.SelectedItem;
			using (var dialog = new NetworkPathRepostioryDialog())
			{
				dialog.SetDatabaseInfo(instanceName, info.DatabaseName, locations.GetPolicies(info));
				// Cancelling, or closing with no location picked, leaves the source unchanged.
				if (dialog.ShowDialog(this) != DialogResult.OK || dialog.LocationInfo == null)
				{
					return;
				}
				BackupPolicyLocationInfo chosen = dialog.LocationInfo;
				RestorePolicySource source = wizardModel.RestoreSource;
				source.Instance = instanceName;
				source.Database = info;
				source.BackupPolicyGuid = chosen.PolicyGuid;
				source.LocationType = chosen.LocationType;
				// Tape sources get only expanded TSM settings, and others only the location and
				// its stripes, so the fields of the other kind keep their earlier values.
				if (chosen.LocationType == PolicyLocationType.Tape)
				{
					source.TsmConfig = chosen.GetExpandedTsmConfig(instanceName, info.DatabaseName);
				}
				else
				{
					source.Location = chosen.GetExpandedLocation(instanceName, info.DatabaseName);
					source.LocationStripes = chosen.GetExpandedLocationStripes(instanceName, info.DatabaseName);
				}
				source.BackupEncrypted = chosen.EncryptionType != EncryptionType.None;
				source.LocationVerified = true;
			}
			ShowLocation();
			OnPageChanged();
		}

		/// <summary>A location is needed, and encrypted archives need their password.</summary>
		private void SourcePage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			RestorePolicySource source = wizardModel.RestoreSource;
			// A null database or a negative database id counts as no database. Returning here
			// keeps the password check from adding a second message.
			if (location.Text.Length == 0 || source.Database == null || source.Database.DatabaseId < 0)
			{
				e.CriticalMessages.Add(new ValidationMessage("Choose the location of the backups the policy restores.", location));
				return;
			}
			if (source.BackupEncrypted && string.IsNullOrEmpty(source.BackupPassword))
			{
				e.CriticalMessages.Add(new ValidationMessage("Enter the password of the encrypted backups.", password));
			}
		}
	}
}
