/*
 * Keeps the wizard model's notification settings and the e-mail address list in sync with this
 * page. When the page loads, each of the five event editors is checked from the model, and the
 * model's addresses are written into the text box one per line. Toggling an editor writes the
 * change back to the model straight away, keyed by the status code held in its Tag. Typed
 * addresses are parsed back into the model only during validation, and only when notifications are
 * on; the same step checks the Management Service's cached SMTP settings and can offer to run the
 * e-mail configuration command. The recipient and configure controls are enabled only while at
 * least one event is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Properties;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
    /// <summary>
    /// The Backup Wizard Notifications wizard page.
    /// This page allows the user to specify what events they are interested
    /// in receiving notifications about.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",  
        Justification = "Big user interface coordinates the mess.")]
    internal partial class BackupWizardNotificationsPage : WizardPage
    {
        /// <summary>
        /// The page reads this model on load and writes it on every editor change and during
        /// validation.
        /// </summary>
        private readonly BackupWizardModel wizardModel;

        public BackupWizardNotificationsPage(BackupWizardModel wizardModel)
        {
            // The model is stored before InitializeComponent creates the controls and attaches the
            // handlers that use it.
            this.wizardModel = wizardModel;
            this.InitializeComponent();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", 
            Justification = "Hide all exceptions from user - log them.")]
        private void PolicyWizardNotificationsPage_PageLoaded(object sender, EventArgs e)
        {
            // populate page
            this.onError.Checked   = this.wizardModel.NotificationSettings.GetEvent(OperationStatusCode.Error)   != NotificationFrequency.NoNotification;
            // Any frequency other than NoNotification shows as checked, but toggling an editor
            // only ever stores Always or NoNotification.
            this.onSkip.Checked    = this.wizardModel.NotificationSettings.GetEvent(OperationStatusCode.Skipped) != NotificationFrequency.NoNotification;
            this.onCancel.Checked  = this.wizardModel.NotificationSettings.GetEvent(OperationStatusCode.Cancelled) != NotificationFrequency.NoNotification;
            this.onWarning.Checked = this.wizardModel.NotificationSettings.GetEvent(OperationStatusCode.Warning) != NotificationFrequency.NoNotification;
            this.onSuccess.Checked = this.wizardModel.NotificationSettings.GetEvent(OperationStatusCode.Success) != NotificationFrequency.NoNotification;
            // WriteLine ends each address with a line break, so two addresses give two lines plus
            // a trailing break. EnumerateTypedAddresses drops the empty pieces this leaves, so the
            // list reads back cleanly.
            StringWriter writer = new StringWriter();
            foreach (MailAddress address in this.wizardModel.NotificationEmailAddresses)
            {
                writer.WriteLine(address);
            }
            this.emailRecipients.Text = writer.ToString();
        }

        /// <summary>
        /// When user navigating to this page, determine which events are checked
        /// and enable other controls appropriately.
        /// </summary>
        private void PolicyWizardNotificationsPage_PageEnter(object sender, EventArgs e)
        {
            // Runs on every arrival at the page, so the enabled state always matches the current
            // model settings.
            this.EnableControls();
        }

        private void PolicyWizardNotificationsPage_PageBeforeValidating(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Validates the typed e-mail addresses and checks that the Management Service
        /// is able to deliver e-mail notifications.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", 
            Justification = "We're not doing the command validation - best end result<br>because the command exception protocol isn'trethrow aware.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",    
            Justification = "Called by page validating event.")]        
        private void PolicyWizardNotificationsPage_PageValidating(object sender, PageValidatingEventArgs e)
        {
            // if notifications are enabled
            if (this.wizardModel.Notify)
            {
                // The list is rebuilt from the typed text, so deleted lines drop out. If one entry
                // is rejected, the list keeps only the entries parsed before it.
                this.wizardModel.NotificationEmailAddresses.Clear();
                foreach (string typedAddress in this.EnumerateTypedAddresses())
                {
                    try
                    {
                        // The MailAddress constructor throws on a malformed address, and any
                        // exception here counts as a formatting error.
                        this.wizardModel.NotificationEmailAddresses.Add(new MailAddress(typedAddress));
                    }
                    catch (Exception)
                    {
                        // Angle brackets in the typed text are replaced so they are not read as
                        // markup, like the tags used in the message text below.
                        e.CriticalMessages.Add(new ValidationMessage(string.Format(CultureInfo.CurrentCulture, "E-mail address '{0}' is not correctly formatted.", typedAddress.Replace("<", "&lt").Replace(">", "&gt")),
                            this.emailRecipients));
                        return;
                    }
                }

                // This is reached only when every typed entry parsed, so zero here means the box
                // was empty or held only separators and whitespace.
                if (this.wizardModel.NotificationEmailAddresses.Count == 0)
                {
                    e.CriticalMessages.Add(new ValidationMessage("At least one e-mail address must be specified for notifications to be enabled.",
                        this.emailRecipients));
                    return;
                }

                // Silent validation skips the SMTP check and its prompt entirely.
                if (!e.Silent)
                {
                    // check if the management service is appropriately configured to be delivering e-mails.
                    Melretro.SQLsafe.Shared.Service.Management.ManagementServiceConfig config = this.model.ManagementService.CachedConfig;
                    // A null cached config passes with no prompt; only a known config with SMTP
                    // disabled leads to the question.
                    if ((config != null) && (!config.SmtpSettings.SmtpEnabled))
                    {
                        // alert the user
                        if (MessageDialog.Show(this,
                            "The Management Service is not configured to send e-mail notifications.  Would you like to configure the Management Service now?<br><br>" +
                            "<b>Important Note:</b> You will not receive any e-mail notifications if the Management Service is not configured to deliver them.",
                            Title, MessageBoxType.Question, MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            // This runs the same command as the "Configure E-mail..." button,
                            // which may change the service's settings.
                            Command configureEmailNotifications = DispatchController.GetCommand(MainForm.Dispid_EmailNotificationSettings);
                            configureEmailNotifications.Execute();
                        }

                        // validate that they are now configured
                        config = this.model.ManagementService.CachedConfig;
                        // The cached config is read again whether the user answered Yes or No. If
                        // SMTP is still disabled, the error is attached to the configure button.
                        if ((config != null) && (!config.SmtpSettings.SmtpEnabled))
                        {
                            e.CriticalMessages.Add(new ValidationMessage("Notifications cannot be enabled until the Management Service is configured to send e-mail notifications.",
                                this.btnNotificationSettings));
                        }
                    }
                }
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            using (SelectEmailFromRepositoryDialog dialog = new SelectEmailFromRepositoryDialog())
            {
                // The dialog is seeded from the model's address list, which holds what was last
                // loaded or validated, not any unvalidated text in the box.
                this.OnPageChanged();
                foreach (MailAddress address in this.wizardModel.NotificationEmailAddresses)
                {
                    dialog.SelectedAddresses.Add(address);
                }
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    StringWriter writer = new StringWriter();
                    
                    foreach (MailAddress address in dialog.SelectedAddresses)
                    {
                        writer.WriteLine(address);
                    }

                    // The text box is replaced only when the dialog returns OK; the model list
                    // itself is updated at the next validation.
                    this.emailRecipients.Text = writer.ToString();
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="emailRecipients"/> loses focus.
        /// Causing a revalidation of the page.
        /// </summary>
        private void emailRecipients_Leave(object sender, EventArgs e)
        {
            // Signals a page change when focus leaves the box, so the typed text is validated
            // again.
            this.OnPageChanged();
        }

        private void btnNotificationSettings_Click(object sender, EventArgs e)
        {

            Command configureEmailNotifications = DispatchController.GetCommand(MainForm.Dispid_EmailNotificationSettings);
            configureEmailNotifications.Execute();
        }

        /// <summary>
        /// Occurs when any of the notification settings change.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
            Justification = "By design.")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", MessageId = "event", 
            Justification = "By design.")]
        private void notificationSetting_Changed(object sender, EventArgs e)
        {
            // Changes are ignored while the page is hidden.
            if (this.Visible)
            {
                NotificationSettingsEditor editor = (NotificationSettingsEditor)sender;

                // The editor's Tag string is parsed and cast to the status code; for example,
                // onError's Tag "3" becomes (OperationStatusCode)3.
                OperationStatusCode status = (OperationStatusCode)Convert.ToInt32(editor.Tag);
                // Checked stores Always and unchecked stores NoNotification.
                this.wizardModel.NotificationSettings.SetEvent(status, editor.Checked ? NotificationFrequency.Always : NotificationFrequency.NoNotification);

                this.OnPageChanged();
                // Checking the first event enables the recipient controls, and clearing the last
                // one disables them.
                this.EnableControls();
            }
        }

        /// <summary>
        /// Gets the e-mail addresses the user has typed in.
        /// </summary>
        /// <returns>A collection of names representing the e-mail addresses typed by the user.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages.NotificationsPage.emailRecipients",
            Justification = "There are no cases where the this string could be null.")]
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "The intent is to iterate and return - discreet results that can be enumerated - not a good fit for properties.")]
        private IEnumerable<string> EnumerateTypedAddresses()
        {
            // Splitting on CR and LF separately leaves empty pieces between the two characters of
            // a CRLF. For example, "a; b\r\n" splits into "a", " b", "", "", "" and yields only
            // "a" and "b".
            string[] emailStrings = emailRecipients.Text.Split(new[] { ';', '\n', '\r' });

            foreach (string emailString in emailStrings)
            {
                string trimmed = emailString.Trim();
                // Trimming comes first so that whitespace-only pieces are skipped along with empty
                // ones.
                if (string.IsNullOrEmpty(trimmed))
                {
                    continue;
                }

                yield return trimmed;
            }
        }

        private void EnableControls()
        {
            // The chained assignment gives all three controls the same value, true only while
            // IsAnyEventSet reports an event.
            this.selectEmailRecipients.Enabled = this.emailRecipients.Enabled = this.btnNotificationSettings.Enabled = this.wizardModel.NotificationSettings.IsAnyEventSet();
        }


    }
}
