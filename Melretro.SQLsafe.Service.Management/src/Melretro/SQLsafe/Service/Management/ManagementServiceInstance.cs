using System;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Management;

using Callbacks;
using Licensing;
using Notifications;
using Operations;

namespace Melretro.SQLsafe.Service.Management
{
    internal sealed partial class ServiceCore : IDisposable
    {
        #region Fields

        private StatusConsumer m_statusConsumer;
        private Thread m_msgServer;
        private RequestQueueHost m_msgChannel;
        private WorkerGroup m_msgControl;
        private Thread m_publisher;
        private ManagementServiceState m_state;
        private volatile ManagementServiceConfig m_config;
        private readonly object m_syncRoot = new object();
        private bool m_suppressRepositoryPolling;
        private Melretro.SQLsafe.Shared.RegistrySettings.IRegistryMonitor m_remoteSettingsMonitor;
        private volatile bool m_inService = false;
        private static ThreadStart m_threadStart;
        private static EventHandler m_settingsChanged;

        private static readonly ServiceCore m_instance = new ServiceCore();

        #endregion Fields

        #region Constructors

        private ServiceCore()
        {
        }

        ~ServiceCore()
        {
            Dispose(false);
        }

        #endregion Constructors

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Members
    }
}

namespace Licensing
{
    internal sealed class ManagementServiceState
    {
        private readonly Sync<Guid> m_repositoryId;
        private readonly Sync<DateTime> m_timestamp;
        private volatile bool m_refreshNeeded;

        public ManagementServiceState()
        {
            SqlServerConnectionInfo.DefaultApplicationName = "SQLsafe Management Service";
            m_repositoryId = new Sync<Guid>(Guid.Empty);
            m_timestamp = new Sync<DateTime>(DateTime.MinValue, m_repositoryId.SyncRoot);
            m_refreshNeeded = true;
        }

        /// <summary>Set when the service must bind to its repository again at once.</summary>
        public bool RefreshNeeded
        {
            get { return m_refreshNeeded; }
            set { m_refreshNeeded = value; }
        }

        /// <summary>
        /// True when a binding is asked for, when the configuration in force is not the one last
        /// bound to, or when the last binding is older than <paramref name="interval"/>.
        /// </summary>
        public bool IsBindingDue(Guid configuration, TimeSpan interval)
        {
            lock (m_repositoryId.SyncRoot)
            {
                return m_refreshNeeded || m_repositoryId.Value != configuration || DateTime.UtcNow - m_timestamp.Value >= interval;
            }
        }

        /// <summary>Records the binding to the repository of the configuration, now.</summary>
        public void Bind(Guid configuration)
        {
            lock (m_repositoryId.SyncRoot)
            {
                m_repositoryId.Value = configuration;
                m_timestamp.Value = DateTime.UtcNow;
                m_refreshNeeded = false;
            }
        }
    }
}
