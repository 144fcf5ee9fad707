using System;
using System.ComponentModel;
using System.ServiceProcess;
using Melretro.SQLsafe.Shared;

namespace Reporting
{
    internal sealed partial class BackupService2
    {
        private IContainer components;

        private void InitializeComponent()
        {
            this.components = new Container();
            this.ServiceName = SharedConstants.BackupServiceName;
            this.CanStop = true;
            this.CanShutdown = true;
            this.CanPauseAndContinue = false;
            this.AutoLog = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>Logs an exception nothing caught; the runtime ends the process after it.</summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception x = e.ExceptionObject as Exception;
            if (x != null)
            {
                Logger.Fatal(string.Format("{0} stopped because of an unhandled error.", SharedConstants.BackupServiceName), x);
            }
            else
            {
                Logger.Fatal(string.Format("{0} stopped because of an unhandled error: {1}", SharedConstants.BackupServiceName, e.ExceptionObject));
            }
        }

        /// <summary>The service process: mono-service (or the Windows service control manager) calls Main.</summary>
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new BackupService2() });
        }
    }

    public sealed partial class ServiceInstallerSetup
    {
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceInstaller.ServiceName = SharedConstants.BackupServiceName;
            this.serviceInstaller.DisplayName = SharedConstants.BackupServiceName;
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceProcessInstaller, this.serviceInstaller });
        }
    }
}
