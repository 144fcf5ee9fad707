/*
 * Sets up a restore session from RestoreOptions by building an engine configuration around a fresh
 * BackupServiceConfig. The cache size and prefetch factor start from the service's backup cache
 * size, with a fixed fallback when no service config is present. Dispose releases nothing.
 */
using System;
using Archives;
using Defaults;
using Operations;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using static Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;
using Melretro.SQLsafe.Shared.Service;


namespace Restore
{
    internal partial class RestoreSession : RestoreSessionBase, IDisposable
	{
        private readonly EngineOperationConfig m_engineConfig;
        private readonly RestoreOptions m_config;
		private RestoreBlockWriter[] m_writers;
		private BackupArchiveFile[] m_archiveFiles;
		private int m_cacheSize;
		private int m_prefetchFactor;

        protected Sync<bool> syncFlag;

        static Predicate<ISQL_INFO> m_MatchID;

		/// <summary>
		/// Builds a new instance of <see cref="RestoreSession"/>.
		/// </summary>
        /// <param name="config">The restore options.</param>
        public RestoreSession(RestoreOptions config)
		{
            m_config = config;
            m_engineConfig = new EngineOperationConfig(config, new BackupServiceConfig());
			syncFlag = new Sync<bool>();
			// The chained assignment gives both fields the same value. For example, with a null
			// ServiceConfig each becomes 1048576, and otherwise each equals BackupCacheSize.
			m_cacheSize = m_prefetchFactor = m_engineConfig.ServiceConfig != null ? 
				m_engineConfig.ServiceConfig.BackupCacheSize : 1048576;
		}

		public void Dispose()
		{
        }
	}
}
