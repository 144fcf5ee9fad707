/*
 * Shows one backup operation of a policy as a bold check box above a panel of settings, and writes
 * each edit straight into the BackupPolicyOperation it was given. Setting Operation copies the
 * operation's values into the controls while the loading flag is set, so the change events raised
 * meanwhile do not write half-loaded values back. After that, any setting edit goes through
 * Settings_Changed, which copies all four settings back and marks the wizard model's policy
 * changed; the check box writes Enabled through its own handler. UpdateControls then shows or
 * hides the panel and switches the control between its two heights.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// One backup operation of a backup policy (full, differential or log): a check box that turns
	/// it on and, while it is on, its compression, encryption and verification settings.
	/// </summary>
	internal class DatabasePolicyOperationSettingsControl : BaseControl
	{
		/// <summary>
		/// Height with only the check box showing; the settings panel is placed at this offset,
		/// just below the check box.
		/// </summary>
		private const int CollapsedHeight = 27;
		/// <summary>
		/// Height with the settings panel shown; the panel itself gets the difference, 135 - 27 =
		/// 108 pixels.
		/// </summary>
		private const int ExpandedHeight = 135;

		/// <summary>
		/// Items of the compression combo in this order, so a combo index is an index into this
		/// array both when loading and when saving.
		/// </summary>
		private static readonly CompressionLevelDescriptor[] CompressionLevels =
		{
			CompressionLevelDescriptor.None, CompressionLevelDescriptor.NRV, CompressionLevelDescriptor.ZlibFast,
			CompressionLevelDescriptor.ZlibSmall, CompressionLevelDescriptor.Bzip2, CompressionLevelDescriptor.AdaptiveNRVSpeed,
			CompressionLevelDescriptor.AdaptiveNRVSize, CompressionLevelDescriptor.AdaptivePIDSpeed, CompressionLevelDescriptor.AdaptivePIDSize
		};

		/// <summary>
		/// Items of the encryption combo; index 0 (None) is what keeps the password box disabled.
		/// </summary>
		private static readonly EncryptionTypeDescriptor[] EncryptionTypes =
		{
			EncryptionTypeDescriptor.None, EncryptionTypeDescriptor.Aes128, EncryptionTypeDescriptor.Aes256
		};

		private readonly CheckBox enabledCheck;
		private readonly Panel settingsPanel;
		private readonly ComboBox compression;
		private readonly ComboBox encryption;
		private readonly TextBox password;
		private readonly CheckBox verify;
		private BackupPolicyOperation operation;
		private PolicyWizardModel wizardModel;
		/// <summary>
		/// True while LoadSettings fills the controls, so Settings_Changed ignores the events that
		/// filling raises.
		/// </summary>
		private bool loading;

		public DatabasePolicyOperationSettingsControl()
		{
			SuspendLayout();
			enabledCheck = new CheckBox { Name = "enabledCheck", Location = new Point(3, 4), AutoSize = true, Font = new Font("Tahoma", 8.25F, FontStyle.Bold) };
			settingsPanel = new Panel { Location = new Point(20, CollapsedHeight), Size = new Size(420, ExpandedHeight - CollapsedHeight), Visible = false };
			compression = NewCombo("compression", 0, CompressionLevels);
			encryption = NewCombo("encryption", 27, EncryptionTypes);
			password = new TextBox { Name = "password", Location = new Point(130, 54), Width = 250, UseSystemPasswordChar = true };
			verify = new CheckBox { Name = "verify", Text = "Verify the backup when it completes", Location = new Point(0, 80), Width = 380 };
			settingsPanel.Controls.AddRange(new Control[]
			{
				NewLabel("Compression:", 3), compression, NewLabel("Encryption:", 30), encryption, NewLabel("Password:", 57), password, verify
			});
			Controls.Add(enabledCheck);
			Controls.Add(settingsPanel);
			// Starts collapsed with the settings panel hidden until the check box is turned on.
			Size = new Size(647, CollapsedHeight);
			ResumeLayout(false);

			// Handlers are attached only after NewCombo has already selected index 0, so building
			// the control raises no Settings_Changed.
			enabledCheck.CheckedChanged += EnabledCheck_CheckedChanged;
			compression.SelectedIndexChanged += Settings_Changed;
			encryption.SelectedIndexChanged += Settings_Changed;
			password.TextChanged += Settings_Changed;
			verify.CheckedChanged += Settings_Changed;
		}

		/// <summary>Raised when the operation is turned on or off.</summary>
		public event EventHandler CheckChanged;

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BackupPolicyOperation Operation
		{
			get { return operation; }
			// Setting an operation reloads the controls from it at once; setting null leaves the
			// controls showing their previous values.
			set
			{
				operation = value;
				LoadSettings();
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PolicyWizardModel WizardModel
		{
			get { return wizardModel; }
			// Used only to flag the policy as changed, and may stay null.
			set { wizardModel = value; }
		}

		public bool IsChecked
		{
			get { return enabledCheck.Checked; }
			// Assigning a different value raises CheckedChanged, which updates the operation, the
			// layout and CheckChanged just as a click would.
			set { enabledCheck.Checked = value; }
		}

		public string TitleText
		{
			get { return enabledCheck.Text; }
			set { enabledCheck.Text = value; }
		}

		/// <summary>
		/// An encrypted operation needs its password.
		/// </summary>
		public void Validate(PageValidatingEventArgs e)
		{
			// Checks the stored operation, not the controls, which hold the same values after
			// every edit; a null password and an empty one both fail, and the message points at
			// the password box.
			if (operation != null && operation.EncryptionType != EncryptionType.None && string.IsNullOrEmpty(operation.EncryptionPassword))
			{
				e.CriticalMessages.Add(new ValidationMessage(string.Format("Enter the encryption password of the {0} backups.", TitleText), password));
			}
		}

		private void LoadSettings()
		{
			if (operation == null)
			{
				return;
			}
			loading = true;
			try
			{
				// FindIndex returns -1 for a level missing from the array, which Math.Max turns
				// into index 0 (None).
				compression.SelectedIndex = Math.Max(0, Array.FindIndex(CompressionLevels, d => d.CompressionLevel == operation.CompressionLevel));
				encryption.SelectedIndex = Math.Max(0, Array.FindIndex(EncryptionTypes, d => d.EncryptionType == operation.EncryptionType));
				// A null password shows as an empty box.
				password.Text = operation.EncryptionPassword ?? string.Empty;
				verify.Checked = operation.VerifyBackupIntegrityOnComplete;
			}
			finally
			{
				// Cleared in finally so that an exception while loading does not leave the control
				// ignoring later edits.
				loading = false;
			}
			UpdateControls();
		}

		private void EnabledCheck_CheckedChanged(object sender, EventArgs e)
		{
			// Writes only when the value really differs, so setting IsChecked to the operation's
			// current state does not mark the policy changed.
			if (operation != null && operation.Enabled != enabledCheck.Checked)
			{
				operation.Enabled = enabledCheck.Checked;
				if (wizardModel != null)
				{
					wizardModel.SetPolicyChanged();
				}
			}
			// Layout and CheckChanged run even when operation is null or the value was unchanged.
			UpdateControls();
			if (CheckChanged != null)
			{
				CheckChanged(this, EventArgs.Empty);
			}
		}

		private void Settings_Changed(object sender, EventArgs e)
		{
			if (loading || operation == null)
			{
				return;
			}
			// Copies every setting, not only the one that changed; the combo indexes map back
			// through the same arrays used to fill them.
			operation.CompressionLevel = CompressionLevels[compression.SelectedIndex].CompressionLevel;
			operation.EncryptionType = EncryptionTypes[encryption.SelectedIndex].EncryptionType;
			operation.EncryptionPassword = password.Text;
			operation.VerifyBackupIntegrityOnComplete = verify.Checked;
			UpdateControls();
			if (wizardModel != null)
			{
				wizardModel.SetPolicyChanged();
			}
		}

		private void UpdateControls()
		{
			// The password is editable only while encryption is not None (index 0); disabling the
			// box does not clear its text.
			password.Enabled = encryption.SelectedIndex > 0;
			settingsPanel.Visible = enabledCheck.Checked;
			// For example, a checked operation is 135 pixels high and an unchecked one is 27.
			Height = enabledCheck.Checked ? ExpandedHeight : CollapsedHeight;
		}

		private static Label NewLabel(string text, int top)
		{
			return new Label { Text = text, Location = new Point(0, top), Width = 125 };
		}

		/// <summary>
		/// Fills the combo and selects index 0, so SelectedIndex is valid before any operation is
		/// loaded.
		/// </summary>
		private static ComboBox NewCombo(string name, int top, object[] items)
		{
			var combo = new ComboBox { Name = name, Location = new Point(130, top), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
			combo.Items.AddRange(items);
			combo.SelectedIndex = 0;
			return combo;
		}
	}
}
