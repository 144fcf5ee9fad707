/*
 * Installs, removes and inspects a fixed set of extended stored procedures in the master database
 * of one SQL Server instance or of every instance found on a host. Each public operation clears
 * Messages, builds an InstallContext (seeding one InstanceTarget when a server name is given), and
 * passes an array of task methods to ExecuteTasks; a failed task's exception is rethrown inside an
 * InvalidOperationException that names the host. The tasks share the context, and later ones read
 * fields that earlier ones fill: PopulateSqlInfo enumerates instances from the remote registry,
 * VerifySqlInfo checks the procedures and reads the server version, GetSqlInstallationInfo
 * resolves the BINN folder, and InstallToSqlServers does the work with one thread per instance.
 * Targets that fail a check are dropped with a line in Messages, so later tasks see only the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Security.Principal;
    using Melretro.SQLsafe.Shared.Service.Backup;

    public sealed class XspInstaller : InstallerBase
    {
        #region Constants

        private const string XspName = "SQLsafe_ExtendedStoredProc";
        /// <summary>
        /// Registered DLL file name; GetXspDllForInstance picks between this and the
        /// platform-specific variants below.
        /// </summary>
        private const string XspDll = "SQLsafe_ExtendedStoredProc.dll";
        /// <summary>
        /// Source DLL used only for SQL Server major version 7 on x86.
        /// </summary>
        private const string XspDll70 = "SQLsafe_ExtendedStoredProc70.dll";
        /// <summary>
        /// The name the DLL always gets in the server's BINN folder, whatever source variant was
        /// copied. Both the DBCC unload and sp_addextendedproc use this name, so one registration
        /// fits every platform.
        /// </summary>
        private const string XspDllX86 = "SQLsafe_ExtendedStoredProc.dll";
        private const string XspDllX64 = "SQLsafe_ExtendedStoredProc-x64.dll";
        private const string XspDllIA64 = "SQLsafe_ExtendedStoredProc-ia64.dll";
        /// <summary>
        /// Every procedure registered against the one DLL. VerifySqlInfo counts the XSP as
        /// installed only when all of them exist, and InstallToSqlServer drops and re-adds all of
        /// them.
        /// </summary>
        private static readonly string[] _xpNames = new string[]
                                                   {
                                                       "xp_ss_backup","xp_ss_restore", "xp_ss_verify","xp_ss_list",
                                                       "xp_ss_listfiles", "xp_ss_objectrestore","xp_ss_objectlist",
                                                       "xp_ss_browse", "xp_ss_extract", "xp_ss_restoreheaderonly", "xp_ss_restorefilelistonly",
                                                       "xp_ss_expire","xp_ss_delete","xp_ss_restorelast","xp_ss_instantrestore"
                                                   };
        /// <summary>
        /// {0} is the DLL name without extension, giving "DBCC SQLsafe_ExtendedStoredProc (free)",
        /// which asks SQL Server to unload the DLL so the file can be replaced or deleted.
        /// </summary>
        private const string DbccFreeDll = "DBCC {0} (free)";
        /// <summary>
        /// The existence check makes the drop a no-op for procedures that are absent, so it can run
        /// on a server with none, some or all of them registered.
        /// </summary>
        private const string SpDropXspSql = "use master if exists (select * from master.dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsExtendedProc') = 1) exec master.dbo.sp_dropextendedproc '{0}'";
        /// <summary>
        /// {0} is the procedure name and {1} the DLL file name; the check skips procedures that are
        /// already registered.
        /// </summary>
        private const string SpAddXspSql = "use master if not exists (select * from master.dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsExtendedProc') = 1) exec master.dbo.sp_addextendedproc '{0}', '{1}'";
        #endregion

        #region Fields

        /// <summary>
        /// Defaults to integrated security with an empty login and password. Every target built
        /// here copies this token into its connection info, and an auth prompt that is not canceled
        /// replaces it.
        /// </summary>
        private SqlServerAuthToken _authToken;
        /// <summary>
        /// Cleared at the start of each public operation; collects per-instance problems that drop
        /// an instance without failing the whole operation. Worker threads add through AddMessage.
        /// </summary>
        private readonly List<string> _messages;
        /// <summary>
        /// Serializes auth prompts from the install threads so only one SqlAuthRequest handler runs
        /// at a time and _authToken is updated by one thread at a time.
        /// </summary>
        private readonly object _authLock = new object();

        /// <summary>
        /// Per-instance state that the tasks fill in step by step as they run.
        /// </summary>
        private sealed class InstanceTarget
        {
            /// <summary>
            /// Written by VerifySqlInfo, only when that instance passed its checks; true only if
            /// every name in _xpNames exists as an extended procedure.
            /// </summary>
            public bool installed = false;
            public readonly SqlServerConnectionInfo connectionInfo;
            /// <summary>
            /// Filled by SqlServerVersion.TryRead in VerifySqlInfo; its major version and processor
            /// choose the DLL to copy.
            /// </summary>
            public SqlServerVersion serverVersion;
            /// <summary>
            /// Path as seen on the host, for example "C:\MSSQL\BINN"; used for WMI calls against
            /// the host.
            /// </summary>
            public string binPath;
            /// <summary>
            /// The same folder through the administrative share, for example "\\db1\C$\MSSQL\BINN";
            /// used for the file copy and delete.
            /// </summary>
            public string remoteBinPath;
            /// <summary>
            /// Filled by CompareExtendedStoredProceduresVersions from the deployed DLL;
            /// IsUpgradable reports 0.0 when it stays null.
            /// </summary>
            public Version installedVersion = null;
            /// <summary>
            /// Set by CheckXspVersion; true only when the deployed DLL exists and is older than the
            /// local one.
            /// </summary>
            public bool isUpgradable = false;

            public InstanceTarget(SqlServerConnectionInfo connectionInfo)
            {
                this.connectionInfo = connectionInfo;
            }
        }

        /// <summary>
        /// State for a single operation, passed to every task in its array.
        /// </summary>
        private sealed class InstallContext
        {
            /// <summary>
            /// Folder holding the DLL variants to deploy; GetInstallationSourceFolder fills it when
            /// it is still null.
            /// </summary>
            public string localSourcePath = null;
            /// <summary>
            /// Switches InstallToSqlServer from copy and register to delete and drop.
            /// </summary>
            public bool uninstalling = false;
            /// <summary>
            /// An empty list makes PopulateSqlInfo enumerate every instance on the host; tasks
            /// remove entries that fail, moving the later ones down.
            /// </summary>
            public readonly List<InstanceTarget> targets = new List<InstanceTarget>();
        }

        #endregion

        #region Constructors/Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="XspInstaller"/> class.
        /// </summary>
        /// <param name="hostName">Name of the host.</param>
        public XspInstaller(string hostName)
            : base(hostName)
        {
            // Integrated security as the starting login, so a prompt is raised only if the server
            // rejects it.
            _authToken = new SqlServerAuthToken(string.Empty, string.Empty, SecurityModel.Integrated);
            _messages = new List<string>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The current SqlServer authentication setting.
        /// </summary>
        public SqlServerAuthToken SqlAuthToken
        {
            get { return _authToken; }
            // Null is refused because the token is copied into the connection info of every target
            // created afterwards.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("SqlAuthToken");
                }

                _authToken = value;
            }
        }

        /// <summary>
        /// Gets the messages reported by the last operation.
        /// </summary>
        public IList<string> Messages
        {
            get { return _messages; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when login/token is needed to continue operation
        /// </summary>
        public event EventHandler<InstallerSqlAuthRequestEventArgs> SqlAuthRequest;

        #endregion

        #region Methods

        /// <summary>
        /// Raises SqlAuthRequest with the current token and returns true when the handler did not
        /// cancel, storing the handler's NewAuthToken as the installer's token. newAuth is whatever
        /// the handler left in NewAuthToken, which stays null if it set none.
        /// </summary>
        private bool HandleSqlAuthRequest(string instanceName, SqlServerAuthToken options, out SqlServerAuthToken newAuth)
        {
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(options, "token");

            // With no subscriber there is no way to get new credentials, so the result matches a
            // cancel: false and a null token.
            if (SqlAuthRequest != null)
            {
                InstallerSqlAuthRequestEventArgs e = new InstallerSqlAuthRequestEventArgs(instanceName, options);
                SqlAuthRequest(this, e);

                if (!e.Cancel)
                {
                    _authToken = e.NewAuthToken;
                }

                newAuth = e.NewAuthToken;
                return !e.Cancel;
            }

            newAuth = null;
            return false;
        }

        /// <summary>
        /// Prompts for one connection and applies the new token to it, so a reconnect built from
        /// this connection info uses the new login. True tells the caller to retry.
        /// </summary>
        private bool HandleSqlAuthRequest(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            SqlServerAuthToken currentAuth = connectionInfo.GetAuthToken();
            SqlServerAuthToken newAuth;

            if (HandleSqlAuthRequest(connectionInfo.InstanceName, currentAuth, out newAuth))
            {
                // A handler that confirms without setting a token leaves the connection's
                // credentials as they were, yet the caller still retries.
                if (newAuth != null)
                {
                    connectionInfo.ApplyAuthToken(newAuth);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Installs the XSP.
        /// </summary>
        public override void Install()
        {
            // Install with no server name targets every instance found on HostName.
            _messages.Clear();

            InstallContext context = new InstallContext();
            // The agent check runs first so nothing is changed on a host without the backup agent.
            // PopulateSqlInfo must run before the rest because the context starts with no targets,
            // and VerifySqlInfo must precede InstallToSqlServers because it fills serverVersion.
            InstallTask<InstallContext>[] tasks = new InstallTask<InstallContext>[]
                                                     {
                                                         this.HandleWindowsIdentityRequest,
                                                         GetInstallationSourceFolder,
                                                         PopulateSqlInfo,                                                            
                                                         VerifySqlInfo,
                                                         GetSqlInstallationInfo,
                                                         InstallToSqlServers
                                                     };
            Exception ex;

            // ExecuteTasks reports failure through ex; per-instance problems that only dropped a
            // target do not reach here and are left in Messages.
            if (!ExecuteTasks(context, tasks, out ex))
            {
                throw new InvalidOperationException(
                    string.Format("Could not install extended stored procedures to {0}.\n\n{1}", HostName,
                                  ex.Message), ex);
            }
        }

        /// <summary>
        /// Uninstalls the XSP
        /// </summary>
        public void Uninstall()
        {
            _messages.Clear();

            InstallContext context = new InstallContext();
            // With uninstalling set, the same task chain deletes the DLL and drops the procedures.
            context.uninstalling = true;
            // Unlike Install, no backup agent check runs, so removal also works where the agent is
            // gone.
            InstallTask<InstallContext>[] tasks = new InstallTask<InstallContext>[]
                                                     {
                                                         GetInstallationSourceFolder,                                          
                                                         PopulateSqlInfo,                                                            
                                                         VerifySqlInfo,
                                                         GetSqlInstallationInfo,
                                                         InstallToSqlServers
                                                     };
            Exception e;

            if (!ExecuteTasks(context, tasks, out e))
            {
                throw new InvalidOperationException(
                    string.Format("Could not uninstall extended stored procedures on {0}.\n\n{1}", HostName,
                                  e.Message), e);
            }
        }

        /// <summary>
        /// Installs the XSP to the specified SQL Server instance.
        /// </summary>
        /// <param name="sqlServerName">Name of the SQL server.</param>
        public void Install(string sqlServerName)
        {
            _messages.Clear();

            InstallContext context = new InstallContext();
            // Seeding one target means PopulateSqlInfo is left out of the chain and no enumeration
            // happens.
            context.targets.Add(new InstanceTarget(
                                     new SqlServerConnectionInfo(new SqlServerDatabaseToken(sqlServerName, "master"),
                                                                 _authToken)));
            InstallTask<InstallContext>[] tasks =
                new InstallTask<InstallContext>[]
                                              {
                                                  this.HandleWindowsIdentityRequest,
                                                  GetInstallationSourceFolder,
                                                  VerifySqlInfo,
                                                  GetSqlInstallationInfo,
                                                  InstallToSqlServers
                                              };
            Exception e;

            if (!ExecuteTasks(context, tasks, out e))
            {
                throw new InvalidOperationException(
                    string.Format("Could not install extended stored procedures to {0}.\n\n{1}", HostName,
                                  e.Message), e);
            }
        }

        /// <summary>
        /// Uninstalls the XSP from the specified SQL Server instance
        /// </summary>
        /// <param name="sqlServerName">Name of the SQL server.</param>
        public void Uninstall(string sqlServerName)
        {
            _messages.Clear();

            InstallContext context = new InstallContext();
            context.uninstalling = true;
            // Single-target removal; as with the host-wide Uninstall, there is no agent check.
            context.targets.Add(new InstanceTarget(
                                     new SqlServerConnectionInfo(new SqlServerDatabaseToken(sqlServerName, "master"),
                                                                 _authToken)));
            InstallTask<InstallContext>[] tasks =
                new InstallTask<InstallContext>[]
                                              {
                                                  GetInstallationSourceFolder,
                                                  VerifySqlInfo,
                                                  GetSqlInstallationInfo,
                                                  InstallToSqlServers
                                              };
            Exception e;

            if (!ExecuteTasks(context, tasks, out e))
            {
                throw new InvalidOperationException(
                    string.Format("Could not uninstall extended stored procedures on {0}.\n\n{1}", HostName,
                                  e.Message), e);
            }
        }

        /// <summary>
        /// Determines whether the XSP is installed on the specified SQL Server instance
        /// </summary>
        /// <param name="sqlServerName">Name of the SQL server.</param>
        /// <returns>True if XSP is installed.</returns>
        public bool IsInstalled(string sqlServerName)
        {
            // Only VerifySqlInfo runs, so no file paths are resolved and nothing is changed.
            _messages.Clear();

            InstallContext context = new InstallContext();
            context.targets.Add(new InstanceTarget(
                                     new SqlServerConnectionInfo(new SqlServerDatabaseToken(sqlServerName, "master"),
                                                                 _authToken)));
            InstallTask<InstallContext>[] tasks =
                new InstallTask<InstallContext>[]
                                              {
                                                  VerifySqlInfo,
                                              };
            Exception e;

            if (!ExecuteTasks(context, tasks, out e))
            {
                throw new InvalidOperationException(
                    string.Format("Error connecting to {0}.\n\n{1}", HostName,
                                  e.Message), e);
            }

            // VerifySqlInfo removes the target when its version cannot be read, it is a Desktop
            // Edition, or it cannot be reached, which leaves the list empty and gives false.
            if (context.targets.Count > 0)
            {
                return context.targets[0].installed;
            }
            return false;
        }

        /// <summary>
        /// Determines whether XSP is upgradable on the specified SQL Server.
        /// </summary>
        /// <param name="sqlServerName">Name of the SQL server.</param>
        /// <returns>True if XSP can be upgraded.</returns>
        public bool IsUpgradable(string sqlServerName)
        {
            Version installedVersion;

            return IsUpgradable(sqlServerName, out installedVersion);
        }

        /// <summary>
        /// Determines whether XSP is upgradable on the specified SQL Server.
        /// </summary>
        /// <param name="sqlServerName">Name of the SQL server.</param>
        /// <param name="installedVersion">The installed version.</param>
        /// <returns>True if XSP can be upgraded.</returns>
        public bool IsUpgradable(string sqlServerName, out Version installedVersion)
        {
            // Works out upgradability without changing anything on the server.
            _messages.Clear();

            InstallContext context = new InstallContext();
            InstanceTarget sqlInfo = new InstanceTarget(
                                new SqlServerConnectionInfo(new SqlServerDatabaseToken(sqlServerName, "master"),
                                                                 _authToken));
            context.targets.Add(sqlInfo);
            // CompareExtendedStoredProceduresVersions needs the binPath from
            // GetSqlInstallationInfo, and CheckXspVersion also needs localSourcePath and the
            // serverVersion from VerifySqlInfo.
            InstallTask<InstallContext>[] tasks =
                new InstallTask<InstallContext>[]
                                              {
                                                  GetInstallationSourceFolder,
                                                  VerifySqlInfo,
                                                  GetSqlInstallationInfo,
                                                  CompareExtendedStoredProceduresVersions,
                                                  CheckXspVersion
                                              };
            Exception e;

            if (!ExecuteTasks(context, tasks, out e))
            {
                throw new InvalidOperationException(
                    string.Format("Error connecting to {0}.\n\n{1}", HostName,
                                  e.Message), e);
            }

            // Reported as 0.0 when no deployed DLL version was found or the target was dropped
            // earlier.
            installedVersion = sqlInfo.installedVersion ?? new Version(0, 0);

            if (context.targets.Count > 0)
            {
                return context.targets[0].isUpgradable;
            }
            return false;
        }

        #region Task Related

        /// <summary>
        /// Runs InstallToSqlServer for every target on its own thread and polls until all have
        /// ended. A failure inside one thread becomes a line in Messages, so this task still
        /// returns true when some instances failed.
        /// </summary>
        private bool InstallToSqlServers(InstallContext context, out Exception exception)
        {
            List<Thread> threads = new List<Thread>();

            try
            {
                OnStatusChanged(string.Format("{0} SQLsafe Agent Extended Stored Procedures", context.uninstalling ? "Uninstalling" : "Installing"), true);

                for (int i = 0; i < context.targets.Count; i++)
                {
                    // The index is passed through Start rather than read from the loop variable,
                    // so each thread keeps its own value while the loop moves on.
                    Thread thread = new Thread(delegate(object index)
                    {
                        try
                        {
                            InstallToSqlServer(context, (int)index);
                        }
                        catch (Exception e)
                        {
                            // Catches what InstallToSqlServer lets escape, such as the unsupported
                            // version or CPU error from GetXspDllForInstance, so one instance
                            // cannot stop the others.
                            string failed = string.Format("Could not configure extended stored procedures on {0}. {1}", context.targets[(int)index].connectionInfo.InstanceName, e.Message);
                            AddMessage(failed);
                            Logger.Error(failed, e);
                        }
                    });
                    threads.Add(thread);
                    thread.Start(i);
                }

                // Polls every 100 ms, removing threads that have ended, until the list is empty.
                while (threads.Count > 0)
                {
                    for (int i = 0; i < threads.Count; i++)
                    {
                        if (!threads[i].IsAlive)
                        {
                            threads.RemoveAt(i);
                        }
                    }

                    Thread.Sleep(100);
                }

                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
            finally
            {
                // Threads remain in the list only when an exception escaped before polling
                // finished; any still running are aborted.
                if (threads.Count > 0)
                {
                    foreach (Thread thread in threads)
                    {
                        if (thread.IsAlive)
                        {
                            thread.Abort();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For one instance: confirms the BINN folder exists, unloads the DLL from SQL Server,
        /// copies or deletes the file, then drops and re-adds the procedures. Each problem is
        /// recorded in Messages and ends the work for this instance only.
        /// </summary>
        private void InstallToSqlServer(InstallContext context, int index)
        {
            InstanceTarget sqlInfo = context.targets[index];
            using (SqlConnection conn = SqlServerHelper.OpenConnection(sqlInfo.connectionInfo))
            {
                // The check goes through WMI with the host-local binPath, while the message shows
                // the share path the copy would have used.
                if (!wmi.DirectoryExists(HostName, sqlInfo.binPath))
                {
                    string messageA = string.Format("The installation of {0} appears to be damaged, the folder '{1}' does not exist.", sqlInfo.connectionInfo.InstanceName, sqlInfo.remoteBinPath);
                    AddMessage(messageA);
                    Logger.Error(messageA);
                    return;
                }
                
                string sql;

                // A failed unload is only logged; the steps go on to the file copy, whose retries
                // cover an IOException.
                try
                {
                    sql = string.Format(DbccFreeDll, Path.GetFileNameWithoutExtension(XspDllX86));
                    SqlServerHelper.ExecuteNonQuery(conn, sql);
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Failed to unload XSP from memory on {0}.\n\nReason: {1}", sqlInfo.connectionInfo.InstanceName, e.Message), e);
                }

                string xspDll = GetXspDllForInstance(sqlInfo.serverVersion);

                string src = Path.Combine(context.localSourcePath, xspDll);
                // The destination keeps the x86 name for every variant, matching the name given to
                // sp_addextendedproc below.
                string dest = Path.Combine(sqlInfo.remoteBinPath, XspDllX86);

                try
                {
                    // Up to five attempts one second apart, retrying only on IOException such as a
                    // file in use. On the fifth failure the exception is rethrown to the outer
                    // catch; other exception types skip the retries.
                    for (int i = 1; i <= 5; i++) // try 5 times
                    {
                        try
                        {
                            if (context.uninstalling)
                            {
                                File.Delete(dest);
                            }
                            else
                            {
                                File.Copy(src, dest, true);
                            }
                            break;
                        }
                        catch (IOException e)
                        {
                            if (i == 5) { throw; }
                            Logger.DebugFormat("Error occured while servicing XSP DLL \"{0}\".  {1}.  Another attempt will be made in 1 second.", dest, e.Message);
                            Thread.Sleep(1000); // wait 1 second
                        }
                    }
                }
                catch (Exception e)
                {
                    string message = string.Format("Could not copy {0} to '{1}' because: {2}", XspDllX86, sqlInfo.remoteBinPath, e.Message);
                    AddMessage(message);
                    Logger.Error(message, e);
                    return;
                }

                // Repeats only after an auth prompt the user confirmed; every other outcome breaks
                // or returns.
                while (true)
                {
                    try
                    {
                        // An auth retry closes the connection to change its connection string, so
                        // it is reopened here.
                        if (conn.State != System.Data.ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        // All procedures are dropped first, even when installing, so each is
                        // re-added against the DLL that was just copied.
                        foreach (string proc in _xpNames)
                        {
                            sql = string.Format(SpDropXspSql, proc);
                            SqlServerHelper.ExecuteNonQuery(conn, sql);
                        }

                        if (!context.uninstalling)
                        {
                            foreach (string proc in _xpNames)
                            {
                                sql = string.Format(SpAddXspSql, proc, XspDllX86);
                                SqlServerHelper.ExecuteNonQuery(conn, sql);
                            }
                        }

                        break;
                    }
                    catch (System.Data.SqlClient.SqlException e)
                    {

                        // A login failure raises the prompt under _authLock. A cancel, or no
                        // subscriber, ends this instance with a message.
                        if (SqlServerHelper.IsAuthException(e))
                        {
                            bool retry;
                            lock (_authLock)
                            {
                                retry = HandleSqlAuthRequest(sqlInfo.connectionInfo);
                            }
                            if (!retry)
                            {
                                string message = string.Format("Could not access {0}. {1}", sqlInfo.connectionInfo.InstanceName, e.Message);
                                AddMessage(message);
                                Logger.Error(message, e);
                                return;
                            }

                            // The connection string is rebuilt from the connection info that now
                            // holds the new token, then the loop retries with a reopened
                            // connection.
                            conn.Close();
                            conn.ConnectionString = SqlServerHelper.BuildConnectionString(sqlInfo.connectionInfo);
                            continue;
                        }

                        string failure = string.Format("Could not configure extended stored procedures on {0}. {1}", sqlInfo.connectionInfo.InstanceName, e.Message);
                        AddMessage(failure);
                        Logger.Error(failure, e);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a message under the list's lock; worker threads call it.
        /// </summary>
        private void AddMessage(string message)
        {
            lock (_messages)
            {
                _messages.Add(message);
            }
        }

        /// <summary>
        /// Picks the source DLL from the major version and the lower-cased processor string, for
        /// example major 10 with "X64" gives XspDllX64. Major 7 supports only x86, and majors 8 to
        /// 11 support x86, x64 and ia-64; any other major, such as 12, throws at once.
        /// </summary>
        private static string GetXspDllForInstance(SqlServerVersion version)
        {
            string processor = version.Processor.ToLower();

            switch (version.Major)
            {
                case 7:
                    if (processor.Contains("x86")) { return XspDll70; }
                    break;
                case 8:
                case 9:
                case 10:
                case 11:
                    if (processor.Contains("x86")) { return XspDllX86; }
                    if (processor.Contains("x64")) { return XspDllX64; }
                    if (processor.Contains("ia-64")) { return XspDllIA64; }
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Cannot install to unsupported SQL Server version ({version}).");
            }

            // Reached when a supported major version had no matching processor, for example major
            // 7 on x64.
            throw new InvalidOperationException($"Cannot install to unsupported CPU type ({version.Processor}).");
        }

        /// <summary>
        /// Checks that the SQLsafe Backup Agent is installed on HostName, using this installer's
        /// WindowsIdentity; when it is missing the whole operation fails.
        /// </summary>
        private bool HandleWindowsIdentityRequest(InstallContext context, out Exception exception)
        {
            OnStatusChanged("Detecting SQLsafe Backup Agent");

            BackupServiceInstaller serviceInstaller = new BackupServiceInstaller(HostName, string.Empty, null);
            serviceInstaller.WindowsIdentity = this.WindowsIdentity;

            try
            {
                if (!serviceInstaller.IsInstalled())
                {
                    throw new InvalidOperationException(string.Format("SQLsafe Backup Agent must be installed on {0}.", HostName));
                }

                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Keeps a path already set in the context; otherwise uses the current AppDomain's base
        /// directory, which must exist.
        /// </summary>
        private static bool GetInstallationSourceFolder(InstallContext context, out Exception exception)
        {
            try
            {
                if (context.localSourcePath == null)
                {
                    string srcFolder = AppDomain.CurrentDomain.BaseDirectory;

                    if (!Directory.Exists(srcFolder))
                    {
                        throw new InvalidOperationException(string.Format("The local installation source, \"{0}\" does not exist.", srcFolder));
                    }

                    context.localSourcePath = srcFolder;
                }

                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Only when the context has no targets: gathers instance names from the host's registry
        /// and adds a target for each, using the current _authToken.
        /// </summary>
        private bool PopulateSqlInfo(InstallContext context, out Exception exception)
        {
            try
            {
                if (context.targets.Count == 0)
                {
                    OnStatusChanged("Enumerating SQL Server Instances");

                    List<string> instances = new List<string>();

                    // The registry view is decided once on the shared wmi object: 64-bit for x64
                    // or ia64 CPUs, left unset otherwise.
                    if (!wmi.Use64BitRegistry.HasValue)
                    {
                        WmiHelper.CpuFamily family = wmi.GetWindowsCpuFamily(HostName);

                        if (family == WmiHelper.CpuFamily.x64 || family == WmiHelper.CpuFamily.ia64)
                        {
                            wmi.Use64BitRegistry = true;
                        }
                    }

                    // Both the native and the Wow6432Node keys are read so instances of either
                    // bitness are listed.
                    string[] installedInstances = wmi.GetRegistryMultiStringValue(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server", "InstalledInstances");
                    if (installedInstances != null)
                    {
                        instances.AddRange(installedInstances);
                    }

                    installedInstances = wmi.GetRegistryMultiStringValue(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server", "InstalledInstances");
                    if (installedInstances != null)
                    {
                        instances.AddRange(installedInstances);
                    }

                    // When neither key has InstalledInstances, a non-empty SQLPath under
                    // MSSQLServer\Setup, native or Wow6432Node, is taken as a sign of a default
                    // instance.
                    if (instances.Count == 0)
                    {
                        string sqlPath = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                                    @"SOFTWARE\Microsoft\MSSQLServer\Setup", "SQLPath");
                        if (sqlPath != null && sqlPath.Length > 0)
                        {
                            instances.Add("MSSQLSERVER"); // default instance
                        }
                        else
                        {
                            sqlPath = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                                        @"SOFTWARE\Wow6432Node\Microsoft\MSSQLServer\Setup", "SQLPath");

                            if (sqlPath != null && sqlPath.Length > 0)
                            {
                                instances.Add("MSSQLSERVER"); // default instance
                            }
                        }
                    }

                    // Finding no instance fails the operation instead of yielding an empty run.
                    if (instances.Count == 0)
                    {
                        throw new InvalidOperationException(string.Format("No SQL Server instances exist on {0}.",
                                                                          HostName));
                    }

                    for (int i = 0; i < instances.Count; i++)
                    {
                        // "MSSQLSERVER" in any case maps to the bare host name; a named instance
                        // such as "SALES" on "db1" becomes "db1\SALES".
                        string name = string.Compare(instances[i], "MSSQLSERVER", true) == 0
                                          ? HostName
                                          : string.Format(@"{0}\{1}", HostName, instances[i]);

                        context.targets.Add(new InstanceTarget(
                                                 new SqlServerConnectionInfo(
                                                     new SqlServerDatabaseToken(name, "master"),
                                                     _authToken)));
                    }
                }

                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// For each target: checks the procedures, reads the server version and rejects Desktop
        /// Editions, prompting for credentials on login failures. Failing targets are removed and
        /// noted, and the task itself fails only on an unexpected error outside the per-target
        /// handling.
        /// </summary>
        private bool VerifySqlInfo(InstallContext context, out Exception exception)
        {
            try
            {
                OnStatusChanged("Verifying SQL Server Instances");

                for (int i = 0; i < context.targets.Count; i++)
                {
                    InstanceTarget sqlInfo = context.targets[i];

                    string sqlServerName = sqlInfo.connectionInfo.InstanceName;
                    string errorReason = null;

                    while (true)
                    {
                        try
                        {
                            bool isInstalled = true;

                            // Stops at the first missing procedure, since one absence already
                            // makes the result false.
                            foreach (string proc in _xpNames)
                            {
                                isInstalled &= SqlServerHelper.ExtendedStoredProcedureExists(sqlInfo.connectionInfo, proc);

                                if (!isInstalled)
                                {
                                    break;
                                }
                            }

                            // Reads the version with the connection's current token, writing it
                            // straight into the target's serverVersion.
                            if (SqlServerVersion.TryRead(sqlServerName, sqlInfo.connectionInfo.GetAuthToken(), out sqlInfo.serverVersion))
                            {
                                if (sqlInfo.serverVersion.EditionType == SqlServerEditionType.Desktop)
                                {
                                    errorReason = string.Format("Could not configure extended stored procedures on {0} because it is a Desktop Edition of SQL Server.", sqlServerName);
                                }
                            }
                            else
                            {
                                errorReason = string.Format("Could not read version of {0}.", sqlServerName);
                            }

                            // installed changes only for a target that passed; a target with an
                            // error is removed below anyway.
                            if (errorReason == null)
                            {
                                sqlInfo.installed = isInstalled;
                            }
                            break;
                        }
                        catch (Exception e)
                        {
                            // Only a login failure is retried, and only after the handler
                            // confirms; a cancel falls through to the unreachable-server reason.
                            if (e is SqlException && SqlServerHelper.IsAuthException((SqlException)e))
                            {
                                if (HandleSqlAuthRequest(sqlInfo.connectionInfo))
                                {
                                    continue;
                                }
                            }

                            errorReason = string.Format("Could not configure extended stored procedures on {0} because the server could not be contacted.  {1}", sqlServerName, e.Message);
                            break;
                        }
                    }

                    // After RemoveAt, decrementing i makes the next pass look at the entry that
                    // moved into this slot.
                    if (errorReason != null)
                    {
                        _messages.Add(errorReason);
                        Logger.ErrorEvent(Logger.EventID.ERROR, errorReason);
                        context.targets.RemoveAt(i);
                        --i;
                    }
                }

                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Resolves each target's BINN folder from its Setup\SQLPath registry value, trying the
        /// native key and then Wow6432Node. Targets with no SQLPath are dropped with a warning in
        /// Messages.
        /// </summary>
        private bool GetSqlInstallationInfo(InstallContext context, out Exception exception)
        {
            try
            {
                OnStatusChanged("Analyzing Environment");

                // Same one-time registry view decision as in PopulateSqlInfo, needed when that
                // task did not run because a target was given.
                if (!wmi.Use64BitRegistry.HasValue)
                {
                    WmiHelper.CpuFamily family = wmi.GetWindowsCpuFamily(HostName);

                    if (family == WmiHelper.CpuFamily.x64 || family == WmiHelper.CpuFamily.ia64)
                    {
                        wmi.Use64BitRegistry = true;
                    }
                }

                for (int i = 0; i < context.targets.Count; i++)
                {
                    InstanceTarget sqlInfo = context.targets[i];

                    // The default instance reads SOFTWARE\Microsoft\MSSQLServer\{0}; a named
                    // instance reads SOFTWARE\Microsoft\Microsoft SQL Server\<name from
                    // GetInstanceName>\{0}. The {0} left in the format is then filled with
                    // "Setup".
                    string regPathFormat = sqlInfo.connectionInfo.IsDefaultInstance()
                                                        ? @"SOFTWARE\Microsoft\MSSQLServer\{0}"
                                                        : string.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\{1}", SqlServerHelper.GetInstanceName(sqlInfo.connectionInfo.InstanceName), @"{0}");
                    string regPath = string.Format(regPathFormat, "Setup");

                    string sqlPath = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, regPath, "SQLPath");

                    if (sqlPath == null)
                    {
                        // Retried under Wow6432Node for an instance whose setup key is in the
                        // 32-bit view.
                        regPathFormat = regPathFormat.Replace(@"SOFTWARE\Microsoft", @"SOFTWARE\Wow6432Node\Microsoft");
                        regPath = string.Format(regPathFormat, "Setup");
                        sqlPath = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, regPath, "SQLPath");
                    }

                    if (sqlPath == null)
                    {
                        string message = string.Format("Could not install XSP to {0} because it's installation location cannot be determined.", sqlInfo.connectionInfo.InstanceName);
                        _messages.Add(message);
                        Logger.Warn(message);
                        context.targets.RemoveAt(i);
                        --i;
                        continue;
                    }

                    // For SQLPath "C:\MSSQL" on host "db1", binPath is "C:\MSSQL\BINN" and
                    // remoteBinPath "\\db1\C$\MSSQL\BINN".
                    sqlInfo.binPath = string.Format(@"{0}\BINN", sqlPath);
                    sqlInfo.remoteBinPath = string.Format(@"\\{0}\{1}", HostName, sqlInfo.binPath.Replace(":", "$"));
                }

                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Reads the version of the deployed DLL through WMI into installedVersion; targets without
        /// a binPath are skipped.
        /// </summary>
        private bool CompareExtendedStoredProceduresVersions(InstallContext context, out Exception exception)
        {
            try
            {

                OnStatusChanged("Analyzing Environment");

                for (int i = 0; i < context.targets.Count; i++)
                {
                    InstanceTarget sqlInfo = context.targets[i];

                    if (sqlInfo.binPath != null)
                    {
                        sqlInfo.installedVersion = wmi.GetFileVersion(HostName, Path.Combine(sqlInfo.binPath, "SQLsafe_ExtendedStoredProc.dll"));
                    }
                }

                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        private bool CheckXspVersion(InstallContext context, out Exception exception)
        {
            try
            {
                OnStatusChanged("Checking Upgradability");

                for (int i = 0; i < context.targets.Count; i++)
                {
                    InstanceTarget sqlInfo = context.targets[i];

                    // Needs serverVersion from VerifySqlInfo; an unsupported version or CPU throws
                    // here and fails the check for all targets.
                    string newDll = Path.Combine(context.localSourcePath, GetXspDllForInstance(sqlInfo.serverVersion));

                    if (!File.Exists(newDll))
                    {
                        throw new InvalidOperationException(string.Format("Local XSP DLL ({0}) does not exist.",
                                                                          newDll));
                    }

                    FileVersionInfo newInfo = FileVersionInfo.GetVersionInfo(newDll);
                    // Built from the four file version parts so it compares with the Version that
                    // GetFileVersion returns.
                    Version newVersion = new Version(newInfo.FileMajorPart, newInfo.FileMinorPart,
                                                     newInfo.FileBuildPart, newInfo.FilePrivatePart);

                    string existingDLL = Path.Combine(sqlInfo.binPath, "SQLsafe_ExtendedStoredProc.dll");

                    Version existingVersion = wmi.GetFileVersion(HostName, existingDLL);

                    sqlInfo.isUpgradable = existingVersion != null
                                                      ? (existingVersion < newVersion)
                                                      : false;
                }

                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        #endregion

        #endregion
    }
}
