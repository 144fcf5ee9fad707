/*
 * Holds the backup service's configuration, registry monitor and platform figures (OS version,
 * processor count, RAM in gigabytes) in a single instance that is created when the type is
 * initialized. The private constructor stops other code from creating more instances. Disposal
 * follows the standard pattern with a finalizer.
 */
using System;
using static Melretro.SQLsafe.Shared.RegistrySettings;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Reporting
{
    /// <summary>
    /// Singleton that holds the backup service's configuration, registry monitor and platform information.
    /// </summary>
    internal sealed partial class ConfigProvider : IDisposable
    {
        private IRegistryMonitor m_registryMonitor;
        private BackupServiceConfig m_config;

        private OperatingSystem m_osVersion;
        private int m_processorCount;
        private long m_ramInGigabytes;

        private bool m_serviceStarted;

        private static EventHandler s_configurationUpdated;

        private readonly object m_lock = new object();

        private ConfigProvider ()
        {
        }


        #region *** Disposable  ***

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }


        ~ConfigProvider ()
        {
            Dispose( false );
        }


        #endregion

        private static readonly ConfigProvider s_instance = new ConfigProvider ();
    }
}
