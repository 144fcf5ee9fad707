namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages {
    partial class RestoreWizardNotificationsPage {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing ) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( RestoreWizardNotificationsPage ) );
            this.selectEmailRecipients = new System.Windows.Forms.Button();
            this.emailRecipients = new CueTextBox();
            this.onError = new NotificationSettingsEditor();
            this.onCancel = new NotificationSettingsEditor();
            this.onWarning = new NotificationSettingsEditor();
            this.onSuccess = new NotificationSettingsEditor();
            this.btnNotificationSettings = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // selectEmailRecipients
            // 
            this.selectEmailRecipients.BackColor = System.Drawing.SystemColors.Control;
            this.selectEmailRecipients.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.selectEmailRecipients.Location = new System.Drawing.Point( 29, 144 );
            this.selectEmailRecipients.Name = "selectEmailRecipients";
            this.selectEmailRecipients.Size = new System.Drawing.Size( 45, 23 );
            this.selectEmailRecipients.TabIndex = 5;
            this.selectEmailRecipients.Text = "To:";
            this.selectEmailRecipients.UseVisualStyleBackColor = true;
            this.selectEmailRecipients.Click += new System.EventHandler( this.button1_Click );
            // 
            // emailRecipients
            // 
            this.emailRecipients.AcceptsReturn = true;
            this.emailRecipients.BackColor = System.Drawing.SystemColors.Window;
            this.emailRecipients.FocusSelect = true;
            this.emailRecipients.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.emailRecipients.Location = new System.Drawing.Point( 80, 144 );
            this.emailRecipients.Multiline = true;
            this.emailRecipients.Name = "emailRecipients";
            this.emailRecipients.PromptFont = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.emailRecipients.PromptForeColor = System.Drawing.SystemColors.GrayText;
            this.emailRecipients.PromptText = "Enter e-mail addresses here, seperating each with a semicolon or new-line.";
            this.emailRecipients.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.emailRecipients.Size = new System.Drawing.Size( 451, 72 );
            this.emailRecipients.TabIndex = 6;
            this.emailRecipients.Leave += new System.EventHandler( this.emailRecipients_Leave );
            // 
            // onError
            // 
            this.onError.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.onError.Checked = false;
            this.onError.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.onError.Location = new System.Drawing.Point( 31, 44 );
            this.onError.Name = "onError";
            this.onError.SeverityImage = global::Melretro.SQLsafe.Application.ManagementConsole.Properties.Resources.bullet_square_red;
            this.onError.Size = new System.Drawing.Size( 206, 18 );
            this.onError.TabIndex = 1;
            this.onError.Tag = "3";
            this.onError.Text = "Restore fails";
            this.onError.Changed += new System.EventHandler( this.notificationSetting_Changed );
            // 
            // onCancel
            // 
            this.onCancel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.onCancel.Checked = false;
            this.onCancel.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.onCancel.Location = new System.Drawing.Point( 31, 67 );
            this.onCancel.Name = "onCancel";
            this.onCancel.SeverityImage = ((System.Drawing.Image)(resources.GetObject( "onCancel.SeverityImage" )));
            this.onCancel.Size = new System.Drawing.Size( 206, 18 );
            this.onCancel.TabIndex = 2;
            this.onCancel.Tag = "4";
            this.onCancel.Text = "Restore is cancelled by user";
            this.onCancel.Changed += new System.EventHandler( this.notificationSetting_Changed );
            // 
            // onWarning
            // 
            this.onWarning.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.onWarning.Checked = false;
            this.onWarning.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.onWarning.Location = new System.Drawing.Point( 31, 90 );
            this.onWarning.Name = "onWarning";
            this.onWarning.SeverityImage = ((System.Drawing.Image)(resources.GetObject( "onWarning.SeverityImage" )));
            this.onWarning.Size = new System.Drawing.Size( 206, 18 );
            this.onWarning.TabIndex = 3;
            this.onWarning.Tag = "6";
            this.onWarning.Text = "Restore completes with warnings";
            this.onWarning.Changed += new System.EventHandler( this.notificationSetting_Changed );
            // 
            // onSuccess
            // 
            this.onSuccess.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.onSuccess.Checked = false;
            this.onSuccess.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.onSuccess.Location = new System.Drawing.Point( 31, 113 );
            this.onSuccess.Name = "onSuccess";
            this.onSuccess.SeverityImage = global::Melretro.SQLsafe.Application.ManagementConsole.Properties.Resources.bullet_square_green;
            this.onSuccess.Size = new System.Drawing.Size( 206, 18 );
            this.onSuccess.TabIndex = 4;
            this.onSuccess.Tag = "2";
            this.onSuccess.Text = "Restore succeeds";
            this.onSuccess.Changed += new System.EventHandler( this.notificationSetting_Changed );
            // 
            // btnNotificationSettings
            // 
            this.btnNotificationSettings.BackColor = System.Drawing.SystemColors.Control;
            this.btnNotificationSettings.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.btnNotificationSettings.Location = new System.Drawing.Point( 401, 222 );
            this.btnNotificationSettings.Name = "btnNotificationSettings";
            this.btnNotificationSettings.Size = new System.Drawing.Size( 130, 23 );
            this.btnNotificationSettings.TabIndex = 7;
            this.btnNotificationSettings.Text = "Configure E-mail...";
            this.btnNotificationSettings.UseVisualStyleBackColor = true;
            this.btnNotificationSettings.Click += new System.EventHandler( this.btnNotificationSettings_Click );
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.label1.Location = new System.Drawing.Point( 13, 18 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 246, 13 );
            this.label1.TabIndex = 0;
            this.label1.Text = "Send e-mail notifications for these events:";
            // 
            // RestoreWizardNotificationsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.Controls.Add( this.label1 );
            this.Controls.Add( this.onError );
            this.Controls.Add( this.btnNotificationSettings );
            this.Controls.Add( this.emailRecipients );
            this.Controls.Add( this.selectEmailRecipients );
            this.Controls.Add( this.onWarning );
            this.Controls.Add( this.onCancel );
            this.Controls.Add( this.onSuccess );
            this.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)) );
            this.Instructions = "Choose when to receive notifications";
            this.Instructions2 = "When certain events occur during a restore, SQLsafe can notify you about them.  Check which events to be notified about and enter the e-mail addresses to send them to.";
            this.Name = "RestoreWizardNotificationsPage";
            this.Padding = new System.Windows.Forms.Padding( 15 );
            this.Size = new System.Drawing.Size( 579, 337 );
            this.Title = "Notifications";
            this.PageLoaded += new System.EventHandler( this.PolicyWizardNotificationsPage_PageLoaded );
            this.PageValidating += new System.EventHandler<PageValidatingEventArgs>( this.PolicyWizardNotificationsPage_PageValidating );
            this.PageEnter += new System.EventHandler( this.PolicyWizardNotificationsPage_PageEnter );
            this.PageBeforeValidating += new System.EventHandler( this.PolicyWizardNotificationsPage_PageBeforeValidating );
            this.ResumeLayout( false );
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button selectEmailRecipients;
        private CueTextBox emailRecipients;
        private NotificationSettingsEditor onError;
        private NotificationSettingsEditor onCancel;
        private NotificationSettingsEditor onWarning;
        private NotificationSettingsEditor onSuccess;
        private System.Windows.Forms.Button btnNotificationSettings;
        private System.Windows.Forms.Label label1;
    }
}
