/*
 * Installs and runs the management service. The installer host registers it under the shared
 * management service name as an automatically started LocalSystem service. Main hands one
 * ManagementWindowsService to the service control manager, which names it the same way and lets it
 * stop and shut down but not pause.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;

using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Service.Management
{
    public sealed partial class ServiceInstallerHost
    {
        /// <summary>Installs the service to run as LocalSystem and start automatically.</summary>
        private void InitializeComponent()
        {
            m_service_process_installer = new ServiceProcessInstaller();
            m_service_process_installer.Account = ServiceAccount.LocalSystem;
            m_service_process_installer.Password = null;
            m_service_process_installer.Username = null;

            m_service_installer = new ServiceInstaller();
            m_service_installer.ServiceName = SharedConstants.ManagementServiceName;
            m_service_installer.DisplayName = SharedConstants.ManagementServiceName;
            m_service_installer.StartType = ServiceStartMode.Automatic;

            Installers.AddRange(new Installer[] { m_service_process_installer, m_service_installer });
        }
    }

    internal sealed partial class ManagementWindowsService
    {
        /// <summary>Runs the service (under the service control manager, or mono-service).</summary>
        private static void Main(string[] args)
        {
            // ServiceBase.Run blocks until the service control manager stops every service it was
            // given.
            ServiceBase.Run(new ServiceBase[] { new ManagementWindowsService() });
        }

        private void InitializeComponent()
        {
            ServiceName = SharedConstants.ManagementServiceName;
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
            AutoLog = false;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so it is passed on without a cast.
            Logger.FatalCrashDump(Logger.EventApplication.ManagementService, SharedConstants.ManagementServiceName, e.ExceptionObject);
        }
    }
}
