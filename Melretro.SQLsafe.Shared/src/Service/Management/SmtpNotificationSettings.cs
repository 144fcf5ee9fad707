/*
 * Holds the SMTP settings used to send alerts and turns them into a ready SmtpClient. The
 * constructor sets the defaults: disabled, a fixed sender name, normal priority, port 25, SSL on
 * and no authentication. The string setters reject null, and the getters map a null field to an
 * empty string, so readers never get null from them. The authentication password is stored only in
 * the form EncryptionHelper.QuickEncrypt returns and is decrypted on read. Copy performs a
 * field-by-field copy, and ManagementServiceConfig uses it to give each config copy its own
 * settings object.
 */
using System;
using System.Net.Mail;
using Melretro.SQLsafe.Shared.Encryption;
using System.Xml.Serialization;

namespace Melretro.SQLsafe.Shared.Service.Management
{
    [Serializable]
    public sealed class SmtpNotificationSettings
    {
        /// <summary>
        /// Standard SMTP port, used until ServerPort is assigned.
        /// </summary>
        public const Int32 DefaultServerPort = 25;

        private Boolean smtpEnabled;

        private String messageSenderName;

        private String messageReplyToAddress;

        private MailPriority messagePriority;

        private String serverAddress;

        private Int32 serverPort;

        private Boolean serverSSL;

        private Boolean serverAuthEnabled;

        private String serverAuthUsername;

        /// <summary>
        /// When set through ServerAuthPassword this holds the QuickEncrypt output, or an empty
        /// string when there is no password.
        /// </summary>
        private String serverAuthPassword;

        public SmtpNotificationSettings()
        {
            this.smtpEnabled = false;
            this.messageSenderName = "SQLsafe Event Notification";
            this.messageReplyToAddress = String.Empty;
            this.messagePriority = MailPriority.Normal;
            this.serverAddress = String.Empty;
            this.serverPort = SmtpNotificationSettings.DefaultServerPort;
            // SSL starts enabled and authentication disabled, so a default client connects with
            // SSL and sends no credentials.
            this.serverSSL = true;
            this.serverAuthEnabled = false;
            this.serverAuthUsername = String.Empty;
            this.serverAuthPassword = String.Empty;
        }

        // copy constructor
        private SmtpNotificationSettings(SmtpNotificationSettings original)
        {
            // Strings are immutable, so sharing them is enough; the password is copied in its
            // encrypted form and is not decrypted and re-encrypted.
            this.smtpEnabled = original.smtpEnabled;
            this.messageSenderName = original.messageSenderName;
            this.messageReplyToAddress = original.messageReplyToAddress;
            this.messagePriority = original.messagePriority;
            this.serverAddress = original.serverAddress;
            this.serverPort = original.serverPort;
            this.serverSSL = original.serverSSL;
            this.serverAuthEnabled = original.serverAuthEnabled;
            this.serverAuthUsername = original.serverAuthUsername;
            this.serverAuthPassword = original.serverAuthPassword;
        }

        public Boolean SmtpEnabled
        {
            get { return this.smtpEnabled; }
            set { this.smtpEnabled = value; }
        }

        public String MessageSenderName
        {
            // Null-coalescing here keeps callers such as ManagementServiceConfig.ToString from
            // printing or passing null even if the field holds null.
            get { return this.messageSenderName ?? string.Empty; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "MessageSenderName");
                this.messageSenderName = value;
            }
        }

        public String MessageReplyToAddress
        {
            get { return this.messageReplyToAddress ?? string.Empty; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "MessageReplyToAddress");
                this.messageReplyToAddress = value;
            }
        }

        public MailPriority MessagePriority
        {
            get { return this.messagePriority; }
            set { this.messagePriority = value; }
        }

        public String ServerAddress
        {
            get { return this.serverAddress ?? string.Empty; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "ServerAddress");
                this.serverAddress = value;
            }
        }

        public Int32 ServerPort
        {
            get { return this.serverPort; }
            set
            {
                // Accepts 1 through Int32.MaxValue, so zero and negative ports raise an error and
                // leave the old value in place.
                ArgumentHelper.AssertNotOutOfRange(value, 1, Int32.MaxValue, "ServerPort");
                this.serverPort = value;
            }
        }

        public Boolean ServerSSL
        {
            get { return this.serverSSL; }
            set { this.serverSSL = value; }
        }

        public Boolean ServerAuthEnabled
        {
            get { return this.serverAuthEnabled; }
            set { this.serverAuthEnabled = value; }
        }

        public String ServerAuthUsername
        {
            get { return this.serverAuthUsername ?? string.Empty; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "ServerAuthUsername");
                this.serverAuthUsername = value;
            }
        }

        /// <remarks>
        /// Setting the value of this property through assignment has an 
        /// additional side-effect of encrypting the assigned value.  Similarly,
        /// reading the value of a configured password assigned in this manner 
        /// will transparently decrypt the assigned value.  If you ever have the 
        /// need to read/write a password without performing these encryption
        /// operations, use the appropriate hidden property below instead.
        /// This side-effect was chosen to simplify code in C# client apps.
        /// </remarks>
        public String ServerAuthPassword
        {
            get
            {
                // Both an empty and a null stored value read back as null, not an empty string;
                // for example, assigning "" stores "" and this getter then returns null.
                if (!String.IsNullOrEmpty(this.serverAuthPassword))
                {
                    return EncryptionHelper.QuickDecrypt(this.serverAuthPassword);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // Null is rejected, but an empty string is accepted and clears the password to an
                // empty string instead of encrypting it.
                ArgumentHelper.AssertNotNull(value, "ServerAuthPassword");
                if (!String.IsNullOrEmpty(value))
                {
                    this.serverAuthPassword = EncryptionHelper.QuickEncrypt(value, false);
                }
                else
                {
                    this.serverAuthPassword = String.Empty;
                }
            }
        }

        /// <summary>
        /// Moves the stored ciphertext as-is for code in this assembly, skipping the
        /// decrypt/encrypt round trip the public property performs.
        /// </summary>
        internal String ServerAuthPasswordEncrypted
        {
            get { return this.serverAuthPassword; }
            set { this.serverAuthPassword = value; }
        }

        #region Methods
        public SmtpNotificationSettings Copy()
        {
            return new SmtpNotificationSettings(this);
        }

        public SmtpClient CreateClient()
        {
            try
            {
                // The client is built from the null-safe property getters, so an unset address is
                // passed as an empty string, not null.
                SmtpClient client = new SmtpClient(this.ServerAddress, this.ServerPort);
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.EnableSsl = this.ServerSSL;
                // Turning off default credentials keeps the process's Windows identity from being
                // sent; only the configured credentials, if any, are used.
                client.UseDefaultCredentials = false;
                if (this.ServerAuthEnabled)
                {
                    // A username containing a backslash is read as domain and user; for example,
                    // "CORP\alerts" gives domain "CORP" and user "alerts". Without a backslash the
                    // whole string is the user name.
                    String[] parts = this.ServerAuthUsername.Split('\\');
                    client.Credentials = parts.Length > 1
                        ? new System.Net.NetworkCredential(parts[1], this.ServerAuthPassword, parts[0])
                        : new System.Net.NetworkCredential(this.ServerAuthUsername, this.ServerAuthPassword);
                }
                else
                {
                    // Without authentication, the credentials are cleared explicitly.
                    client.Credentials = null;
                }
                return client;
            }
            catch (Exception)
            {
                // Any construction failure yields null instead of an exception, so callers must
                // check the result before sending.
                return null;
            }
        }
        #endregion Methods
    }
}
