/*
 * A WinForms wizard page where the user picks a single or multiple database restore and whether to
 * only verify. Each choice is written straight into the shared RestoreWizardModel, and a change of
 * restore type also calls OnPageChanged.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Properties;

    internal class RestoreWizardActionPage : WizardPage
    {
        private readonly RestoreWizardModel wizardModel;
        private IContainer components;
        private RadioButton rbSingleDatabase;
        private RadioButton rbMultipleDatabases;
        private CheckBox cbVerifyOnly;

        public RestoreWizardActionPage(RestoreWizardModel wizardModel)
        {
            InitializeComponent();

            this.wizardModel = wizardModel;
            Title = Resources.RestoreWizardActionPage_Title;
            Subtitle = Resources.RestoreWizardActionPage_Header;

            if (wizardModel.InitialConfig != null)
            {
                // Setting Checked raises cbVerifyOnly_CheckedChanged when the value changes, which
                // writes the same value back to the model.
                cbVerifyOnly.Checked = wizardModel.VerifyOnly;
            }
        }

        private void RestoreType_CheckedChanged(object sender, EventArgs e)
        {
            if (wizardModel == null)
                return;

            // Both radio buttons share this handler, so it runs for the button being unchecked and
            // for the one being checked. Each run reads rbSingleDatabase, so both runs store the
            // same action.
            if (rbSingleDatabase.Checked)
            {
                wizardModel.RestoreAction = RestoreAction.SINGLE_DATABASE;
            }
            else
            {
                wizardModel.RestoreAction = RestoreAction.MULTIPLE_DATABASES;
            }

            OnPageChanged();
        }

        private void cbVerifyOnly_CheckedChanged(object sender, EventArgs e)
        {
            wizardModel.VerifyOnly = cbVerifyOnly.Checked;
        }

        private void RestoreWizardActionPage_Load(object sender, EventArgs e)
        {
            if (wizardModel == null)
                return;

            // rbSingleDatabase starts checked, so a multiple restore is shown only when an
            // instance is suggested. Checking rbMultipleDatabases raises
            // RestoreType_CheckedChanged, which stores MULTIPLE_DATABASES again and calls
            // OnPageChanged.
            if (!string.IsNullOrEmpty(wizardModel.SuggestedInstance) &&
                wizardModel.RestoreAction == RestoreAction.MULTIPLE_DATABASES)
            {
                rbMultipleDatabases.Checked = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            rbSingleDatabase = new RadioButton();
            rbMultipleDatabases = new RadioButton();
            cbVerifyOnly = new CheckBox();
            SuspendLayout();
            // 
            // rbSingleDatabase
            // 
            rbSingleDatabase.AutoSize = true;
            rbSingleDatabase.Checked = true;
            rbSingleDatabase.Location = new Point(10, 10);
            rbSingleDatabase.Name = "rbSingleDatabase";
            rbSingleDatabase.Size = new Size(148, 17);
            rbSingleDatabase.TabIndex = 0;
            rbSingleDatabase.TabStop = true;
            rbSingleDatabase.Text = "Restore a single database";
            rbSingleDatabase.UseVisualStyleBackColor = true;
            rbSingleDatabase.CheckedChanged += new EventHandler(RestoreType_CheckedChanged);
            // 
            // rbMultipleDatabases
            // 
            rbMultipleDatabases.AutoSize = true;
            rbMultipleDatabases.Location = new Point(10, 33);
            rbMultipleDatabases.Name = "rbMultipleDatabases";
            rbMultipleDatabases.Size = new Size(152, 17);
            rbMultipleDatabases.TabIndex = 1;
            rbMultipleDatabases.TabStop = true;
            rbMultipleDatabases.Text = "Restore multiple databases";
            rbMultipleDatabases.UseVisualStyleBackColor = true;
            rbMultipleDatabases.CheckedChanged += new EventHandler(RestoreType_CheckedChanged);
            // 
            // cbVerifyOnly
            // 
            cbVerifyOnly.AutoSize = true;
            cbVerifyOnly.Location = new Point(10, 56);
            cbVerifyOnly.Name = "cbVerifyOnly";
            cbVerifyOnly.Size = new Size(240, 17);
            cbVerifyOnly.TabIndex = 2;
            cbVerifyOnly.Text = "Verify only (checks integrity, no data restored)";
            cbVerifyOnly.UseVisualStyleBackColor = true;
            cbVerifyOnly.CheckedChanged += new EventHandler(cbVerifyOnly_CheckedChanged);
            // 
            // RestoreWizardActionPage
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(cbVerifyOnly);
            Controls.Add(rbMultipleDatabases);
            Controls.Add(rbSingleDatabase);
            Name = "RestoreWizardActionPage";
            Size = new Size(494, 339);
            Load += new EventHandler(RestoreWizardActionPage_Load);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
