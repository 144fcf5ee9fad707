/*
 * Shows a caller-supplied command-line script or T-SQL script in a resizable text box, and lets
 * the user switch between them, save the shown text to a file, copy it, or open help. The two
 * texts come in through properties and must be set before the dialog loads, because Load fills the
 * box once. On Load the toolbar buttons are bound to string command IDs, and this dialog is
 * captured as the target whose Execute and QueryStatus handle those IDs. The scriptType field is
 * the state they share: the switch commands change it and refill the box, and QueryStatus reflects
 * it as the checked button. Save and Copy act on whatever the box currently holds, including any
 * edits the user made.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Indispensable.Mvc;

#endregion
namespace Melretro.SQLsafe.Application.ManagementConsole
{
    internal class GenerateScriptDialog : BaseDialog, IDispatchCommandTarget<string>
    {
        /// <summary>
        /// Backing texts for the two script kinds; the property setters turn null into empty, so
        /// RefreshScriptText never assigns null to the box.
        /// </summary>
        private string cliScriptText = string.Empty;
        private string tSqlScriptText = string.Empty;
        private enum ScriptType { Cli, TSql }
        /// <summary>
        /// Starts as Cli, the enum's first value, which matches the Command Line button being
        /// checked in the designer.
        /// </summary>
        private ScriptType scriptType;

        private IContainer components;
        private Button btnClose;
        private TextBox txtScript;
        private ToolStrip toolstrip;
        private ToolStripButton tbSave;
        private ToolStripButton tbCopy;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton tbCommandLine;
        private ToolStripButton tbSql;
        private ToolStripButton tbHelp;

        public GenerateScriptDialog()
        {
            InitializeComponent();

            dispatchController = new DispatchController<string>();
            dispatchController.TextResourceManager = ResourceManager;

            // The default command is enabled here, before Load binds the buttons and captures this
            // dialog as the target.
            dispatchController.CommandDefault.Enabled = true;
            toolstrip.Renderer = new ToolStripProfessionalRenderer(new SQLsafeProfessionalColorTable());
        }

        #region Constants

        /// <summary>
        /// Each ID serves both as the binding key in Load and as a case label in Execute and
        /// QueryStatus, so a changed value must match in all three places.
        /// </summary>
        private const string Dispid_CommandLine = "GenerateScriptDialog_CommandLine";
        private const string Dispid_SQL = "GenerateScriptDialog_SQL";
        private const string Dispid_Copy = "GenerateScriptDialog_Copy";
        private const string Dispid_Save = "GenerateScriptDialog_Save";
        private const string Dispid_Help = "GenerateScriptDialog_Help";

        #endregion

        #region Public Members

        public string CliScriptText
        {
            get { return cliScriptText; }
            set { cliScriptText = value ?? string.Empty; }
        }
        public string TsqlScriptText
        {
            get { return tSqlScriptText; }
            set { tSqlScriptText = value ?? string.Empty; }
        }
        #endregion

        #region Event Handlers

        private void GenerateScriptDialog_Load( object sender, EventArgs e )
        {
            dispatchController.BindCommand(Dispid_CommandLine, tbCommandLine);
            dispatchController.BindCommand(Dispid_SQL, tbSql);
            dispatchController.BindCommand(Dispid_Copy, tbCopy);
            dispatchController.BindCommand(Dispid_Save, tbSave);
            dispatchController.BindCommand(Dispid_Help, tbHelp);

            dispatchController.CaptureTarget(this);

            // The box shows the CLI text first because scriptType starts as Cli. Property changes
            // made after this point appear only when a switch command runs.
            RefreshScriptText();
        }

		private void GenerateScriptDialog_HelpRequested(object sender, HelpEventArgs hlpevent)
		{
			ShowHelp();
		}

        private void RefreshScriptText()
        {
            switch (scriptType)
            {
                case ScriptType.Cli:
                    txtScript.Text = cliScriptText;
                    break;
                case ScriptType.TSql:
                    txtScript.Text = tSqlScriptText;
                    break;
                default:
                    // Unreachable with the two declared values; it only fires if an out-of-range
                    // value is cast into the enum.
                    throw new InvalidOperationException("Unknown Script Type");
            }
        }

        /// <summary>
        /// The file filter follows the current script kind: .txt for CLI and .sql for T-SQL. The
        /// box text is written rather than the stored field, so user edits are saved, and WriteLine
        /// adds a trailing newline.
        /// </summary>
        private void SaveScript()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            switch (this.scriptType)
            {
                case ScriptType.Cli:
                    dialog.Filter = "Text (*.txt)|*.txt|All files (*.*)|*.*";
                    break;

                case ScriptType.TSql:
                    dialog.Filter = "T-SQL Script (*.sql)|*.sql|All files (*.*)|*.*";
                    break;

                default:
                    throw new InvalidOperationException("Unknown Script Type");
            }
            dialog.Title = "Save script to file...";
            // A file is written only when the user confirms with a non-empty name. Write errors of
            // any type are shown to the user instead of being thrown.
            if (dialog.ShowDialog(this) == DialogResult.OK && dialog.FileName.Length > 0)
            {
                try
                {
                    using (StreamWriter writer = File.CreateText(dialog.FileName))
                    {
                        writer.WriteLine(this.txtScript.Text);
                        writer.Flush();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unable to save file.  Reason: " + ex.Message);
                }
            }
        }

        private void CopyScript()
        {
            try
            {
                // Passing true keeps the text on the clipboard after the application exits. If the
                // clipboard cannot be reached, the ExternalException is only logged and the user
                // sees nothing.
                Clipboard.SetDataObject(this.txtScript.Text, true);
            }
            catch (ExternalException eEx)
            {
                LogError(eEx);
            }
        }

        private void ShowHelp()
        {
            DocumentationHelper.ShowHelp(this, @"SQLsafe Help\Generate script.htm");
        }
        #endregion

        #region IDispatchCommandTarget<string> Members

        /// <summary>
        /// Returns true for the five known IDs and false for any other, so commands this dialog
        /// does not own are reported as unhandled.
        /// </summary>
        bool IDispatchCommandTarget<string>.Execute(DispatchCommand<string> command)
        {
            switch (command.ID)
            {
                case Dispid_CommandLine:
                    this.scriptType = ScriptType.Cli;
                    this.RefreshScriptText();
                    return true;

                case Dispid_SQL:
                    this.scriptType = ScriptType.TSql;
                    this.RefreshScriptText();
                    return true;

                case Dispid_Copy:
                    this.CopyScript();
                    return true;

                case Dispid_Save:
                    this.SaveScript();
                    return true;

                case Dispid_Help:
                    this.ShowHelp();
                    return true;
            }
            return false;
        }

        bool IDispatchCommandTarget<string>.QueryStatus(DispatchCommand<string> command)
        {
            switch (command.ID)
            {
                case Dispid_CommandLine:
                    // The two switch buttons act like a radio pair: exactly one is checked,
                    // following scriptType.
                    command.Checked = this.scriptType == ScriptType.Cli;
                    return true;

                case Dispid_SQL:
                    command.Checked = this.scriptType == ScriptType.TSql;
                    return true;

                case Dispid_Copy:
                case Dispid_Save:
                    // Copy and Save report true only when the box has text. For example, if both
                    // scripts are empty, the result is false in either view.
                    return txtScript.Text.Length > 0;

                case Dispid_Help:
                    return true;
            }

            return false;
        }

        #endregion

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The text box is anchored on all sides and Close at the bottom right, so both follow a
        /// resize. Close returns Cancel and is the CancelButton, so Esc also closes the dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnClose = new Button();
            this.txtScript = new TextBox();
            this.toolstrip = new ToolStrip();
            this.tbCommandLine = new ToolStripButton();
            this.tbSql = new ToolStripButton();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.tbSave = new ToolStripButton();
            this.tbCopy = new ToolStripButton();
            this.tbHelp = new ToolStripButton();
            this.toolstrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnClose.DialogResult = DialogResult.Cancel;
            this.btnClose.Location = new Point(537, 413);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(75, 23);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // txtScript
            // 
            this.txtScript.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtScript.Font = new Font("Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.txtScript.Location = new Point(10, 38);
            this.txtScript.Multiline = true;
            this.txtScript.Name = "txtScript";
            this.txtScript.ScrollBars = ScrollBars.Both;
            this.txtScript.Size = new Size(602, 365);
            this.txtScript.TabIndex = 1;
            this.txtScript.WordWrap = false;
            // 
            // toolstrip
            // 
            this.toolstrip.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.toolstrip.AutoSize = false;
            this.toolstrip.Dock = DockStyle.None;
            this.toolstrip.GripStyle = ToolStripGripStyle.Hidden;
            this.toolstrip.Items.AddRange(new ToolStripItem[] {
                this.tbCommandLine,
                this.tbSql,
                this.toolStripSeparator1,
                this.tbSave,
                this.tbCopy,
                this.tbHelp});
            this.toolstrip.Location = new Point(10, 10);
            this.toolstrip.Name = "toolstrip";
            this.toolstrip.Size = new Size(602, 25);
            this.toolstrip.TabIndex = 5;
            this.toolstrip.Text = "toolStrip1";
            // 
            // tbCommandLine
            // 
            this.tbCommandLine.Checked = true;
            this.tbCommandLine.CheckState = CheckState.Checked;
            this.tbCommandLine.Image = Properties.Resources.cmd;
            this.tbCommandLine.ImageTransparentColor = Color.Magenta;
            this.tbCommandLine.Name = "tbCommandLine";
            this.tbCommandLine.Size = new Size(109, 22);
            this.tbCommandLine.Text = "Command Line";
            // 
            // tbSql
            // 
            this.tbSql.Image = Properties.Resources.sql;
            this.tbSql.ImageTransparentColor = Color.Magenta;
            this.tbSql.Margin = new Padding(3, 1, 0, 2);
            this.tbSql.Name = "tbSql";
            this.tbSql.Size = new Size(60, 22);
            this.tbSql.Text = "T-SQL";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(6, 25);
            // 
            // tbSave
            // 
            this.tbSave.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.tbSave.Image = Properties.Resources.save_16;
            this.tbSave.ImageTransparentColor = Color.Magenta;
            this.tbSave.Name = "tbSave";
            this.tbSave.Size = new Size(23, 22);
            this.tbSave.Text = "toolStripButton1";
            // 
            // tbCopy
            // 
            this.tbCopy.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.tbCopy.Image = Properties.Resources.copy_16;
            this.tbCopy.ImageTransparentColor = Color.Magenta;
            this.tbCopy.Name = "tbCopy";
            this.tbCopy.Size = new Size(23, 22);
            this.tbCopy.Text = "toolStripButton2";
            // 
            // tbHelp
            // 
            this.tbHelp.Alignment = ToolStripItemAlignment.Right;
            this.tbHelp.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.tbHelp.Image = Properties.Resources.blue_help_16x16;
            this.tbHelp.ImageTransparentColor = Color.Magenta;
            this.tbHelp.Name = "tbHelp";
            this.tbHelp.Size = new Size(23, 22);
            this.tbHelp.Text = "toolStripButton1";
            // 
            // GenerateScriptDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new Size(622, 446);
            this.Controls.Add(this.toolstrip);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.txtScript);
            this.MaximizeBox = true;
            this.Name = "GenerateScriptDialog";
            this.SizeGripStyle = SizeGripStyle.Show;
            this.Text = "Generate Script";
            this.Load += new EventHandler(this.GenerateScriptDialog_Load);
            this.HelpRequested += new HelpEventHandler(this.GenerateScriptDialog_HelpRequested);
            this.toolstrip.ResumeLayout(false);
            this.toolstrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
