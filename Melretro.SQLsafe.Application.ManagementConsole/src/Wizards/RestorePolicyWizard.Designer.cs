namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards
{
    partial class RestorePolicyWizard
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            this.SuspendLayout();
            // 
            // RestorePolicyWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(640, 450);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.Name = "RestorePolicyWizard";
            this.ShowHelp = true;
            this.Text = "SQLsafe Restore Policy Wizard";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RestoreWizard_FormClosing);
            this.ResumeLayout(false);
        }
    }
}
