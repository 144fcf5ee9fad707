namespace Melretro.SQLsafe.Application.ManagementConsole {
    partial class DatabasePolicySchedulesControl {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.scheduleFull = new Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyScheduleSettingsControl();
            this.scheduleDiff = new Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyScheduleSettingsControl();
            this.scheduleLog = new Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyScheduleSettingsControl();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanel1.AutoScroll = true;
            this.flowLayoutPanel1.Controls.Add(this.scheduleFull);
            this.flowLayoutPanel1.Controls.Add(this.scheduleDiff);
            this.flowLayoutPanel1.Controls.Add(this.scheduleLog);
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(3, 3);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(655, 997);
            this.flowLayoutPanel1.TabIndex = 2;
            this.flowLayoutPanel1.WrapContents = false;
            this.flowLayoutPanel1.Resize += new System.EventHandler(this.flowLayoutPanel1_Resize);
            // 
            // scheduleFull
            // 
            this.scheduleFull.HeaderText = "Full";
            this.scheduleFull.Location = new System.Drawing.Point(3, 3);
            this.scheduleFull.Name = "scheduleFull";
            this.scheduleFull.Schedule = null;
            this.scheduleFull.Size = new System.Drawing.Size(647, 322);
            this.scheduleFull.TabIndex = 0;
            this.scheduleFull.WizardModel = null;
            // 
            // scheduleDiff
            // 
            this.scheduleDiff.HeaderText = "Differential";
            this.scheduleDiff.Location = new System.Drawing.Point(3, 331);
            this.scheduleDiff.Name = "scheduleDiff";
            this.scheduleDiff.Schedule = null;
            this.scheduleDiff.Size = new System.Drawing.Size(647, 322);
            this.scheduleDiff.TabIndex = 1;
            this.scheduleDiff.WizardModel = null;
            // 
            // scheduleLog
            // 
            this.scheduleLog.HeaderText = "Log";
            this.scheduleLog.Location = new System.Drawing.Point(3, 659);
            this.scheduleLog.Name = "scheduleLog";
            this.scheduleLog.Schedule = null;
            this.scheduleLog.Size = new System.Drawing.Size(647, 322);
            this.scheduleLog.TabIndex = 2;
            this.scheduleLog.WizardModel = null;
            // 
            // DatabasePolicySchedulesControl
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.flowLayoutPanel1);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "DatabasePolicySchedulesControl";
            this.Size = new System.Drawing.Size(661, 1003);
            this.VisibleChanged += new System.EventHandler(this.DatabasePolicySchedulesControl_VisibleChanged);
            this.Load += new System.EventHandler(this.DatabasePolicySchedulesControl_Load);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private DatabasePolicyScheduleSettingsControl scheduleFull;
        private DatabasePolicyScheduleSettingsControl scheduleDiff;
        private DatabasePolicyScheduleSettingsControl scheduleLog;
    }
}
