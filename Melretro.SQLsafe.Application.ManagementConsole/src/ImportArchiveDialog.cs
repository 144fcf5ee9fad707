/*
 * Collects backup-set headers from three sources into a list view and, when closed with OK, writes
 * the chosen ones into an ImportArchiveModel. The sources are archive files picked in a file
 * dialog, files picked in a remote file browser, and a TSM browsing dialog. Every source passes
 * its headers to AddItem, which keeps the list rows and itemLookup in step; RemoveItem is the only
 * place either one shrinks, and both methods recompute whether OK is enabled. On close,
 * FormClosing can refuse an OK with nothing checked, and then FormClosed copies either all listed
 * headers or the first checked one into the model. PreferredServer and ShowCheckBox are read while
 * the dialog is in use, so a caller sets them before showing it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

using Indispensable.Collections;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Dialog that collects backup-set headers from archives found on local disk, a remote server
    /// or TSM, and on OK writes the chosen ones into the model's BackupSetHeaders.
    /// </summary>
    internal sealed class ImportArchiveDialog : BaseForm
    {
        /// <summary>
        /// Two-way map between each header and its list row. It is what lets rows be removed and
        /// the chosen headers be read back out.
        /// </summary>
        private readonly LookupTable<BackupSetHeaderWithArchive, ListViewItem> itemLookup;
        /// <summary>
        /// Held from construction and touched only in FormClosed, where its BackupSetHeaders
        /// collection is cleared and refilled.
        /// </summary>
        private readonly ImportArchiveModel importModel;
        /// <summary>
        /// Never null, because the constructor sets it to empty and the setter maps null to empty;
        /// it is handed to the remote file browser each time that browser opens.
        /// </summary>
        private string preferredServer;

        private IContainer components;
        private ColumnHeader headerStartTime;
        private ColumnHeader headerArchive;
        private ColumnHeader headerName;
        private Button selectNetworkShare;
        private Button selectTivoli;
        private Button selectRemoteServer;
        private ColumnHeader headerBackupType;
        private Button ok;
        private Button cancel;
        private ColumnHeader headerDatabase;
        private ColumnHeader headerInstance;
        private ListView list;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem removeToolStripMenuItem;

        public ImportArchiveDialog(ImportArchiveModel model)
        {
            ArgumentHelper.AssertNotNull(model, "model");

            importModel = model;
            preferredServer = string.Empty;
            itemLookup = new LookupTable<BackupSetHeaderWithArchive, ListViewItem>();

            InitializeComponent();
        }

        public string PreferredServer
        {
            get { return preferredServer; }
            set { preferredServer = value ?? string.Empty; }
        }
        /// <summary>
        /// With checkboxes shown the dialog returns exactly one checked set. Without them it
        /// returns every listed set.
        /// </summary>
        public bool ShowCheckBox
        {
            get
            {
                // Reads and writes list.CheckBoxes directly, so FormClosing and FormClosed see the
                // same flag the caller set.
                return this.list.CheckBoxes;
            }
            set
            {
                this.list.CheckBoxes = value;
            }
        }

        private void ImportArchiveDialog_HelpRequested(object sender, HelpEventArgs hlpevent)
		{
			DocumentationHelper.ShowHelp(this, @"SQLsafe Help\Import Backup Sets.htm");
		}

        private void selectRemoteServer_Click(object sender, EventArgs e)
        {
            // The browser is disposed when this block ends, after its collected headers have been
            // copied into the list.
            using (RemoteFileBrowserDialog dialog = new RemoteFileBrowserDialog())
            {
                // Collects headers per remote file while the browser is open. They are added to
                // the list only if the browser closes with OK.
                LookupTable<RemoteFileInfo, BackupSetHeaderWithArchive> backupSetsSelected = new LookupTable<RemoteFileInfo, BackupSetHeaderWithArchive>();
               

                dialog.MultiSelect = true;
                dialog.PreferredServer = preferredServer;
                // This table starts empty on every open; the headers that reach the list come from
                // backupSetsSelected, not from SelectedData.
                dialog.SelectedData = new LookupTable<RemoteFileInfo, BackupSetHeaderWithArchive>();
                dialog.BeforeSelect += (sender2, e2) =>
                {
                    // A RemoteFileInfo is built from the path on both select and unselect, and it
                    // is the key used to add that file's headers and later remove them.
                    RemoteFileInfo info = new RemoteFileInfo(e2.Path);
                    // Unselecting a file drops its headers again, so deselected files add nothing
                    // when the browser closes.
                    if (!e2.Unselecting)
                    {
                        try
                        {
                            // Headers are read for this single path, using the browser's
                            // PreferredServer as it stands when the file is selected.
                            Collection<BackupSetHeaderWithArchive> headers = new Collection<BackupSetHeaderWithArchive>(Melretro.SQLsafe.Application.ManagementCommands.ImportBackupSetMetadataModel.GetBackupSetHeaders(new string[] { e2.Path }, dialog.PreferredServer, false));
                            // An archive that yields no headers is treated as a stripe child. Its
                            // selection is cancelled and the user is pointed to the stripe master
                            // instead.
                            if (headers.Count > 0)
                            {
                                foreach (BackupSetHeaderWithArchive header in headers)
                                {
                                    // Skips headers already collected, so reselecting the same
                                    // file does not add them twice.
                                    if (!backupSetsSelected.Contains(header))
                                    {
                                        backupSetsSelected.Add(info, header);
                                    }
                                }
                                // Returning here leaves the selection in place. Only the
                                // empty-result and failure paths cancel it.
                                return;
                            }
                            string message= "The archive \"{0}\" is a child of a stripe set and cannot be imported directly.\n\nTo import the metadata for this file, choose its corresponding stripe master archive.";
                            MessageDialog.Show(dialog, String.Format(message,info.Name), dialog.Text, MessageBoxType.Information,MessageBoxButtons.OK);
                            e2.Cancel = true;

                        }
                        catch (Exception x)
                        {
                            MessageDialog.Show("Failed to load backupsets from archive.  Reason: " + x.Message, "Error", MessageBoxType.Error, MessageBoxButtons.OK);
                            // A failed load cancels the selection, so no file is kept selected
                            // without headers behind it.
                            e2.Cancel = true;
                        }
                    }
                    else
                    {
                        backupSetsSelected.Remove(info);
                    }
                };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Each header goes through AddItem, so a header already in the list replaces
                    // its old row instead of appearing twice.
                    foreach (BackupSetHeaderWithArchive header in backupSetsSelected.GetValues(typeof(BackupSetHeaderWithArchive)))
                        AddItem(header);
                }
            }
        }

        private void selectNetworkShare_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // With CheckFileExists and CheckPathExists set, a name that does not exist is
                // refused before OK. "All Files" is listed first in the filter, so it is the
                // default.
                dialog.CheckFileExists = true;
                dialog.CheckPathExists = true;
                dialog.DereferenceLinks = true;
                dialog.Filter = "All Files|*.*|SQLsafe Backup Archives|*.safe";
                dialog.Multiselect = true;
                dialog.RestoreDirectory = true;
                dialog.ShowHelp = false;
                dialog.ShowReadOnly = false;
                dialog.SupportMultiDottedExtensions = true;
                dialog.ValidateNames = true;
                dialog.Title = "Select Archives";

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    foreach (string name in dialog.FileNames)
                    {
                        // Each file is loaded on its own, so one bad archive reports an error and
                        // the remaining files are still read.
                        try
                        {
                            // Every header read from this file is added, so an archive holding
                            // three backup sets adds three rows.
                            List<BackupSetHeaderWithArchive> headers = new List<BackupSetHeaderWithArchive>(BackupSetHelper.GetMetadata(new string[] { name }, false, false, null,null));
                            foreach (BackupSetHeaderWithArchive header in headers)
                                AddItem(header);
                        }
                        catch (Exception x)
                        {
                            MessageDialog.Show("Failed to load backupsets from archive.  Reason: " + x.Message, "Error", MessageBoxType.Error, MessageBoxButtons.OK);
                        }
                    }
                }
            }
        }

        private void selectTivoli_Click(object sender, EventArgs e)
        {
            using (BrowseTsmArchivesDialog dialog = new BrowseTsmArchivesDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Headers are read from the TSM dialog only on OK; a cancelled browse changes
                    // nothing.
                    foreach (BackupSetHeaderWithArchive header in dialog.Headers)
                        AddItem(header);
                }
            }
        }

        /// <summary>
        /// Acts on each selected row and does nothing when none is selected; GetSingleValue(item)
        /// looks up the header from its row, the reverse direction of the lookup.
        /// </summary>
        private void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // RemoveItem uses the lookup to take rows out of the list.
            foreach (ListViewItem item in list.SelectedItems)
                RemoveItem(this.itemLookup.GetSingleValue(item));
        }

        private void ImportArchiveDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // OK in checkbox mode with nothing checked is refused. The error is shown and both
            // DialogResult and the close are reset, so the dialog stays open.
            if (DialogResult == DialogResult.OK && 
                this.list.CheckBoxes &&
                this.list.CheckedItems.Count == 0)
            {
                MessageDialog.Show(this,"Please select a backup set to continue.",this.Text, MessageBoxType.Error, MessageBoxButtons.OK);
                DialogResult = DialogResult.None;
                e.Cancel = true;
            }
        }

        private void ImportArchiveDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                // The model is written only on OK. It is cleared first, so a Cancel leaves its
                // earlier contents untouched.
                importModel.BackupSetHeaders.Clear();
                if (!this.list.CheckBoxes)
                {
                    // Headers come from the lookup rather than from row selection, so every listed
                    // header is written whichever rows are highlighted.
                    foreach (BackupSetHeaderWithArchive header in this.itemLookup.GetValues(typeof(BackupSetHeaderWithArchive)))
                        importModel.BackupSetHeaders.Add(header);
                }
                else
                {
                    // Only the first checked row is used, even if several are checked. FormClosing
                    // has already made sure at least one is checked.
                    importModel.BackupSetHeaders.Add(this.itemLookup.GetSingleValue(list.CheckedItems[0]));
                }
            }
        }

        /// <summary>
        /// Adding the same archive twice works out like this: the first call adds one row, and the
        /// second call removes that row and its lookup entry and then adds a fresh one, so the list
        /// still holds one row.
        /// </summary>
        private void AddItem(BackupSetHeaderWithArchive header)
        {
            // Removing first makes a header that was already listed replace its old row instead of
            // adding a duplicate.
            RemoveItem(header);

            // The cell order must match the column order added in InitializeComponent: instance,
            // database, type, name, start time, archive.
            ListViewItem item = new ListViewItem(new string[]
                {
                    header.SetHeader.ServerInstanceName,
                    header.SetHeader.Database,
                    header.SetHeader.BackupType.ToString(),
                    header.SetHeader.BackupSetName,
                    DateTimeHelper.ToLocalTimeCurrentCultureString(header.SetHeader.StartTime),
                    header.BackupArchiveFilename
                });

            // The lookup entry and the list row are added together, so the lookup always holds
            // exactly the rows shown.
            itemLookup.Add(header, item);
            list.Items.Add(item);

            // Runs after the row is added, so the count it checks already includes this row.
            EnableButtons();
        }

        /// <summary>
        /// A header that is not listed removes nothing, but OK's enabled state is still recomputed.
        /// </summary>
        private void RemoveItem(BackupSetHeaderWithArchive header)
        {
            if (itemLookup.Contains(header))
            {
                // The row is removed before the lookup entry because the row can only be found
                // through that entry.
                list.Items.Remove(itemLookup.GetSingleValue(header));
                itemLookup.Remove(header);
            }

            EnableButtons();
        }

        /// <summary>
        /// With 0 rows OK is disabled; after the first AddItem the count is 1 and OK is enabled,
        /// and removing the last row disables it again.
        /// </summary>
        private void EnableButtons()
        {           
            // OK stays disabled until at least one backup set is listed. The designer also starts
            // it disabled.
            ok.Enabled = list.Items.Count > 0;
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// components owns the context menu, so disposing it here also releases the menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The column order set here (instance, database, type, name, start time, archive) is the
        /// cell order AddItem must follow. label1 is a local that is reachable only through
        /// Controls.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.headerStartTime = new ColumnHeader();
            this.headerArchive = new ColumnHeader();
            this.headerName = new ColumnHeader();
            this.selectNetworkShare = new Button();
            this.selectTivoli = new Button();
            this.selectRemoteServer = new Button();
            this.headerBackupType = new ColumnHeader();
            this.ok = new Button();
            this.cancel = new Button();
            this.headerDatabase = new ColumnHeader();
            this.headerInstance = new ColumnHeader();
            this.list = new ListView();
            this.contextMenu = new ContextMenuStrip(this.components);
            this.removeToolStripMenuItem = new ToolStripMenuItem();
            Label label1 = new Label();
            this.contextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            label1.Location = new Point(11, 12);
            label1.Name = "label1";
            label1.Size = new Size(611, 29);
            label1.TabIndex = 0;
            label1.Text = "To locate a backup set, first choose an archive by clicking on one of the browse buttons below.  When an archive is chosen, the backup sets stored within it are added to this list.";
            // 
            // headerStartTime
            // 
            this.headerStartTime.Text = "Start Time";
            this.headerStartTime.Width = 120;
            // 
            // headerArchive
            // 
            this.headerArchive.Text = "Archive";
            this.headerArchive.Width = 150;
            // 
            // headerName
            // 
            this.headerName.Text = "Name";
            this.headerName.Width = 100;
            // 
            // selectNetworkShare
            // 
            this.selectNetworkShare.Location = new Point(14, 44);
            this.selectNetworkShare.Name = "selectNetworkShare";
            this.selectNetworkShare.Size = new Size(125, 23);
            this.selectNetworkShare.TabIndex = 1;
            this.selectNetworkShare.Text = "Browse Locally...";
            this.selectNetworkShare.UseVisualStyleBackColor = true;
            this.selectNetworkShare.Click += new EventHandler(this.selectNetworkShare_Click);
            // 
            // selectTivoli
            // 
            this.selectTivoli.Location = new Point(276, 44);
            this.selectTivoli.Name = "selectTivoli";
            this.selectTivoli.Size = new Size(125, 23);
            this.selectTivoli.TabIndex = 3;
            this.selectTivoli.Text = "Browse TSM...";
            this.selectTivoli.UseVisualStyleBackColor = true;
            this.selectTivoli.Click += new EventHandler(this.selectTivoli_Click);
            // 
            // selectRemoteServer
            // 
            this.selectRemoteServer.Location = new Point(145, 44);
            this.selectRemoteServer.Name = "selectRemoteServer";
            this.selectRemoteServer.Size = new Size(125, 23);
            this.selectRemoteServer.TabIndex = 2;
            this.selectRemoteServer.Text = "Browse Remotely...";
            this.selectRemoteServer.UseVisualStyleBackColor = true;
            this.selectRemoteServer.Click += new EventHandler(this.selectRemoteServer_Click);
            // 
            // headerBackupType
            // 
            this.headerBackupType.Text = "Type";
            this.headerBackupType.Width = 45;
            // 
            // ok
            // 
            this.ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.ok.DialogResult = DialogResult.OK;
            this.ok.Enabled = false;
            this.ok.Location = new Point(469, 358);
            this.ok.Name = "ok";
            this.ok.Size = new Size(75, 23);
            this.ok.TabIndex = 5;
            this.ok.Text = "OK";
            this.ok.UseVisualStyleBackColor = true;
            // 
            // cancel
            // 
            this.cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cancel.DialogResult = DialogResult.Cancel;
            this.cancel.Location = new Point(550, 358);
            this.cancel.Name = "cancel";
            this.cancel.Size = new Size(75, 23);
            this.cancel.TabIndex = 6;
            this.cancel.Text = "Cancel";
            this.cancel.UseVisualStyleBackColor = true;
            // 
            // headerDatabase
            // 
            this.headerDatabase.Text = "Database";
            this.headerDatabase.Width = 127;
            // 
            // headerInstance
            // 
            this.headerInstance.Text = "Instance";
            this.headerInstance.Width = 150;
            // 
            // list
            // 
            this.list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.list.Columns.AddRange(new ColumnHeader[] {
                this.headerInstance,
                this.headerDatabase,
                this.headerBackupType,
                this.headerName,
                this.headerStartTime,
                this.headerArchive});
            this.list.ContextMenuStrip = this.contextMenu;
            this.list.FullRowSelect = true;
            this.list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.list.Location = new Point(14, 72);
            this.list.Name = "list";
            this.list.Size = new Size(611, 276);
            this.list.TabIndex = 4;
            this.list.UseCompatibleStateImageBehavior = false;
            this.list.View = View.Details;
            // 
            // contextMenu
            // 
            this.contextMenu.Items.AddRange(new ToolStripItem[] {
                this.removeToolStripMenuItem});
            this.contextMenu.Name = "contextMenu";
            this.contextMenu.Size = new Size(118, 26);
            // 
            // removeToolStripMenuItem
            // 
            this.removeToolStripMenuItem.Image = Properties.Resources.DeleteHS;
            this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
            this.removeToolStripMenuItem.Size = new Size(117, 22);
            this.removeToolStripMenuItem.Text = "Remove";
            this.removeToolStripMenuItem.Click += new EventHandler(this.removeToolStripMenuItem_Click);
            // 
            // ImportArchiveDialog
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.CancelButton = this.cancel;
            this.ClientSize = new Size(637, 392);
            this.Controls.Add(this.selectTivoli);
            this.Controls.Add(this.selectNetworkShare);
            this.Controls.Add(label1);
            this.Controls.Add(this.selectRemoteServer);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.cancel);
            this.Controls.Add(this.list);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ImportArchiveDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Locate Backup Sets";
            this.FormClosed += new FormClosedEventHandler(this.ImportArchiveDialog_FormClosed);
            this.FormClosing += new FormClosingEventHandler(this.ImportArchiveDialog_FormClosing);
            this.HelpRequested += new HelpEventHandler(this.ImportArchiveDialog_HelpRequested);
            this.contextMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
