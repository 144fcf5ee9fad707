/*
 * Holds the management service's single ServiceCore, which is created when the type initializes
 * and reached through Service. It also holds the state that Start and Stop, in the other part of
 * the class, set up and tear down. Dispose calls Stop once and suppresses finalization. The
 * finalizer calls Dispose(false), which returns at once and never stops the service.
 */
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
        /// <summary>
        /// Guards m_config and m_inService; LockExclusive holds it so readers of Configuration wait
        /// while the configuration is replaced.
        /// </summary>
        private readonly object m_syncRoot = new object();
        private bool m_suppressRepositoryPolling;
        private Melretro.SQLsafe.Shared.RegistrySettings.IRegistryMonitor m_remoteSettingsMonitor;
        private volatile bool m_inService = false;
        private static ThreadStart m_threadStart;
        private static EventHandler m_settingsChanged;

        /// <summary>
        /// The private constructor keeps this field the only instance.
        /// </summary>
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
