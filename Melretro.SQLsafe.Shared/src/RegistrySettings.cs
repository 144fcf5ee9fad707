/*
 * Reads and writes the product's settings as values under HKEY_LOCAL_MACHINE, grouped by
 * component: a top-level SQLsafe key for debug, log and port settings; a management service key; a
 * management console key; and a backup agent key that the backup and filter service classes share.
 * Getters go through ReadRegistryValue, which treats a missing key, a missing value or a value of
 * the wrong kind as absent, so each property falls back to a default or leaves a config object's
 * own default untouched. Writers either store a value or, through the conditional
 * WriteRegistryValue overloads, delete it, so many defaults are represented by absence. The
 * config-object properties read or write many values through one opened key. The backup and filter
 * readers pull debug and log settings from the top-level properties. Each NotifyOnChange starts a
 * RegistryChangeMonitor on one of these keys and hands it back as an IRegistryMonitor that the
 * caller pauses, resumes and disposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Reflection;
using System.Threading;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Licensing;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared
    {
    public static partial class RegistrySettings
        {
        #region registry key names

        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE. The top-level properties and the top-level
        /// NotifyOnChange use it, and every nested class's key sits beneath it.
        /// </summary>
        private const string SqlSafeRegistryKey = @"Software\Melretro\SQLsafe";
        private const string RegDebug = "Debug";
        private const string RegDebugLimit = "LogfileRecycleLimit";
        private const string RegDebugLogSizeLimitMB = "LogfileSizeLimitMB";
        private const string RegInstallPath = "Install Path";
        private const string RegSharedPath = "Shared Path";
        private const string RegBackupServiceTcpPort = "BackupAgentTcpPort";
        private const string RegManagementServerTcpPort = "ManagementServiceTcpPort";

        /// <summary>
        /// Port bounds and defaults for BackupServiceTcpPort and ManagementServerTcpPort. A stored
        /// port outside MinTcpPort..MaxTcpPort, inclusive, is replaced by the matching default.
        /// </summary>
        private const int          DefaultBackupServerTcpPort = SharedConstants.BackupServerTcpPortDefault;
        private const int          DefaultManagementServerTcpPort = SharedConstants.ManagementServerTcpPortDefault;
        private const int          MinTcpPort = SharedConstants.UserPortMinimum;
        private const int          MaxTcpPort = SharedConstants.UserPortMaximum;
        /// <summary>
        /// Returned by DebugMode when the Debug value is missing or is not a DWORD.
        /// </summary>
        private const DebugFlag    DefaultDebugMode = DebugFlag.ServiceLevel1;

        #endregion

        #region common registry helpers/props

        /// <summary>
        /// If set to <c>true</c>, service will be running in debug mode.
        /// </summary>
        public static bool Debug
            {
            // True when any MASK_SERVICE bit survives the normalisation DebugMode applies, so it
            // reflects the effective mode rather than the raw registry value.
            get { return (RegistrySettings.DebugMode & DebugFlag.MASK_SERVICE) != 0; }
            }

        /// <summary>
        /// Reads the Debug DWORD and normalises it. Bits outside Everything are dropped. The
        /// short-hand ServiceLevel1|ServiceLevel2, with no x-blade or driver bits, is rewritten to
        /// ServiceLevel1|MapGeneration. Any non-zero result then gets ServiceLevel1 added. A stored
        /// 0 comes back as 0, unlike a missing value, which yields ServiceLevel1.
        /// </summary>
        public static DebugFlag DebugMode
            {
            get
                {
                object regValue;
                if (ReadRegistryValue(SqlSafeRegistryKey, RegDebug, RegistryValueKind.DWord, out regValue))
                    {
                    // The registry returns a DWORD as a boxed Int32, so a value with the top bit
                    // set arrives negative before the enum cast; the Everything mask then keeps
                    // only known bits.
                    DebugFlag mode = (DebugFlag)Convert.ToInt32(regValue);
                    mode = mode & DebugFlag.Everything;
                    // fix short-hand mode
                    if ((mode & (DebugFlag.ServiceLevel1 | DebugFlag.ServiceLevel2 | DebugFlag.MASK_XBLADE_AND_DRIVER)) == (DebugFlag.ServiceLevel1 | DebugFlag.ServiceLevel2))
                        {
                        // Example: a stored value holding only ServiceLevel1 and ServiceLevel2
                        // leaves here as ServiceLevel1 plus MapGeneration. Had any x-blade or
                        // driver bit also been set, the pair would have been kept as stored.
                        mode |= DebugFlag.MapGeneration;
                        mode &= ~DebugFlag.ServiceLevel2;
                        }
                    // services always at least level 1 for compat
                    if ((uint)mode > 0) 
                        mode |= DebugFlag.ServiceLevel1;
                    return mode;
                    }
                return DefaultDebugMode;
                }
            // Goes through the kind-honouring WriteRegistryValue, so the enum is converted to a
            // DWORD integer. The getter's normalisation is not applied on write. The SQLsafe key
            // must already exist, because OpenSubKey there does not create it.
            set { WriteRegistryValue(SqlSafeRegistryKey, RegDebug, RegistryValueKind.DWord, value); }
            }

        /// <summary>
        /// Number of debug log files kept. The DWORD must lie in 0..99, inclusive; anything else
        /// logs a warning and the default of 6 is used, as it is for a missing value. Example: a
        /// stored 120 gives a warning and 6, while a stored 0 is returned as 0.
        /// </summary>
        public static int LogfileRecycleLimit
            {
            get
                {
                object regValue;
                if (ReadRegistryValue(SqlSafeRegistryKey, RegDebugLimit, RegistryValueKind.DWord, out regValue))
                    {
                    var limit = Convert.ToInt32(regValue);
                    if (limit < 0 || limit > 99)
                        {
                        Logger.WarnFormat("Debug log file count must be between {0} and {1}; using default count {2}.", 0, 99, 6);
                        }
                    else 
                        {
                        return limit;
                        }
                    }
                return 6;
                }
            set
                {
                // No range check on write: a value outside 0..99 is stored as given, and the
                // getter then reports 6.
                WriteRegistryValue(SqlSafeRegistryKey, RegDebugLimit, RegistryValueKind.DWord, value);
                }
            }

        /// <summary>
        /// Log file size limit, stored in the registry as whole mebibytes but returned as a
        /// ByteSize.
        /// </summary>
        public static ByteSize LogfileSizeLimitMB
            {
            get
                {
                object regValue;
                if (ReadRegistryValue(SqlSafeRegistryKey, RegDebugLogSizeLimitMB, RegistryValueKind.DWord, out regValue))
                    {
                    // registry key in MB causes conversions; but need at least down to a mebibyte
                    var limit = new ByteSize((Int64)((Int32)regValue) * 1024 * 1024);
                    // The line above unboxes the DWORD directly, which is valid only because
                    // ReadRegistryValue succeeded for a DWORD. It widens to Int64 before
                    // multiplying so that 2048 MB and above do not overflow Int32. Example: a
                    // stored 10 becomes 10 × 1024 × 1024 = 10,485,760 bytes. A result below
                    // LogfileSizeLimitMinimum logs a warning and falls through to
                    // LogfileSizeLimitInitial, the same default a missing value gets.
                    if ((long)limit < SharedConstants.LogfileSizeLimitMinimum)
                        Logger.WarnFormat("Debug log file size must be larger than {0}; using default size {1}.", RegDebugLogSizeLimitMB, (ByteSize)SharedConstants.LogfileSizeLimitInitial);
                    else
                        return limit;
                    }
                return (ByteSize)SharedConstants.LogfileSizeLimitInitial;
                }
            // Stores value.ToMebibyte().Size cast to Int32 as a DWORD; the getter multiplies it
            // back by 1024 × 1024.
            set
                {
                // saved as MB in registry
                WriteRegistryValue(SqlSafeRegistryKey, RegDebugLogSizeLimitMB, RegistryValueKind.DWord, (Int32) value.ToMebibyte().Size);
                }
            }

        /// <summary>
        /// Null when the key or the Install Path value is missing, or when the value is not a
        /// REG_SZ. Unlike SharedPath, there is no fallback.
        /// </summary>
        public static string InstallPath
            {
            get
                {
                object regValue;
                return !ReadRegistryValue(SqlSafeRegistryKey, RegInstallPath, RegistryValueKind.String, out regValue) ? null : regValue as string;
                }
            }

        public static string SharedPath
            {
            get
                {
                object regValue;
                // When Shared Path is absent or not a REG_SZ, the property falls back to the
                // folder of the assembly that contains this code, taken from
                // Assembly.GetExecutingAssembly().Location.
                return !ReadRegistryValue(SqlSafeRegistryKey, RegSharedPath, RegistryValueKind.String, out regValue) ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) : regValue as string;
                }
            }

        /// <summary>
        /// Backup agent TCP port. A DWORD outside MinTcpPort..MaxTcpPort logs a warning and yields
        /// DefaultBackupServerTcpPort, as does a missing value. The setter stores any int without a
        /// range check.
        /// </summary>
        public static int BackupServiceTcpPort
            {
            get
                {
                object regValue;
                if (ReadRegistryValue(SqlSafeRegistryKey, RegBackupServiceTcpPort, RegistryValueKind.DWord, out regValue))
                    {
                    // A direct unbox is valid here because ReadRegistryValue returns true only for
                    // a DWORD, which the registry API hands back as a boxed Int32.
                    var port = (int) regValue;
                    if (port < MinTcpPort || port > MaxTcpPort)
                        Logger.WarnFormat("Backup agent TCP port must be between {0} and {1}; using default port {2}.", MinTcpPort, MaxTcpPort, DefaultBackupServerTcpPort);
                    else
                        return port;
                    }
                return DefaultBackupServerTcpPort;
                }
            set { WriteRegistryValue(SqlSafeRegistryKey, RegBackupServiceTcpPort, RegistryValueKind.DWord, value); }
            }

        /// <summary>
        /// Management service port, with the same range rule and fallback as BackupServiceTcpPort
        /// but with DefaultManagementServerTcpPort as the default.
        /// </summary>
        public static int ManagementServerTcpPort
            {
            get
                {
                object regValue;
                if (ReadRegistryValue(SqlSafeRegistryKey, RegManagementServerTcpPort, RegistryValueKind.DWord, out regValue))
                    {
                    var port = (int) regValue;
                    if (port < MinTcpPort || port > MaxTcpPort)
                        Logger.WarnFormat("Management service TCP port must be between {0} and {1}; using default port {2}.", MinTcpPort, MaxTcpPort, DefaultManagementServerTcpPort);
                    else
                        return port;
                    }
                return DefaultManagementServerTcpPort;
                }
            set { WriteRegistryValue(SqlSafeRegistryKey, RegManagementServerTcpPort, RegistryValueKind.DWord, value); }
            }

        /// <summary>
        /// Watches the top-level SQLsafe key in HKEY_LOCAL_MACHINE for key and value changes, using
        /// the Key|Value filter. With subtree set, the watch also covers the nested component keys.
        /// The handler is attached before Start, so it is in place before watching begins. The
        /// caller owns the returned monitor and stops it by disposing it.
        /// </summary>
        public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
            {
             // notify on any setting change under the SQLsafe key
            var monitor = new RegistryChangeMonitor(RegistryChangeMonitor.RegistryChangeFilter.Key | RegistryChangeMonitor.RegistryChangeFilter.Value,
                RegistryHive.LocalMachine, SqlSafeRegistryKey, subtree);
            monitor.RegChanged += handler;
            monitor.Start("SQLsafeRegMon");
            return monitor;
            }
        #endregion

        #region private helpers

        /// <summary>
        /// Read a Windows registry value.
        /// </summary>
        /// <param name="key">The name of the key to be read</param>
        /// <param name="name">The name of the registry value</param>
        /// <param name="expectedOptions">The expected type (RegistryValueKind) of the registry value.</param>
        /// <param name="outputValue">The output value</param>
        /// <returns><c>true</c> if the value was read; otherwise, <c>false</c>.</returns>
        private static bool ReadRegistryValue(string key, string name, RegistryValueKind expectedOptions, out object outputValue)
            {
            // Opens the key read-only in HKEY_LOCAL_MACHINE. A missing key gives a null
            // RegistryKey, which the overload below turns into false; the using block is fine with
            // null. Each call opens and closes its own handle, so properties that read one value
            // each pay one open per read.
            ArgumentHelper.AssertNotNullOrEmpty(key, "key");
            ArgumentHelper.AssertNotNull(name, "name");

            using (var subkey = Registry.LocalMachine.OpenSubKey(key, false))
                {
                return ReadRegistryValue(subkey, name, expectedOptions, out outputValue);
                }
            }

        /// <summary>
        /// Write a Windows registry value.
        /// </summary>
        /// <param name="key">The name of the key where value will be stored</param>
        /// <param name="name">The name of the registry value</param>
        /// <param name="expectedOptions">type (RegistryValueKind) of the registry value being stored</param>
        /// <param name="value">The value being stored</param>
        private static void WriteRegistryValue(string key, string name, RegistryValueKind expectedOptions, object value)
            {
            // Passes expectedOptions on to SetValue, so a bool or enum given with DWord is
            // converted to an integer; for example, true is stored as 1. OpenSubKey does not
            // create keys, so the key must already exist.
            ArgumentHelper.AssertNotNullOrEmpty(key, "key");
            ArgumentHelper.AssertNotNull(name, "name");

            using (var subkey = Registry.LocalMachine.OpenSubKey(key, true))
                {
                subkey.SetValue(name, value, expectedOptions);
                }
            }

        /// <summary>
        /// Conditional registry write; if write is false, it deletes the value
        /// </summary>
        /// <param name="write"></param>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="expectedOptions"></param>
        /// <param name="value"></param>
        private static void WriteRegistryValue(bool write, string key, string name, RegistryValueKind expectedOptions, object value)
        {
            // Opens the key by path for writing, then defers to the RegistryKey overload. A
            // missing key yields null, which that overload ignores, so nothing is written or
            // deleted.
            ArgumentHelper.AssertNotNullOrEmpty(key, "key");
            ArgumentHelper.AssertNotNull(name, "name");

            using (var subkey = Registry.LocalMachine.OpenSubKey(key, true))
            {
                WriteRegistryValue(write, subkey, name, expectedOptions, value);
            }
        }

        /// <summary>
        /// With a key, conditional registry write; if write is false, it deletes the value
        /// </summary>
        /// <param name="write"></param>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="expectedOptions"></param>
        /// <param name="value"></param>
        private static void WriteRegistryValue(bool write, RegistryKey key, string name, RegistryValueKind expectedOptions, object value)
        {
            // Stores value when write is true and otherwise deletes the value; DeleteValue's false
            // argument suppresses the error for a value that is already missing. expectedOptions
            // is not passed on, so SetValue infers the kind: an Int32 becomes a DWORD, a string
            // array REG_MULTI_SZ, a string REG_SZ, and other types such as bools and enums are
            // stored as their ToString text. Example: SecurityModel.User is saved as "User" and
            // true as "True".
            ArgumentHelper.AssertNotNull(name, "name");

            if (key != null)
            {
                if (write)
                    key.SetValue(name, value);
                else
                    key.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// Read a Windows registry value.
        /// </summary>
        /// <param name="key">The subkey to read from</param>
        /// <param name="name">The name of the registry value</param>
        /// <param name="expectedOptions">The expected type (RegistryValueKind) of the registry value.</param>
        /// <param name="outputValue">The output value</param>
        /// <returns><c>true</c> if the value was read; otherwise, <c>false</c>.</returns>
        private static bool ReadRegistryValue(RegistryKey key, string name, RegistryValueKind expectedOptions, out object outputValue)
            {
            // A value counts as read only when it is present and of exactly the expected kind; for
            // example, a REG_SZ "5" where a DWORD is expected is treated like a missing value. On
            // every false result outputValue is null, so callers use it only after a true result.
            ArgumentHelper.AssertNotNull(name, "name");

            if (key != null)
                {
                outputValue = key.GetValue(name);
                if (outputValue != null && key.GetValueKind(name) == expectedOptions)
                    {
                    return true;
                    }
                }
            outputValue = null;
            return false;
            }

        #endregion

        #region Management service

        /// <summary>
        /// Settings under the Management Service key. Most are read and written as a whole through
        /// ManagementServiceConfig, and two flags are read on their own.
        /// </summary>
        public static class ManagementService
            {
            #region registry key names

            /// <summary>
            /// Nested directly below SqlSafeRegistryKey, so the top-level NotifyOnChange with
            /// subtree set also sees changes here.
            /// </summary>
            private const string SqlSafeManagementServiceRegistryKey = @"Software\Melretro\SQLsafe\Management Service";

            private const string RegDatabaseName                    = "DatabaseName";
            private const string RegDatabaseServerInstance          = "DatabaseServerInstance";

            private const string RegFlushAfterCommand               = "FlushAfterCommand";

            private const string RegSecurityModel                   = "SecurityModel";
            private const string RegSqlUsername                     = "SqlUsername";
            private const string RegSqlPassword                     = "SqlPassword";
            private const string RegSqlQueryTimeout                 = "SqlQueryTimeout";

            private const string RegWindowsEventLogNotify           = "WindowsEventLogNotify";
            private const string RegSmtpNotify                      = "SmtpNotify";
            private const string RegSmtpMessagePriority             = "SmtpMessagePriority";
            private const string RegSmtpMessageReplyToAddress       = "SmtpMessageReplyToAddress";
            private const string RegSmtpMessageSenderName           = "SmtpMessageSenderName";
            private const string RegSmtpServerAddress               = "SmtpServerAddress";
            private const string RegSmtpServerAuth                  = "SmtpServerAuth";
            private const string RegSmtpServerAuthPassword          = "SmtpServerAuthPassword";
            private const string RegSmtpServerAuthUsername          = "SmtpServerAuthUsername";
            private const string RegSmtpServerPort                  = "SmtpServerPort";
            private const string RegSmtpServerSSL                   = "SmtpServerSSL";

            private const string RegPolicyRefreshInterval           = "PolicyRefreshInterval";
            
            private const string RegDisableAlertsForMissed          = "DisableAlertsForMissed";

            private const string RegNoDurableStatus                 = "NoDurableStatus";

            #endregion

            /// <summary>
            /// Starts from a default ManagementServiceConfig and overlays each registry value that
            /// is present with the expected kind; a missing key returns the defaults untouched. Any
            /// exception is logged at debug level and answered with a fresh default config, so
            /// values already read are discarded rather than partly applied.
            /// </summary>
            public static ManagementServiceConfig ManagementServiceConfig
                {
                get
                    {
                    try
                        {
                        // Fields not found in the registry keep whatever the
                        // ManagementServiceConfig constructor sets.
                        var msvc = new ManagementServiceConfig();

                        // Determine values from registry
                        using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(SqlSafeManagementServiceRegistryKey, false /*readOnly*/))
                            {
                            if (subkey != null)
                                {
                                object regValue;
                                // For DWORD flags here, any non-zero value means true.
                                if (ReadRegistryValue(subkey, RegFlushAfterCommand, RegistryValueKind.DWord, out regValue))
                                    msvc.PrevalenceFlushAfterCommand = Convert.ToBoolean((Int32)regValue);

                                if (ReadRegistryValue(subkey, RegDatabaseServerInstance, RegistryValueKind.String, out regValue))
                                    msvc.ServerInstance = (String) regValue;

                                if (ReadRegistryValue(subkey, RegDatabaseName, RegistryValueKind.String, out regValue))
                                    msvc.DatabaseName = (String) regValue;

                                // if old sql2010 string
                                if (ReadRegistryValue(subkey, RegSecurityModel, RegistryValueKind.String, out regValue))
                                    {
                                    // The string form is compared case-insensitively with the name
                                    // of SecurityModel.User. Any other text, such as "integrated"
                                    // or a misspelling, selects Integrated.
                                    if (String.Compare((String)regValue, Melretro.SQLsafe.Shared.Service.Backup.SecurityModel.User.ToString(), true) == 0)
                                        msvc.SecurityModel = SecurityModel.User;
                                    else
                                        msvc.SecurityModel = SecurityModel.Integrated;
                                    }

                                // if enum, sql2012 and on
                                if (ReadRegistryValue(subkey, RegSecurityModel, RegistryValueKind.DWord, out regValue))
                                    {
                                    // The DWORD form is cast straight to the enum, and only the
                                    // User value selects User. One value name holds one kind, so
                                    // at most one of the two SecurityModel reads succeeds.
                                    if ((SecurityModel) regValue == SecurityModel.User)
                                        msvc.SecurityModel = SecurityModel.User;
                                    else
                                        msvc.SecurityModel = SecurityModel.Integrated;

                                    // update to use string
                                    try
                                        {
                                        // Rewrites the value in string form. SetValue without a
                                        // kind stores the enum as its name, such as "User" or
                                        // "Integrated", which the string branch above reads on the
                                        // next call. Any failure is only logged, and the model
                                        // already read is still used.
                                        using (RegistryKey writableKey = Registry.LocalMachine.OpenSubKey(SqlSafeManagementServiceRegistryKey, true /*writable*/))
                                            {
                                            if (writableKey != null)
                                                writableKey.SetValue(RegSecurityModel, msvc.SecurityModel);
                                            }
                                        }
                                    catch (Exception ex)
                                        {
                                        Logger.Debug("Unable to update the security model registry value.", ex);
                                        }
                                    }
               
                                if (ReadRegistryValue(subkey, RegSqlUsername, RegistryValueKind.String, out regValue))
                                    msvc.SqlUsername = (String) regValue;

                                // The password text is placed in SqlPasswordEncrypted exactly as
                                // stored; no conversion happens here.
                                if (ReadRegistryValue(subkey, RegSqlPassword, RegistryValueKind.String, out regValue))
                                    msvc.SqlPasswordEncrypted = (String) regValue;

                                if (ReadRegistryValue(subkey, RegSqlQueryTimeout, RegistryValueKind.DWord, out regValue))
                                    msvc.SqlQueryTimeout = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegWindowsEventLogNotify, RegistryValueKind.DWord, out regValue))
                                    msvc.NotifyWindowsEventLog = Convert.ToBoolean((Int32) regValue);

                                SmtpNotificationSettings mailSettings = msvc.SmtpSettings;

                                if (ReadRegistryValue(subkey, RegSmtpNotify, RegistryValueKind.DWord, out regValue))
                                    mailSettings.SmtpEnabled = Convert.ToBoolean((Int32) regValue);

                                // The DWORD is unboxed to Int32 and then cast to MailPriority, so
                                // any integer is accepted as stored.
                                if (ReadRegistryValue(subkey, RegSmtpMessagePriority, RegistryValueKind.DWord, out regValue))
                                    mailSettings.MessagePriority = (MailPriority) (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegSmtpMessageReplyToAddress, RegistryValueKind.String, out regValue))
                                    mailSettings.MessageReplyToAddress = (String) regValue;

                                if (ReadRegistryValue(subkey, RegSmtpMessageSenderName, RegistryValueKind.String, out regValue))
                                    mailSettings.MessageSenderName = (String) regValue;

                                if (ReadRegistryValue(subkey, RegSmtpServerAddress, RegistryValueKind.String, out regValue))
                                    mailSettings.ServerAddress = (String) regValue;

                                if (ReadRegistryValue(subkey, RegSmtpServerPort, RegistryValueKind.DWord, out regValue))
                                    mailSettings.ServerPort = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegSmtpServerSSL, RegistryValueKind.DWord, out regValue))
                                    mailSettings.ServerSSL = Convert.ToBoolean((Int32)regValue);

                                if (ReadRegistryValue(subkey, RegSmtpServerAuth, RegistryValueKind.DWord, out regValue))
                                    mailSettings.ServerAuthEnabled = Convert.ToBoolean((Int32) regValue);

                                if (ReadRegistryValue(subkey, RegSmtpServerAuthUsername, RegistryValueKind.String, out regValue))
                                    mailSettings.ServerAuthUsername = (String) regValue;

                                if (ReadRegistryValue(subkey, RegSmtpServerAuthPassword, RegistryValueKind.String, out regValue))
                                    mailSettings.ServerAuthPasswordEncrypted = (String) regValue;

                                // A raw DWORD with no range check here; the setter deletes it when
                                // the interval is 60.
                                if (ReadRegistryValue(subkey, RegPolicyRefreshInterval, RegistryValueKind.DWord, out regValue))
                                    msvc.PolicyRefreshInterval = (Int32) regValue;
                                }
                            }

                        return msvc;
                        }
                    catch (Exception ex)
                        {
                        Logger.Debug("Exception when initializing management service configuration values; using default values.", ex);

                        return new ManagementServiceConfig();
                        }
                    }

                // Writes nothing if the Management Service key does not exist. Optional settings
                // go through the conditional overload, which deletes a value when its setting is
                // off or at its default, so the getter then keeps the config's own default.
                set
                    {
                    ArgumentHelper.AssertNotNull(value, "ManagementServiceConfig");

                    // When SecurityModel is User, the conditional write stores the enum as the
                    // string "User", matching the getter's string branch, along with the SQL
                    // username and password. Otherwise all three values are deleted.
                    using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(SqlSafeManagementServiceRegistryKey, true /*writable*/))
                        {
                        // FlushAfterCommand and WindowsEventLogNotify are stored as DWORD 1 or
                        // removed. SqlQueryTimeout is removed when it equals
                        // SharedConstants.SqlQueryTimeoutDefault, and PolicyRefreshInterval when
                        // it is 60.
                        if (subkey != null)
                            {
                            // PrevalenceFlushAfterCommand
                            WriteRegistryValue(value.PrevalenceFlushAfterCommand, subkey, RegFlushAfterCommand, RegistryValueKind.DWord, 1);

                            // ServerInstance
                            subkey.SetValue(RegDatabaseServerInstance, value.ServerInstance, RegistryValueKind.String);

                            // DatabaseName
                            subkey.SetValue(RegDatabaseName, value.DatabaseName, RegistryValueKind.String);

                            // SecurityModel
                            WriteRegistryValue((value.SecurityModel == SecurityModel.User), subkey, RegSecurityModel, RegistryValueKind.String, SecurityModel.User);

                            // SqlUsername
                            WriteRegistryValue((value.SecurityModel == SecurityModel.User), subkey, RegSqlUsername, RegistryValueKind.String, value.SqlUsername);

                            // SqlPasswordEncrypted
                            WriteRegistryValue((value.SecurityModel == SecurityModel.User), subkey, RegSqlPassword, RegistryValueKind.String, value.SqlPasswordEncrypted);

                            // SqlQueryTimeout
                            WriteRegistryValue((value.SqlQueryTimeout != SharedConstants.SqlQueryTimeoutDefault), subkey, RegSqlQueryTimeout, RegistryValueKind.DWord, value.SqlQueryTimeout);

                            // NotifyWindowsEventLog
                            WriteRegistryValue(value.NotifyWindowsEventLog, subkey, RegWindowsEventLogNotify, RegistryValueKind.DWord, 1);

                            // The SMTP settings below are written with explicit kinds, so bools
                            // such as SmtpEnabled and ServerSSL become DWORD 1 or 0, and
                            // MessagePriority becomes its integer value. The auth flag, username
                            // and password instead follow ServerAuthEnabled and are deleted
                            // together when authentication is off.
                            SmtpNotificationSettings mailSettings = value.SmtpSettings;

                            // SmtpEnabled
                            subkey.SetValue(RegSmtpNotify, mailSettings.SmtpEnabled, RegistryValueKind.DWord);

                            // MessagePriority
                            subkey.SetValue(RegSmtpMessagePriority, mailSettings.MessagePriority, RegistryValueKind.DWord);

                            // MessageReplyToAddress
                            subkey.SetValue(RegSmtpMessageReplyToAddress, mailSettings.MessageReplyToAddress, RegistryValueKind.String);

                            // MessageSenderName
                            subkey.SetValue(RegSmtpMessageSenderName, mailSettings.MessageSenderName, RegistryValueKind.String);

                            // ServerAddress
                            subkey.SetValue(RegSmtpServerAddress, mailSettings.ServerAddress, RegistryValueKind.String);

                            // ServerPort
                            subkey.SetValue(RegSmtpServerPort, mailSettings.ServerPort, RegistryValueKind.DWord);

                            // ServerSSL
                            subkey.SetValue(RegSmtpServerSSL, mailSettings.ServerSSL, RegistryValueKind.DWord);

                            // ServerAuthEnabled
                            WriteRegistryValue(mailSettings.ServerAuthEnabled, subkey, RegSmtpServerAuth, RegistryValueKind.DWord, 1);

                            // ServerAuthUsername
                            WriteRegistryValue(mailSettings.ServerAuthEnabled, subkey, RegSmtpServerAuthUsername, RegistryValueKind.String, mailSettings.ServerAuthUsername);

                            // ServerAuthPasswordEncrypted
                            WriteRegistryValue(mailSettings.ServerAuthEnabled, subkey, RegSmtpServerAuthPassword, RegistryValueKind.String, mailSettings.ServerAuthPasswordEncrypted);

                            // PolicyRefreshInterval
                            WriteRegistryValue((value.PolicyRefreshInterval != 60), subkey, RegPolicyRefreshInterval, RegistryValueKind.DWord, value.PolicyRefreshInterval);
                            }
                        }
                    }
                }

            /// <summary>
            /// False when the value is missing or not a DWORD, and true for any non-zero DWORD. The
            /// setter stores the bool as DWORD 1 or 0 through the kind-honouring writer, which
            /// needs the Management Service key to exist.
            /// </summary>
            public static bool DisableAlertsForMissed
                {
                get
                    {
                    object regValue;
                    if (!ReadRegistryValue(SqlSafeManagementServiceRegistryKey, RegDisableAlertsForMissed, RegistryValueKind.DWord, out regValue))
                        return false;
                    return Convert.ToBoolean((int)regValue);
                    }

                set
                    {
                    WriteRegistryValue(SqlSafeManagementServiceRegistryKey, RegDisableAlertsForMissed, RegistryValueKind.DWord, value);
                    }
                }

            /// <summary>
            /// Read-only flag with the same rule: missing means false, and any non-zero DWORD means
            /// true.
            /// </summary>
            public static bool NoDurableStatus
                {
                get
                    {
                    object regValue;
                    if (!ReadRegistryValue(SqlSafeManagementServiceRegistryKey, RegNoDurableStatus, RegistryValueKind.DWord, out regValue))
                        return false;
                    return Convert.ToBoolean((int) regValue);
                    }
                }
            /// <summary>
            /// Same as the top-level NotifyOnChange but rooted at the Management Service key, so
            /// subtree adds only keys below it.
            /// </summary>
            public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
                {
                var monitor = new RegistryChangeMonitor(RegistryChangeMonitor.RegistryChangeFilter.Key | RegistryChangeMonitor.RegistryChangeFilter.Value,
                   RegistryHive.LocalMachine, SqlSafeManagementServiceRegistryKey, subtree);
                monitor.RegChanged += handler;
                monitor.Start("ManagementServiceRegMon");
                return monitor;
                }
            }

        #endregion

        #region Management Console

        /// <summary>
        /// Legacy console values that are only read, plus a clamped SQL query timeout, all under
        /// the Management Console key.
        /// </summary>
        public static class ManagementConsole
            {
            #region registry key names

            private const string RegKeyName = @"Software\Melretro\SQLsafe\Management Console";

            private const string RegOldBackupFolder                 = "Backup Folder";
            private const string RegOldManagementServer             = "ManagementServiceComputer";
            private const string RegOldInstallDate                  = "Install Date";

            /// <summary>
            /// Sql timeout value for queries 
            /// </summary>
            private const string RegSqlQueryTimeout                 = "SqlQueryTimeout";

            #endregion

            #region local specific minmax sql timeout values

            /// <summary>
            /// Default and inclusive bounds for SqlQueryTimeout; both its getter and its setter
            /// clamp into 15..300.
            /// </summary>
            private const int DefaultSqlQueryTimeout    = 30;
            private const int MinSqlQueryTimeout        = 15;
            private const int MaxSqlQueryTimeout        = 300;

            #endregion
            /// <summary>
            /// Each of these three legacy strings is null when absent or not a REG_SZ. This class
            /// has no setter for them.
            /// </summary>
            public static string BackupFolder
                {
                get
                    {
                    object outputValue;
                    return !ReadRegistryValue(RegKeyName, RegOldBackupFolder, RegistryValueKind.String, out outputValue) ? null : outputValue as string;
                    }
                }

            public static string ManagementServiceComputer
                {
                get
                    {
                    object outputValue;
                    return !ReadRegistryValue(RegKeyName, RegOldManagementServer, RegistryValueKind.String, out outputValue) ? null : outputValue as string;
                    }
                }

            public static string InstallDate
                {
                get
                    {
                    object outputValue;
                    return !ReadRegistryValue(RegKeyName, RegOldInstallDate, RegistryValueKind.String, out outputValue) ? null : outputValue as string;
                    }
                }

            /// <summary>
            /// Example: a stored 5 reads as 15, a stored 1000 as 300, and a missing value as the
            /// default 30, which already lies in range. A DWORD above Int32.MaxValue arrives
            /// negative and is raised to 15.
            /// </summary>
            public static Int32 SqlQueryTimeout
                {
                get
                    {
                    object regValue;
                    // ranged via Min(Max(saved, MinSqlQueryTimeout), MaxSqlQueryTimeout);
                    return Math.Min(Math.Max((ReadRegistryValue(RegKeyName, RegSqlQueryTimeout, RegistryValueKind.DWord, out regValue) ? (Int32)regValue : DefaultSqlQueryTimeout), MinSqlQueryTimeout), MaxSqlQueryTimeout);
                    }

                // Compares the unclamped value with the default. A value of 30 deletes the
                // registry entry, so the getter returns 30; 10 is stored as 15 and 500 as 300. The
                // clamped int is boxed as Int32, so SetValue stores it as a DWORD.
                set
                    {
                    // ranged via Min(Max(given, MinSqlQueryTimeout), MaxSqlQueryTimeout);
                    WriteRegistryValue((value != DefaultSqlQueryTimeout), RegKeyName, RegSqlQueryTimeout, RegistryValueKind.DWord, Math.Min(Math.Max(value, MinSqlQueryTimeout), MaxSqlQueryTimeout));
                    }
                }
            /// <summary>
            /// Watches the Management Console key; otherwise it works like the top-level
            /// NotifyOnChange.
            /// </summary>
            public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
                {
                var monitor = new RegistryChangeMonitor(RegistryChangeMonitor.RegistryChangeFilter.Key | RegistryChangeMonitor.RegistryChangeFilter.Value,
                    RegistryHive.LocalMachine, RegKeyName, subtree);
                monitor.RegChanged += handler;
                monitor.Start("ManagementConsoleRegMon");
                return monitor;
                } 
            }
        #endregion

        #region Backup Service

        /// <summary>
        /// Settings of the Backup Agent key: single-value properties that each open the key per
        /// read, the BackupServiceConfig bulk reader and writer, product type, TSM options,
        /// exclusion lists and license enumeration.
        /// </summary>
        public static class BackupService
            {
            #region registry key names

            /// <summary>
            /// FilterService uses this same key, so both classes read the same NoStatus,
            /// ProgressStatusInterval, ManagementServer and SqlQueryTimeout values.
            /// </summary>
            private const String BackupAgentRegistryKey                     = @"Software\Melretro\SQLsafe\Backup Agent";
            private const String BackupAgentLicensesSubkey                  = @"Software\Melretro\SQLsafe\Backup Agent\Licenses";

            private const String RegFreeEdition                             = "FreeEdition";
            private const String RegProductType                             = "ProductType";
            private const String RegTsmObjectSizeEstimationMethod           = "TsmObjectSizeEstimationMethod";
            private const String RegTsmUseUnicode                           = "TsmUseUnicode";
            private const String RegTsmDefaultConfigFile                    = "TsmDefaultConfigFile";
            
            private const String RegFlushAfterCommand                       = @"FlushAfterCommand";
            private const String RegManagementServer                        = "ManagementServer";

            /// <summary>
            /// Sql timeout value for queries 
            /// </summary>
            private const string RegSqlQueryTimeout                         = "SqlQueryTimeout";

            /// <summary>
            /// VDI configuration timeout
            /// </summary>
            private const string RegVdiConfigurationTimeout                 = "VDIConfigurationTimeout";

            /// <summary>
            /// vdi block size to use during remote operations
            /// </summary>
            private const String RegVdiTransferBlockSize                    = "VDITransferBlockSize";

            /// <summary>
            /// Count of buffers for remote vdi transfers
            /// </summary>
            private const String RegVdiNumberOfBuffers                      = "VDINumberOfBuffers";
            private const String RegVdiMaxTransferSize                      = "VDIMaxTransferSize";

            private const String RegMaxNumberConcurrentOperations           = "MaxNumberConcurrentOperations";

            private const String RegBackupCacheParams                       = "BackupCacheParams";
            private const String RegRestoreCacheParams                      = "RestoreCacheParams";

            private const String RegAsyncFlushCache                         = "AsyncFlushCache";

            private const String RegNoStatus                                = "NoStatus";
            private const String RegDebugStatusInterval                     = "ProgressStatusInterval";

            private const String RegThreadPriority                          = "EngineThreadPriority";

            private const String RegFileReadNoCache                         = "FileReadNoCache";
            private const String RegFileWriteNoCache                        = "FileWriteNoCache";

            private const String RegVdbExclude                              = "VdbExclude";

            private const String RegLimitUnderThreadedCompression           = "LimitUnderThreadedCompression";

            // Bitmask of page cleanup optimizations
            private const String RegLevel9                                  = "Level9";

            private const String RegDbListExclude                           = "DbListExclude";

            /// <summary>
            /// Specifies filter subsystem options
            /// </summary>
            private const String RegFilterSubsystemParams                   = "Filter";

            /// <summary>
            /// If set, file copies are performed through file system primitives.
            /// </summary>
            private const String RegCopyTransfers                           = "CopyTransfers";

            /// <summary>
            /// If set to 1, the filter subsystem is not used
            /// </summary>
            private const String RegFilterSubsystem                         = "AnankeEngine";

            private const string RegIr = "IrEnabled";
            private const string RegDefaultThreads = "DefaultThreads";
            #endregion

            /// <summary>
            /// Only a DWORD equal to exactly 1 under AnankeEngine turns the filter subsystem off;
            /// 0, 2, a string or an absent value all leave it on.
            /// </summary>
            public static bool UseFilterSubsystem
                {
                get
                    {
                    object regValue;
                    if (ReadRegistryValue(BackupAgentRegistryKey, RegFilterSubsystem, RegistryValueKind.DWord, out regValue) &&
                        (Int32)regValue == 1)
                        return false;

                    // defaults to true if the value is missing
                    return true;
                    }
                }

            /// <summary>
            /// Reads the Filter REG_MULTI_SZ and parses its first entry as the buffer count.
            /// Example: {"64", "x"} gives true and 64. An empty list, an unparseable first entry or
            /// a missing value gives false with buffers at 0, since TryParse also zeroes its output
            /// on failure.
            /// </summary>
            public static bool GetFilterSubsystemSettings(out int buffers)
                {
                buffers = 0;
                object regValue;
                if (ReadRegistryValue(BackupAgentRegistryKey, RegFilterSubsystemParams, RegistryValueKind.MultiString, out regValue))
                    {
                    var values = (string[]) regValue;
                    if (values.Length > 0 && Int32.TryParse(values[0], out buffers))
                        return true;
                    }
                return false;
                }

            /// <summary>
            /// True only for a DWORD equal to exactly 1; any other number, another kind or absence
            /// gives false.
            /// </summary>
            public static bool CopyTransfers
                {
                get
                    {
                    object regValue;
                    return (ReadRegistryValue(BackupAgentRegistryKey, RegCopyTransfers, RegistryValueKind.DWord, out regValue) && 
                            (Int32) regValue == 1);
                    }
                }

            /// <summary>
            /// Missing means false, and any non-zero DWORD means true. The setter stores 1 or 0 and
            /// needs the Backup Agent key to exist.
            /// </summary>
            public static bool IrEnabled
                {
                get
                    {
                    object regValue;
                    if (!ReadRegistryValue(BackupAgentRegistryKey, RegIr, RegistryValueKind.DWord, out regValue))
                        return false;
                    return Convert.ToBoolean((int)regValue);
                    }

                set { WriteRegistryValue(BackupAgentRegistryKey, RegIr, RegistryValueKind.DWord, value); }
                }

            /// <summary>
            /// Builds a BackupServiceConfig from defaults overlaid with the values that are present
            /// and correctly typed, then runs CheckAndCorrect, which also happens when the key is
            /// missing. Debug mode and log limits come from the top-level key through their own
            /// properties, so their normalisation and defaults apply here. Any exception returns a
            /// fresh default config without CheckAndCorrect, discarding what was read.
            /// </summary>
            public static BackupServiceConfig BackupServiceConfig
                {
                get
                    {
                    try
                        {
                        var bsvc = new BackupServiceConfig();
                        // Read before the agent key is opened here: on Mono, closing another handle to the
                        // same key (as the ProductType getter does) ends this one too.
                        var productType = RegistrySettings.BackupService.ProductType;
                        // ProductType maps undefined or Free values to Enterprise. A DWORD beyond
                        // the Int16 range makes its conversion throw, and the catch below turns
                        // that into the default config.
                        using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(BackupAgentRegistryKey, false /*readOnly*/))
                            {
                            if (subkey != null)
                                {
                                object regValue;
                                if (ReadRegistryValue(subkey, RegFlushAfterCommand, RegistryValueKind.DWord, out regValue))
                                    bsvc.PrevalenceFlushAfterCommand = Convert.ToBoolean((Int32) regValue);

                                if (ReadRegistryValue(subkey, RegManagementServer, RegistryValueKind.String,
                                                      out regValue))
                                    bsvc.ManagementServer = (String) regValue;

                                // These three open the top-level key on their own rather than
                                // using this subkey. The recycle limit arrives already limited to
                                // 0..99, and the size limit is converted from mebibytes to bytes.
                                bsvc.DebugFlag = RegistrySettings.DebugMode;
                                bsvc.LogFileRecycleLimit = RegistrySettings.LogfileRecycleLimit;
                                bsvc.LogFileSizeLimit = RegistrySettings.LogfileSizeLimitMB.ToByte();

                                bsvc.ProductType = productType;

                                if (ReadRegistryValue(subkey, RegSqlQueryTimeout, RegistryValueKind.DWord,
                                                      out regValue))
                                    bsvc.SqlQueryTimeout = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegVdiConfigurationTimeout, RegistryValueKind.DWord,
                                                      out regValue))
                                    bsvc.VdiConfigurationTimeout = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegVdiTransferBlockSize, RegistryValueKind.DWord,
                                                      out regValue))
                                    bsvc.DefaultVdiTransferBlockSize = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegVdiNumberOfBuffers, RegistryValueKind.DWord,
                                                      out regValue))
                                    bsvc.DefaultVdiNumberOfBuffers = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegVdiMaxTransferSize, RegistryValueKind.DWord,
                                                      out regValue))
                                    bsvc.DefaultVdiMaxTransferSize = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegMaxNumberConcurrentOperations, RegistryValueKind.DWord,
                                                      out regValue))
                                    bsvc.MaxNumberConcurrentOperations = (Int32) regValue;

                                // The count comes first and the size second, matching the order
                                // the setter writes. Both must parse or neither field changes.
                                // Example: {"4", "1048576"} sets count 4 and size 1048576, while
                                // {"4"} or {"4", "big"} leaves both at their defaults.
                                if (ReadRegistryValue(subkey, RegBackupCacheParams, RegistryValueKind.MultiString,
                                                      out regValue))
                                    {
                                    var values = (String[]) regValue;
                                    int cacheCount, cacheSize;
                                    if (values.Length > 0 && Int32.TryParse(values[0], out cacheCount) && // Count
                                        values.Length > 1 && Int32.TryParse(values[1], out cacheSize)) //     Size
                                        {
                                        bsvc.BackupCacheCount = (Int32)cacheCount;
                                        bsvc.BackupCacheSize = (Int32)cacheSize;
                                        }
                                    }

                                // Same count-then-size rule as the backup cache pair, applied to
                                // the restore cache fields.
                                if (ReadRegistryValue(subkey, RegRestoreCacheParams, RegistryValueKind.MultiString,
                                                      out regValue))
                                    {
                                    var values = (String[]) regValue;
                                    int cacheCount, cacheSize;
                                    if (values.Length > 0 && Int32.TryParse(values[0], out cacheCount) && // Count
                                        values.Length > 1 && Int32.TryParse(values[1], out cacheSize)) //     Size
                                        {
                                        bsvc.RestoreCacheCount = (Int32)cacheCount;
                                        bsvc.RestoreCacheSize = (Int32)cacheSize;
                                        }
                                    }

                                // The REG_MULTI_SZ array is assigned as read; an empty
                                // multi-string gives an empty array.
                                if (ReadRegistryValue(subkey, RegVdbExclude, RegistryValueKind.MultiString,
                                                      out regValue))
                                    bsvc.CrossBladeExclude = (String[]) regValue;

                                // NoStatus is a REG_SZ: "true" in any letter case turns status
                                // sending off, and any other text, such as "False" or "yes", turns
                                // it on. A DWORD NoStatus is ignored because its kind does not
                                // match.
                                if (ReadRegistryValue(subkey, RegNoStatus, RegistryValueKind.String, out regValue))
                                    bsvc.SendStatus = !String.Equals((String) regValue, "true",
                                                                     StringComparison.OrdinalIgnoreCase);

                                if (ReadRegistryValue(subkey, RegDebugStatusInterval, RegistryValueKind.DWord,
                                                      out regValue))
                                    bsvc.ProgressStatusInterval = (Int32) regValue;

                                // Matched case-insensitively against the names of three
                                // ThreadPriority members; for example, "belownormal" selects
                                // BelowNormal. Text such as "Highest" or "AboveNormal" is rejected
                                // with a warning, and Normal is used.
                                if (ReadRegistryValue(subkey, RegThreadPriority, RegistryValueKind.String, out regValue))
                                    {
                                    var priority = (string) regValue;
                                    if (String.Equals(priority, ThreadPriority.Normal.ToString(),
                                                      StringComparison.OrdinalIgnoreCase))
                                        {
                                        bsvc.EngineThreadPriority = ThreadPriority.Normal;
                                        }
                                    else if (String.Equals(priority, ThreadPriority.BelowNormal.ToString(),
                                                           StringComparison.OrdinalIgnoreCase))
                                        {
                                        bsvc.EngineThreadPriority = ThreadPriority.BelowNormal;
                                        }
                                    else if (String.Equals(priority, ThreadPriority.Lowest.ToString(),
                                                           StringComparison.OrdinalIgnoreCase))
                                        {
                                        bsvc.EngineThreadPriority = ThreadPriority.Lowest;
                                        }
                                    else
                                        {
                                        Logger.WarnFormat(
                                            "Invalid engine thread priority.  The engine thread priority must be Normal, BelowNormal, or Lowest; using default value {0}.",
                                            ThreadPriority.Normal);
                                        bsvc.EngineThreadPriority = ThreadPriority.Normal;
                                        }
                                    }

                                // Any non-zero DWORD enables it.
                                if (ReadRegistryValue(subkey, RegLimitUnderThreadedCompression, RegistryValueKind.DWord,
                                                      out regValue))
                                    bsvc.LimitUnderThreadedCompression = Convert.ToBoolean((Int32) regValue);

                                // The Level9 bitmask is copied unchanged into PageCleanupMask.
                                if (ReadRegistryValue(subkey, RegLevel9, RegistryValueKind.DWord, out regValue))
                                    bsvc.PageCleanupMask = (Int32) regValue;
                                }
                            }

                        bsvc.CheckAndCorrect();

                        return bsvc;
                        }
                    catch (Exception ex)
                        {
                        Logger.Debug("Exception when initializing backup service configuration values; using default values.", ex);

                        return new BackupServiceConfig();
                        }
                    }

                // Runs CheckAndCorrect on the incoming config first, so the stored values are
                // whatever it leaves. Nothing is written if the Backup Agent key is missing.
                set
                    {
                    ArgumentHelper.AssertNotNull(value, "BackupServiceConfig");

                    value.CheckAndCorrect();

                    using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(BackupAgentRegistryKey, true/*writable*/))
                        {
                        // Debug level and log limits are written to the top-level key, not this
                        // subkey, and only when they differ from the effective values their
                        // getters report.
                        if (subkey != null)
                            {
                            // FlushAfterCommand
                            WriteRegistryValue(value.PrevalenceFlushAfterCommand, subkey, RegFlushAfterCommand, RegistryValueKind.DWord, 1);

                            // ManagementServer
                            subkey.SetValue(RegManagementServer, value.ManagementServer, RegistryValueKind.String);

                            // debug level
                            if (RegistrySettings.DebugMode != value.DebugFlag)
                                RegistrySettings.DebugMode = value.DebugFlag;

                            // Example: if the stored recycle limit is an invalid 150, the getter
                            // reports 6, so a config asking for 6 triggers no write and 150 stays
                            // in the registry.
                            if (RegistrySettings.LogfileRecycleLimit != value.LogFileRecycleLimit)
                                RegistrySettings.LogfileRecycleLimit = value.LogFileRecycleLimit;

                            // Compared in bytes: the stored mebibyte count is converted through
                            // ToByte and matched against LogFileSizeLimit, so only a real change
                            // rewrites the value.
                            ByteSize logFileLimit = RegistrySettings.LogfileSizeLimitMB;
                            if ((long)logFileLimit.ToByte() != (long)value.LogFileSizeLimit)
                                RegistrySettings.LogfileSizeLimitMB = value.LogFileSizeLimit;

                            // SqlQueryTimeout
                            WriteRegistryValue((value.SqlQueryTimeout != SharedConstants.SqlQueryTimeoutDefault), subkey, RegSqlQueryTimeout, RegistryValueKind.DWord, value.SqlQueryTimeout);

                            // VdiConfigurationTimeout
                            WriteRegistryValue((value.VdiConfigurationTimeout != SharedConstants.VdiConfigurationTimeoutDefault), subkey, RegVdiConfigurationTimeout, RegistryValueKind.DWord, value.VdiConfigurationTimeout);

                            // DefaultVdiTransferBlockSize
                            WriteRegistryValue((value.DefaultVdiTransferBlockSize != SharedConstants.VdiTransferBlockSizeInitial), subkey, RegVdiTransferBlockSize, RegistryValueKind.DWord, value.DefaultVdiTransferBlockSize);

                            // DefaultVdiNumberOfBuffers
                            WriteRegistryValue((value.DefaultVdiNumberOfBuffers != SharedConstants.VdiNumberOfBuffersInitial), subkey, RegVdiNumberOfBuffers, RegistryValueKind.DWord, value.DefaultVdiNumberOfBuffers);

                            // DefaultVdiMaxTransferSize
                            WriteRegistryValue((value.DefaultVdiMaxTransferSize != SharedConstants.VdiMaxTransferSizeInitial), subkey, RegVdiMaxTransferSize, RegistryValueKind.DWord, value.DefaultVdiMaxTransferSize);

                            //MaxNumberConcurrentOperations
                            WriteRegistryValue((value.MaxNumberConcurrentOperations != SharedConstants.MaxNumberConcurrentOperationsInitial), subkey, RegMaxNumberConcurrentOperations, RegistryValueKind.DWord, value.MaxNumberConcurrentOperations);

                            // The two backup cache numbers share one REG_MULTI_SZ. If either
                            // differs from its initial value, both are written, count first and
                            // size second as the getter expects. When both are at their initial
                            // values, the whole entry is deleted.
                            var backupCachesIdent = (value.BackupCacheSize != SharedConstants.BackupCacheSizeInitial ||
                                value.BackupCacheCount != SharedConstants.BackupCacheCountInitial);
                            WriteRegistryValue(backupCachesIdent, subkey, RegBackupCacheParams, RegistryValueKind.MultiString, new string[]
                                {
                                value.BackupCacheCount.ToString(), // Count
                                value.BackupCacheSize.ToString(), //  Size
                                });

                            // Same paired rule for the restore cache: one differing number is
                            // enough to write both.
                            var restoreCachesIdent = (value.RestoreCacheSize != SharedConstants.RestoreCacheSizeInitial ||
                                value.RestoreCacheCount != SharedConstants.RestoreCacheCountInitial);
                            
                            // VdbExclude is always written, with its array stored as REG_MULTI_SZ.
                            // NoStatus is written only when SendStatus differs from
                            // SendStatusInitial; it holds the negated bool, which SetValue stores
                            // as "True" or "False". Example: SendStatus false is saved as "True",
                            // which the getter reads back as false. EngineThreadPriority is saved
                            // as its name when not Normal, and Level9 only when the mask is
                            // positive.
                            WriteRegistryValue(restoreCachesIdent, subkey, RegRestoreCacheParams, RegistryValueKind.MultiString, new string[]
                                {
                                value.RestoreCacheCount.ToString(), // Count
                                value.RestoreCacheSize.ToString(), //  Size
                                });
                            // VdbExclude
                            WriteRegistryValue(true, subkey, RegVdbExclude, RegistryValueKind.MultiString, value.CrossBladeExclude);

                            // NoStatus
                            WriteRegistryValue((value.SendStatus != SharedConstants.SendStatusInitial), subkey, RegNoStatus, RegistryValueKind.String, !value.SendStatus);

                            // ProgressStatusInterval
                            WriteRegistryValue((value.ProgressStatusInterval != SharedConstants.ProgressStatusIntervalDefault), subkey, RegDebugStatusInterval, RegistryValueKind.DWord, value.ProgressStatusInterval);

                            // EngineThreadPriority
                            WriteRegistryValue((value.EngineThreadPriority != ThreadPriority.Normal), subkey, RegThreadPriority, RegistryValueKind.String, value.EngineThreadPriority);

                            // PageCleanupMask
                            WriteRegistryValue((value.PageCleanupMask > 0), subkey, RegLevel9, RegistryValueKind.DWord, value.PageCleanupMask);
                            }
                        }
                    }
                }
            
            /// <summary>
            /// Reads the ProductType DWORD through Convert.ToInt16. Any value that is not a defined
            /// SQLsafeProductType member, and the Free value itself, is reported as Enterprise, as
            /// is a missing value. A DWORD outside the Int16 range makes Convert.ToInt16 throw
            /// OverflowException.
            /// </summary>
            public static SQLsafeProductType ProductType
                {
                get
                    {
                    object regValue;
                    if (ReadRegistryValue(BackupAgentRegistryKey, RegProductType, RegistryValueKind.DWord, out regValue))
                        {
                        var productTypeValue = (SQLsafeProductType)Convert.ToInt16(regValue);

                        // Only allow a valid license type
                        return ((!Enum.IsDefined(typeof(SQLsafeProductType), productTypeValue) || productTypeValue == SQLsafeProductType.Free) ?
                            SQLsafeProductType.Enterprise : productTypeValue);
                        }
                    return SQLsafeProductType.Enterprise;
                    }
                }

            /// <summary>
            /// Indicate data source for size estimation to Tsm APIs. Must be a TSM supported value.
            /// </summary>
            public static Int32 TsmObjectSizeEstimationMethod
                {
                // Returns the stored DWORD without checking it, or 0 when the value is absent.
                get
                    {
                    object regValue;
                    if (ReadRegistryValue(BackupAgentRegistryKey, RegTsmObjectSizeEstimationMethod, RegistryValueKind.DWord, out regValue))
                        return (Int32)regValue;
                    return 0; // default
                    }
                }

            public static Int32 TsmUseUnicode
                {
                // Defaults to 1 when absent. The setter stores any Int32 as a DWORD without
                // checking it.
                get
                    {
                    object regValue;
                    if (ReadRegistryValue(BackupAgentRegistryKey, RegTsmUseUnicode, RegistryValueKind.DWord, out regValue))
                        return (Int32)regValue;
                    return 1; // default
                    }
                set
                    {
                    WriteRegistryValue(BackupAgentRegistryKey, RegTsmUseUnicode, RegistryValueKind.DWord, value);
                    }
                }

            public static string TsmDefaultConfigFile
                {
                // Read failures are caught and ignored, and absence gives the fixed default path
                // below. The setter has no such guard and needs the Backup Agent key to exist.
                get
                    {
                    // this isn't necessary to complete operation, eat errors
                    try
                        {
                        object regValue;
                        if (ReadRegistryValue(BackupAgentRegistryKey, RegTsmDefaultConfigFile, RegistryValueKind.String, out regValue))
                            {
                            return (string) regValue;
                            }
                        }
                    catch (Exception)
                        {
                        // ignored
                        }
                    // Returned whenever the read did not succeed, including after a swallowed
                    // exception.
                    return @"c:\program files\tivoli\tsm\baclient\dsm.opt";
                    }
                set
                    {
                    WriteRegistryValue(BackupAgentRegistryKey, RegTsmDefaultConfigFile, RegistryValueKind.String, value);
                    }
                }

            public static Int32 DefaultThreads
                {
                // Missing means 0; stored values are clamped into 0..64. Example: 100 gives 64,
                // and a DWORD above Int32.MaxValue, which arrives negative, gives 0.
                get
                    {
                    object regValue;
                    if (!ReadRegistryValue(BackupAgentRegistryKey, RegDefaultThreads, RegistryValueKind.DWord, out regValue))
                        return 0; // default to 0

                    // ranged to 0..64
                    return Math.Max(0, Math.Min(64, (Int32)regValue));
                    }
                }

            /// <summary>
            /// If enabled, under-threaded compression is limited
            /// </summary>
            public static bool LimitUnderThreadedCompression
                {
                // Present and non-zero means true, the same rule the config reader applies. This
                // property reads the value on its own, without loading the rest of
                // BackupServiceConfig.
                get
                    {
                    object regValue;
                    return ReadRegistryValue(BackupAgentRegistryKey, RegLimitUnderThreadedCompression, RegistryValueKind.DWord, out regValue) && Convert.ToBoolean((Int32)regValue);
                    }
                }

            /// <summary>
            /// List of databases excluded by the backup engine
            /// </summary>
            public static IEnumerable<string> DatabaseListExclude
                {
                // An iterator: nothing is read until enumeration starts, and each enumeration
                // reads the registry afresh. A missing DbListExclude, or one that is not
                // REG_MULTI_SZ, yields an empty sequence.
                get
                    {
                    object regValue;
                    if (ReadRegistryValue(BackupAgentRegistryKey, RegDbListExclude, RegistryValueKind.MultiString, out regValue))
                        {
                        foreach (var dbName in (string[])regValue)
                            {
                            yield return dbName;
                            }
                        }
                    }
                }

            /// <summary>
            /// Yields each value under the Licenses subkey as a name/value pair, skipping values
            /// that are not plain strings, such as DWORDs or multi-strings. Because it is an
            /// iterator, the subkey stays open until enumeration finishes or the enumerator is
            /// disposed. A missing subkey yields nothing.
            /// </summary>
            public static IEnumerable<KeyValuePair<string, string>> EnumLicenses()
                {
                using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(BackupAgentLicensesSubkey))
                    {
                    if (subkey != null)
                        {
                        foreach (var licKeyName in subkey.GetValueNames())
                            {
                            var licKeyValue = subkey.GetValue(licKeyName, null) as string;
                            if (licKeyValue != null)
                                yield return new KeyValuePair<string, string>(licKeyName, licKeyValue);
                            }
                        }
                    }
                }

            /// <summary>
            /// Watches the Backup Agent key, the same key that FilterService.NotifyOnChange
            /// watches.
            /// </summary>
            public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
                {
                var monitor = new RegistryChangeMonitor(RegistryChangeMonitor.RegistryChangeFilter.Key | RegistryChangeMonitor.RegistryChangeFilter.Value,
                    RegistryHive.LocalMachine, BackupAgentRegistryKey, subtree);
                monitor.RegChanged += handler;
                monitor.Start("BackupAgentRegMon");
                return monitor;
                }
            }
        #endregion

        #region Filter Service
        /// <summary>
        /// Filter-related settings that live in the same Backup Agent key as BackupService, read
        /// into and written from a FilterServiceConfig.
        /// </summary>
        public static class FilterService
            {
            #region registry key names

            /// <summary>
            /// Same path as BackupService's key. The value names below repeat that class's names
            /// where they overlap, so both classes read the same values.
            /// </summary>
            private const String FilterAgentRegistryKey = @"Software\Melretro\SQLsafe\Backup Agent";

            private const String RegNoStatus = "NoStatus";
            private const String RegDebugStatusInterval = "ProgressStatusInterval";

            private const String RegManagementServer = "ManagementServer";
            private const string RegSqlQueryTimeout = "SqlQueryTimeout";
            private const String RegMaxNumberConcurrentOperations = "MaxNumberConcurrentOperations";
            private const String RegMaxActiveHydrations = "MaxActiveHydrations";
            private const String RegNumAsyncDriverThreads = "NumAsyncDriverThreads";
            private const String RegDecompressedCacheSize = "DecompressedCacheSize";
            private const String RegActiveIOTrackedByDriver = "ActiveIOTrackedByDriver";
            private const String RegNumLiveIOThreads = "NumLiveIOThreads";
            #endregion
            /// <summary>
            /// Same overlay pattern as the other config readers: start from defaults, apply the
            /// values that are present and correctly typed, then run CheckAndCorrect. Any exception
            /// gives a fresh default config.
            /// </summary>
            public static FilterServiceConfig FilterServiceConfig
                {
                get
                    {
                    try
                        {
                        var fsvc = new FilterServiceConfig();
                        using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(FilterAgentRegistryKey, false /*readOnly*/))
                            {
                            if (subkey != null)
                                {
                                object regValue;

                                // DebugMode applies its normalisation before any bits are
                                // extracted here.
                                DebugFlag flags = RegistrySettings.DebugMode;

                                // Trace mode is taken from bits 16 and 17 of the flags, so it
                                // ranges over 0..3; for example, flags containing 0x20000 but not
                                // 0x10000 give 2. Driver tracing needs every bit of DriverTrace to
                                // be set.
                                fsvc.XBladeTraceMode = ((Int32)flags & 0x30000) >> 16;
                                fsvc.DriverTraceEnabled = (flags & DebugFlag.DriverTrace) == DebugFlag.DriverTrace;
                                // Same NoStatus rule as the backup agent reader: only "true", in
                                // any letter case, disables status.
                                if (ReadRegistryValue(subkey, RegNoStatus, RegistryValueKind.String, out regValue))
                                    fsvc.SendStatus = !String.Equals((String) regValue, "true",
                                                                     StringComparison.OrdinalIgnoreCase);

                                if (ReadRegistryValue(subkey, RegDebugStatusInterval, RegistryValueKind.DWord,
                                                      out regValue))
                                    fsvc.ProgressStatusInterval = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegManagementServer, RegistryValueKind.String,
                                                      out regValue))
                                    fsvc.ManagementServer = (String) regValue;

                                if (ReadRegistryValue(subkey, RegSqlQueryTimeout, RegistryValueKind.DWord,
                                                      out regValue))
                                    fsvc.SqlQueryTimeout = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegMaxActiveHydrations, RegistryValueKind.DWord,
                                                      out regValue))
                                    fsvc.MaxActiveHydrations = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegNumAsyncDriverThreads, RegistryValueKind.DWord,
                                                      out regValue))
                                    fsvc.NumAsyncDriverThreads = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegDecompressedCacheSize, RegistryValueKind.DWord,
                                                      out regValue))
                                    fsvc.DecompressedCacheSize = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegActiveIOTrackedByDriver, RegistryValueKind.DWord,
                                                      out regValue))
                                    fsvc.ActiveIOTrackedByDriver = (Int32) regValue;

                                if (ReadRegistryValue(subkey, RegNumLiveIOThreads, RegistryValueKind.DWord,
                                                      out regValue))
                                    fsvc.NumLiveIOThreads = (Int32) regValue;
                                }
                            }

                        // Runs even when the key is missing, so defaults pass through the same
                        // correction as stored values.
                        fsvc.CheckAndCorrect();

                        return fsvc;
                        }
                    catch (Exception ex)
                        {
                        Logger.Debug("Exception when initializing filter service configuration values; using default values.", ex);

                        return new FilterServiceConfig();
                        }
                    }

                // Writes only the five hydration and I/O tuning values, each deleted when it
                // equals its SharedConstants default. The debug, status, server and timeout values
                // that the getter reads are not written here.
                set
                    {
                    ArgumentHelper.AssertNotNull(value, "FilterServiceConfig");

                    // Correction happens before writing, so only corrected values reach the
                    // registry.
                    value.CheckAndCorrect();

                    using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(FilterAgentRegistryKey, true /*writable*/))
                        {
                        if (subkey != null)
                            {
                            // MaxActiveHydrations
                            WriteRegistryValue((value.MaxActiveHydrations != SharedConstants.MaxActiveHydrations), subkey, RegMaxActiveHydrations, RegistryValueKind.DWord, value.MaxActiveHydrations);

                            // NumAsyncDriverThreads
                            WriteRegistryValue((value.NumAsyncDriverThreads != SharedConstants.NumAsyncDriverThreads), subkey, RegNumAsyncDriverThreads, RegistryValueKind.DWord, value.NumAsyncDriverThreads);

                            // DecompressedCacheSize
                            WriteRegistryValue((value.DecompressedCacheSize != SharedConstants.DecompressedCacheSize), subkey, RegDecompressedCacheSize, RegistryValueKind.DWord, value.DecompressedCacheSize);

                            // ActiveIOTrackedByDriver
                            WriteRegistryValue((value.ActiveIOTrackedByDriver != SharedConstants.ActiveIOTrackedByDriver), subkey, RegActiveIOTrackedByDriver, RegistryValueKind.DWord, value.ActiveIOTrackedByDriver);

                            // NumLiveIOThreads
                            WriteRegistryValue((value.NumLiveIOThreads != SharedConstants.NumLiveIOThreads), subkey, RegNumLiveIOThreads, RegistryValueKind.DWord, value.NumLiveIOThreads);
                            }
                        }
                    }
                }
            /// <summary>
            /// Watches the same Backup Agent key as BackupService.NotifyOnChange and starts its
            /// monitor with the same name string.
            /// </summary>
            public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
                {
                var monitor = new RegistryChangeMonitor(RegistryChangeMonitor.RegistryChangeFilter.Key | RegistryChangeMonitor.RegistryChangeFilter.Value,
                    RegistryHive.LocalMachine, FilterAgentRegistryKey, subtree);
                monitor.RegChanged += handler;
                monitor.Start("BackupAgentRegMon");
                return monitor;
                }
            }
        #endregion

        #region RegistryChangeMonitor

        /// <summary>
        /// Monitoring changes to the Windows registry
        /// </summary>
        private sealed partial class RegistryChangeMonitor : IRegistryMonitor, IDisposable
            {
            #region Ctor/dtor

            /// <summary>
            /// Initializes a new instance of the <see cref="RegistryChangeMonitor"/> class.
            /// </summary>
            /// <param name="filter">The filter to use when monitoring.</param>
            /// <param name="registryKey">An existing RegistryKey to monitor</param>
            /// <param name="includeSubTree"><c>true</c> to monitor subkeys; otherwise, <c>false</c>.</param>
            public RegistryChangeMonitor(RegistryChangeFilter filter, RegistryKey registryKey, bool includeSubTree)
                {
                // Stores the filter and subtree choice, then resolves the handle and keyName from
                // the key's full name, such as "HKEY_LOCAL_MACHINE\Software\..."; the RegistryKey
                // object itself is not kept.
                watchFilter = filter;
                watchSubTree = includeSubTree;

                // get the hKey from the given RegistryKey
                hKey = GetHandleKey(registryKey.Name, out this.keyName);

                }

            /// <summary>
            /// Initializes a new instance of the <see cref="RegistryChangeMonitor"/> class.
            /// </summary>
            /// <param name="filter">The filter to use when monitoring.</param>
            /// <param name="name">The _full_ name of the registry key, i.e. "HKEY_LOCAL_MACHINE\Software\Microsoft".</param>
            /// <param name="includeSubTree"><c>true</c> to monitor subkeys; otherwise, <c>false</c>.</param>
            /// <exception cref="ArgumentNullException"><paramref name="name"/> is <c>null</c> or empty</exception>
            public RegistryChangeMonitor(RegistryChangeFilter filter, string name, bool includeSubTree)
                {
                // Null and empty names are both rejected with ArgumentNullException before any
                // field is set.
                if (name == null || name.Length == 0)
                    throw new ArgumentNullException("name");

                watchFilter = filter;
                watchSubTree = includeSubTree;

                // get the hKey from 'name' and set the keyName
                hKey = GetHandleKey(name, out keyName);
                }

            /// <summary>
            /// Initializes a new instance of the <see cref="RegistryChangeMonitor"/> class.
            /// </summary>
            /// <param name="filter">The filter to use when monitoring.</param>
            /// <param name="registryHive">The registry hive under which <paramref name="subKey"/> is found.</param>
            /// <param name="subKey">The _sub_ key to monitor, i.e. "Software\Microsoft".</param>
            /// <param name="includeSubTree"><c>true</c> to monitor subkeys; otherwise, <c>false</c>.</param>
            public RegistryChangeMonitor(RegistryChangeFilter filter, RegistryHive registryHive, string subKey, bool includeSubTree)
                {
                // Every NotifyOnChange in this class uses this constructor. hKey is the predefined
                // root handle for the hive, and keyName is the path below it; for example,
                // HKEY_LOCAL_MACHINE with Software\Melretro\SQLsafe\Backup Agent.
                watchFilter = filter;
                watchSubTree = includeSubTree;

                // get the hKey from 'registryHive'
                hKey = GetHandleKey(registryHive);

                // set the keyName to the 'subKey'
                keyName = subKey;
                }
            #endregion

            #region methods

            /// <summary>
            /// Suspends monitoring
            /// </summary>
            public void Pause()
                {
                // Only sets a volatile flag, so other threads see the change without locking.
                paused = true;
                }

            /// <summary>
            /// Resumes monitoring
            /// </summary>
            public void Resume()
                {
                // Clears the flag. Pause and Resume may be called in any order and any number of
                // times, since each just assigns the flag.
                paused = false;
                }

            #endregion

            /// <summary>
            /// Handlers raised when the registry key changes
            /// </summary>
            private EventHandler RegChangedHandler;

            /// <summary>
            /// Handlers raised when monitoring fails
            /// </summary>
            private ErrorEventHandler ErrorHandler;

            #region IDisposable

            /// <summary>
            /// Explicit implementation, reached through IRegistryMonitor or IDisposable. The
            /// disposed flag turns later calls into no-ops. StopMonitoring runs before disposeEvent
            /// is closed, so the event stays open until monitoring has been stopped.
            /// </summary>
            void IDisposable.Dispose()
                {
                if (!disposed)
                    {
                    disposed = true;

                    StopMonitoring();
                    disposeEvent.Close();
                    GC.SuppressFinalize(this);
                    }
                }

            #endregion

            /// <summary>
            /// Win32 registry functions from advapi32. Each returns a Win32 error code, 0 meaning
            /// success, rather than throwing.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern int RegOpenKeyEx(IntPtr hKey, String subKey, UInt32 options, int sam, out IntPtr phkResult);

            /// <summary>
            /// Takes the filter enum directly; its values line up with the Win32 REG_NOTIFY_CHANGE
            /// flags. With async true, the call signals hEvent on a change instead of blocking.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, RegistryChangeFilter notifyFilter, SafeHandle hEvent, bool async);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern int RegCloseKey(IntPtr hKey);

            /// <summary>
            /// Predefined root key handles as Win32 defines them. They are built from a signed
            /// 32-bit value, so in a 64-bit process the IntPtr is sign-extended the same way.
            /// </summary>
            private static readonly IntPtr HKEY_CLASSES_ROOT     = new IntPtr(unchecked((Int32) 0x80000000));
            private static readonly IntPtr HKEY_CURRENT_USER     = new IntPtr(unchecked((Int32) 0x80000001));
            private static readonly IntPtr HKEY_LOCAL_MACHINE    = new IntPtr(unchecked((Int32) 0x80000002));
            private static readonly IntPtr HKEY_USERS            = new IntPtr(unchecked((Int32) 0x80000003));
            private static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((Int32) 0x80000004));
            private static readonly IntPtr HKEY_CURRENT_CONFIG   = new IntPtr(unchecked((Int32) 0x80000005));
            private static readonly IntPtr HKEY_DYN_DATA         = new IntPtr(unchecked((Int32) 0x80000006));

            /// <summary>Notify filters</summary>
            [Flags]
            public enum RegistryChangeFilter
                {
                /// <summary>Notify key changed</summary>
                Key = 0x00000001,
                /// <summary>Notify attribute changed</summary>
                Attribute = 0x00000002,
                /// <summary>Notify value changed</summary>
                Value = 0x00000004,
                /// <summary>Notify security changed</summary>
                Security = 0x00000008
                }

            /// <summary>
            /// Access-right bits for the sam argument of RegOpenKeyEx; together they give 0x20011.
            /// </summary>
            private const int KEY_QUERY_VALUE = 0x0001;
            private const int KEY_NOTIFY = 0x0010;
            private const int STANDARD_RIGHTS_READ = 0x00020000;

            /// <summary>
            /// Lock guarding the watch thread
            /// </summary>
            private readonly object syncRoot = new object();

            /// <summary>
            /// Manual reset event to signal disposal
            /// </summary>
            private readonly ManualResetEvent disposeEvent = new ManualResetEvent(false);

            /// <summary>
            /// <c>true</c> to watch sub-trees
            /// </summary>
            private readonly bool watchSubTree = true;

            /// <summary>
            /// The requested RegistryChangeFilter
            /// </summary>
            private readonly RegistryChangeFilter watchFilter =
                RegistryChangeFilter.Value | RegistryChangeFilter.Key | RegistryChangeFilter.Security | RegistryChangeFilter.Attribute;

            /// <summary>
            /// Set once by whichever constructor runs. With the hive constructor, hKey is a
            /// predefined root and keyName is the subkey path under it.
            /// </summary>
            private readonly IntPtr hKey;
            private readonly string keyName;

            /// <summary>
            /// The thread used to monitor changes to the registry key
            /// </summary>
            private Thread watchThread;

            /// <summary>
            /// <c>true</c> once the monitor has been disposed
            /// </summary>
            private volatile bool disposed;

            /// <summary>
            /// <c>True</c> when monitoring should be paused, <c>false</c> when it should proceed
            /// </summary>
            private volatile bool paused = false;
            }
        #endregion

        /// <summary>
        /// The handle that every NotifyOnChange returns. Pause and Resume toggle the monitor's
        /// paused flag, and Dispose, inherited from IDisposable, stops the monitor.
        /// </summary>
        public interface IRegistryMonitor : IDisposable
            {
            void Pause();
            void Resume();
            }
        }
    }
