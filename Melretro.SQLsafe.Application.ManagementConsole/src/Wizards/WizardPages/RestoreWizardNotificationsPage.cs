/*
 * Shows and edits a restore wizard's e-mail notification choices, keeping them in the shared
 * RestoreWizardModel. On load, four editors are checked for each status code whose frequency is
 * not Never, and the model's addresses fill the text box one per line. Toggling an editor writes
 * Daily or Never straight into the model, but typed addresses stay as plain text until page
 * validation parses them into MailAddress objects. When Notify is set, validation also demands at
 * least one address and may offer to open the e-mail settings command if SMTP is disabled in the
 * cached service configuration.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models;
using Melretro.SQLsafe.Application.ManagementConsole.Properties;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages {
    internal partial class RestoreWizardNotificationsPage : WizardPage {
    
        private readonly RestoreWizardModel wizardModel;

        public RestoreWizardNotificationsPage(RestoreWizardModel wizardModel) {
            this.wizardModel = wizardModel;

            InitializeComponent();
        }

        private void PolicyWizardNotificationsPage_PageLoaded(object sender, EventArgs e) {
            // Any frequency other than Never counts as checked here, so a stored value besides
            // Daily is shown checked and becomes Daily once the user toggles it.
            onError.Checked = wizardModel.NotificationSettings.GetEvent( OperationStatusCode.Failed ) != NotificationFrequency.Never;
            onCancel.Checked = wizardModel.NotificationSettings.GetEvent( OperationStatusCode.StoppedByUser ) != NotificationFrequency.Never;
            onWarning.Checked = wizardModel.NotificationSettings.GetEvent( OperationStatusCode.WarningsSeen ) != NotificationFrequency.Never;
            onSuccess.Checked = wizardModel.NotificationSettings.GetEvent( OperationStatusCode.Succeeded ) != NotificationFrequency.Never;

            var rec = new System.IO.StringWriter();
            // Each address goes on its own line, matching the new-line separator that
            // EnumerateTypedAddresses splits on.
            foreach (MailAddress ma in wizardModel.NotificationEmailAddresses)
                rec.WriteLine( ma );

            emailRecipients.Text = rec.ToString();
        }

        private void PolicyWizardNotificationsPage_PageEnter( object sender, EventArgs e ) {
            EnableControls();
        }

        private void PolicyWizardNotificationsPage_PageBeforeValidating( object sender, EventArgs e ) {
        }

        /// <summary>
        /// Validates the wizard page
        /// </summary>
        private void PolicyWizardNotificationsPage_PageValidating( object sender, PageValidatingEventArgs e ) {

            // With Notify off, the typed text is never parsed and the model's address list is left
            // as it was.
            if (wizardModel.Notify) {
                wizardModel.NotificationEmailAddresses.Clear();
                // The list is rebuilt from the text box; on the first malformed address validation
                // stops, leaving only the addresses parsed before it in the model.
                foreach (string addr in EnumerateTypedAddresses())
                    try {
                        wizardModel.NotificationEmailAddresses.Add( new MailAddress( addr ) );
                    } catch (Exception) {
                        e.CriticalMessages.Add( new ValidationMessage( string.Format( "E-mail address '{0}' is not correctly formatted.", addr.Replace( "<", "&lt" ).Replace( ">", "&gt" ) ), emailRecipients ) );
                        return;
                    }

                // Block on no email addresses.
                if (wizardModel.NotificationEmailAddresses.Count == 0) {
                    e.CriticalMessages.Add( new ValidationMessage( "At least one e-mail address must be specified for notifications to be enabled.", emailRecipients ) );
                    return;
                }

                // Silent validation skips the SMTP check and its dialog, so nothing modal appears.
                if (!e.Silent) {
                    var managementServiceConfig = model.ManagementService.CachedConfig;

                    // A null cached configuration skips the check entirely rather than blocking
                    // the page.
                    if (managementServiceConfig != null && !managementServiceConfig.SmtpSettings.SmtpEnabled) {
                        if (MessageDialog.Show( this, "The Management Service is not configured to send e-mail notifications.  Would you like to configure the Management Service now?<br><br>" +
                            @"<b>Important Note:</b> You will not receive any e-mail notifications if the Management Service is not configured to deliver them.",
                            Title, MessageBoxType.Question, MessageBoxButtons.YesNo ) == DialogResult.Yes) {
                            DispatchController.GetCommand(MainForm.Dispid_EmailNotificationSettings).Execute();
                        }

                        // Give them one more shot, after they (maybe maybe) went to the smtp config window.
                        managementServiceConfig = model.ManagementService.CachedConfig;
                        // The configuration is read again because the settings command run just
                        // above may have enabled SMTP.
                        if (managementServiceConfig != null && !managementServiceConfig.SmtpSettings.SmtpEnabled)
                            e.CriticalMessages.Add(
                                new ValidationMessage( "Notifications cannot be enabled until the Management Service is configured to send e-mail notifications.", btnNotificationSettings ) );
                    }
                }
            }
        }

        private void button1_Click( object sender, EventArgs e ) {
            // Open repository window to select email
            using (SelectEmailFromRepositoryDialog selectEmailFromRepositoryDialog = new SelectEmailFromRepositoryDialog()) {
                OnPageChanged();
                // The dialog starts with the addresses in the model, not the current text; the
                // chosen set only replaces the text box, and the model is updated at the next
                // validation.
                foreach (MailAddress ma in wizardModel.NotificationEmailAddresses)
                    selectEmailFromRepositoryDialog.SelectedAddresses.Add(ma);

                if (selectEmailFromRepositoryDialog.ShowDialog() == DialogResult.OK) {
                    var rec = new System.IO.StringWriter();
                    foreach (MailAddress ma in selectEmailFromRepositoryDialog.SelectedAddresses)
                        rec.WriteLine( ma );

                    emailRecipients.Text = rec.ToString();
                }
            }
        }

        private void emailRecipients_Leave( object sender, EventArgs e ) {
            OnPageChanged();
        }

        private void btnNotificationSettings_Click( object sender, EventArgs e ) {
            DispatchController.GetCommand(MainForm.Dispid_EmailNotificationSettings).Execute();
        }

        private void notificationSetting_Changed( object sender, EventArgs e ) {
            // Changes are written to the model only while the page is visible; Changed events
            // raised while it is hidden leave the model untouched.
            if (Visible) {
                NotificationSettingsEditor nse = (NotificationSettingsEditor)sender;

                // The Tag string set in the designer is converted to an integer and cast to the
                // status code that this editor controls.
                OperationStatusCode osc = (OperationStatusCode)Convert.ToInt32( nse.Tag );

                // Checked maps to Daily and unchecked to Never, so this page sets no other
                // frequency.
                wizardModel.NotificationSettings.SetEvent( osc, nse.Checked ? NotificationFrequency.Daily : NotificationFrequency.Never );
                OnPageChanged();

                EnableControls();
            }
        }

        private IEnumerable<string> EnumerateTypedAddresses() {
            string[] parts = emailRecipients.Text.Split( new char[] { ';', '\n', '\r' } );

            foreach (string rawPart in parts) {
                string part = rawPart.Trim();

                if (!string.IsNullOrEmpty( part ))
                    yield return part;
            }
        }

        private void EnableControls() {
            // All three address controls are enabled together, and only while at least one event
            // is set, so the recipients cannot be edited with every event turned off.
            selectEmailRecipients.Enabled = emailRecipients.Enabled = btnNotificationSettings.Enabled = wizardModel.NotificationSettings.IsAnyEventSet();
        }
    }
}
