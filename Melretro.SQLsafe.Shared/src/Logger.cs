using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Ext.EventID;
using log4net.Layout;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Provides a common logging facility for all SQLsafe projects.  
    /// This class is actually a wrapper that is used to configure the underlying log4net logger.
    /// </summary>
    /// <remarks>
    /// See http://logging.apache.org/log4net/ for more information about log4net.
    /// The logger is configured to write debug messages to the log folder below the shared path specified in the registry.
    /// All debug messages will have a prefix indicating the message level.
    /// Info messages are filtered to the event log with their own set of event ids.
    /// The logger is also used to write informational messages to the console for some projects.
    /// </remarks>
    public static partial class Logger {
    	#region Private data

        /// <summary>
        /// Guards the appender reconfiguration in SetDebugMode, including the compare of the stored
        /// settings, so that two callers (for example a registry change notification and a direct
        /// call) cannot tear down and rebuild the file appender at the same time.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Set before any other work in Initialize, so a second call returns null rather than a
        /// LoggingScope. Only the first caller gets a scope that can switch debug logging off
        /// again. The check and the set are not under _lock.
        /// </summary>
        private static volatile bool _initialized;
        /// <summary>
        /// Holds only bits inside DebugFlag.MASK_SERVICE, because SetDebugMode masks the flags
        /// before they reach ConfigureFileAppender. Disabled means every Debug overload returns
        /// without logging.
        /// </summary>
        private static volatile DebugFlag _debug;
        private static volatile int _recycleLimit;
        /// <summary>
        /// Compared and passed on as a long byte count. It only affects the RollingFileAppender,
        /// which is used when _recycleLimit is greater than zero.
        /// </summary>
        private static ByteSize _sizeLimit;    // in bytes
        /// <summary>
        /// When true, every Info, Warn, Error and Fatal call casts _logger to IEventIDLog. This
        /// relies on ConfigureEventLogAppender having replaced _logger with an EventIDLogManager
        /// logger before this flag was set.
        /// </summary>
        private static bool _toEventLog;
        private static string _applicationName;

        private static EventLogAppender _eventLogAppender;
        private static ConsoleAppender _consoleAppender;
        private static FileAppender _fileAppender;
        /// <summary>
        /// Stays null until Initialize runs, and every logging method dereferences it. Any Debug or
        /// Info call made before Initialize therefore throws, unless the debug mode is disabled or
        /// the flag test fails first.
        /// </summary>
        private static ILog _logger;

        private static bool _uniqueFilename = false;

        /// <summary>
        /// These four hold the per-application event ids used by the overloads that take no
        /// EventID. Until Initialize selects a component they keep the generic 100 to 400 values.
        /// </summary>
        private static EventID _infoEvent = EventID.INFO;
        private static EventID _warnEvent = EventID.WARN;
        private static EventID _errorEvent = EventID.ERROR;
        private static EventID _fatalEvent = EventID.FATAL;
        #endregion

        #region EventApplication Enum
        /// <summary>Enum of known SQLsafe applications.</summary>
        public enum EventApplication 
        { 
            Default, BackupService, ManagementService, ManagementConsole, SafeToSQL, CLI, VirtualDatabase, LX, FilterService
        }
        #endregion

        #region EventID Enum
        /// <summary>Enum of all possible Event IDs.</summary>
        public enum EventID
        {
            /// <summary>
            /// Each component owns a block of ids. The first digits name the component (BS 1xxx, MS
            /// 4xxx, MC 7xxx, STS 8xxx, VD 9xxx, LX 10xxx, FS 11xxx), and the level adds 100, 200,
            /// 300 or 400 within the block. For example, MS_ERROR is 4000 + 300 = 4300. A new
            /// component should follow the same layout so the ids stay distinct.
            /// </summary>
            INFO = 100,
            WARN = 200,
            ERROR = 300,
            FATAL = 400,

            BS_STARTED = 1000,
            BS_SHUTDOWN = 1001,
            BS_STARTUP_FAILURE = 1002,
            BS_RECONFIG = 1003,

            BS_INFO = 1100,
            BS_WARN = 1200,
            BS_ERROR = 1300,
            BS_FATAL = 1400,

            BS_BACKUP_STARTED = 2000,
            BS_BACKUP_SUCCESS = 2001,
            BS_BACKUP_FAILED = 2002,

            BS_RESTORE_STARTED = 3000,
            BS_RESTORE_SUCCESS = 3001,
            BS_RESTORE_FAILED = 3002,

            MS_STARTED = 4000,
            MS_SHUTDOWN = 4001,
            MS_STARTUP_FAILURE = 4002,
            MS_RECONFIG = 4003,
            MS_MAINTENANCE = 4004,
            MS_GROOM = 4005,

            MS_INFO = 4100,
            MS_WARN = 4200,
            MS_ERROR = 4300,
            MS_FATAL = 4400,
            MS_ALERT = 4500,

            MC_STARTED = 7000,
            MC_SHUTDOWN = 7001,
            MC_STARTUP_FAILURE = 7002,
            MC_RECONFIG = 7003,

            MC_INFO = 7100,
            MC_WARN = 7200,
            MC_ERROR = 7300,
            MC_FATAL = 7400,

            STS_INFO = 8100,
            STS_WARN = 8200,
            STS_ERROR = 8300,
            STS_FATAL = 8400,

            VD_INFO = 9100,
            VD_WARN = 9200,
            VD_ERROR = 9300,
            VD_FATAL = 9400,

            LX_INFO = 10100,
            LX_WARN = 10200,
            LX_ERROR = 10300,
            LX_FATAL = 10400,

            /// <summary>
            /// FS lifecycle ids start at 11001, not 11000 like the other components, so they sit
            /// one above the pattern. These values reach the event log as written, so they should
            /// not be renumbered.
            /// </summary>
            FS_STARTED = 11001,
            FS_SHUTDOWN = 11002,
            FS_STARTUP_FAILURE = 11003,
            FS_RECONFIG = 11004,

            FS_INFO = 11100,
            FS_WARN = 11200,
            FS_ERROR = 11300,
            FS_FATAL = 11400
        }
        #endregion

        /// <summary>
        /// Returns whether a unique filename should be created for this log instance.
        /// Include a timestamp and process id in the log file name.
        /// </summary>
        public static bool UniqueFilename
        {
			get { 
				return _uniqueFilename; 
			}
			set { 
				_uniqueFilename = value; 
			}
		}

        /// <summary>
        /// Configures the debugging and logging settings.
        /// </summary>
        /// <param name="flags">The flags specifying which debugging settings should be enabled</param>
        /// <param name="recycleLimit">The number of files to keep in the logfile rolling set.  Zero disables file recycling</param>
        /// <param name="sizeLimit">The size limit of each file in the logfile rolling set.  This parameter is ignored when recycling is disabled</param>
        public static void SetDebugMode(DebugFlag flags, int recycleLimit, ByteSize sizeLimit)
        {
        	lock (_lock ) {
				// Bits outside MASK_SERVICE are dropped before the compare. A change in only those
				// bits therefore never triggers a reconfiguration.
				flags &= DebugFlag.MASK_SERVICE;
				// The file appender is rebuilt only when the flags, recycle limit or size limit
				// actually differ. This keeps repeated registry notifications with the same values
				// from closing and reopening the log file.
				if (flags != _debug || _recycleLimit != recycleLimit || (long)_sizeLimit != (long)sizeLimit) {
					ConfigureFileAppender(flags, recycleLimit, sizeLimit);

					// The environment dump and the callback run only when debugging ends up
					// enabled. Switching to Disabled just closes the file appender.
					if (flags != DebugFlag.Disabled) {
						// log debugging information that should always be available...
						LogDebuggingInformation();
						// This runs while _lock is held. A callback that calls SetDebugMode again
						// re-enters the same lock on the same thread, and a callback that waits on
						// another thread which calls SetDebugMode would deadlock.
						if (EnabledCallback != null)
							EnabledCallback ();
					}
				}
			}
        }

        /// <summary>Checks if all specified <see cref="DebugFlag" />s are enabled/set.</summary>
        /// <param name="flags">One or more <see cref="DebugFlag" />s</param>
        public static bool IsEnabled( DebugFlag flags )
        {
        	// All requested bits must be set. If flags is Disabled (zero), this is always true, so
        	// Debug(DebugFlag.Disabled, ...) logs even when debugging is off.
        	var isEnabled = ( _debug & flags ) == flags;
            return isEnabled;
        }

        /// <summary>Checks if any specified <see cref="DebugFlag" />s are enabled/set.</summary>
        /// <param name="flag1">1st <see cref="DebugFlag" /> to check</param>
        /// <param name="flag2">2nd <see cref="DebugFlag" /> to check</param>
        public static bool IsEnabled( DebugFlag flag1, DebugFlag flag2 )
        {
        	// True if either flag is fully set. As in the single-flag overload, passing a zero
        	// flag always yields true.
        	var isEnabled = ( ( _debug & flag1 ) == flag1 ) || ( ( _debug & flag2) == flag2 );
            return isEnabled;
        }

        /// <summary>Checks if any specified <see cref="DebugFlag" />s are enabled/set.</summary>
        /// <param name="flags">One or more <see cref="DebugFlag" />s</param>
        public static bool IsEnabled( params DebugFlag[] flags )
        {
        	// An empty array returns false. A zero element returns true whatever _debug holds.
        	for( int i = 0; i < flags.Length; i++ ) {
				if ((_debug & flags[i]) == flags[i])
					return true;
            }
            return false;
        }

        /// <summary>
        /// Called when Debugging has been enabled from CLI
        /// </summary>
        public static LoggerCallback EnabledCallback { get; set; }

        /// <summary>
        /// Configures logging for the application.
        /// </summary>
        /// <remarks>Initialize() is idempotent: the first call does the initialization, the rest just return.</remarks>
        public static IDisposable Initialize(EventApplication application, string applicationName, bool toEventLog, 
            bool toConsole,bool monitorRegistry)
        {
            // Validates the name before the _initialized check, so even a repeated call with an
            // empty name throws.
            ArgumentHelper.AssertNotNullOrEmpty(applicationName, "applicationName");

            // Later calls return null without changing anything: not the event ids, not the
            // appenders and not the registry monitor. Callers must not assume they get a scope to
            // dispose.
            if ( _initialized ) {
				return null;
			}
				
			_initialized = true;

            switch (application)
            {
                case EventApplication.BackupService:
                    _infoEvent = EventID.BS_INFO;
                    _warnEvent = EventID.BS_WARN;
                    _errorEvent = EventID.BS_ERROR;
                    _fatalEvent = EventID.BS_FATAL;
                    break;
                case EventApplication.ManagementService:
                    _infoEvent = EventID.MS_INFO;
                    _warnEvent = EventID.MS_WARN;
                    _errorEvent = EventID.MS_ERROR;
                    _fatalEvent = EventID.MS_FATAL;
                    break;
                case EventApplication.ManagementConsole:
                    _infoEvent = EventID.MC_INFO;
                    _warnEvent = EventID.MC_WARN;
                    _errorEvent = EventID.MC_ERROR;
                    _fatalEvent = EventID.MC_FATAL;
                    break;
                case EventApplication.SafeToSQL:
                    _infoEvent = EventID.STS_INFO;
                    _warnEvent = EventID.STS_WARN;
                    _errorEvent = EventID.STS_ERROR;
                    _fatalEvent = EventID.STS_FATAL;
                    break;
                case EventApplication.VirtualDatabase:
                    _infoEvent = EventID.VD_INFO;
                    _warnEvent = EventID.VD_WARN;
                    _errorEvent = EventID.VD_ERROR;
                    _fatalEvent = EventID.VD_FATAL;
                    break;
                case EventApplication.LX:
                    _infoEvent = EventID.LX_INFO;
                    _warnEvent = EventID.LX_WARN;
                    _errorEvent = EventID.LX_ERROR;
                    _fatalEvent = EventID.LX_FATAL;
                    break;
                case EventApplication.FilterService:
                    _infoEvent = EventID.FS_INFO;
                    _warnEvent = EventID.FS_WARN;
                    _errorEvent = EventID.FS_ERROR;
                    _fatalEvent = EventID.FS_FATAL;
                    break;
                // CLI has no case of its own, so it falls through to default and uses the generic
                // 100 to 400 ids.
                case EventApplication.Default:
                default:
                    _infoEvent = EventID.INFO;
                    _warnEvent = EventID.WARN;
                    _errorEvent = EventID.ERROR;
                    _fatalEvent = EventID.FATAL;
                    break;
            }
                
            _applicationName = applicationName;
            // This plain logger is replaced in ConfigureEventLogAppender when toEventLog is true.
            // With toEventLog false it stays a plain ILog, which is fine because _toEventLog is
            // then false and no cast to IEventIDLog happens.
            _logger = LogManager.GetLogger(applicationName);

            ConfigureEventLogAppender(toEventLog, toConsole );

            // The subscription is made once per process and is only ever set here.
            if (monitorRegistry && _monitorToken == null)
                _monitorToken = RegistrySettings.NotifyOnChange(_registryChanged, false);
						
			// Disposing the scope switches debug logging to Disabled and closes the file appender,
			// while keeping the last recycle and size limits.
			return new LoggingScope (_logger);
        }

        public static void FatalCrashDump (EventApplication application, string applicationName, 
            object exceptionObject)
        {
            // GetEntryAssembly can be null when the process was started from unmanaged code, and
            // the name lookup would then throw inside the crash path.
            string exeName = Assembly.GetEntryAssembly().GetName().Name;
            Version exeVersion = Assembly.GetEntryAssembly().GetName().Version;

            string sharedPath = RegistrySettings.SharedPath;
            string dumpPath = Path.Combine(sharedPath, "Log" + 
               string.Format(@"\{0}_{1}_{2}.dmp", exeName, exeVersion, DateTime.Now.ToString("yyyyMMddHHmmss")));
            // Both branches initialise logging with the event log on, so the fatal message reaches
            // the event log even if the process never called Initialize. They differ only in the
            // wording of the message.
            if (NativeDumpMethods.WriteDump(dumpPath, DumpType.WithFullMemory))
			{
				if (!_initialized)
					Initialize(application, applicationName, /*toEventLog*/ true, /*toConsole*/ false, /*monitorRegistry*/ false);
				// Passes _fatalEvent, which holds the component id chosen by whichever Initialize
				// call ran first. That may not be the application passed in here.
				FatalEventFormat(_fatalEvent, "An unrecoverable error has occured in the {0}.  A memory dump was written to {1}.\nDiagnostic information follows.\n{2}",
                    applicationName, dumpPath, exceptionObject);
			} else { 
				if (!_initialized)
					Initialize(application, applicationName, /*toEventLog*/ true, /*toConsole*/ false, /*monitorRegistry*/ false);
				FatalEventFormat(_fatalEvent, "An unrecoverable error has occured in the {0}.  A memory dump could not be written to {1}.\nDiagnostic information follows.\n{2}",
                    applicationName, dumpPath, exceptionObject);
			}
        }

        public delegate void LoggerCallback();

        /// <summary>Configure the logger to include the EventLog and/or Console.</summary>
        private static void ConfigureEventLogAppender(bool toEventLog, bool toConsole)
        {
            if (toEventLog)
            {
                // The event log appender is created and registered with log4net only once. Later
                // calls only change _toEventLog.
                if (_eventLogAppender == null)
                {
                    _eventLogAppender = new EventLogAppender();
                    StringBuilder pattern = new StringBuilder();
                    pattern.Append(_applicationName);
                    pattern.Append(" version ");
                    // The layout uses the version of this shared assembly, not of the executable,
                    // and fixes it into the pattern text when the appender is first built.
                    pattern.Append(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    pattern.Append(": %newline"); pattern.Append("%message");
                    _eventLogAppender.Layout = new PatternLayout(pattern.ToString());
                    _eventLogAppender.ApplicationName = _applicationName;
                    _eventLogAppender.Threshold = log4net.Core.Level.Info;  // all messages at Info level and above
                    _eventLogAppender.ActivateOptions();
                    // BasicConfigurator.Configure adds the appender to the root logger, so every
                    // logger in the process, not only this one, writes Info and above to the event
                    // log.
                    log4net.Config.BasicConfigurator.Configure(_eventLogAppender);

                    // Swapped for an EventIDLogManager logger so the Info, Warn, Error and Fatal
                    // methods can cast it to IEventIDLog and attach event ids.
                    _logger = EventIDLogManager.GetLogger(_applicationName);
                }
                _toEventLog = true;
            }
            else
            {
                _toEventLog = false;
            }

            if (toConsole)
            {
                if (_consoleAppender == null)
                {
                    _consoleAppender = new ConsoleAppender();
                    _consoleAppender.Layout = new PatternLayout("%message");
                    _consoleAppender.Target = ConsoleAppender.ConsoleOut;
                }
                // Threshold, ActivateOptions and Configure run on every call, not only the first.
                // If Initialize were run a second time with toConsole true, this would add the
                // same console appender to the root again and each message would be printed twice.
                _consoleAppender.Threshold = log4net.Core.Level.Info;   // all messages at Info level and above
                _consoleAppender.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(_consoleAppender);
            }
        }

        /// <summary>Configure the rolling file appender with new settings.</summary>
        private static void ConfigureFileAppender(DebugFlag flags, int recycleLimit, ByteSize sizeLimit)
        {
            // The previous appender is detached from the root and closed before a new one is
            // created, so only one file appender is attached at a time. Closing writes the session
            // footer.
            if (_fileAppender != null)
            {
                ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(_fileAppender);
                _fileAppender.Close();
                _fileAppender = null;
            }

            // Any service debug bit opens a file. With no bits set, only the stored settings
            // change, so Debug calls stop and no file is opened.
            if( ( flags & DebugFlag.MASK_SERVICE ) != 0 ) {
				string appName = Assembly.GetEntryAssembly().GetName().Name;
				Version exeVersion = Assembly.GetEntryAssembly().GetName().Version;
				
				string dir = Path.Combine( RegistrySettings.SharedPath, "Log" );
				var path = new StringBuilder( dir );
				// A unique name includes a timestamp and the process id, for example
				// App_20240101120000_4321.log. Otherwise every process of the same executable
				// shares App.log.
				if (_uniqueFilename) {
					path.AppendFormat(@"\{0}_{1}_{2}.log", appName, DateTime.Now.ToString("yyyyMMddHHmmss"), Process.GetCurrentProcess().Id);
				}
				else {
					path.AppendFormat(@"\{0}.log", appName);
				}

				// With recycling on, each session starts a fresh file because AppendToFile is
				// false, and it rolls by size, keeping recycleLimit backups. With recycling off,
				// the single file grows without a limit across sessions.
				if( recycleLimit > 0 ) {
					// enable logfile recycling
					_fileAppender = new RollingFileAppender();
					( (RollingFileAppender)_fileAppender ).MaxSizeRollBackups = recycleLimit;
					( (RollingFileAppender)_fileAppender ).MaxFileSize = (long)sizeLimit;
					( (RollingFileAppender)_fileAppender ).RollingStyle = RollingFileAppender.RollingMode.Size;
					( (RollingFileAppender)_fileAppender ).AppendToFile = false;
				} else {
					// disable logfile recycling
					_fileAppender = new FileAppender();
					// This branch is reached only when recycleLimit is zero or less, so a negative
					// limit also disables recycling.
					_fileAppender.AppendToFile = true;
				}
				_fileAppender.File = path.ToString();
				
				_fileAppender.Threshold = log4net.Core.Level.Debug;     // all messages at Debug level and above
				_fileAppender.Layout = 
					new SessionPatternLayout(
						"%date{yyyy-MM-dd HH:mm:ss.ff} %-40thread \t|%-1.1level| %message%newline",
						string.Format("{2}********** Logging of {0} version {1} starting %datetime **********{2}",
						appName, exeVersion, Environment.NewLine), 
						string.Format("{2}********** Logging of {0} version {1} stopping %datetime **********{2}",
						appName, exeVersion, Environment.NewLine));
				// ActivateOptions has to run after File, Layout and Threshold are set, because
				// log4net opens the file and applies these options at that point.
				_fileAppender.ActivateOptions();
				log4net.Config.BasicConfigurator.Configure(_fileAppender);

				// The new settings are stored only after the appender is active. SetDebugMode
				// compares against these values to decide whether to rebuild next time.
				_debug = flags;
				_recycleLimit = recycleLimit;
				_sizeLimit = sizeLimit;
			} else {
				_debug = flags;
				_recycleLimit = recycleLimit;
				_sizeLimit = sizeLimit;
			}
        }

        /// <summary>
        /// Returns the event log category for the supplied eventId.
        /// </summary>
        /// <param name="eventId">The log4net Event ID.</param>
        /// <returns>A 16-bit Event Category used by the Windows EventLog.</returns>
        private static Int16 Log4NetEventID(EventID eventId)
        {
            // The value returned is an event log category. Category numbers follow OperationKind,
            // starting at Operational = 1, which matches the literal 1 that the overloads without
            // an event id pass.
            switch (eventId)
            {
                // common operational event ids
                case EventID.BS_INFO:
                case EventID.BS_WARN:
                case EventID.BS_ERROR:
                case EventID.BS_FATAL:
                case EventID.MS_INFO:
                case EventID.MS_WARN:
                case EventID.MS_ERROR:
                case EventID.MS_FATAL:
                case EventID.MC_INFO:
                case EventID.MC_WARN:
                case EventID.MC_ERROR:
                case EventID.MC_FATAL:
                case EventID.STS_INFO:
                case EventID.STS_WARN:
                case EventID.STS_ERROR:
                case EventID.STS_FATAL:
                case EventID.VD_INFO:
                case EventID.VD_WARN:
                case EventID.VD_ERROR:
                case EventID.VD_FATAL:
                case EventID.LX_INFO:
                case EventID.LX_WARN:
                case EventID.LX_ERROR:
                case EventID.LX_FATAL:
                case EventID.FS_INFO:
                case EventID.FS_WARN:
                case EventID.FS_ERROR:
                case EventID.FS_FATAL:
                    return (Int16)OperationKind.Operational;

                // backup app backup event ids
                case EventID.BS_BACKUP_STARTED:
                case EventID.BS_BACKUP_SUCCESS:
                case EventID.BS_BACKUP_FAILED:
                    return (Int16)OperationKind.Backup;

                // backup app restore event ids
                case EventID.BS_RESTORE_STARTED:
                case EventID.BS_RESTORE_SUCCESS:
                case EventID.BS_RESTORE_FAILED:
                    return (Int16)OperationKind.Restore;

                // startup event ids
                case EventID.BS_STARTED:
                // FS_STARTED, FS_SHUTDOWN and the startup and shutdown ids of the other components
                // have no case here, so they fall to the Operational category.
                case EventID.BS_STARTUP_FAILURE:
                case EventID.MS_STARTED:
                case EventID.MS_STARTUP_FAILURE:
                case EventID.MC_STARTED:
                case EventID.MC_STARTUP_FAILURE:
                    return (Int16)OperationKind.Startup;

                // shutdown event ids
                case EventID.BS_SHUTDOWN:
                case EventID.MS_SHUTDOWN:
                case EventID.MC_SHUTDOWN:
                    return (Int16)OperationKind.Shutdown;

                default:
                    break;
            }

            // default category
            return (Int16)OperationKind.Operational;     
        }

        /// <summary>
        /// Pretty print a size as a simple number of bytes.
        /// </summary>
        /// <param name="sizeInBytes">The number of bytes.</param>
        /// <returns>
        /// The number of bytes including measurement type.
        /// </returns>
        private static String BytesWithSuffix(UInt64 sizeInBytes)
        {
            // Formats with two decimals and a unit symbol, for example about "2.00 GB" for
            // 2147483648 bytes, depending on how ByteSize scales the value.
            return new ByteSize(sizeInBytes).ToString("#,0.00", ByteSizeStringSuffix.Symbol, true);
        }

        /// <summary>Logs the system environment to the debug file.</summary>
        private static void LogDebuggingInformation()
        {
            SystemMetrics metrics = SystemMetrics.Current;
            Version vdiVersion = SqlServerHelper.GetSqlVDIVersion();
            // Called from SetDebugMode after the file appender is set up, so these lines open each
            // debug session in the log file.
            DebugFormat("{0} {1} ({2}); CLR {3}; SQLVDI {4}", _applicationName,
                metrics.ApplicationVersion,
                metrics.CLR.Is32Bit ? "32-bit" : metrics.CLR.Is64Bit ? "64-bit" : "?-bit",
                metrics.CLR.Version,
                vdiVersion);

            DebugFormat("Microsoft {0} [{1}.{2}.{3}: {4}]", 
                WindowsVersion.Name + " " + WindowsVersion.Edition + " (" + metrics.OperatingSystem.Architecture.Replace("AMD64", "x64") + ")",
                WindowsVersion.Version.Major, WindowsVersion.Version.Minor, WindowsVersion.Version.Build,
                string.IsNullOrEmpty(WindowsVersion.ServicePack) ? "RTM" : WindowsVersion.ServicePack);

            switch (metrics.OperatingSystem.ClusterState)
            {
                case ClusterState.NotInstalled:
                    Logger.Debug("Windows Clustering is not installed.");
                    break;

                case ClusterState.NotConfigured:
                    Logger.Debug("Windows Clustering is installed but not configured.");
                    break;

                case ClusterState.NotRunning:
                    Logger.Debug("Windows Clustering is installed but not running.");
                    break;

                case ClusterState.Running:
                    Logger.Debug("Windows Clustering is installed and running.");
                    break;

                default:
                    Logger.Debug("Windows Clustering configuration is not known.");
                    break;
            }

            // Trim is called on Manufacturer and Model with no null check. A WMI result without
            // them would throw out of SetDebugMode while the lock is held.
            SystemInfo baseBoard = WmiHelper.GetSystemInfo();
            DebugFormat("System Manufacturer: {0}, System Model: {1}.", 
                baseBoard.Manufacturer.Trim(), baseBoard.Model.Trim());

            DebugFormat("Processor: {0}",
                        baseBoard.CPU);
            DebugFormat("{0} logical processors, {1} (Level {2}, Revision {3}).",
                System.Environment.ProcessorCount,
                System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"),
                System.Environment.GetEnvironmentVariable("PROCESSOR_LEVEL"),
                System.Environment.GetEnvironmentVariable("PROCESSOR_REVISION"));

            // The ratio is available divided by total as a float, shown with the 0% format, so 2
            // GB free of 8 GB prints "25%". A total of zero gives NaN or Infinity rather than an
            // exception.
            DebugFormat("{1} physical memory, {0} free ({2:0%}).", BytesWithSuffix(metrics.OperatingSystem.MemPhysicalAvailable), BytesWithSuffix(metrics.OperatingSystem.MemPhysicalTotal), metrics.OperatingSystem.MemPhysicalAvailable * 1.0f / metrics.OperatingSystem.MemPhysicalTotal);
            DebugFormat("{1} page file, {0} free ({2:0%}).", BytesWithSuffix(metrics.OperatingSystem.MemPageFileAvailable), BytesWithSuffix(metrics.OperatingSystem.MemPageFileTotal), metrics.OperatingSystem.MemPageFileAvailable * 1.0f / metrics.OperatingSystem.MemPageFileTotal);
            DebugFormat("{1} virtual memory, {0} free ({2:0%}).", BytesWithSuffix(metrics.OperatingSystem.MemVirtualAvailable), BytesWithSuffix(metrics.OperatingSystem.MemVirtualTotal), metrics.OperatingSystem.MemVirtualAvailable * 1.0f / metrics.OperatingSystem.MemVirtualTotal);

            DebugFormat("Running on {0} as {1}\\{2} (PID {3})", metrics.MachineName, metrics.Process.UserDomainName, metrics.Process.UserName, metrics.Process.Id);

            // The local time is taken from the application's time zone. The name shown is the
            // daylight or standard name depending on whether daylight saving is in effect at the
            // timestamp.
            DebugFormat("System time is {0} {1} ({2}); {3} {4} (UTC)", metrics.ApplicationTimeZone.ToLocalTime(metrics.TimeStamp).ToShortDateString(), metrics.ApplicationTimeZone.ToLocalTime(metrics.TimeStamp).ToShortTimeString(), metrics.ApplicationTimeZone.IsDaylightSavingTime(metrics.TimeStamp) ? metrics.ApplicationTimeZone.DaylightName : metrics.ApplicationTimeZone.StandardName, metrics.TimeStamp.ToShortDateString(), metrics.TimeStamp.ToShortTimeString());
        }

        /// <summary>
        /// Performs any cleanup actions (such as closing file handles).
        /// </summary>
        public static void Close() {
        }

        #region Main functions
        /// <summary>Log a debugging message, if any of the specified debugging options is enabled.</summary>
        public static void Debug(DebugFlag mode, string message) {
            // Goes through IsEnabled, so a mode of Disabled (zero) counts as enabled and this logs
            // even when debugging is off.
            if (IsEnabled(mode))
                _logger.Debug(message);
        }

        /// <summary>Log a debugging message.</summary>
        public static void Debug(string message) {
            // Logs whenever any debug bit is set, whatever the mode.
            if (_debug != DebugFlag.Disabled)
                _logger.Debug(message);
        }

        /// <summary>Log an exception as part of a debugging message, if any of the specified debugging options is enabled.</summary>
        public static void Debug(DebugFlag mode, Exception e) {
            if (IsEnabled(mode))
                _logger.Debug(e.Message, e);
        }

        /// <summary>Log an exception as part of a debugging message.</summary>
        public static void Debug(Exception e) {
            if (_debug != DebugFlag.Disabled)
                _logger.Debug(e.Message, e);
        }

        /// <summary>Log a debugging message with an exception, if any of the specified debugging options is enabled.</summary>
        public static void Debug(DebugFlag mode, string message, Exception e) {
            if (IsEnabled(mode))
                _logger.Debug(message, e);
        }

        /// <summary>Log a debugging message with an exception.</summary>
        public static void Debug(string message, Exception e) {
            if (_debug != DebugFlag.Disabled)
                _logger.Debug(message, e);
        }

        /// <summary>Formats and logs a debugging message, if any of the specified debugging options is enabled.</summary>
        public static void DebugFormat(DebugFlag mode, string format, params object[] args) {
            if (IsEnabled(mode))
                _logger.DebugFormat(format, args);
        }

        /// <summary>Formats and logs a debugging message.</summary>
        public static void DebugFormat(string format, params object[] args) {
            if (_debug != DebugFlag.Disabled)
                _logger.DebugFormat(format, args);
        }

        /// <summary>Log an informational message.</summary>
        public static void Info(string message) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Info((int)_infoEvent, /*category*/ 1, message);
            else
                _logger.Info(message);
        }

        /// <summary>Log an exception as part of an informational message.</summary>
        public static void Info(Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Info((int)_infoEvent, /*category*/ 1, e.Message, e);
            else
                _logger.Info(e.Message, e);
        }

        /// <summary>Log an informational message with an exception.</summary>
        public static void Info(string message, Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Info((int)_infoEvent, /*category*/ 1, message, e);
            else
                _logger.Info(message, e);
        }

        /// <summary>Formats and logs an informational message.</summary>
        public static void InfoFormat(string format, params object[] args) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Info((int)_infoEvent, /*category*/ 1, string.Format(format, args));
            else
                _logger.InfoFormat(format, args);
        }

        /// <summary>Logs an informational message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="message">The text of the message to go with the event.</param>
        public static void InfoEvent(EventID eventId, string message) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Info((int)eventId, Log4NetEventID(eventId), message);
            else
                _logger.Info(message);
        }

        /// <summary>Logs an exception as part of an informational message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="message">The text of the message to go with the event.</param>
        public static void InfoEvent(EventID eventId, string message, Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Info((int)eventId, Log4NetEventID(eventId), message, e);
            else
                _logger.Info(message, e);
        }

        /// <summary>Formats and logs an informational message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="format">A composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void InfoEventFormat(EventID eventId, string format, params object[] args) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Info((int)eventId, Log4NetEventID(eventId), string.Format(format, args));
            else
                _logger.InfoFormat(format,args);
        }

        /// <summary>Log a warning message.</summary>
        public static void Warn(string message) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Warn((int)_warnEvent, /*category*/ 1, message);
            else
                _logger.Warn(message);
        }

        /// <summary>Log an exception as part of a warning message.</summary>
        public static void Warn(Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Warn((int)_warnEvent, /*category*/ 1, e.Message, e);
            else
                _logger.Warn(e.Message, e);
        }

        /// <summary>Log a warning message with an exception.</summary>
        public static void Warn(string message, Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Warn((int)_warnEvent, /*category*/ 1, message, e);
            else
                _logger.Warn(message, e);
        }

        /// <summary>Formats and logs a warning message.</summary>
        public static void WarnFormat(string format, params object[] args) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Warn((int)_warnEvent, /*category*/ 1, string.Format(format, args));
            else
                _logger.WarnFormat(format, args);
        }

        /// <summary>Logs a warning message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="message">The text of the message to go with the event.</param>
        public static void WarnEvent(EventID eventId, string message) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Warn((int)eventId, Log4NetEventID(eventId), message);
            else
                _logger.Warn(message);
        }

        /// <summary>Logs an exception as part of a warning message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="message">The text of the message to go with the event.</param>
        public static void WarnEvent(EventID eventId, string message, Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Warn((int)eventId, Log4NetEventID(eventId), message, e);
            else
                _logger.Warn(message, e);
        }

        /// <summary>Formats and logs a warning message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="format">A composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void WarnEventFormat(EventID eventId, string format, params object[] args) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Warn((int)eventId, Log4NetEventID(eventId), string.Format(format, args));
            else
                _logger.WarnFormat(format, args);
        }

        /// <summary>Log an error message.</summary>
        public static void Error(string message) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Error((int)_errorEvent, /*category*/ 1, message);
            else
                _logger.Error(message);
        }

        /// <summary>Log an exception as part of an error message.</summary>
        public static void Error(Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Error((int)_errorEvent, /*category*/ 1, e.Message, e);
            else
                _logger.Error(e.Message, e);
        }

        /// <summary>Log an error message with an exception.</summary>
        public static void Error(string message, Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Error((int)_errorEvent, /*category*/ 1, message, e);
            else
                _logger.Error(message, e);
        }

        /// <summary>Formats and logs an error message.</summary>
        public static void ErrorFormat(string format, params object[] args) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Error((int)_errorEvent, /*category*/ 1, string.Format(format, args));
            else
                _logger.ErrorFormat(format, args);
        }

        /// <summary>Logs an error message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="message">The text of the message to go with the event.</param>
        public static void ErrorEvent(EventID eventId, string message) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Error((int)eventId, Log4NetEventID(eventId), message);
            else
                _logger.Error(message);
        }

        /// <summary>Logs an exception as part of an error message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="message">The text of the message to go with the event.</param>
        public static void ErrorEvent(EventID eventId, string message, Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Error((int)eventId, Log4NetEventID(eventId), message, e);
            else
                _logger.Error(message, e);
        }

        /// <summary>Formats and logs a error message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="format">A composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void ErrorEventFormat(EventID eventId, string format, params object[] args) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Error((int)eventId, Log4NetEventID(eventId), string.Format(format, args));
            else
                _logger.ErrorFormat(format, args);
        }

        /// <summary>Log a fatal error message.</summary>
        public static void Fatal(string message) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Fatal((int)_fatalEvent, /*category*/ 1, message);
            else
                _logger.Fatal(message);
        }

        /// <summary>Log an exception as part of a fatal error message.</summary>
        public static void Fatal(Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Fatal((int)_fatalEvent, /*category*/ 1, e.Message, e);
            else
                _logger.Fatal(e.Message, e);
        }

        /// <summary>Log a fatal error message with an exception.</summary>
        public static void Fatal(string message, Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Fatal((int)_fatalEvent, /*category*/ 1, message, e);
            else
                _logger.Fatal(message, e);
        }

        /// <summary>Formats and logs an fatal error message.</summary>
        public static void FatalFormat(string format, params object[] args) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Fatal((int)_fatalEvent, /*category*/ 1, string.Format(format, args));
            else
                _logger.FatalFormat(format, args);
        }

        /// <summary>Logs a fatal error message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="message">The text of the message to go with the event.</param>
        public static void FatalEvent(EventID eventId, string message) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Fatal((int)eventId, Log4NetEventID(eventId), message);
            else
                _logger.Fatal(message);
        }

        /// <summary>Logs an exception as part of a fatal eror message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="message">The text of the message to go with the event.</param>
        public static void FatalEvent(EventID eventId, string message, Exception e) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Fatal((int)eventId, Log4NetEventID(eventId), message, e);
            else
                _logger.Fatal(message, e);
        }

        /// <summary>Formats and logs a fatal message.</summary>
        /// <param name="eventId">The SQLsafe event id to associate with this message.</param>
        /// <param name="format">A composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void FatalEventFormat(EventID eventId, string format, params object[] args) {
            if (_toEventLog)
                ((IEventIDLog)_logger).Fatal((int)eventId, Log4NetEventID(eventId), string.Format(format, args));
            else
                _logger.FatalFormat(format,args);
        }
        #endregion

        #region Private stuff
        private sealed partial class NativeDumpMethods {
            /// <summary>
            /// These fields and structs are not read in this part of the class. WriteDump, which
            /// produces the dump file, is defined elsewhere in this partial class.
            /// </summary>
            internal struct DumpContext {
                public string Filename;
                public DumpType Options;
            }
            internal struct ThreadState2 {
                public Int32 Thread;
                public IntPtr Handle;
                public bool Success;
            }

            /// <summary>
            /// SetLastError keeps the Win32 error code available through Marshal.GetLastWin32Error
            /// after a failed dump write.
            /// </summary>
            [DllImport("DbgHelp.dll", SetLastError = true)]
            private static extern bool MiniDumpWriteDump(
                IntPtr hProcess,
                Int32 ProcessId,
                IntPtr hFile,
                DumpType DumpType,
                IntPtr ExceptionParam,
                IntPtr UserStreamParam,
                IntPtr CallbackParam);

            [DllImport("kernel32.dll")]
            static extern int GetCurrentThreadId();

            private volatile Int32 _thread;

            private DumpContext _context;
            private ThreadState2 _result;

            public NativeDumpMethods() {
            }
        }
        
        private enum OperationKind
        {
            /// <summary>
            /// Starts at 1 so the numbers line up with the event log categories. The order must not
            /// change, because the values are written as category numbers.
            /// </summary>
            Operational = 1, Backup, Restore, Startup, Shutdown
        }
        
        /// <summary>
        /// These flags can be combined. FatalCrashDump uses WithFullMemory, which makes the dump
        /// about as large as the process memory.
        /// </summary>
        private enum DumpType {
            // From dbghelp.h:
            Normal                         = (0x00000000),
            WithDataSegs                   = (0x00000001),
            WithFullMemory                 = (0x00000002),
            WithHandleData                 = (0x00000004),
            FilterMemory                   = (0x00000008),
            ScanMemory                     = (0x00000010),
            WithUnloadedModules            = (0x00000020),
            WithIndirectlyReferencedMemory = (0x00000040),
            FilterModulePaths              = (0x00000080),
            WithProcessThreadData          = (0x00000100),
            WithPrivateReadWriteMemory     = (0x00000200),
            WithoutOptionalData            = (0x00000400),
            WithFullMemoryInfo             = (0x00000800),
            WithThreadInfo                 = (0x00001000),
            WithCodeSegs                   = (0x00002000),
            WithoutAuxiliaryState          = (0x00004000),
            WithFullAuxiliaryState         = (0x00008000),
        }

        private sealed class LoggingScope : IDisposable {
        	private readonly ILog _logger;
        	
            public LoggingScope (ILog log) {
				_logger = log;
            }

            #region IDisposable Implementation
            void IDisposable.Dispose ()
            {
                // This reads the static _recycleLimit and _sizeLimit of Logger at the time of
                // disposal, not values captured when the scope was created. The _logger field is
                // not used when disposing.
                Logger.ConfigureFileAppender (DebugFlag.Disabled, _recycleLimit, _sizeLimit);
            }
            #endregion
        }

        /// <summary>
        /// Defines a Pattern Layout that shows each level as a single character
        /// and puts the current date and time into its header and footer.
        /// </summary>
        private sealed class SessionPatternLayout : PatternLayout {
            public SessionPatternLayout(string pattern, string header, string footer) 
                : base(pattern)
            {
                // Reflection changes the display names of the shared log4net Level objects for the
                // whole process. After the first layout is built, every appender shows levels as a
                // single character, including the event log and console ones.
                ArgumentHelper.CreateDelegateToSetInstancePrivateMember<string, log4net.Core.Level>(log4net.Core.Level.Debug, "m_levelDisplayName")(" ");
                ArgumentHelper.CreateDelegateToSetInstancePrivateMember<string, log4net.Core.Level>(log4net.Core.Level.Info, "m_levelDisplayName")("i");
                ArgumentHelper.CreateDelegateToSetInstancePrivateMember<string, log4net.Core.Level>(log4net.Core.Level.Warn, "m_levelDisplayName")("!");
                ArgumentHelper.CreateDelegateToSetInstancePrivateMember<string, log4net.Core.Level>(log4net.Core.Level.Error, "m_levelDisplayName")("x");
                ArgumentHelper.CreateDelegateToSetInstancePrivateMember<string, log4net.Core.Level>(log4net.Core.Level.Fatal, "m_levelDisplayName")("#");

                // Set through the overrides below, so the "%datetime" placeholder stays in the
                // stored text and is replaced on every read.
                Header = header;
                Footer = footer;
            }

            public override string Header
            {
                // Replaced each time log4net reads the header, so the time shown is when the file
                // was opened, not when the layout was built.
                get { return base.Header.Replace("%datetime", DateTime.Now.ToString()); }
                set { base.Header = value; }
            }

            public override string Footer
            {
                get { return base.Footer.Replace("%datetime", DateTime.Now.ToString()); }
                set { base.Footer = value; }
            }
        }
        #endregion

        #region RegistrySettings sngleton
        /// <summary>
        /// Held in a static field so the delegate passed to NotifyOnChange stays reachable for the
        /// life of the process.
        /// </summary>
        private static EventHandler _registryChanged = new EventHandler (RegistrySettingsChanged);
        private static IDisposable _monitorToken = null;

        private static void RegistrySettingsChanged (object sender, EventArgs args) {
            // Runs on whatever thread raises the notification, and SetDebugMode serialises it
            // through _lock. LogfileSizeLimitMB is passed straight in as the size limit.
            SetDebugMode(RegistrySettings.DebugMode, RegistrySettings.LogfileRecycleLimit, RegistrySettings.LogfileSizeLimitMB);
        }
        #endregion
    }
}
