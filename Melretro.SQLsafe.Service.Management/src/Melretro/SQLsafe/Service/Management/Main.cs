/*
 * Contains the installer class and the Windows service class. The installer lets installation
 * tools register the service. The service forwards start, stop and system shutdown to the shared
 * ServiceCore instance.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;

using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Service.Management
{
    [RunInstaller(true)]
    public sealed partial class ServiceInstallerHost : Installer
    {
        private ServiceProcessInstaller m_service_process_installer;
        private ServiceInstaller m_service_installer;
        public ServiceInstallerHost()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            // The two installers are disposed only on an explicit Dispose. The base class is
            // disposed in finally, so it is released even if disposing an installer throws.
            try
            {
                if (disposing)
                {
                    if (m_service_process_installer != null) m_service_process_installer.Dispose();
                    if (m_service_installer != null) m_service_installer.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    internal sealed partial class ManagementWindowsService : ServiceBase
    {
        internal ManagementWindowsService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // The handler is attached before the core starts, so unhandled exceptions thrown
            // during startup also reach it.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            ServiceCore.Service.Start();
        }

        protected override void OnStop()
        {
            // The name is set only when unnamed, so log entries from shutdown are labelled without
            // overwriting an existing name.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "Shutdown";
            try
            {
                // Exceptions from stopping the core are logged and not rethrown.
                ServiceCore.Service.Stop();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        protected override void OnShutdown()
        {
            // ServiceBase.Stop runs the normal stop path, so a machine shutdown goes through
            // OnStop too.
            Stop();
        }
    }
}
