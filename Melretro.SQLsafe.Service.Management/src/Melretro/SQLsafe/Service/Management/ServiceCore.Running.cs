using System;
using System.Runtime.Remoting;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Management;

using Callbacks;
using Licensing;
using Notifications;
using Operations;
using Reporting;

namespace Melretro.SQLsafe.Service.Management
{
    internal sealed partial class ServiceCore
    {
        /// <summary>Name of the server channels (IPC port name, TCP channel and its "+Open" twin).</summary>
        private const string ServerChannelName = "SQLsafeManagementServer";

        /// <summary>How long Stop waits for the status consumer to finish the status it writes.</summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

        internal static ServiceCore Service
        {
            get { return m_instance; }
        }

        /// <summary>
        /// The configuration in force. Reading it waits while another thread holds the exclusive
        /// lock to replace it.
        /// </summary>
        internal ManagementServiceConfig Configuration
        {
            get
            {
                lock (m_syncRoot)
                {
                    return m_config;
                }
            }
            set
            {
                ArgumentHelper.AssertNotNull(value, "Configuration");
                lock (m_syncRoot)
                {
                    m_config = value;
                }
                RefreshScheduler.Poll();
            }
        }

        /// <summary>Holds back every reader of <see cref="Configuration"/> until <see cref="UnlockExclusive"/>.</summary>
        internal void LockExclusive()
        {
            Monitor.Enter(m_syncRoot);
        }

        internal void UnlockExclusive()
        {
            Monitor.Exit(m_syncRoot);
        }

        /// <summary>
        /// Reads the configuration from the registry (and follows its changes), opens the status
        /// queue, publishes the remoted objects and starts writing statuses to the repository.
        /// </summary>
        internal void Start()
        {
            lock (m_syncRoot)
            {
                if (m_inService)
                    return;

                Logger.Initialize(Logger.EventApplication.ManagementService, SharedConstants.ManagementServiceName, true, false, true);
                Logger.SetDebugMode(RegistrySettings.DebugMode, RegistrySettings.LogfileRecycleLimit, RegistrySettings.LogfileSizeLimitMB);
                try
                {
                    m_config = RegistrySettings.ManagementService.ManagementServiceConfig;
                    m_config.WriteManagementServiceConfig(false);
                    m_state = new ManagementServiceState();

                    StatusManager.Initialize(m_config, !RegistrySettings.ManagementService.NoDurableStatus);

                    RemotingHelper.TurnOffCustomErrors();
                    ServiceHelper.RegisterServerChannel(ServerChannelName, ServicePorts.Instance.ManagementServerTcpPort);
                    Publish(typeof(ManagementService2), SharedConstants.ManagementServiceManagerWellKnownName, SharedConstants.ManagementServiceManagerWellKnownNameOpen);
                    Publish(typeof(LicenseRepository), SharedConstants.LicenseManagerWellKnownName, SharedConstants.LicenseManagerWellKnownNameOpen);
                    Publish(typeof(StatusReceiver), SharedConstants.StatusReceiverWellKnownName, SharedConstants.StatusReceiverWellKnownNameOpen);

                    m_statusConsumer = new StatusConsumer();
                    m_statusConsumer.Start();

                    // the message server hands the policy monitor's alerts to the event log and to
                    // the e-mail publisher (or, with e-mail alerts off, to none)
                    m_msgChannel = new RequestQueueHost();
                    m_msgControl = new WorkerGroup(new SmtpPublisher(), new NoOpPublisher());
                    m_msgServer = ThreadSpawner.StartBackground("MessageServer", delegate { m_msgControl.Run(m_msgChannel); });
                    PolicyEnumerator.Start(m_msgChannel);
                    RefreshScheduler.Start(m_state);
                    GroomingScheduler.Start();

                    m_settingsChanged = OnSettingsChanged;
                    m_remoteSettingsMonitor = RegistrySettings.ManagementService.NotifyOnChange(m_settingsChanged, false);

                    m_inService = true;
                    Logger.InfoEvent(Logger.EventID.MS_STARTED, "The SQLsafe Management Service has started.");
                }
                catch (Exception ex)
                {
                    Logger.FatalEvent(Logger.EventID.MS_STARTUP_FAILURE, "The SQLsafe Management Service could not start.", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops following the registry, closes the server channels, lets the status consumer finish
        /// the status it writes and saves the status queue.
        /// </summary>
        internal void Stop()
        {
            lock (m_syncRoot)
            {
                if (!m_inService)
                    return;
                m_inService = false;
            }

            if (m_remoteSettingsMonitor != null)
            {
                m_remoteSettingsMonitor.Dispose();
                m_remoteSettingsMonitor = null;
            }

            ServiceHelper.UnregisterServerChannel(ServerChannelName);

            PolicyEnumerator.Stop(StopTimeout);
            RefreshScheduler.Stop(StopTimeout);
            GroomingScheduler.Stop(StopTimeout);
            if (m_msgControl != null)
            {
                m_msgControl.Stop();
                if (!m_msgServer.Join(StopTimeout))
                    Logger.Warn("The message server did not stop in time.");
                m_msgControl = null;
            }

            if (m_statusConsumer != null)
            {
                m_statusConsumer.Stop();
                if (!m_statusConsumer.Join(StopTimeout))
                    Logger.Warn("The status consumer did not stop in time.");
                m_statusConsumer = null;
            }

            StatusManager.Shutdown();
            Logger.InfoEvent(Logger.EventID.MS_SHUTDOWN, "The SQLsafe Management Service has stopped.");
        }

        private static void Publish(Type type, string name, string openName)
        {
            RemotingConfiguration.RegisterWellKnownServiceType(type, name, WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterWellKnownServiceType(type, openName, WellKnownObjectMode.Singleton);
        }

        /// <summary>Takes the configuration again from the registry after it changed there.</summary>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            ManagementServiceConfig config = RegistrySettings.ManagementService.ManagementServiceConfig;
            LockExclusive();
            try
            {
                m_config = config;
            }
            finally
            {
                UnlockExclusive();
            }
            config.WriteManagementServiceConfig(true);
            RefreshScheduler.Poll();
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            try
            {
                Stop();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
