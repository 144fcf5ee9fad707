using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Encryption;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Melretro.SQLsafe.Shared.Service.Management.Licensing;
using System.IO;

namespace Melretro.SQLsafe.Shared.Service.Management
{
    /// <summary>
    /// Serializable settings for the central service. Fields marked OptionalField may be absent
    /// from older serialized data, and OnDeserializedMethod gives them their defaults.
    /// </summary>
    [Serializable]
    public sealed class ManagementServiceConfig : ServiceConfig
    {
        /// <summary>
        /// Used for the default and wherever a stored interval of zero means "never set".
        /// </summary>
        public const Int32 DefaultPolicyRefreshInterval = 60; // 60 seconds

        private string serverInstance;

        private string databaseName;

        private SecurityModel securityModel;

        private string sqlUsername;

        private string sqlPassword;

        private Int32 sqlQueryTimeout;

        /// <summary>
        /// Assigned in every constructor and only read after that. A copy always receives a new
        /// value.
        /// </summary>
        [OptionalField]
        private Guid guid;

        [OptionalField]
        private SmtpNotificationSettings smtpSettings;

        [OptionalField]
        private Boolean notifyToWindowsEventLog;

        [OptionalField]
        private Int32 policyRefreshInterval;

        /// <summary>
        /// New settings start with a fresh Guid, a 120-second query timeout, SMTP alerting turned
        /// off, event-log alerting off, and a 60-second policy refresh interval.
        /// </summary>
        public ManagementServiceConfig()
        {
            //generate the GUID
            this.guid = Guid.NewGuid();

            // Status cache files for this service go under their own subfolder, so they stay apart
            // from other services.
            base.StatusCacheDir = @"StatusCache\ManagementService\";
            this.sqlQueryTimeout = SharedConstants.SqlQueryTimeoutDefault;
            this.smtpSettings = new SmtpNotificationSettings();
            this.notifyToWindowsEventLog = false;
            this.policyRefreshInterval = ManagementServiceConfig.DefaultPolicyRefreshInterval;
        }

        // copy constructor
        private ManagementServiceConfig(ManagementServiceConfig original)
        {
            // copy the base service settings of the original first (CopyTo copies
            // from the object it is called on into its argument)
            original.CopyTo(this);

            // now copy the fields of the original
            this.serverInstance = original.serverInstance;
            this.databaseName = original.databaseName;
            this.securityModel = original.securityModel;
            this.sqlUsername = original.sqlUsername;
            this.sqlPassword = original.sqlPassword;
            // sqlPassword is copied as stored, which means the encrypted text is carried over
            // without being decrypted and encrypted again.
            this.sqlQueryTimeout = original.sqlQueryTimeout;
            // Although we are creating a copy of a service config,
            // the destination copy should have a distinct GUID. To force this, a new guid is generated
            // here. We leave as-is the constructors which initialize a new service config with a new guid,
            // and the method which initializes a service config from another service config's _bytes_ (which
            // is used when initializing a service config using default settings in a serialized file).
            this.guid = Guid.NewGuid();

            // copy the SMTP settings
            this.smtpSettings = original.smtpSettings.Copy();

            // copy the Windows logging enabled flag
            this.notifyToWindowsEventLog = original.notifyToWindowsEventLog;

            // copy the policy refresh interval
            this.policyRefreshInterval = original.policyRefreshInterval;
        }

        public Guid Guid
        {
            get { return this.guid; }
        }

        public string ServerInstance
        {
            get { return this.serverInstance; }
            set { this.serverInstance = value; }
        }

        public string DatabaseName
        {
            get { return this.databaseName; }
            set { this.databaseName = value; }
        }

        public SecurityModel SecurityModel
        {
            get { return this.securityModel; }
            set { this.securityModel = value; }
        }

