/*
 * Shows the full, differential and log backup schedule editors stacked in a scrolling panel, all
 * sharing one policy wizard model. The constructor gives each editor its operation's schedule and
 * the model. Loading, visibility changes and panel resizes all rerun UpdateControls, which sizes
 * the editors and shows only those whose operation is enabled.
 */
using System;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    internal partial class DatabasePolicySchedulesControl : BaseControl
    {
        private readonly PolicyWizardModel wizardModel;

        /// <summary>
        /// Creates the control with a new model of its own.
        /// </summary>
        public DatabasePolicySchedulesControl()
            : this(new PolicyWizardModel())
        {

        }

        public DatabasePolicySchedulesControl(PolicyWizardModel wizardModel)
        {
            InitializeComponent();

            this.wizardModel = wizardModel;

            scheduleFull.Schedule = wizardModel.FullBackupOperation.Schedule;
            scheduleDiff.Schedule = wizardModel.DiffBackupOperation.Schedule;
            scheduleLog.Schedule = wizardModel.LogBackupOperation.Schedule;

            scheduleFull.WizardModel = wizardModel;
            scheduleDiff.WizardModel = wizardModel;
            scheduleLog.WizardModel = wizardModel;

            scheduleFull.TabIndex = 0;
            scheduleDiff.TabIndex = 1;
            scheduleLog.TabIndex = 2;
        }

        private void DatabasePolicySchedulesControl_Load(object sender, EventArgs e)
        {
            UpdateControls();
        }

        private void DatabasePolicySchedulesControl_VisibleChanged(object sender, EventArgs e)
        {
            UpdateControls();
        }

        private void flowLayoutPanel1_Resize(object sender, EventArgs e)
        {
            UpdateControls();
        }

        public void Validate(PageValidatingEventArgs e)
        {
            scheduleFull.Validate(e);
            scheduleDiff.Validate(e);
            scheduleLog.Validate(e);
        }

        /// <summary>
        /// Leaves a 10 pixel margin and 15 more when the vertical scroll bar shows; a 655 pixel
        /// panel with the bar visible gives editors 630 pixels.
        /// </summary>
        private void UpdateControls()
        {
            int newSize = flowLayoutPanel1.Width - 10;

            if (flowLayoutPanel1.VerticalScroll.Visible)
            {
                newSize -= 15;
            }

            scheduleFull.Width = newSize;
            scheduleDiff.Width = newSize;
            scheduleLog.Width = newSize;

            // Enabled is re-read on each call, so a change in the model shows only after the next
            // load, visibility change or resize.
            scheduleFull.Visible = wizardModel.FullBackupOperation.Enabled;
            scheduleDiff.Visible = wizardModel.DiffBackupOperation.Enabled;
            scheduleLog.Visible = wizardModel.LogBackupOperation.Enabled;
        }
    }
}
