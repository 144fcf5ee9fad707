/*
 * Edits where one backup operation of a policy wizard model writes its archive on disk: primary
 * file, append or overwrite, the account used, network retry, removal of old files and up to two
 * mirror files. Data moves both ways: UpdateControls copies the model into the controls, while
 * UpdateModel, wired to most change events, copies the controls back and then calls UpdateControls
 * again. The duringInit and modelUpdate flags stop the change events raised by those programmatic
 * assignments from feeding back into the model. When old-file removal is on, the filename part of
 * a path is shown as a placeholder, stored as a token template, and guarded by the key handlers.
 * Validate adds critical messages to a wizard page's validation arguments.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    [ToolboxItem(true)]
    internal partial class DatabasePolicyLocationDiskControl : BaseControl
    {
        #region Fields (8)
        /// <summary>
        /// Placeholder shown instead of a filename while old-file removal is on;
        /// ConvertTextToAutoGen inserts it, ConvertAutoGenToText swaps it for a template, and the
        /// key handlers treat everything from its last '&lt;' as read-only.
        /// </summary>
        private readonly string autoGenText = "<filename auto-generated>";
        private readonly PolicyWizardModel wizardModel;
        private readonly BackupPolicyOperationLocation operationLocation;
        private readonly BackupPolicyOperation operation;
        /// <summary>
        /// True while Load or VisibleChanged refresh the controls, so UpdateModel ignores the
        /// change events those assignments raise and UpdateControls does not blank mirror paths in
        /// the model.
        /// </summary>
        private bool duringInit;
        /// <summary>
        /// Set for the length of UpdateModel; UpdateModel calls UpdateControls, whose assignments
        /// raise change events that would otherwise re-enter UpdateModel recursively.
        /// </summary>
        private bool modelUpdate;
        private string prevFilename = string.Empty;
        /// <summary>
        /// Last retry settings that were not Disabled, so unchecking and rechecking network
        /// resiliency restores them instead of resetting to defaults.
        /// </summary>
        private IoErrorRetrySettings lastIoRetrySettings;
        #endregion

        #region Constructors (1)
        /// <summary>
        /// InitializeComponent runs before the fields are assigned; the designer's Value
        /// assignments already raise ValueChanged into UpdateModel, which returns early because
        /// operationLocation is still null.
        /// </summary>
        public DatabasePolicyLocationDiskControl(PolicyWizardModel wizardModel, BackupType backupType)
        {
            InitializeComponent();

            this.wizardModel = wizardModel;
            operation = wizardModel.GetOperation(backupType);
            operationLocation = operation.Location;

            // Seeds the remembered settings with DefaultOn when the operation starts with retry
            // disabled, so the first time the box is checked it gets defaults rather than
            // Disabled.
            if (operation.IoRetrySettings.Equals(IoErrorRetrySettings.Disabled))
                lastIoRetrySettings = IoErrorRetrySettings.DefaultOn;
            else
                lastIoRetrySettings = operation.IoRetrySettings;
        }
        #endregion

        #region Methods (2)

        // Public Methods (2) 
        public void UpdateControls()
        {
            // Copies the model into the controls; it can run while duringInit is set or from
            // inside UpdateModel, so the change events its assignments raise do not write back.
            if(operationLocation == null)
                return;

            cbDeleteOldArchives.Checked = operationLocation.RemoveOldFiles;
            // NumericUpDown throws if the stored scalar lies outside its 0 to 10000 range.
            deleteScalar.Value = operationLocation.DeleteOldFilesScalar;
            // The timeframe enum is cast straight to a list index, so the combo's item order must
            // line up with the enum's numbering, e.g. index 2 shows "Days".
            cmbDeleteTimeframe.SelectedIndex = (int) operationLocation.DeleteOldFilesTimeframe;
            deleteScalar.Enabled = cbDeleteOldArchives.Checked;
            cmbDeleteTimeframe.Enabled = cbDeleteOldArchives.Checked;

            cbDeleteOldMirrors.Checked = operationLocation.RemoveOldMirrors;
            deleteScalarMirrors.Value = operationLocation.DeleteOldMirrorsScalar;
            cmbDeleteTimeframeMirrors.SelectedIndex = (int) operationLocation.DeleteOldMirrorsTimeframe;
            deleteScalarMirrors.Enabled = cbDeleteOldMirrors.Checked;
            cmbDeleteTimeframeMirrors.Enabled = cbDeleteOldMirrors.Checked;

            // Reformats the text already in the box rather than the model value, so toggling
            // removal swaps the filename for the placeholder or restores a real filename.
            txtArchiveLocation.Text = ConvertTextToAutoGen(txtArchiveLocation.Text, false);
            // Index 0 is "Append" and 1 is "Overwrite" in the designer's item list.
            appendOverwrite.SelectedIndex = operationLocation.AppendArchive ? 0 : 1;

            lblCredential.Text = operation.CredentialType == PolicyOperationCredentialType.SqlServerAgentService
                ? "SQL Server Agent service account"
                : operation.WindowsCredential.Domain + "\\" + operation.WindowsCredential.UserName;

            cbEnableMirrors.Checked = operationLocation.EnableMirroring;

            pnlMirrors.Enabled = operationLocation.EnableMirroring;
            // The abort option only makes sense with at least one non-blank mirror box, and it is
            // shown unchecked while disabled even if the model says otherwise.
            cbAbortOnFailure.Enabled = txtMirrorPath1.Text.Trim().Length > 0 || txtMirrorPath2.Text.Trim().Length > 0;
            cbAbortOnFailure.Checked = cbAbortOnFailure.Enabled && operationLocation.FailOnMirrorError;

            // Retry counts as enabled for any settings other than Disabled.
            cbRetryWrites.Checked = !operation.IoRetrySettings.Equals(IoErrorRetrySettings.Disabled);
            btnConfigureRetry.Enabled = cbRetryWrites.Checked;

            // The count checks keep the indexed accesses inside the list; a mirror box left blank
            // by the user clears the matching model path, but not during initialisation, when the
            // boxes may simply not have been filled yet.
            if (operationLocation.EnableMirroring)
            {
                if(operationLocation.Paths.Count > 0)
                {
                    txtMirrorPath1.Text = ConvertTextToAutoGen(txtMirrorPath1.Text, true);
                    if (txtMirrorPath1.Text.Trim().Length == 0 && !duringInit)
                        operationLocation.Paths[0] = string.Empty;
                }
                if(operationLocation.Paths.Count > 1)
                {
                    txtMirrorPath2.Text = ConvertTextToAutoGen(txtMirrorPath2.Text, true);
                    if (txtMirrorPath2.Text.Trim().Length == 0 && !duringInit)
                        operationLocation.Paths[1] = string.Empty;
                }
            }
        }

        /// <summary>
        /// Archive checks stop at the first failure; the mirror checks below can add several
        /// messages in one pass.
        /// </summary>
        public void Validate(PageValidatingEventArgs e)
        {
            if(!Visible)    // only validate if the tab is active
                return;

            // Checks the model value rather than the text box, since the model holds the converted
            // path with tokens instead of the placeholder.
            if(!SqlServerFileBrowserHelper.IsValidFilename(operationLocation.ArchiveLocation))
            {
                e.CriticalMessages.Add(new ValidationMessage("Invalid filename specified for Backup Archive.", txtArchiveLocation));
                return;
            }
            if (!SqlServerFileBrowserHelper.IsPathRooted(operationLocation.ArchiveLocation))
            {
                e.CriticalMessages.Add(new ValidationMessage("Backup Archive filename must be a complete path.", txtArchiveLocation));
                return;
            }

            if (SqlServerFileBrowserHelper.IsPathOnly(operationLocation.ArchiveLocation))
            {
                e.CriticalMessages.Add(new ValidationMessage("Backup Archive filename must be a complete path.", txtArchiveLocation));
                return;
            }



            // A mirror is checked only when both its box and its model entry are non-empty: the
            // name must be valid, a rooted path naming a file and not only a folder, and different
            // from the archive path ignoring case.
            if(operationLocation.EnableMirroring)
            {
                if (!string.IsNullOrEmpty(txtMirrorPath1.Text) && operationLocation.Paths.Count > 0 && !string.IsNullOrEmpty(operationLocation.Paths[0]))
                {
                    if (!SqlServerFileBrowserHelper.IsValidFilename(operationLocation.Paths[0]))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Invalid filename specified for Backup Archive mirror.", txtMirrorPath1));
                    }
                    else if (!SqlServerFileBrowserHelper.IsPathRooted(operationLocation.Paths[0]) || SqlServerFileBrowserHelper.IsPathOnly(operationLocation.Paths[0]))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Backup Archive mirror filename must be a complete path.", txtMirrorPath1));
                    }
                    else if(operationLocation.ArchiveLocation.Equals(operationLocation.Paths[0], StringComparison.CurrentCultureIgnoreCase))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Mirror Filename cannot refer to the same exact path as the Archive Filename.", txtMirrorPath1));
                    }
                }
                if (!string.IsNullOrEmpty(txtMirrorPath2.Text) && operationLocation.Paths.Count > 1 && !string.IsNullOrEmpty(operationLocation.Paths[1]))
                {
                    if (!SqlServerFileBrowserHelper.IsValidFilename(operationLocation.Paths[1]))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Invalid filename specified for Backup Archive mirror.", txtMirrorPath2));
                    }
                    else if(!SqlServerFileBrowserHelper.IsPathRooted(operationLocation.Paths[1]) || SqlServerFileBrowserHelper.IsPathOnly(operationLocation.Paths[1]))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Backup Archive mirror filename must be a complete path.", txtMirrorPath2));
                    }
                    else if(operationLocation.ArchiveLocation.Equals(operationLocation.Paths[1], StringComparison.CurrentCultureIgnoreCase))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Mirror Filename cannot refer to the same exact path as the Archive Filename.", txtMirrorPath2));
                    }
                }
                
                // The two mirrors must not name the same file, compared ignoring case.
                if(operationLocation.Paths.Count > 1 
                    && !string.IsNullOrEmpty(operationLocation.Paths[0]) 
                    && !string.IsNullOrEmpty(operationLocation.Paths[1])
                    && operationLocation.Paths[0].Equals(operationLocation.Paths[1], StringComparison.CurrentCultureIgnoreCase))
                {
                    e.CriticalMessages.Add(new ValidationMessage("Both Mirror Filenames cannot refer to the same exact path.", txtMirrorPath2));
                }
                // With mirroring on, at least one mirror path has to be set.
                if (cbEnableMirrors.Checked)
                {
                    if(operationLocation.Paths.Count == 0 || (string.IsNullOrEmpty(operationLocation.Paths[0])
                        && string.IsNullOrEmpty(operationLocation.Paths[1])))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Mirroring is enabled but a mirror filename has not been specified.", txtMirrorPath1));
                    }
                }
            }
        }
        #endregion Methods

        #region Methods
        // Private helpers
        void DatabasePolicyLocationDiskControl_Load(object sender, EventArgs e)
        {
            // Each browse button's Tag names the text box it fills; btnBrowse_Click reads it, so
            // the tags must be in place before any click.
            btnBrowse.Tag = txtArchiveLocation;
            btnBrowseMirror1.Tag = txtMirrorPath1;
            btnBrowseMirror2.Tag = txtMirrorPath2;

            // The flag stays set across both calls so the values they load are not immediately
            // written back by UpdateModel.
            duringInit = true;
            InitControls();
            UpdateControls();
            duringInit = false;
        }

        /// <summary>
        /// Refreshes the controls each time visibility changes, picking up model edits made
        /// elsewhere while the control was hidden.
        /// </summary>
        void DatabasePolicyLocationDiskControl_VisibleChanged(object sender, EventArgs e)
        {
            duringInit = true;
            UpdateControls();
            duringInit = false;
        }

        /// <summary>
        /// Shared by all three browse buttons; the sender's Tag selects the text box to read and
        /// fill.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            TextBox txtBox = ((Button) sender).Tag as TextBox;  // Open an sfd drom txtBox
            string dir = txtBox.Text;                           // get the initial dir

            int idx = txtBox.Text.IndexOf(autoGenText, StringComparison.OrdinalIgnoreCase);

            if(idx > -1)
            {
                dir = dir.Substring( 0, idx );                  // alter the string for browse only
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.AddExtension = true;
                sfd.CheckFileExists = false;
                sfd.CheckPathExists = false;
                sfd.CreatePrompt = false;
                sfd.DefaultExt = "safe";
                if(idx == -1)
                {
                    // Path methods can throw on text that is not a valid path; the dialog then
                    // just opens without that preset.
                    try
                    {
                        sfd.FileName = Path.GetFileName(dir);
                    }
                    catch(Exception)
                    {}
                }
                sfd.Filter = "SQLsafe Backup Archive|*.safe|All Files (*.*)|*.*";
                try
                {
                    sfd.InitialDirectory = Path.GetDirectoryName(dir);
                }
                catch(Exception)
                {}
                // Asks before overwriting only in overwrite mode with removal of old files off.
                sfd.OverwritePrompt = !operationLocation.AppendArchive && !operationLocation.RemoveOldFiles;
                sfd.SupportMultiDottedExtensions = true;
                sfd.Title = "Specify Backup Archive Filename";
                sfd.ValidateNames = false;

                if(sfd.ShowDialog(this) == DialogResult.OK)
                {
                    // Setting Text raises TextChanged, which sends the chosen path through
                    // UpdateModel.
                    txtBox.Text = sfd.FileName;
                }
                
            }
        }

        /// <summary>
        /// Copies every control into the model; old-mirror removal and abort-on-mirror-failure are
        /// forced false while mirroring is off.
        /// </summary>
        private void UpdateModel(object sender, EventArgs e)
        {
            if(operationLocation == null || duringInit || modelUpdate)
                return;

            modelUpdate = true;
            operationLocation.EnableMirroring = cbEnableMirrors.Checked;
            operationLocation.RemoveOldFiles = cbDeleteOldArchives.Checked;
            operationLocation.DeleteOldFilesScalar = (int) deleteScalar.Value;
            operationLocation.DeleteOldFilesTimeframe = (DeleteArchiveTimeframe) cmbDeleteTimeframe.SelectedIndex;
            operationLocation.RemoveOldMirrors = cbEnableMirrors.Checked && cbDeleteOldMirrors.Checked;
            operationLocation.DeleteOldMirrorsScalar = (int) deleteScalarMirrors.Value;
            operationLocation.DeleteOldMirrorsTimeframe = (DeleteArchiveTimeframe) cmbDeleteTimeframeMirrors.SelectedIndex;

            operationLocation.ArchiveLocation = ConvertAutoGenToText(txtArchiveLocation.Text, false);
            operationLocation.AppendArchive = appendOverwrite.SelectedIndex == 0;

            operationLocation.FailOnMirrorError = cbEnableMirrors.Checked && cbAbortOnFailure.Checked;
            // Mirror paths are written only while mirroring is on, and both indices are written,
            // so the list is expected to hold two entries.
            if(operationLocation.EnableMirroring)
            {
                operationLocation.Paths[0] = ConvertAutoGenToText(txtMirrorPath1.Text, true);
                operationLocation.Paths[1] = ConvertAutoGenToText(txtMirrorPath2.Text, true);
            }

            // Reformats the controls from the new model values; modelUpdate is still set, so the
            // events this raises are ignored.
            UpdateControls();

            wizardModel.SetPolicyChanged();
            modelUpdate = false;
        }

        /// <summary>
        /// Loads the archive path and any non-empty mirror paths into the text boxes; Load calls it
        /// once, and UpdateControls handles every other field.
        /// </summary>
        private void InitControls()
        {
            if (operationLocation == null)
                return;

            txtArchiveLocation.Text = ConvertTextToAutoGen(operationLocation.ArchiveLocation, false);
            prevFilename = operationLocation.ArchiveLocation;
            UserPreferences prefs = ApplicationModel.Instance.UserPreferences;

            if (operationLocation.EnableMirroring && operationLocation.Paths.Count >= 1 && !string.IsNullOrEmpty(operationLocation.Paths[0]))
                txtMirrorPath1.Text = operationLocation.Paths[0];

            if (operationLocation.EnableMirroring && operationLocation.Paths.Count >= 2 && !string.IsNullOrEmpty(operationLocation.Paths[1]))
                txtMirrorPath2.Text = operationLocation.Paths[1];
        }

        private string ConvertTextToAutoGen(string text, bool isMirror)
        {
            bool deleteOldFiles = (!isMirror && cbDeleteOldArchives.Checked) || (isMirror && cbDeleteOldMirrors.Checked);
            if (deleteOldFiles)
            {
                if (text.EndsWith(autoGenText) || text.Trim().Length == 0)
                    return text;
                int idx = text.LastIndexOf("\\");
                return text.Substring(0, idx + 1) + autoGenText;

            }
            return text.Replace(autoGenText, GetPrefsFilename());
        }

        /// <summary>
        /// Placeholder text gets the fixed timestamp template when removal is on, else the
        /// preferences filename; a real path with removal on keeps its directory and takes the
        /// template, e.g. "D:\Backups\db.safe" becomes
        /// "D:\Backups\%instance%_%database%_%backuptype%_%timestamp%.safe". Anything else is
        /// returned unchanged.
        /// </summary>
        private string ConvertAutoGenToText(string text, bool isMirror)
        {
            bool deleteOldFiles = isMirror ? cbDeleteOldMirrors.Checked : cbDeleteOldArchives.Checked;

            if (text.Contains(autoGenText))
                return text.Replace(autoGenText, deleteOldFiles ? "%instance%_%database%_%backuptype%_%timestamp%.safe" : GetPrefsFilename());
            if(deleteOldFiles && !string.IsNullOrEmpty(text))
                return string.Format("{0}\\{1}", Path.GetDirectoryName(text), "%instance%_%database%_%backuptype%_%timestamp%.safe");

            return text;

        }

        /// <summary>
        /// Returns only the filename part of the user's template, or of the built-in default when
        /// none is set; if GetFileName throws, the whole template is returned.
        /// </summary>
        private static string GetPrefsFilename()
        {
            UserPreferences prefs = ApplicationModel.Instance.UserPreferences;

            try
            {
                return Path.GetFileName((prefs.BackupFilenameTemplate.Value ?? "%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe"));
            }
            catch(Exception)
            {
                return prefs.BackupFilenameTemplate.Value ?? "%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe";
            }
        }


        /// <summary>
        /// Blocks typed characters after the last '&lt;', protecting the placeholder; the strict
        /// comparison still allows typing directly in front of it.
        /// </summary>
        private void txtArchiveLocation_KeyPress(object sender, KeyPressEventArgs e)
        {
            TextBox txt = (TextBox) sender;

            if (cbDeleteOldArchives.Checked && txt.SelectionStart > txt.Text.LastIndexOf('<'))
            {
                e.Handled = true;
            }
        }

        

        private void txtArchiveLocation_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox txt = (TextBox) sender;

            if (cbDeleteOldArchives.Checked)
            {
                if (txt.Text.Length == 0 && !char.IsWhiteSpace((char) e.KeyValue))
                {
                    if (char.IsLetterOrDigit((char) e.KeyValue))
                    {
                        txt.Text += autoGenText;
                        txt.SelectionStart = 0; // move the cursor to the beginning
                    }
                }
                else
                {
                    if (txt.SelectionStart >= txt.Text.LastIndexOf('<'))
                    {
                        switch(e.KeyData)
                        {
                            case Keys.End:
                            case Keys.Home:
                            case Keys.Left:
                            case Keys.Up:
                            case Keys.Right:
                            case Keys.Down:
                                break;
                            case Keys.Delete:
                                if(txt.SelectionStart == 0 && txt.Text.Length == autoGenText.Length + 1)
                                    txt.Text = string.Empty;
                                e.Handled = true;
                                break;
                            case Keys.Back:
                                if (txt.SelectionStart == 1 && txt.Text.Length == autoGenText.Length + 1)
                                    txt.Text = string.Empty;
                                e.Handled = true;
                                break;
                            default:
                                e.Handled = true;
                                break;
                        }
                    }
                    else if(e.KeyData == Keys.Delete)
                    {
                        if (txt.SelectionStart == 0 && txt.Text.Length == autoGenText.Length + 1)
                        {
                            txt.Text = string.Empty;
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the archive box's typing rule to both mirror boxes, keyed on mirror removal
        /// instead.
        /// </summary>
        private void txtMirrorLocation_KeyPress(object sender, KeyPressEventArgs e)
        {
            TextBox txt = (TextBox) sender;

            if (cbDeleteOldMirrors.Checked && txt.SelectionStart > txt.Text.LastIndexOf('<'))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same placeholder handling as txtArchiveLocation_KeyDown, applied to either mirror box
        /// while mirror removal is on.
        /// </summary>
        private void txtMirrorLocation_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox txt = (TextBox) sender;

            if (cbDeleteOldMirrors.Checked)
            {
                if (txt.Text.Length == 0 && !char.IsWhiteSpace((char) e.KeyValue))
                {
                    if (char.IsLetterOrDigit((char) e.KeyValue))
                    {
                        txt.Text += autoGenText;
                        txt.SelectionStart = 0; // move the cursor to the beginning
                    }
                }
                else
                {
                    if (txt.SelectionStart >= txt.Text.LastIndexOf('<'))
                    {
                        switch(e.KeyData)
                        {
                            case Keys.End:
                            case Keys.Home:
                            case Keys.Left:
                            case Keys.Up:
                            case Keys.Right:
                            case Keys.Down:
                                break;
                            case Keys.Delete:
                                if(txt.SelectionStart == 0 && txt.Text.Length == autoGenText.Length + 1)
                                    txt.Text = string.Empty;
                                e.Handled = true;
                                break;
                            case Keys.Back:
                                if (txt.SelectionStart == 1 && txt.Text.Length == autoGenText.Length + 1)
                                    txt.Text = string.Empty;
                                e.Handled = true;
                                break;
                            default:
                                e.Handled = true;
                                break;
                        }
                    }
                    else if(e.KeyData == Keys.Delete)
                    {
                        if (txt.SelectionStart == 0 && txt.Text.Length == autoGenText.Length + 1)
                        {
                            txt.Text = string.Empty;
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unhooks ValueChanged while the mouse is held on the spinner, so repeated steps do not
        /// each rewrite the model.
        /// </summary>
        private void deleteScalar_MouseDown(object sender, MouseEventArgs e)
        {
            deleteScalar.ValueChanged -= UpdateModel;
        }

        /// <summary>
        /// Re-hooks the handler and pushes the settled value through UpdateModel once.
        /// </summary>
        private void deleteScalar_MouseUp(object sender, MouseEventArgs e)
        {
            deleteScalar.ValueChanged += UpdateModel;
            UpdateModel(sender, e);
        }


        /// <summary>
        /// Mirror spinner counterpart of deleteScalar_MouseDown.
        /// </summary>
        private void deleteScalarMirrors_MouseDown(object sender, MouseEventArgs e)
        {
            deleteScalarMirrors.ValueChanged -= UpdateModel;
        }

        /// <summary>
        /// Re-hooks and pushes the mirror spinner's settled value once.
        /// </summary>
        private void deleteScalarMirrors_MouseUp(object sender, MouseEventArgs e)
        {
            deleteScalarMirrors.ValueChanged += UpdateModel;
            UpdateModel(sender, e);
        }

        /// <summary>
        /// Preloads the dialog only with an existing Windows credential; on OK the type is stored,
        /// a Windows credential is saved and the location raises its change event. UpdateControls
        /// afterwards refreshes the account text whatever the result.
        /// </summary>
        private void btnEditCredential_Click(object sender, EventArgs e)
        {
            using (PolicyLocationCredentialDialog dlg = new PolicyLocationCredentialDialog())
            {
                if (operation.CredentialType == PolicyOperationCredentialType.WindowsCredential)
                    dlg.Credential = operation.WindowsCredential;

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    operation.CredentialType = dlg.CredentialType;
                    if (operation.CredentialType == PolicyOperationCredentialType.WindowsCredential)
                    {
                        operation.WindowsCredential = dlg.Credential;
                        operation.Location.RaiseLocationChanged();
                    }

                    wizardModel.SetPolicyChanged();
                }
            }

            UpdateControls();
        }

        private void cbDeleteOldArchives_CheckedChanged(object sender, EventArgs e)
        {
            // The model is updated first because UpdateControls reads the checkbox state back from
            // the model; it then swaps in the placeholder, and UpdateModel stores the template
            // path.
            operationLocation.RemoveOldFiles = cbDeleteOldArchives.Checked;
            UpdateControls();
            UpdateModel(sender, e);
        }

        private void cbDeleteOldMirrors_CheckedChanged(object sender, EventArgs e)
        {
            // Same ordering as for the archive checkbox, for the mirror removal setting.
            operationLocation.RemoveOldMirrors = cbDeleteOldMirrors.Checked;
            UpdateControls();
            UpdateModel(sender, e);
        }

        private void cbRetryWrites_CheckedChanged(object sender, EventArgs e)
        {
            // Checking restores the remembered settings, or DefaultOn; unchecking remembers the
            // current enabled settings before setting Disabled.
            if (cbRetryWrites.Checked)
                operation.IoRetrySettings = lastIoRetrySettings.Equals(IoErrorRetrySettings.Disabled)
                                            ? IoErrorRetrySettings.DefaultOn
                                            : lastIoRetrySettings;
            else
                if (!operation.IoRetrySettings.Equals(IoErrorRetrySettings.Disabled))
                {
                    lastIoRetrySettings = operation.IoRetrySettings;
                    operation.IoRetrySettings = IoErrorRetrySettings.Disabled;
                }

            UpdateControls();
            // The retry settings are already on the operation; UpdateModel mainly flags the policy
            // as changed.
            UpdateModel(sender, e);
        }

        private void btnConfigureRetry_Click(object sender, EventArgs e)
        {
            // On OK the new settings replace the operation's and become the remembered ones used
            // when retry is next re-enabled.
            using (RetrySettingsDialog dlg = new RetrySettingsDialog(operation.IoRetrySettings, false))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    operation.IoRetrySettings = dlg.RetrySettings;
                    lastIoRetrySettings = operation.IoRetrySettings;
                    wizardModel.SetPolicyChanged();
                }
            }
        }
        #endregion
    }
}