        public string SqlUsername
        {
            get { return this.sqlUsername; }
            set { this.sqlUsername = value; }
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
        public string SqlPassword
        {
            // A stored password that is null or empty reads back as null, never as an empty
            // string.
            get
            {
                if (!String.IsNullOrEmpty(this.sqlPassword))
                {
                    return EncryptionHelper.QuickDecrypt(this.sqlPassword);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    // The field holds only the encrypted form of the password. Assigning null or
                    // an empty string stores null.
                    this.sqlPassword = EncryptionHelper.QuickEncrypt(value, false);
                }
                else
                {
                    this.sqlPassword = null;
                }
            }
        }

        /// <summary>
        /// Reads and writes the stored encrypted text directly, with no encryption or decryption
        /// step.
        /// </summary>
        internal string SqlPasswordEncrypted
        {
            get { return this.sqlPassword; }
            set { this.sqlPassword = value; }
        }

        public Int32 SqlQueryTimeout
        {
            get { return this.sqlQueryTimeout; }
            set { this.sqlQueryTimeout = value; }
        }

        /// <summary>
        /// Settings used to send alerts from the backup service.
        /// </summary>
        public SmtpNotificationSettings SmtpSettings
        {
            get { return this.smtpSettings; }
            set
            {
                // Null is rejected here, so ToString and the copy constructor can use smtpSettings
                // without checking it.
                ArgumentHelper.AssertNotNull(value, "SmtpSettings");
                this.smtpSettings = value;
            }
        }

        public Boolean NotifyWindowsEventLog
        {
            get { return this.notifyToWindowsEventLog; }
            set { this.notifyToWindowsEventLog = value; }
        }

        /// <summary>
        /// The interval in seconds that the management service uses to query for new policy
        /// versions.  Default is <see cref="DefaultPolicyRefreshInterval"/>, minimum is 15,
        /// and maximum is 300.  Assigned values are pinned to this range.
        /// </summary>
        public Int32 PolicyRefreshInterval
        {
            // The getter also protects against stored values the setter never produced. Zero reads
            // back as 60 and 7 reads back as 15. Anything above 300 passes through unchanged.
            get
            {
                if (this.policyRefreshInterval == 0)
                {
                    return ManagementServiceConfig.DefaultPolicyRefreshInterval;
                }
                if (this.policyRefreshInterval < 15)
                {
                    return 15;
                }
                return this.policyRefreshInterval;
            }
            set
            {
                // Clamps the value to 15..300. For example, 5 becomes 15, 600 becomes 300 and 90
                // stays 90.
                this.policyRefreshInterval = Math.Min(Math.Max(value, 15), 300);
            }
        }

        #region Methods

        /// <summary>
        /// Returns a deep copy with the SMTP settings duplicated and a new Guid.
        /// </summary>
        public ManagementServiceConfig Copy()
        {
            return new ManagementServiceConfig(this);
        }

        /// <summary>
        /// Returns false without building anything when the server or database is missing, or when
        /// the user security model has no username. In those cases connectionInfo is null.
        /// </summary>
        public Boolean TryGetRepositoryConnectionInfo(out SqlServerConnectionInfo connectionInfo)
        {
            if (String.IsNullOrEmpty(this.serverInstance)
                || String.IsNullOrEmpty(this.databaseName)
                || (this.securityModel == SecurityModel.User && String.IsNullOrEmpty(this.sqlUsername)))
            {
                connectionInfo = null;
                return false;
            }
            // The username and password are passed as empty strings, never null. Integrated
            // security may leave both of them unset.
            connectionInfo = new SqlServerConnectionInfo(
                    this.ServerInstance, this.DatabaseName, this.SecurityModel,
                    this.SqlUsername ?? String.Empty, this.SqlPassword ?? String.Empty);
            return true;
        }

        /// <summary>
        /// A readable summary for logs. It includes usernames but never prints a password.
        /// </summary>
        public override string ToString()
        {
            using (StringWriter sw = new StringWriter())
            {
                String topBorder = new String('*', 80);
                String bottomBorder = new String('-', 80);
                sw.WriteLine(topBorder);
                sw.WriteLine("\tManagement Service Configuration Summary");
                sw.WriteLine(bottomBorder);
                sw.WriteLine("\tPrevalence Flush After Command ......... {0}",
                             PrevalenceFlushAfterCommand ? "Yes" : "No");
                sw.WriteLine("\tRepository SQL Server .................. {0}", this.serverInstance);
                sw.WriteLine("\tRepository Database .................... {0}", this.databaseName);
                // Any security model other than Integrated is shown as "SQL".
                sw.WriteLine("\tRepository Connection Security Model ... {0}", this.securityModel == SecurityModel.Integrated ? "Integrated" : "SQL");
                if (this.securityModel == SecurityModel.User)
                {
                    sw.WriteLine("\tRepository Connection Username ......... {0}", this.sqlUsername);
                }
                sw.WriteLine("\tWindows Event Log Alerting ............. {0}", this.notifyToWindowsEventLog ? "Enabled" : "Disabled");
                sw.WriteLine("\tSMTP Alerting .......................... {0}", this.smtpSettings.SmtpEnabled ? "Enabled" : "Disabled");
                if (this.smtpSettings.SmtpEnabled)
                {
                    sw.WriteLine("\tSMTP Message Sender Name ............... {0}", this.smtpSettings.MessageSenderName);
                    sw.WriteLine("\tSMTP Reply-To Address .................. {0}", this.smtpSettings.MessageReplyToAddress);
                    sw.WriteLine("\tSMTP Message Priority .................. {0}", this.smtpSettings.MessagePriority);
                    sw.WriteLine("\tSMTP Server Address .................... {0}", this.smtpSettings.ServerAddress);
                    sw.WriteLine("\tSMTP Server Port ....................... {0}", this.smtpSettings.ServerPort);
                    sw.WriteLine("\tSMTP SSL Encryption .................... {0}", this.smtpSettings.ServerSSL ? "Enabled" : "Disabled");
                    sw.WriteLine("\tSMTP Authentication .................... {0}", this.smtpSettings.ServerAuthEnabled ? "Enabled" : "Disabled");
                    if (this.smtpSettings.ServerAuthEnabled)
                    {
                        sw.WriteLine("\tSMTP Authentication Username ........... {0}", this.smtpSettings.ServerAuthUsername);
                    }
                }
                sw.WriteLine(bottomBorder);
                // Each service listens on two ports. The non-trusted port is always the trusted
                // port plus one, for example 1234 and 1235.
                sw.WriteLine("\tBackup Agent TCP Port .................. {0} (Trusted), {1} (Non-trusted)",
                             ServicePorts.Instance.BackupServerTcpPort, ServicePorts.Instance.BackupServerTcpPort + 1);
                sw.WriteLine("\tManagement Service TCP Port ............ {0} (Trusted), {1} (Non-trusted)",
                             ServicePorts.Instance.ManagementServerTcpPort, ServicePorts.Instance.ManagementServerTcpPort + 1);
                sw.WriteLine(topBorder);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Fills in fields that older serialized data lacks, because OptionalField leaves them at
        /// their default values.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            // A config that has no Guid, or has an empty Guid, gets a new one so it can still be
            // told apart from others.
            if (this.guid == Guid.Empty)
            {
                this.guid = Guid.NewGuid();
            }
            if (this.smtpSettings == null)
            {
                this.smtpSettings = new SmtpNotificationSettings();
            }
            if (this.policyRefreshInterval == 0)
            {
                this.policyRefreshInterval = ManagementServiceConfig.DefaultPolicyRefreshInterval;
            }
        }

        #endregion Methods
    }
}
