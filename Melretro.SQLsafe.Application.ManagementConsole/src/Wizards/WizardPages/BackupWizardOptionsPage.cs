/*
 * Builds a fixed-layout form for one backup run and moves its values to and from the
 * BackupWizardModel at two points. PageLoaded fills the controls from the model once.
 * PageBeforeValidating then copies every control back before PageValidating checks the model. The
 * combos hold descriptor objects, so they are selected by equality and read back by casting.
 * UpdateControls enables the password box and the truncate-log check only where the chosen
 * encryption and backup type use them. Changes to these, and to the password, raise OnPageChanged
 * so the wizard rechecks Finish.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The backup wizard's options: backup type, backup set, compression, encryption, threads and
	/// the SQL Server options of the backup. Leaving the page writes them to the model.
	/// </summary>
	internal class BackupWizardOptionsPage : WizardPage
	{
		private readonly BackupWizardModel wizardModel;
		private readonly ComboBox backupType;
		private readonly TextBox backupSetName;
		private readonly TextBox backupSetDescription;
		private readonly ComboBox compression;
		private readonly ComboBox encryption;
		private readonly TextBox encryptionPassword;
		private readonly ComboBox threads;
		private readonly CheckBox verify;
		private readonly CheckBox checksums;
		private readonly CheckBox copyOnly;
		private readonly CheckBox truncateLog;

		public BackupWizardOptionsPage(BackupWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Options";
			Instructions = "Choose how to back up the databases";
			Instructions2 = "Choose the type of backup, how the backup files are compressed and encrypted, and the checks made while backing up.";
			Font = new Font("Tahoma", 8.25F);
			Size = new Size(600, 400);

			backupType = AddCombo("Backup &type:", 15);
			backupType.Items.AddRange(new object[] { BackupTypeDescriptor.Full, BackupTypeDescriptor.Differential, BackupTypeDescriptor.Log });
			backupSetName = AddText("Backup set &name:", 45);
			backupSetDescription = AddText("&Description:", 75);
			compression = AddCombo("&Compression:", 115);
			compression.Items.AddRange(new object[] { CompressionLevelDescriptor.None, CompressionLevelDescriptor.AdaptivePIDSpeed, CompressionLevelDescriptor.AdaptivePIDSize,
				CompressionLevelDescriptor.LEVEL1, CompressionLevelDescriptor.LEVEL2, CompressionLevelDescriptor.LEVEL3, CompressionLevelDescriptor.LEVEL4 });
			encryption = AddCombo("&Encryption:", 145);
			encryption.Items.AddRange(new object[] { EncryptionTypeDescriptor.None, EncryptionTypeDescriptor.Aes128, EncryptionTypeDescriptor.Aes256 });
			encryptionPassword = AddText("Encryption &password:", 175);
			encryptionPassword.UseSystemPasswordChar = true;
			threads = AddCombo("T&hreads:", 205);
			verify = AddCheck("&Verify the backup when it is done", 245);
			checksums = AddCheck("Check page c&hecksums (SQL Server CHECKSUM)", 270);
			copyOnly = AddCheck("C&opy-only backup (the backup sequence is left as it is)", 295);
			truncateLog = AddCheck("T&runcate the transaction log", 320);

			// Attached in the constructor, so the selections made in PageLoaded also run these
			// handlers and raise OnPageChanged.
			backupType.SelectedIndexChanged += delegate { UpdateControls(); OnPageChanged(); };
			encryption.SelectedIndexChanged += delegate { UpdateControls(); OnPageChanged(); };
			encryptionPassword.TextChanged += delegate { OnPageChanged(); };
			PageLoaded += BackupWizardOptionsPage_PageLoaded;
			PageBeforeValidating += BackupWizardOptionsPage_PageBeforeValidating;
			PageValidating += BackupWizardOptionsPage_PageValidating;
		}

		private void BackupWizardOptionsPage_PageLoaded(object sender, EventArgs e)
		{
			Select(backupType, wizardModel.BackupType);
			if (backupType.SelectedItem == null)
			{
				// When the model's type matches no item, Full is chosen, so the cast in
				// PageBeforeValidating finds a selection.
				backupType.SelectedItem = BackupTypeDescriptor.Full;
			}
			backupSetName.Text = wizardModel.BackupSetName;
			backupSetDescription.Text = wizardModel.BackupSetDescription;
			// A level of an earlier version, kept in the preferences, is listed too.
			foreach (CompressionLevelDescriptor earlier in new[] { CompressionLevelDescriptor.AdaptiveNRVSpeed, CompressionLevelDescriptor.AdaptiveNRVSize,
				CompressionLevelDescriptor.NRV, CompressionLevelDescriptor.ZlibFast, CompressionLevelDescriptor.ZlibSmall, CompressionLevelDescriptor.Bzip2 })
			{
				// An earlier level is added only when it equals the model's current level. It can
				// then be kept, but it is not offered otherwise.
				if (earlier.Equals(wizardModel.CompressionLevel))
				{
					compression.Items.Add(earlier);
				}
			}
			Select(compression, wizardModel.CompressionLevel);
			if (compression.SelectedItem == null)
			{
				// If the model's level is not listed, the default is selected by equality. If that
				// also matches nothing, the previous selection stays.
				Select(compression, CompressionLevelDescriptor.DEFAULT);
			}
			Select(encryption, wizardModel.EncryptionType);
			if (encryption.SelectedItem == null)
			{
				encryption.SelectedItem = EncryptionTypeDescriptor.None;
			}
			encryptionPassword.Text = wizardModel.EncryptionPassword;
			// The thread choices are built from the model's count, then the entry equal to that
			// count is selected.
			threads.Items.AddRange(ThreadCountDescriptor.GetList(ThreadCountDescriptor.FromInt(wizardModel.ThreadCount)));
			Select(threads, wizardModel.ThreadCount);
			verify.Checked = wizardModel.Verify;
			checksums.Checked = wizardModel.UseChecksums;
			copyOnly.Checked = wizardModel.CopyOnly;
			truncateLog.Checked = wizardModel.TruncateTransactionLog;
			// Sets the enabled states for the loaded values, whatever the selection handlers did
			// during the fill.
			UpdateControls();
		}

		private void BackupWizardOptionsPage_PageBeforeValidating(object sender, EventArgs e)
		{
			// Every control is copied even when disabled; truncateLog, for instance, keeps its
			// checked state for a full backup. The name and description are trimmed, the password
			// is taken as typed.
			wizardModel.BackupType = ((BackupTypeDescriptor)backupType.SelectedItem).BackupType;
			wizardModel.BackupSetName = backupSetName.Text.Trim();
			wizardModel.BackupSetDescription = backupSetDescription.Text.Trim();
			wizardModel.CompressionLevel = ((CompressionLevelDescriptor)compression.SelectedItem).CompressionLevel;
			wizardModel.EncryptionType = ((EncryptionTypeDescriptor)encryption.SelectedItem).EncryptionType;
			wizardModel.EncryptionPassword = encryptionPassword.Text;
			wizardModel.ThreadCount = ((ThreadCountDescriptor)threads.SelectedItem).ThreadCount;
			wizardModel.Verify = verify.Checked;
			wizardModel.UseChecksums = checksums.Checked;
			wizardModel.CopyOnly = copyOnly.Checked;
			wizardModel.TruncateTransactionLog = truncateLog.Checked;
		}

		private void BackupWizardOptionsPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			// Reads the model, which PageBeforeValidating has just updated. For example, Aes256
			// with an empty password gives one critical message, and a full validation focuses the
			// password box.
			if (wizardModel.EncryptionType != EncryptionType.None && string.IsNullOrEmpty(wizardModel.EncryptionPassword))
			{
				e.CriticalMessages.Add(new ValidationMessage("An encryption password must be given to encrypt the backup.", encryptionPassword));
			}
		}

		private void UpdateControls()
		{
			// The password box is enabled for any encryption but None, and truncating the log only
			// for a log backup.
			encryptionPassword.Enabled = !EncryptionTypeDescriptor.None.Equals(encryption.SelectedItem);
			truncateLog.Enabled = BackupTypeDescriptor.Log.Equals(backupType.SelectedItem);
		}

		/// <summary>Selects the item equal to the value (the descriptors equal their values).</summary>
		private static void Select(ComboBox combo, object value)
		{
			// The first equal item wins. With no match the combo keeps whatever it had selected
			// before.
			foreach (object item in combo.Items)
			{
				if (item.Equals(value))
				{
					combo.SelectedItem = item;
					return;
				}
			}
		}

		private ComboBox AddCombo(string text, int top)
		{
			// DropDownList allows only the listed items, so a selection is always one of the
			// descriptors added.
			var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, top), Size = new Size(250, 21) };
			AddLabel(text, top);
			Controls.Add(combo);
			return combo;
		}

		private TextBox AddText(string text, int top)
		{
			var box = new TextBox { Location = new Point(150, top), Size = new Size(400, 21) };
			AddLabel(text, top);
			Controls.Add(box);
			return box;
		}

		private CheckBox AddCheck(string text, int top)
		{
			var check = new CheckBox { Text = text, AutoSize = true, Location = new Point(15, top) };
			Controls.Add(check);
			return check;
		}

		private void AddLabel(string text, int top)
		{
			// The label sits 3 pixels below its field's top so that their text lines up. Fields
			// step down by 30, with a wider gap between groups (75 to 115).
			Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(15, top + 3) });
		}
	}
}
