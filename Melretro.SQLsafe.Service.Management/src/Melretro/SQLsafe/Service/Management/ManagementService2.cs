/*
 * Implements the remotable management interface used by configuration clients. It answers pings,
 * version and metric queries, returns and replaces the service configuration, tests a proposed
 * repository connection and sends an SMTP test message. Most methods first name the remoting
 * thread. The config getter and setter share one static lock, and the setter also holds the
 * service's exclusive lock while it swaps the configuration in.
 */
using System;
using System.Reflection;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Management;

using Licensing;

namespace Melretro.SQLsafe.Service.Management
{
    internal sealed class ManagementService2 : MarshalByRefObject, IManagementServiceManager
    {
        private readonly static object SyncObject = new object();

        public bool Ping()
        {
            ServiceHelper.NameRemotingThread("Ping");
            return true;
        }

        public bool RepositoryAvailable()
        {
            ServiceHelper.NameRemotingThread("RepositoryAvailable");
            ServiceCore instance = ServiceCore.Service;
            // Reports the repository as available only if it is reachable and the status queue is
            // not full, so clients can hold back work while the queue is saturated.
            return instance.Configuration.IsRepositoryAvailable() && !StatusManager.IsQueueFull();
        }

        public Version GetVersion()
        {
            ServiceHelper.NameRemotingThread("GetVersion");
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        public ManagementServiceSystemMetrics GetSystemMetrics()
        {
            ServiceHelper.NameRemotingThread("GetSystemMetrics");
            return new ManagementServiceSystemMetrics(ServiceCore.Service.Configuration.IsRepositoryAvailable(), RefreshScheduler.GetTotalsForStatus());
        }

        public ManagementServiceConfig GetManagementServiceConfig()
        {
            ServiceHelper.NameRemotingThread("GetManagementServiceConfig");
            ManagementServiceConfig result;
            // Returns the current configuration object itself, read under the same lock the setter
            // uses.
            lock (SyncObject)
            {
                result = ServiceCore.Service.Configuration;
            }
            return result;
        }

        /// <summary>
        /// The true flag turns any compile-time call into an error. A runtime call made through
        /// remoting still throws NotSupportedException.
        /// </summary>
        [Obsolete("Use WriteManagementServiceConfig(ManagementServiceConfig, out string[]) instead.", true)]
        public void SetManagementServiceConfig(ManagementServiceConfig config)
        {
            ServiceHelper.NameRemotingThread("SetManagementServiceConfig");
            throw new NotSupportedException("The version of SQLsafe you are using to configure this Management Service is not compatible.");
        }

        /// <summary>
        /// Works on a copy of the argument. A failure to get the repository connection info is
        /// logged and added to errors, which are returned through the out array.
        /// </summary>
        public void SetManagementServiceConfig(ManagementServiceConfig config, out string[] errors)
        {
            ServiceHelper.NameRemotingThread("SetManagementServiceConfig");
            ArgumentHelper.AssertNotNull(config, "config");

            System.Collections.Generic.List<string> _errors = new System.Collections.Generic.List<string>();
            config = config.Copy();
            SqlServerConnectionInfo info;
            lock (SyncObject)
            {
                try
                {
                    if (!config.TryGetRepositoryConnectionInfo(out info))
                        throw new ArgumentException(ManagementMessages.exception_InvalidManagementServiceConfig(), "config");
                }
                catch (Exception ex)
                {
                    _errors.Add(ex.Message);
                    Logger.Debug(ex);
                }

                try
                {
                    // The exclusive lock is held across three steps: the registry write, the
                    // in-memory swap and the config write, in that order. UnlockExclusive runs in
                    // finally.
                    ServiceCore.Service.LockExclusive();
                    Melretro.SQLsafe.Shared.RegistrySettings.ManagementService.ManagementServiceConfig = config;
                    ServiceCore.Service.Configuration = config;
                    ServiceCore.Service.Configuration.WriteManagementServiceConfig(true);
                }
                finally
                {
                    ServiceCore.Service.UnlockExclusive();
                }
            }
            errors = _errors.ToArray();
        }

        public bool TryRepositoryConnection(SqlServerDatabaseToken databaseToken, SqlServerAuthToken auth, out string[] messages)
        {
            ServiceHelper.NameRemotingThread("TryRepositoryConnection");
            throw new NotSupportedException("The version of SQLsafe you are using to configure this Management Service is not compatible.");
        }

        /// <summary>
        /// Runs its checks from cheapest to costliest. First the client's repository version, then
        /// the SQL Server version, then whether the database exists, and last the repository
        /// version stored in the database. Each failure throws its own exception type.
        /// </summary>
        public void TestRepositoryConnection(SqlServerConnectionToken connectionToken, Version clientRepositoryVersion)
        {
            ArgumentHelper.AssertNotNull(connectionToken, "connectionToken");
            ArgumentHelper.AssertNotNull(clientRepositoryVersion, "clientRepositoryVersion");

            if (!SQLsafeVersion.IsCurrentRepository(clientRepositoryVersion))
                throw new NotSupportedException(
                    string.Format(
                        "The version of SQLsafe you are using is incompatible with this Management Service because it requires a different version of the repository database.  This version requires version {0}, while the Management Service requires version {1}.",
                           clientRepositoryVersion.ToString(3),
                           SQLsafeVersion.CurrentRepository.ToString(3))
                    );

            SqlServerConnectionInfo connectionInfo = connectionToken;
            // The connection opens on master, so the server version and database existence can be
            // checked even when the repository database is absent.
            connectionInfo.DatabaseName = "master";

            using (System.Data.SqlClient.SqlConnection connection = SqlServerHelper.OpenConnection(connectionInfo))
            {
                SqlServerVersion sversion = SqlServerVersion.FromVersion(new Version(connection.ServerVersion));
                if (!SqlServerVersion.IsFeatureSupported(ProductFeature.SharedManagement, sversion))
                    throw new NotSupportedException(string.Format(ManagementMessages.exception_UnsupportedSqlVersion_Formatter(), sversion.Name));

                if (!SqlServerHelper.DatabaseExists(connection, connectionToken.DatabaseName))
                    throw new RepositoryNotFoundException();

                SqlServerHelper.ExecuteNonQuery(connection, SqlServerHelper.PrependUse(connectionToken.DatabaseName, string.Empty));

                string repoVersionText = SqlServerHelper.ExecuteScalar(connectionToken, SharedResources.Tsql_GetRepositoryVersion) as string;// Version from repo
                if (string.IsNullOrEmpty(repoVersionText))
                    throw new InvalidOperationException(ManagementMessages.exception_RepositoryVersionCheckFailed());

                Version repoVersion = new Version(repoVersionText);
                // A newer repository gets a not-supported error. An older one gets
                // RepositoryUpgradeNeededException, so the client can offer an upgrade.
                if (!SQLsafeVersion.IsCurrentRepository(repoVersion))
                {
                    if (repoVersion > SQLsafeVersion.CurrentRepository)
                        throw new NotSupportedException("The repository database is for a more recent version of SQLsafe.");
                    throw new RepositoryUpgradeNeededException();
                }
            }
        }

        /// <summary>
        /// Sends a test message from the configured reply-to address to that same address. Any
        /// exception becomes a false result, and its message is returned through error.
        /// </summary>
        public bool TrySmtpNotificationSettings(SmtpNotificationSettings settings, out string error)
        {
            ServiceHelper.NameRemotingThread("TrySmtpNotificationSettings");
            ArgumentHelper.AssertNotNull(settings, "settings");

            try
            {
                System.Net.Mail.SmtpClient client = settings.CreateClient();
                if (client == null)
                    throw new InvalidOperationException(ManagementMessages.exception_FailedToCreateSmtpClient());

                System.Net.Mail.MailAddress from = new System.Net.Mail.MailAddress(settings.MessageReplyToAddress, settings.MessageSenderName);
                client.Send(from.ToString(), from.ToString(), ManagementMessages.SmtpTestMessageSubject(), ManagementMessages.SmtpTestMessageBody());
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
