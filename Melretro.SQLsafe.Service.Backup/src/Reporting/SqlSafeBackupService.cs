/*
 * Runs a Windows service whose start and stop are handed to the ConfigProvider singleton. OnStart
 * hooks an unhandled-exception handler and starts the provider, OnStop stops it, and a system
 * shutdown goes through Stop as well. The installer class is marked for installer tools to find,
 * and it disposes its process installer and service installer.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;
using Melretro.SQLsafe.Shared;


namespace Reporting
{
    /// <summary>
    /// This service's primary role is to coordinate local and remote tasks related to SQL backup and restore.
    /// </summary>
    internal sealed partial class BackupService2 : ServiceBase
    {
        internal BackupService2 ()
        {
            // This call is required by the Windows.Forms designer.
            InitializeComponent ();
        }


        protected override void OnStart( string[] args )
        {
            // The handler is hooked before Start, so unhandled exceptions raised during start-up
            // reach it as well.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            var mgr = ConfigProvider.GetInstance ();
            mgr.Start ();
        }


        protected override void OnStop()
        {
            // The thread is named only when it has no name yet, because a thread's name can be set
            // only once.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = @"Shutdown";
            }

            try
            {
                ConfigProvider.GetInstance ().Stop ();
            }
            catch (Exception e)
            {
                // Errors during stop are logged and not rethrown.
                Logger.Error( e );
            }
        }


        protected override void OnShutdown()
        {
            // ServiceBase.Stop runs OnStop, so a system shutdown takes the same stop path.
            this.Stop();
        }
    
    }

    [RunInstaller( true )]
    public sealed partial class ServiceInstallerSetup : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;
    
        public ServiceInstallerSetup ()
        {
            // This call is required by the Designer.
            InitializeComponent ();
        }

        protected override void Dispose( bool disposing )
        {
            try
            {
                if (disposing)
                {
                    if (serviceProcessInstaller != null)
                    {
                        serviceProcessInstaller.Dispose ();
                    }
                    if (serviceInstaller != null)
                    {
                        serviceInstaller.Dispose ();
                    }
                }
            }
            finally
            {
                base.Dispose( disposing );
            }
        }
    }
}
