/*
 * Lists the backup locations that existing policies use for one instance and database, and lets
 * the user pick one as the source for a restore. SetDatabaseInfo stores the instance and database
 * names and then fills the list, and FormatLocation uses those names to expand each policy's
 * location, so the names must be set before the list is built. Each row's Tag holds its policy
 * object, which the selection, double-click and label-edit handlers read back. LocationInfo
 * exposes the selected policy, including any location the user edited in place.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.CustomControls;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
    /// <summary>
    /// Dialog that lists existing NetworkPath locations (filenames) currently configured in policies for a given instance and database.
    /// </summary>
    internal partial class NetworkPathRepostioryDialog : BaseDialog
    {
        /// <summary>
        /// Instance and database names substituted into each policy's location template when it is
        /// displayed.
        /// </summary>
        private string instanceName;
        private string databaseName;
        /// <summary>
        /// The selected row's policy; null when nothing or only the placeholder row is selected,
        /// which keeps OK disabled.
        /// </summary>
        private BackupPolicyLocationInfo locationInfo;

        /// <summary>
        /// Gets the selected policy location information.
        /// </summary>
        public BackupPolicyLocationInfo LocationInfo
        {
            get { return locationInfo; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkPathRepostioryDialog"/> class.
        /// </summary>
        public NetworkPathRepostioryDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set the Instance and Database filter for which policy locations are returned.
        /// </summary>
        /// <param name="instanceName">instance name</param>
        /// <param name="database">database name or "[master]" for instance level</param>
        /// <param name="policies">policy location information for each instance database specifed in each policy</param>
        public void SetDatabaseInfo(string instanceName, string database, IEnumerable<BackupPolicyLocationInfo> policies)
        {
            this.instanceName = instanceName;
            this.databaseName = database;

            // The constructor leaves the list empty, so rows exist only after this call.
            InitListView(policies);
        }

        private void InitListView(IEnumerable<BackupPolicyLocationInfo> policies)
        {
            var first = true;
            foreach (var policy in policies)
            {
                var item = new ListViewItem(FormatLocation(policy));
                switch (policy.LocationType)
                {
                    case PolicyLocationType.Local:
                        item.ImageKey = "folder";
                        break;
                    case PolicyLocationType.TSM:
                        item.ImageKey = "tape";
                        break;
                    case PolicyLocationType.Multihost:
                        item.ImageKey = "folders";
                        break;
                    default:
                        item.ImageKey = "folder";
                        break;
                }
                item.SubItems.Add(policy.PolicyName);
                item.SubItems.Add(policy.Schedule.ToShortString());
                // Selection, double-click and label-edit handlers read the policy back from Tag.
                item.Tag = policy;
                // Only the first policy row is preselected, so OK can be pressed without clicking
                // a row.
                if (first)
                {
                    item.Selected = first;
                    first = false;
                }
                locationsList.Items.Add(item);
            }

            // A width of -1 sizes the column to its longest item text.
            columnLocation.Width = -1;
            columnSchedule.Width = -1;
            // With no policies, OK is disabled and a placeholder row is added whose Tag is null;
            // its text lands in the second column, and the null Tag blocks editing and selection.
            if (locationsList.Items.Count <= 0)
            {
                okButton.Enabled = false;
                var infoItem = new ListViewItem();
                infoItem.SubItems.Add("The selected Instance/Database is not in any existing backup policies.");
                locationsList.Items.Add(infoItem);
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private string FormatLocation(BackupPolicyLocationInfo policy)
        {
            var location = string.Empty;

            switch (policy.LocationType)
            {
                case PolicyLocationType.Local:
                    location = policy.GetExpandedLocation(instanceName, databaseName);
                    break;
                case PolicyLocationType.Multihost:
                    // Shows the first expanded location plus the stripe count, so a policy with
                    // LocationStripes of length 2 reads "path (+2 others)".
                    location = string.Format("{0} (+{1} others)", policy.GetExpandedLocation(instanceName, databaseName), policy.LocationStripes.Length);
                    break;
                case PolicyLocationType.TSM:
                    var tsmConfig = policy.GetExpandedTsmConfig(instanceName, databaseName);
                    location = string.Format("High Level: {0}, Low Level: {1}", tsmConfig.HighLevel, tsmConfig.LowLevel);
                    break;
            }
            // Location types other than Local, Multihost and TSM yield an empty string.
            return location;
        }

        private void locationList_SelectedIndexChanged(object sender, EventArgs e)
        {
            locationInfo = locationsList.SelectedItems.Count > 0
                               ? (BackupPolicyLocationInfo)locationsList.SelectedItems[0].Tag
                               : null;
            okButton.Enabled = (locationInfo != null);
        }

        private void locationList_DoubleClick(object sender, MouseEventArgs e)
        {
            // The selection is read here directly rather than waiting for SelectedIndexChanged,
            // and the dialog then closes as OK when a policy row is chosen.
            locationInfo = locationsList.SelectedItems.Count > 0
                               ? (BackupPolicyLocationInfo)locationsList.SelectedItems[0].Tag
                               : null;
            if (locationInfo != null)
                okButton_Click(null, null);
        }

        private void locationsList_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            var info = (BackupPolicyLocationInfo)locationsList.Items[e.Item].Tag;

            // Only Local locations can be edited in place; the placeholder row is refused because
            // its Tag is null.
            e.CancelEdit = info == null || (info.LocationType != PolicyLocationType.Local);
        }

        private void locationsList_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            var info = (BackupPolicyLocationInfo)locationsList.Items[e.Item].Tag;

            // A null Label means the user ended the edit without changing the text.
            e.CancelEdit = (info.LocationType != PolicyLocationType.Local) || e.Label == null;

            if (!e.CancelEdit)
            {
                try
                {
                    var objectName = Path.GetFileName(e.Label);
                    // The result is discarded; the call only throws on a malformed path, which the
                    // catch below reports.
                    Path.GetFullPath(e.Label);
                    if (string.IsNullOrEmpty(objectName))
                    {
                        throw new InvalidOperationException("A complete path and filename must provided.");
                    }
                    // The macro may appear in either form, in any letter case, so
                    // "C:\bk\db_%TIMESTAMP%.bak" passes while "C:\bk\db.bak" is rejected.
                    if (objectName.IndexOf("%timestamp%", StringComparison.CurrentCultureIgnoreCase) == -1
                        &&
                        objectName.IndexOf("{timestamp}", StringComparison.CurrentCultureIgnoreCase) == -1)
                    {
                        throw new InvalidOperationException("Restore Policies require the {timestamp} macro in the filename.  The macro acts as a wildcard that enables the Restore Policy to identify the most recent backup file.");  
                    }
                    // The new location is written into the row's policy object, so LocationInfo
                    // returns the edited value.
                    info.SetLocation(e.Label);
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(ex.Message);
                    // Cancelling the edit restores the row's previous text after the error is
                    // shown.
                    e.CancelEdit = true;
                }
            }
        }

        private void locationsList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2 && locationsList.SelectedItems.Count > 0)
            {
                // F2 starts an edit on the selected row; BeforeLabelEdit still decides whether
                // that row may be edited.
                locationsList.SelectedItems[0].BeginEdit();
            }
        }
    }
}
