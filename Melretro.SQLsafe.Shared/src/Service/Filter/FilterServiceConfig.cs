/*
 * Holds the filter service's tuning settings: trace levels, status reporting, the management
 * server name, the SQL query timeout and limits on hydrations, driver threads, the decompressed
 * cache and tracked IO. The constructor seeds every field from the Default constants, and the
 * properties read and write the fields without any check. CheckAndCorrect then puts each
 * out-of-range integer back to its default and logs a warning for it. Values set through the
 * properties stay unchecked until CheckAndCorrect runs.
 */
using System;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
    /// <summary>
    /// Settings of the filter service (instant restore driver support), read from and written to the
    /// registry by <see cref="RegistrySettings.FilterService"/>.
    /// </summary>
    [Serializable]
    public sealed class FilterServiceConfig : ServiceConfig
    {
        /// <summary>
        /// These constants serve both as the constructor's initial values and as what
        /// CheckAndCorrect puts back, so changing one changes both.
        /// </summary>
        private const int DefaultProgressStatusInterval = 5;
        private const int DefaultSqlQueryTimeout = 120;
        private const int DefaultMaxActiveHydrations = 1000;
        private const int DefaultNumAsyncDriverThreads = 1;
        private const int DefaultDecompressedCacheSize = 12;
        private const int DefaultActiveIOTrackedByDriver = 40;
        /// <summary>
        /// Zero is a valid count here, because CheckAndCorrect only rejects negative values for the
        /// live IO threads.
        /// </summary>
        private const int DefaultNumLiveIOThreads = 0;

        private int xBladeTraceMode;
        private bool driverTraceEnabled;
        private bool sendStatus;
        private int progressStatusInterval;
        private string managementServer;
        private int sqlQueryTimeout;
        private int maxActiveHydrations;
        private int numAsyncDriverThreads;
        private int decompressedCacheSize;
        private int activeIOTrackedByDriver;
        private int numLiveIOThreads;

        public FilterServiceConfig()
        {
            // StatusCacheDir comes from the base class; this sets it to a relative path ending in
            // a backslash.
            StatusCacheDir = "StatusCache\\FilterService\\";

            // Each initial value lies inside the range CheckAndCorrect enforces, so a new instance
            // passes every check without a warning.
            xBladeTraceMode = 0;
            driverTraceEnabled = false;
            // Starts from the shared initial value, not a local constant; CheckAndCorrect never
            // changes this flag.
            sendStatus = SharedConstants.SendStatusInitial;
            progressStatusInterval = DefaultProgressStatusInterval;
            managementServer = "localhost";
            sqlQueryTimeout = DefaultSqlQueryTimeout;
            maxActiveHydrations = DefaultMaxActiveHydrations;
            numAsyncDriverThreads = DefaultNumAsyncDriverThreads;
            decompressedCacheSize = DefaultDecompressedCacheSize;
            activeIOTrackedByDriver = DefaultActiveIOTrackedByDriver;
            numLiveIOThreads = DefaultNumLiveIOThreads;
        }

        /// <summary>Trace level (0 to 3) of the cross-blade layer, from bits 16 and 17 of the debug flags.</summary>
        public int XBladeTraceMode
        {
            get { return xBladeTraceMode; }
            set { xBladeTraceMode = value; }
        }

        public bool DriverTraceEnabled
        {
            get { return driverTraceEnabled; }
            set { driverTraceEnabled = value; }
        }

        public bool SendStatus
        {
            get { return sendStatus; }
            set { sendStatus = value; }
        }

        /// <summary>Seconds between progress statuses.</summary>
        public int ProgressStatusInterval
        {
            get { return progressStatusInterval; }
            set { progressStatusInterval = value; }
        }

        public string ManagementServer
        {
            // Null or empty reads as localhost, while the field keeps whatever was assigned.
            get { return string.IsNullOrEmpty(managementServer) ? "localhost" : managementServer; }
            set { managementServer = value; }
        }

        public int SqlQueryTimeout
        {
            get { return sqlQueryTimeout; }
            set { sqlQueryTimeout = value; }
        }

        public int MaxActiveHydrations
        {
            get { return maxActiveHydrations; }
            set { maxActiveHydrations = value; }
        }

        public int NumAsyncDriverThreads
        {
            get { return numAsyncDriverThreads; }
            set { numAsyncDriverThreads = value; }
        }

        public int DecompressedCacheSize
        {
            get { return decompressedCacheSize; }
            set { decompressedCacheSize = value; }
        }

        public int ActiveIOTrackedByDriver
        {
            get { return activeIOTrackedByDriver; }
            set { activeIOTrackedByDriver = value; }
        }

        public int NumLiveIOThreads
        {
            get { return numLiveIOThreads; }
            set { numLiveIOThreads = value; }
        }

        /// <summary>
        /// Replaces out-of-range values with their defaults, logging a warning for each.
        /// </summary>
        internal void CheckAndCorrect()
        {
            // The accepted range is 0 to 3 inclusive; for example, 4 or -1 becomes 0.
            if (xBladeTraceMode < 0 || xBladeTraceMode > 3)
            {
                Logger.WarnFormat("Cross-blade trace mode must be between {0} and {1}; using default value {2}.", 0, 3, 0);
                xBladeTraceMode = 0;
            }
            // Zero and negative values become 5 seconds.
            if (progressStatusInterval < 1)
            {
                Logger.WarnFormat("Progress status interval must be at least {0} second; using default value {1}.", 1, DefaultProgressStatusInterval);
                progressStatusInterval = DefaultProgressStatusInterval;
            }
            // Zero passes this check; only negative timeouts fall back to 120.
            if (sqlQueryTimeout < 0)
            {
                Logger.WarnFormat("SQL query timeout must not be negative; using default value {0}.", DefaultSqlQueryTimeout);
                sqlQueryTimeout = DefaultSqlQueryTimeout;
            }
            // Values below 1 become the default; for example, 0 becomes 1000. The next three
            // checks follow the same rule.
            if (maxActiveHydrations < 1)
            {
                Logger.WarnFormat("Maximum active hydrations must be at least {0}; using default value {1}.", 1, DefaultMaxActiveHydrations);
                maxActiveHydrations = DefaultMaxActiveHydrations;
            }
            if (numAsyncDriverThreads < 1)
            {
                Logger.WarnFormat("Number of asynchronous driver threads must be at least {0}; using default value {1}.", 1, DefaultNumAsyncDriverThreads);
                numAsyncDriverThreads = DefaultNumAsyncDriverThreads;
            }
            if (decompressedCacheSize < 1)
            {
                Logger.WarnFormat("Decompressed cache size must be at least {0}; using default value {1}.", 1, DefaultDecompressedCacheSize);
                decompressedCacheSize = DefaultDecompressedCacheSize;
            }
            if (activeIOTrackedByDriver < 1)
            {
                Logger.WarnFormat("Active IO tracked by the driver must be at least {0}; using default value {1}.", 1, DefaultActiveIOTrackedByDriver);
                activeIOTrackedByDriver = DefaultActiveIOTrackedByDriver;
            }
            // Only negative values fall back here, and the default is itself 0.
            if (numLiveIOThreads < 0)
            {
                Logger.WarnFormat("Number of live IO threads must not be negative; using default value {0}.", DefaultNumLiveIOThreads);
                numLiveIOThreads = DefaultNumLiveIOThreads;
            }
        }
    }
}
