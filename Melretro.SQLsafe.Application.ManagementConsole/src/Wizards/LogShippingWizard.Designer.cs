#region

using System.ComponentModel;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;

#endregion

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards
{
    partial class LogShippingWizard
    {
        private IContainer components = null;

        /// <summary>
        ///     Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose( );
            }
            base.Dispose(disposing);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "System generated designer code")]
        private void InitializeComponent()
        {
            this.SuspendLayout();
            
            // this
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(640, 450);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.Name = "LogShippingWizard";
            this.Text = "SQLsafe Log Shipping Policy Wizard";
            
			this.FormClosing += new FormClosingEventHandler(LogShippingWizard_FormClosing);
            
            this.ResumeLayout(false);
        }
    }
}
