using System;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Management;

using Callbacks;
using Licensing;
using Notifications;
using Operations;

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
