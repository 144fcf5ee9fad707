/*
 * Binds the backup wizard's destination settings to a page that offers three layouts: a single
 * file with up to two mirror copies, a striped set of 2 to 64 files, or a TSM archive. The
 * location-type combo picks which panel is shown and copies model values into it;
 * PageBeforeValidating copies panel values back into BackupWizardModel; PageValidating then checks
 * the paths and, unless already verified, asks the Backup Agent to test access. Most edits clear
 * wizardModel.BackupDestinationsVerified so the access test runs again. Stripe rows are
 * FilenameBox controls created on demand and kept in step with wizardModel.BackupDestinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages.ControlParts;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
    internal partial class BackupWizardLocationsPage : WizardPage
    {
        /// <summary>
        /// Item type for the append/overwrite combo; it wraps one flag and renders as "Append" or
        /// "Overwrite".
        /// </summary>
        private sealed class AppendOverwriteDescriptor
        {
            /// <summary>
            /// The combo holds only these two shared instances, so code elsewhere compares
            /// SelectedItem against them by reference.
            /// </summary>
            public static readonly AppendOverwriteDescriptor Overwrite = new AppendOverwriteDescriptor(true);
            public static readonly AppendOverwriteDescriptor Append = new AppendOverwriteDescriptor(false);

            private readonly bool overwrite;

            public AppendOverwriteDescriptor(bool overwrite)
            {
                this.overwrite = overwrite;
            }

            public bool IsOverwrite => overwrite;

            public bool IsAppend => !overwrite;

            /// <summary>
            /// Also accepts a bool, so a plain flag such as wizardModel.Overwrite compares equal to
            /// the matching descriptor; any other type is unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is AppendOverwriteDescriptor)
                    return overwrite.Equals(((AppendOverwriteDescriptor)obj).overwrite);
                if (obj is bool)
                    return overwrite.Equals((bool)obj);

                return false;
            }

            /// <summary>
            /// Hashes the flag alone, consistent with Equals treating two descriptors with the same
            /// flag as equal.
            /// </summary>
            public override int GetHashCode()
            {
                return overwrite.GetHashCode();
            }


            /// <summary>
            /// Static form lets the display text be produced from a bare flag without a descriptor
            /// instance.
            /// </summary>
            public static string ToString(bool overwrite)
            {
                return overwrite ? "Overwrite" : "Append";
            }

            public override string ToString()
            {
                return ToString(overwrite);
            }
        }

        /// <summary>
        /// Shared with the other wizard pages; this page reads it on load and writes back to it as
        /// the user edits and before validation.
        /// </summary>
        private readonly BackupWizardModel wizardModel;
        /// <summary>
        /// Set once the location-type combo has been given its first selection; it keeps that first
        /// selection from clearing destinations and keeps stripe-count changes from rebuilding rows
        /// too early.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// True while the TSM fields are being filled from the model; UpdateConfigFileOptions shows
        /// no load error while it is set.
        /// </summary>
        private bool tsmLoading;
        /// <summary>
        /// Set while UpdateStripes writes model text into an existing stripe box, so the box's
        /// change handler stores the text without marking destinations unverified.
        /// </summary>
        private bool suspendChanges;
        /// <summary>
        /// Records that the current TSM options file has been queried, so UpdateConfigFileOptions
        /// does not query it again until the file name changes.
        /// </summary>
        private bool configFileRead;
        /// <summary>
        /// Kept in a field because no control displays the node password; it moves between the
        /// model, the settings dialog and the TSM diagnostic.
        /// </summary>
        private string clientOwnerPassword;
        /// <summary>
        /// Retry settings to restore when network resiliency is switched back on, since the model
        /// holds Disabled while it is off.
        /// </summary>
        private IoErrorRetrySettings lastIoRetrySettings;

        public BackupWizardLocationsPage(BackupWizardModel wizardModel)
        {
            InitializeComponent();
            this.wizardModel = wizardModel;
            // Seeds the cross-blade memory before the page loads, in case the location type
            // changes before PageLoaded runs.
            this.lastUseCrossBlade = wizardModel.UseCrossBlade;
            this.configFileRead = false;
        }

        /// <summary>
        /// Fills both combos and selects the model's values; selecting a location type runs
        /// locationType_SelectedIndexChanged, which shows the matching panel.
        /// </summary>
        private void BackupWizardLocatonsPage2_PageLoaded(object sender, EventArgs e)
        {
            locationType.Items.Clear();
            locationType.Items.Add(BackupDestinationTypeDescriptor.FilesystemSingle);
            locationType.Items.Add(BackupDestinationTypeDescriptor.FilesystemStriped);
            locationType.Items.Add(BackupDestinationTypeDescriptor.Tsm);
            if (wizardModel != null)
                locationType.SelectedItem = wizardModel.BackupDestinationType;
            // Set only after the first selection above, so that selection does not clear a saved
            // TSM destination list in locationType_SelectedIndexChanged.
            loaded = true;

            appendOverwrite.Items.Clear();
            appendOverwrite.Items.Add(AppendOverwriteDescriptor.Append);
            appendOverwrite.Items.Add(AppendOverwriteDescriptor.Overwrite);
            if (wizardModel != null)
                appendOverwrite.SelectedItem = wizardModel.Overwrite;


            if (wizardModel != null)
            {
                // When retry is off in the model, DefaultOn is remembered so that ticking the box
                // later turns on default settings rather than Disabled.
                if (wizardModel.IoRetrySettings.Equals(IoErrorRetrySettings.Disabled))
                {
                    this.lastIoRetrySettings = IoErrorRetrySettings.DefaultOn;
                    this.backupRetryWrites.Checked = false;
                    
                }
                else
                {
                    // lastIoRetrySettings is assigned before Checked because setting Checked to
                    // true runs backupRetryWrites_CheckedChanged, which copies lastIoRetrySettings
                    // into the model.
                    this.lastIoRetrySettings = wizardModel.IoRetrySettings;
                    this.backupRetryWrites.Checked = true;
                }
                
            }
            if (wizardModel != null)
            {
                lastUseCrossBlade = wizardModel.UseCrossBlade;
            }

            var preferences = model.UserPreferences;
            // Each box is pre-filled from user preferences only while empty, so values already on
            // the page stay when this handler runs again.
            if (singleFilename.TextLength == 0)
                singleFilename.Text = System.IO.Path.Combine(preferences.BackupLocation.Value ?? String.Empty, preferences.BackupFilenameTemplate.Value ?? String.Empty);

            if (tsmConfiguration.TextLength == 0)
                tsmConfiguration.Text = preferences.BackupTsmConfigurationFile.Value ?? String.Empty;
            if (tsmHighLevel.TextLength == 0)
                tsmHighLevel.Text = preferences.BackupTsmHighLevel.Value ?? String.Empty;
            if (tsmLowLevel.TextLength == 0)
                tsmLowLevel.Text = preferences.BackupTsmLowLevel.Value ?? String.Empty;

            // The management-class field and its labels start hidden in the layout and are
            // revealed here.
            this.tsmManagementClass.Visible = true;
            this.lblMgmtClass.Visible = true;
            this.label10.Visible = true;
        }

        private bool lastUseCrossBlade;

        /// <summary>
        /// Runs on each visit, because the selected instance may have changed on an earlier page.
        /// </summary>
        private void BackupWizardLocatonsPage2_PageEnter(object sender, EventArgs e)
        {
            // Mirroring is turned off and locked only when an instance is known and its Backup
            // Agent version lacks the feature; with no instance it stays available.
            if (wizardModel.Instance != null && !SQLsafeVersion.IsFeatureSupported(ProductFeature.Mirroring,
                wizardModel.Instance.Server.BackupServiceVersion))
            {
                mirrorEnable.Enabled = mirrorEnable.Checked = false;
            }
            else
            {
                mirrorEnable.Enabled = true;
            }

            backupRetryWrites.Enabled = this.IsRetrySupported();

            // Refreshes TSM connection labels from the options file only for a new configuration;
            // UpdateConfigFileOptions itself does nothing unless TSM is selected.
            if (wizardModel.InitialConfig == null)
            {
                UpdateConfigFileOptions();
            }
        }

        /// <summary>
        /// Copies the visible panel's values into the model before PageValidating checks them.
        /// </summary>
        private void BackupWizardLocatonsPage2_PageBeforeValidating(object sender, EventArgs e)
        {
            wizardModel.BackupDestinationType = ((BackupDestinationTypeDescriptor)locationType.SelectedItem).BackupDestionationType;
            // Reference comparison against the shared Overwrite instance; selecting Append stores
            // false.
            wizardModel.Overwrite = appendOverwrite.SelectedItem == AppendOverwriteDescriptor.Overwrite;

            // The single-file path is trimmed, but mirror paths are stored exactly as typed.
            if (locationType.SelectedItem == BackupDestinationTypeDescriptor.FilesystemSingle)
            {
                MakeSingleDestination();
                wizardModel.BackupDestinations[0] = singleFilename.Text.Trim();
                wizardModel.MirrorDestination1 = mirrorLocation1.Text;
                wizardModel.MirrorDestination2 = mirrorLocation2.Text;
                wizardModel.Mirror = mirrorEnable.Checked;
                wizardModel.FailOnMirrorError = mirrorRequired.Checked;
            }
            else if (locationType.SelectedItem == BackupDestinationTypeDescriptor.FilesystemStriped)
            {
            }
            else if (locationType.SelectedItem == BackupDestinationTypeDescriptor.Tsm)
            {
                MakeSingleDestination();
                // A different options file, compared ignoring case, is stored and marked unread so
                // its node, server and port are loaded again.
                if (!tsmConfiguration.Text.Equals(wizardModel.TsmConfigurationFilename, StringComparison.CurrentCultureIgnoreCase))
                {
                    wizardModel.TsmConfigurationFilename = tsmConfiguration.Text;
                    configFileRead = false;
                }
                if (configFileRead == false && wizardModel.InitialConfig == null)
                {
                    UpdateConfigFileOptions();
                }
                wizardModel.TsmManagementClass = tsmManagementClass.Text;
                // The single TSM destination is the high level joined to the low level with a path
                // separator, for example "\HL" and "LL" give "\HL\LL";
                // locationType_SelectedIndexChanged splits it back the same way.
                wizardModel.BackupDestinations[0] = System.IO.Path.Combine(tsmHighLevel.Text.Trim(), tsmLowLevel.Text.Trim());
                wizardModel.TsmClientOwnerName = nodeName.Text;
                wizardModel.TsmClientOwnerPassword = clientOwnerPassword;
                wizardModel.TsmTcpServerAddress = serverAddress.Text;
                wizardModel.TsmTcpPort = port.Text;
            }
        }

        /// <summary>
        /// Adds a critical message for each bad path of the selected layout, then runs the access
        /// test if the destinations are not yet verified.
        /// </summary>
        private void BackupWizardLocationsPage2_PageValidating(object sender, PageValidatingEventArgs e)
        {
            if (locationType.SelectedItem == BackupDestinationTypeDescriptor.FilesystemSingle)
            {
                // Each path is checked in order: valid file name, then rooted path, then the
                // mirror rules; only the first failing check reports a message.
                if (!SqlServerFileBrowserHelper.IsValidFilename(wizardModel.BackupDestinations[0]))
                {
                    e.CriticalMessages.Add(new ValidationMessage("Invalid filename specified for Backup Archive.", singleFilename));
                }
                else if (!SqlServerFileBrowserHelper.IsPathRooted(wizardModel.BackupDestinations[0]))
                {
                    e.CriticalMessages.Add(new ValidationMessage("Backup Archive filename must be a complete path.", singleFilename));
                }
                else if (wizardModel.Mirror)
                {
                    // Each mirror is optional; an empty one is skipped, but a filled one must be
                    // valid, rooted and differ from the primary path, compared ignoring case.
                    if (!String.IsNullOrEmpty(wizardModel.MirrorDestination1))
                    {
                        if (!SqlServerFileBrowserHelper.IsValidFilename(wizardModel.MirrorDestination1))
                        {
                            e.CriticalMessages.Add(new ValidationMessage("Invalid filename specified for Backup Archive mirror.", mirrorLocation1));
                        }
                        else if (!SqlServerFileBrowserHelper.IsPathRooted(wizardModel.MirrorDestination1))
                        {
                            e.CriticalMessages.Add(new ValidationMessage("Backup Archive mirror filename must be a complete path.", mirrorLocation1));
                        }
                        else if (wizardModel.BackupDestinations[0].Equals(wizardModel.MirrorDestination1, StringComparison.CurrentCultureIgnoreCase))
                        {
                            e.CriticalMessages.Add(new ValidationMessage("Mirror Filename cannot refer to the same exact path as the Archive Filename.", mirrorLocation1));
                        }
                    }
                    if (!String.IsNullOrEmpty(wizardModel.MirrorDestination2))
                    {
                        if (!SqlServerFileBrowserHelper.IsValidFilename(wizardModel.MirrorDestination2))
                        {
                            e.CriticalMessages.Add(new ValidationMessage("Invalid filename specified for Backup Archive mirror.", mirrorLocation2));
                        }
                        else if (!SqlServerFileBrowserHelper.IsPathRooted(wizardModel.MirrorDestination2))
                        {
                            e.CriticalMessages.Add(new ValidationMessage("Backup Archive mirror filename must be a complete path.", mirrorLocation2));
                        }
                        else if (wizardModel.BackupDestinations[0].Equals(wizardModel.MirrorDestination2, StringComparison.CurrentCultureIgnoreCase))
                        {
                            e.CriticalMessages.Add(new ValidationMessage("Mirror Filename cannot refer to the same exact path as the Archive Filename.", mirrorLocation2));
                        }
                    }
                    // The two mirrors must also differ from each other when both are given.
                    if (!String.IsNullOrEmpty(wizardModel.MirrorDestination1) && !String.IsNullOrEmpty(wizardModel.MirrorDestination2) && 
                        wizardModel.MirrorDestination1.Equals(wizardModel.MirrorDestination2, StringComparison.CurrentCultureIgnoreCase))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Both Mirror Filenames cannot refer to the same exact path.", mirrorLocation2));
                    }
                    // With mirroring on, at least one mirror path is required.
                    if (mirrorEnable.Checked && String.IsNullOrEmpty(wizardModel.MirrorDestination1) && String.IsNullOrEmpty(wizardModel.MirrorDestination2))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Mirroring is enabled but a mirror filename has not been specified.", mirrorLocation1));
                    }
                }
            }
            else if (locationType.SelectedItem == BackupDestinationTypeDescriptor.FilesystemStriped)
            {
                for (var i = 0; i < wizardModel.BackupDestinations.Count; i++)
                {
                    if (!SqlServerFileBrowserHelper.IsValidFilename(wizardModel.BackupDestinations[i]))
                    {
                        // Stripe i lives at Controls[count - 1 - i] because each new box is
                        // brought to the front; with 3 stripes, stripe 0 is at index 2.
                        e.CriticalMessages.Add(new ValidationMessage($"Invalid filename specified for Stripe {i + 1}.", stripeContainer.Controls[FlipIndex(stripeContainer.Controls.Count, i)]));
                    }
                    else if (!SqlServerFileBrowserHelper.IsPathRooted(wizardModel.BackupDestinations[i]))
                    {
                        e.CriticalMessages.Add(new ValidationMessage("Backup Archive filename must be a complete path.", stripeContainer.Controls[FlipIndex(stripeContainer.Controls.Count, i)]));
                    }
                }
            }
            else if (locationType.SelectedItem == BackupDestinationTypeDescriptor.Tsm)
            {
                // Forces one destination so BackupDestinations[0] holds the combined TSM path.
                MakeSingleDestination();
                if (!SqlServerFileBrowserHelper.IsValidFilename(tsmHighLevel.Text))
                {
                    e.CriticalMessages.Add(new ValidationMessage("Invalid path given for TSM High Level.", tsmHighLevel));
                }
                if (!SqlServerFileBrowserHelper.IsValidFilename(tsmLowLevel.Text))
                {
                    e.CriticalMessages.Add(new ValidationMessage("Invalid path given for TSM Low Level.", tsmLowLevel));
                }
            }

            // Checks access only when no earlier step has cancelled and the current destinations
            // have not passed a test since they last changed.
            if (!e.Cancel && !wizardModel.BackupDestinationsVerified)
            {
                if (!e.Silent && (locationType.SelectedItem == BackupDestinationTypeDescriptor.FilesystemSingle || locationType.SelectedItem == BackupDestinationTypeDescriptor.FilesystemStriped))
                {
                    var item = new FileTestItem();
                    item.ServerName = wizardModel.Instance.Server.Hostname;
                    item.GroupName = "Backup Archives";
                    // The test covers every primary or stripe path; mirror paths are added only
                    // for the single-file layout.
                    item.FilePaths.AddRange(wizardModel.BackupDestinations);
                    item.OverwriteRequested = wizardModel.Overwrite;
                    if (wizardModel.Mirror && wizardModel.BackupDestinationType == BackupDestinationType.FileSystem)
                    {
                        if (!String.IsNullOrEmpty(wizardModel.MirrorDestination1))
                            item.FilePaths.Add(wizardModel.MirrorDestination1);
                        if (!String.IsNullOrEmpty(wizardModel.MirrorDestination2))
                            item.FilePaths.Add(wizardModel.MirrorDestination2);
                    }
                    if (wizardModel.BackupDestinationType == BackupDestinationType.TSM)
                    {
                        item.ConfigFile = wizardModel.TsmConfigurationFilename;
                        item.StorageDevice = StorageDevice.Tape;
                        item.ClientNode = wizardModel.TsmClientOwnerName;
                        item.ClientNodePassword = wizardModel.TsmClientOwnerPassword;
                    }

                    // OK stores the test outcome and, on success, the credential the test used;
                    // Abort cancels with a message; any other result leaves Cancel and the
                    // verified flag as they were.
                    using (var dialog = new FileAccessTesterDialog())
                    {
                        dialog.OperationType = OperationType.Backup;
                        dialog.FileTestItems.Add(item);
                        
                        var result = dialog.ShowDialog(this);
                        if (result == DialogResult.OK)
                        {
                            e.Cancel = !item.Passed;
                            wizardModel.BackupDestinationsVerified = item.Passed;
                            if (wizardModel.BackupDestinationsVerified)
                                wizardModel.ImpersonationCredential = item.Credential;
                        }
                        else if (result == DialogResult.Abort)
                        {
                            e.Cancel = true;
                            e.CriticalMessages.Add(new ValidationMessage("Could not verify access to backup archives.  Access check canceled."));
                        }
                    }
                }
                else if (!e.Silent && locationType.SelectedItem == BackupDestinationTypeDescriptor.Tsm)
                {
                    // Runs inside WaitDialog; UI fields are updated through Invoke so the control
                    // is written on its own thread.
                    var tsmInvoker = new MethodInvoker(() =>
                    {
                        var diag = new ServerDiagnostic(wizardModel.Instance.Server, this);
                        var tsmConfig = wizardModel.GetTsmConfig();
                        // Interactive is always requested; the other flags tell the diagnostic
                        // which connection values are already known.
                        var all = ServerDiagnostic.DiagnoseTsmFlags.Interactive;

                        if (!string.IsNullOrEmpty(tsmConfig.ClientNode))
                            all |= ServerDiagnostic.DiagnoseTsmFlags.NodeNameKnown;
                        if (!string.IsNullOrEmpty(tsmConfig.TcpServerAddress))
                            all |= ServerDiagnostic.DiagnoseTsmFlags.ServerNameKnown;

                        // On success the node name, password and options file the diagnostic
                        // settled on are written back to both the page and the model.
                        if (diag.DiagnoseTsm(tsmConfig, all))
                        {
                            this.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                if (!string.IsNullOrEmpty(tsmConfig.ClientNode))
                                {
                                    wizardModel.TsmClientOwnerName = this.nodeName.Text = tsmConfig.ClientNode;
                                    wizardModel.TsmClientOwnerPassword = this.clientOwnerPassword = tsmConfig.ClientOwnerPassword;
                                }

                                wizardModel.TsmConfigurationFilename = this.tsmConfiguration.Text = tsmConfig.ConfigFile;
                            }));
                            wizardModel.BackupDestinationsVerified = true;
                        }
                        else
                        {
                            // On failure only a node name is kept; the page is cancelled and every
                            // diagnostic message becomes a critical message.
                            this.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                if (!string.IsNullOrEmpty(tsmConfig.ClientNode))
                                {
                                    wizardModel.TsmClientOwnerName = this.nodeName.Text = tsmConfig.ClientNode;
                                }
                            }));
                            e.Cancel = true;

                            wizardModel.BackupDestinationsVerified = false;

                            foreach (var message in diag.Messages)
                            {
                                e.CriticalMessages.Add(new ValidationMessage(message));
                            }
                        }   
                    });
                         
                    // Cancelling the wait dialog cancels the page change.
                    if (WaitDialog.ShowDialog(this, 5, $"Connecting to SQLsafe Backup Agent on {wizardModel.Instance.HostName}...", "SQLsafe is attempting to communicate with the Backup Agent.  Depending on network conditions, this might take a few moments.\n\nIf you wish to cancel at any time, click Cancel.", tsmInvoker) == System.Windows.Forms.DialogResult.Cancel)
                        e.Cancel = true;
                       
                }
                else
                {
                    // This branch is reached only while the destinations are unverified, so it
                    // always cancels and explains that no access test ran.
                    e.Cancel |= !wizardModel.BackupDestinationsVerified;
                    e.CriticalMessages.Add(new ValidationMessage("Access check has not been performed on backup archives."));
                }
            }
        }

        private void appendOverwrite_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnPageChanged();
        }

        /// <summary>
        /// Reacts to a new layout by saving or restoring cross-blade use, reshaping the destination
        /// list and showing one panel; the model's type is read here before it is overwritten.
        /// </summary>
        private void locationType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Leaving TSM after load clears the destination list, so the TSM path is not reused as
            // a file path; MakeSingleDestination or MakeMultipleDestinations refills it from the
            // template.
            if (wizardModel.BackupDestinationType == BackupDestinationType.TSM && loaded)
            {
                wizardModel.BackupDestinations.Clear();
            }
            else
            {
                // Remembers cross-blade use while not on TSM; TSM forces it off, and the file
                // layouts restore this value afterwards.
                lastUseCrossBlade = wizardModel.UseCrossBlade;
            }

            wizardModel.BackupDestinationType = ((BackupDestinationTypeDescriptor)locationType.SelectedItem).BackupDestionationType;
            wizardModel.BackupDestinationsVerified = false;
            switch (wizardModel.BackupDestinationType)
            {
                case BackupDestinationType.FileSystem:
                    wizardModel.UseCrossBlade = lastUseCrossBlade;
                    // TSM removes Append; both file layouts put it back at the top when missing.
                    if (!appendOverwrite.Items.Contains(AppendOverwriteDescriptor.Append))
                        appendOverwrite.Items.Insert(0, AppendOverwriteDescriptor.Append);
                    backupRetryWrites.Enabled = IsRetrySupported();
                    backupRetryWrites.Visible = true;
                    // The Configure button is usable only when retry is supported and the model's
                    // retry settings are not Disabled.
                    backupConfigureRetry.Enabled = IsRetrySupported()&& !wizardModel.IoRetrySettings.Equals(IoErrorRetrySettings.Disabled);
                    backupConfigureRetry.Visible = true;                   
                    MakeSingleDestination();
                    singleFilename.Text = wizardModel.BackupDestinations[0];
                    mirrorLocation1.Text = wizardModel.MirrorDestination1;
                    mirrorLocation2.Text = wizardModel.MirrorDestination2;
                    mirrorEnable.Checked = wizardModel.Mirror;
                    mirrorRequired.Checked = wizardModel.FailOnMirrorError;

                    stripePanel.Visible = false;
                    tsmPanel.Visible = false;
                    singlePanel.Visible = true;
                    break;
                case BackupDestinationType.Striped:
                    wizardModel.UseCrossBlade = lastUseCrossBlade;
                    if (!appendOverwrite.Items.Contains(AppendOverwriteDescriptor.Append))
                        appendOverwrite.Items.Insert(0, AppendOverwriteDescriptor.Append);
                    backupRetryWrites.Enabled = IsRetrySupported();
                    backupRetryWrites.Visible = true;
                    backupConfigureRetry.Enabled = IsRetrySupported() && !wizardModel.IoRetrySettings.Equals(IoErrorRetrySettings.Disabled);
                    backupConfigureRetry.Visible = true;
                    // Guarantees at least two destinations and syncs the count box, then builds or
                    // refreshes the stripe rows.
                    MakeMultipleDestinations();
                    UpdateStripes();

                    tsmPanel.Visible = false;
                    singlePanel.Visible = false;
                    stripePanel.Visible = true;
                    break;
                case BackupDestinationType.TSM:
                    // Guards the field updates below so UpdateConfigFileOptions shows no load
                    // error while they run.
                    tsmLoading = true;
                    wizardModel.UseCrossBlade = false;
                    appendOverwrite.Items.Remove(AppendOverwriteDescriptor.Append);
                    // Only Overwrite remains for TSM, so it is selected.
                    appendOverwrite.SelectedItem = AppendOverwriteDescriptor.Overwrite;
                    backupRetryWrites.Visible = false;
                    backupConfigureRetry.Visible = false;
                    MakeSingleDestination();

                    stripePanel.Visible = false;
                    singlePanel.Visible = false;
                    tsmPanel.Visible = true;
                    // Splits the stored destination into high and low level; an empty destination
                    // gives an empty high level.
                    tsmHighLevel.Text = String.IsNullOrEmpty(wizardModel.BackupDestinations[0]) ? String.Empty : System.IO.Path.GetDirectoryName(wizardModel.BackupDestinations[0]);
                    tsmLowLevel.Text = System.IO.Path.GetFileName(wizardModel.BackupDestinations[0]);
                    tsmConfiguration.Text = wizardModel.TsmConfigurationFilename;
                    tsmManagementClass.Text = wizardModel.TsmManagementClass;
                    nodeName.Text = wizardModel.TsmClientOwnerName;
                    clientOwnerPassword = wizardModel.TsmClientOwnerPassword;
                    serverAddress.Text = wizardModel.TsmTcpServerAddress;
                    port.Text = wizardModel.TsmTcpPort;
                    tsmLoading = false;
                    break;
            }

            OnPageChanged();
        }

        /// <summary>
        /// Switching off saves the current settings before disabling them, so switching back on
        /// restores what the user last had.
        /// </summary>
        private void backupRetryWrites_CheckedChanged(object sender, EventArgs e)
        {
            if (this.backupRetryWrites.Checked)
            {
                this.wizardModel.IoRetrySettings = this.lastIoRetrySettings;
            }
            else
            {
                this.lastIoRetrySettings = this.wizardModel.IoRetrySettings;
                this.wizardModel.IoRetrySettings = IoErrorRetrySettings.Disabled;
            }

            this.backupConfigureRetry.Enabled = this.backupRetryWrites.Checked;
        }

        /// <summary>
        /// The dialog starts from the model's settings; OK stores the result in both the model and
        /// the remembered copy, so a later off/on toggle keeps it.
        /// </summary>
        private void backupConfigureRetry_Click(object sender, EventArgs e)
        {
            using (var retryDialog = new RetrySettingsDialog(this.wizardModel.IoRetrySettings, false))
            {
                if (retryDialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.wizardModel.IoRetrySettings = retryDialog.RetrySettings;
                    this.lastIoRetrySettings = this.wizardModel.IoRetrySettings;
                }
            }
        }

        /// <summary>
        /// Ignored until the page has loaded; afterwards the destination list is resized and rows
        /// are rebuilt with layout paused, so the container lays out once.
        /// </summary>
        private void stripeCount_ValueChanged(object sender, EventArgs e)
        {
            if (loaded)
            {
                stripeContainer.SuspendLayout();
                SetDestionationCount((int)stripeCount.Value);
                UpdateStripes();
                stripeContainer.ResumeLayout(true);
            }
        }

        private void singleBrowse_Click(object sender, EventArgs e)
        {
            var filename = singleFilename.Text;
            if (BrowseRemoteFilename(ref filename, "Browsing " + wizardModel.Instance.Server.Hostname))
            {
                singleFilename.Text = filename;
            }
        }

        /// <summary>
        /// UpdateConfigFileOptions runs even when browsing is cancelled; it returns early when the
        /// file is already read and still matches the model.
        /// </summary>
        private void browseTsmConfiguration_Click(object sender, EventArgs e)
        {
            var filename = tsmConfiguration.Text;
            if (BrowseRemoteFilename(ref filename, "Select TSM Client Options File"))
            {
                tsmConfiguration.Text = filename;
            }
            UpdateConfigFileOptions();
        }

        /// <summary>
        /// Asks the Backup Agent for all active TSM entries, with "*" for both levels, then lets
        /// the user pick a high level; on failure only the last diagnostic message is shown.
        /// </summary>
        private void browseTsmHighLevel_Click(object sender, EventArgs e)
        {
            var tsmOk = false;
            TapeBrowseResult result = null;
            var diag = new ServerDiagnostic(wizardModel.Instance.Server, this);

            // Cancelling the wait dialog ends the handler without showing any result.
            if (WaitDialog.ShowDialog(this, 5, $"Connecting to SQLsafe Backup Agent on {wizardModel.Instance.HostName}...", "SQLsafe is attempting to communicate with the Backup Agent.  Depending on network conditions, this might take a few moments.\n\nIf you wish to cancel at any time, click Cancel.", () =>
            {
                var options = wizardModel.GetTsmConfig();
                options.HighLevel = options.LowLevel = "*";
                options.IncludeInactive = false;
                tsmOk = diag.DiagnoseTsm(options, ServerDiagnostic.DiagnoseTsmFlags.None, out result);
            }) == DialogResult.Cancel)
                return;

            if (tsmOk)
            {
                using (var dialog = new BrowseTsmHighlevelDialog())
                {
                    dialog.PopulateList(result.Results);
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        this.tsmHighLevel.Text = dialog.HighLevel;
                }
            }
            else if (diag.Messages.Count > 0)
            {
                MessageDialog.Show(this, diag.Messages.Last(), "Error", MessageBoxType.Error, MessageBoxButtons.OK);
            }
        }

        private void singleFilename_TextChanged(object sender, EventArgs e)
        {
            wizardModel.BackupDestinationsVerified = false;
            OnPageChanged();
        }

        private void mirrorLocation_FileTextChanged(object sender, EventArgs e)
        {
            wizardModel.BackupDestinationsVerified = false;
            // The abort-on-mirror-failure option applies only while some mirror has non-blank
            // text; when enabled its tick comes from the model's FailOnMirrorError.
            mirrorRequired.Enabled = mirrorLocation1.Text.Trim().Length > 0 || mirrorLocation2.Text.Trim().Length > 0;
            mirrorRequired.Checked = mirrorRequired.Enabled && wizardModel.FailOnMirrorError;
            OnPageChanged();
        }

        /// <summary>
        /// Shared by both mirror boxes; an empty box starts browsing at the primary file's path.
        /// </summary>
        private void mirrorLocation_BrowseClicked(object sender, EventArgs e)
        {
            var filename = ((FilenameBox)sender).Text;
            if (String.IsNullOrEmpty(filename))
                filename = singleFilename.Text;
            if (BrowseRemoteFilename(ref filename, "Browsing " + wizardModel.Instance.Server.Hostname))
            {
                ((FilenameBox)sender).Text = filename;
            }
        }

        private void mirrorEnable_CheckedChanged(object sender, EventArgs e)
        {
            mirrorPanel.Enabled = mirrorEnable.Checked;
        }

        private void tsmConfiguration_TextChanged(object sender, EventArgs e)
        {
        }

        private void tsmConfiguration_Leave(object sender, EventArgs e)
        {
        }

        private void tsmHighLevel_TextChanged(object sender, EventArgs e)
        {
            wizardModel.BackupDestinationsVerified = false;
            OnPageChanged();
        }

        private void tsmLowLevel_TextChanged(object sender, EventArgs e)
        {
            wizardModel.BackupDestinationsVerified = false;
            OnPageChanged();
        }

        private void tsmManagementClass_TextChanged(object sender, EventArgs e)
        {
            wizardModel.BackupDestinationsVerified = false;
            OnPageChanged();
        }

        /// <summary>
        /// Edits node, password, server address and port in a dialog; destinations are marked
        /// unverified even when the dialog is cancelled.
        /// </summary>
        private void changeTsmSettings_Click(object sender, EventArgs e)
        {
            using (var dlg = new TsmConnectionSettingsDialog(wizardModel.Instance.Server.BackupServiceVersion))
            {
                dlg.Value = new TsmConnectionSettingsDialog.Model(nodeName.Text, clientOwnerPassword, serverAddress.Text, port.Text);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    nodeName.Text = dlg.Value.NodeName;
                    serverAddress.Text = dlg.Value.ServerAddress;
                    port.Text = dlg.Value.Port;
                    clientOwnerPassword = dlg.Value.NodePassword;
                }
            }
            wizardModel.BackupDestinationsVerified = false;
            OnPageChanged();
        }

        private void MakeSingleDestination()
        {
            SetDestionationCount(1);
        }

        /// <summary>
        /// Pads to the two-stripe minimum, then syncs the count box; its ValueChanged handler
        /// resizes the list again only after load.
        /// </summary>
        private void MakeMultipleDestinations()
        {
            if (wizardModel.BackupDestinations.Count < 2)
                SetDestionationCount(2);
            stripeCount.Value = wizardModel.BackupDestinations.Count;
        }

        /// <summary>
        /// Pads with the preferred location joined to the filename template (null parts count as
        /// empty) or trims from the end; for example, going from 3 to 1 removes entries 2 and then
        /// 1.
        /// </summary>
        private void SetDestionationCount(int count)
        {
            var template = System.IO.Path.Combine(model.UserPreferences.BackupLocation.Value ?? String.Empty, model.UserPreferences.BackupFilenameTemplate.Value ?? String.Empty);
            while (wizardModel.BackupDestinations.Count < count)
                wizardModel.BackupDestinations.Add(template);
            while (wizardModel.BackupDestinations.Count > count)
                wizardModel.BackupDestinations.RemoveAt(wizardModel.BackupDestinations.Count - 1);
        }

        /// <summary>
        /// Makes the stripe rows match BackupDestinations: surplus rows are removed, missing rows
        /// created, existing rows reloaded with model text, and every row relabelled by position.
        /// </summary>
        private void UpdateStripes()
        {
            // Index 0 holds the newest row, so removal drops the highest-numbered row; the loop
            // below reloads the texts of the rows that remain.
            while (stripeContainer.Controls.Count > wizardModel.BackupDestinations.Count)
            {
                const int index = 0;
                var item = ((FilenameBox)stripeContainer.Controls[index]);
                stripeContainer.Controls.RemoveAt(index);
                item.ClearEventListeners();
            }

            for (var i = 0; i < wizardModel.BackupDestinations.Count; i++)
            {
                // A row for position i is missing once i reaches the current control count.
                if (i > stripeContainer.Controls.Count-1) // Create control
                {
                    var ctrl = new FilenameBox();
                    ctrl.LabelFont = stripeContainer.Font;
                    ctrl.Dock = DockStyle.Top;
                    ctrl.InputMargin = 114;
                    // The text is set before the change handler is attached, so loading a new row
                    // does not mark destinations unverified.
                    ctrl.Text = wizardModel.BackupDestinations[i];
                    ctrl.FileTextChanged += (sender, e) =>
                    {
                        var filenameBox = (FilenameBox)sender;
                        // The position is looked up when the event fires, so it stays right after
                        // rows are removed or reordered.
                        wizardModel.BackupDestinations[FlipIndex(stripeContainer.Controls.Count, stripeContainer.Controls.IndexOf(filenameBox))] = filenameBox.Text;
                        if (!suspendChanges)
                        {
                            wizardModel.BackupDestinationsVerified = false;
                            OnPageChanged();
                        }
                    };
                    ctrl.RemoveClicked += (sender, e) =>
                    {
                        var filenameBox = (FilenameBox)sender;
                        // Removes the model entry; setting the count box in RemoveStripe may
                        // rebuild rows, and UpdateStripes runs again here so the rows match the
                        // model either way.
                        RemoveStripe(FlipIndex(stripeContainer.Controls.Count, stripeContainer.Controls.IndexOf(filenameBox)));
                        UpdateStripes();
                    };
                    ctrl.BrowseClicked += (sender, e) =>
                    {
                        var filenameBox = (FilenameBox)sender;
                        var filename = filenameBox.Text;
                        if (BrowseRemoteFilename(ref filename, "Browsing " + wizardModel.Instance.Server.Hostname))
                        {
                            filenameBox.Text = filename;
                        }
                    };
                    stripeContainer.Controls.Add(ctrl);
                    ctrl.TabIndex = i;
                    // BringToFront moves the new row to index 0 of Controls, which is why stripe
                    // positions are mapped through FlipIndex.
                    ctrl.BringToFront();
                    ctrl.Focus();
                }
                else
                {
                    var ctrl = (FilenameBox)stripeContainer.Controls[FlipIndex(stripeContainer.Controls.Count, i)];
                    // Writing the text raises the row's change handler, which stores the same
                    // value; the flag keeps that write-back from marking destinations unverified.
                    suspendChanges = true;
                    ctrl.Text = wizardModel.BackupDestinations[i];
                    suspendChanges = false;
                }

                FilenameBox current = ((FilenameBox)stripeContainer.Controls[FlipIndex(stripeContainer.Controls.Count, i)]);
                current.LabelText = string.Format("Filename #{0}:", i + 1);
            }

            UpdateStripeRemoveButtons();
        }

        /// <summary>
        /// Maps a stripe position to its Controls index and back; with count 4, position 0 maps to
        /// 3 and 3 maps to 0.
        /// </summary>
        private static int FlipIndex(int count, int index)
        {
            return count - 1 - index;
        }

        /// <summary>
        /// Setting stripeCount raises its ValueChanged handler, which resizes the list to the same
        /// count and refreshes rows after load.
        /// </summary>
        private void RemoveStripe(int index)
        {
            wizardModel.BackupDestinations.RemoveAt(index);
            stripeCount.Value = wizardModel.BackupDestinations.Count;
        }

        private void UpdateStripeRemoveButtons()
        {
            // Remove buttons are enabled only above two stripes, keeping the two-stripe minimum.
            var enableRemove = wizardModel.BackupDestinations.Count > 2;
            foreach (Control c in stripeContainer.Controls)
            {
                ((FilenameBox)c).RemoveEnabled = enableRemove;
            }
        }

        /// <summary>
        /// Opens the remote browser on the instance's host with a single selection; filename is
        /// replaced only on OK, and the return value says whether it was.
        /// </summary>
        private bool BrowseRemoteFilename(ref string filename, string dialogTitle)
        {
            using (var browser = new RemoteFileBrowserDialog())
            {
                browser.PreferredServer = wizardModel.Instance.Server.Hostname;
                browser.MultiSelect = false;
                browser.Text = dialogTitle;
                browser.SelectedFile = filename;
                if (browser.ShowDialog(this) == DialogResult.OK)
                {
                    filename = browser.SelectedFile;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Retry is allowed unless a known instance's Backup Agent lacks the feature or TSM is
        /// selected; with no instance and a file layout it is allowed.
        /// </summary>
        private bool IsRetrySupported()
        {
            bool retSupported = true;
            if (wizardModel.Instance != null)
            {
                retSupported &= SQLsafeVersion.IsFeatureSupported(ProductFeature.IoErrorRetry, wizardModel.Instance.Server.BackupServiceVersion);
            }

            retSupported &= !(wizardModel.BackupDestinationType == BackupDestinationType.TSM);

            return retSupported;
        }

        /// <summary>
        /// Loads node name, server address and port for the TSM labels from the chosen client
        /// options file through the Backup Agent, or from the model when the agent cannot do this.
        /// </summary>
        private void UpdateConfigFileOptions()
        {
            if (wizardModel.BackupDestinationType != BackupDestinationType.TSM)
                return;

            // Skips the query when this file was already read and still matches the model's file
            // name, compared ignoring case.
            if (configFileRead && tsmConfiguration.Text.Equals(wizardModel.TsmConfigurationFilename, StringComparison.CurrentCultureIgnoreCase))
                return;

            if (this.wizardModel.Instance != null && SQLsafeVersion.IsFeatureSupported(ProductFeature.TapeTsm, this.wizardModel.Instance.Server.BackupServiceVersion))
            {
                bool gotConfigOptions = false;
                System.Collections.Hashtable storageConfigOptions = new System.Collections.Hashtable();
                var getOptionsFromFile = this.tsmConfiguration.Text;
                if (!String.IsNullOrEmpty(getOptionsFromFile))
                {
                    // The query runs inside the wait dialog; the results reach this method through
                    // captured locals.
                    WaitDialog.ShowDialog(this, 0, "Getting TSM Config File options...", "SQLsafe is retrieving TSM Config File options from the Backup Agent.  Depending on network conditions, this might take a few moments.\n\nIf you wish to cancel at any time, click Cancel.",
                        new System.Windows.Forms.MethodInvoker(() =>
                        {
                            IBackupRemotable fileService = BackupServiceHelper.GetBackupRemotableObject(this.wizardModel.Instance.Server.Hostname, ServicePorts.Instance.BackupServerTcpPort);

                            if (fileService != null && fileService.GetTsmConfigFileOptions(getOptionsFromFile, out storageConfigOptions))
                                gotConfigOptions = true;

                        }));

                    // The load error is shown only on the first failed read, while the page is
                    // visible and not being filled from the model.
                    if (configFileRead == false && !gotConfigOptions && this.Visible && !tsmLoading)
                    {
                        MessageDialog.Show(this, $"SQLsafe was unable to load the TSM client options file \"{getOptionsFromFile}\".", Title, MessageBoxType.Error);
                    }

                    // Marked read even after a failure, so the same file is not queried again
                    // until its name changes.
                    configFileRead = true;
                }
                if (gotConfigOptions)
                {
                    this.nodeName.Text = storageConfigOptions[TSMOption.NodeName] as string;
                    this.serverAddress.Text = storageConfigOptions[TSMOption.TcpServerAddress] as string;
                    // A missing or empty port in the options file falls back to "1500".
                    this.port.Text = (string.IsNullOrEmpty(storageConfigOptions[TSMOption.TcpPort] as string)) ? "1500" : storageConfigOptions[TSMOption.TcpPort] as string;
                }
            }
            else
            {
                // With no instance, or an agent without TSM support, the labels show the model's
                // stored values instead.
                this.nodeName.Text = wizardModel.TsmClientOwnerName;
                this.serverAddress.Text = wizardModel.TsmTcpServerAddress;
                this.port.Text = wizardModel.TsmTcpPort;
            }
        }
    }
}
