using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Indispensable;
using Indispensable.Collections;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    ///<summary>
    /// Contains static helper methods for the interaction between SQL Instances and SQLsafe Backup Service
    ///</summary>
    public static class RegistrationHelper
    {

        /// <summary>
        /// Database names left out of every instance's database list. Contains uses exact,
        /// case-sensitive string equality, so only the exact spelling "tempdb" matches. A skipped
        /// row is never removed from databasesToForget, so an existing node with this name is
        /// removed during the refresh.
        /// </summary>
        static readonly Collection<string> forbiddenDatabases = new Collection<string>(new string[]{"tempdb"});
        
        /// <summary>
        /// Refreshes a whole group tree without blocking the caller. One background thread walks
        /// this group, each subgroup gets its own thread through the recursive call, and every
        /// instance is refreshed asynchronously together with its server and license. Between
        /// instances the walker throttles on instanceNodeRefreshCount.
        /// </summary>
        public static void RefreshInstanceGroupNodeAsync(InstanceGroupNode group)
        {
            ArgumentHelper.AssertNotNull(group, "group");
            Shared.ThreadSpawner.StartBackground(string.Format("RefreshInstance [{0}]", group.Name), delegate
            {
                foreach (InstanceGroupNode subGroup in group.InstanceGroups)
                {
                    RefreshInstanceGroupNodeAsync(subGroup);
                }
                foreach (InstanceNode instance in group.Instances)
                {
                    // Passing true for recursive also refreshes the instance's server and, unless
                    // that server refresh ends in Failure, its license.
                    RefreshInstanceNodeAsync(instance, true);
                    // Throttle: polls every 10 ms while more than ten refreshes are in flight,
                    // giving up after 5 seconds per instance. For example, with 12 in flight it
                    // waits until two finish or 5 s pass, then starts the next instance. The
                    // counter is incremented inside the spawned thread, so the refresh just
                    // started may not be counted yet.
                    var timeStart = DateTime.Now;
                    while(instanceNodeRefreshCount > 10)
                    {
                        Thread.Sleep(10); //sleep!
                        if((DateTime.Now - timeStart) > TimeSpan.FromSeconds(5))
                        {
                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Refreshes this group.
        /// </summary>
        public static void RefreshInstanceGroupNode(InstanceGroupNode group)
        {
            ArgumentHelper.AssertNotNull(group, "group");
            // Synchronous and depth-first on the calling thread: instances are refreshed first,
            // each one fully including its server and license, and then each subgroup.
            foreach (InstanceNode instance in group.Instances)
            {
                RefreshInstanceNode(instance, true);
            }
            foreach (InstanceGroupNode subGroup in group.InstanceGroups)
            {
                RefreshInstanceGroupNode(subGroup);
            }
        }

        public static void RefreshServerNodeAsync(ServerNode server)
        {
            ArgumentHelper.AssertNotNull(server, "server");
            // The server node is passed as the thread's state object and cast back to ServerNode
            // inside the worker.
            ThreadSpawner.StartBackground(string.Format("RefreshServer [{0}]", server.Hostname), RefreshServerNodeBackupServiceStatusInternal, server);
        }

        public static void RefreshServerNode(ServerNode server)
        {
            // Runs the same status refresh on the calling thread. The instance refreshes use it,
            // and so does cluster discovery for peer servers.
            RefreshServerNodeBackupServiceStatusInternal(server);
        }

        /// <summary>
        /// Background refresh of one instance. It runs the connection-based refresh first. When
        /// recursive is true, it then runs the server's backup service status refresh, followed by
        /// the license refresh only if that server status did not end in Failure. callBack runs on
        /// the worker thread after these steps and before EndUpdate.
        /// </summary>
        public static void RefreshInstanceNodeAsync(InstanceNode instance, bool recursive, RegistrationNodeAsyncComplete callBack)
        {
            ThreadSpawner.StartBackground(string.Format("RefreshInstance [{0}]", instance.SqlServerName), delegate
                                                                                                              {
                                                                                                                  try
                                                                                                                  {
                                                                                                                      instance.BeginUpdate();
                                                                                                                      // Counted while in flight so
                                                                                                                      // RefreshInstanceGroupNodeAsync can throttle. The
                                                                                                                      // matching decrement is in finally, so the count
                                                                                                                      // drops even when a step throws.
                                                                                                                      instanceNodeRefreshCount++;
                                                                                                                      RefreshInstanceNodeInternal(instance);
                                                                                                                      if (recursive)
                                                                                                                      {
                                                                                                                          RefreshServerNode(instance.Server);
                                                                                                                          // RefreshServerNode ran synchronously just above, so
                                                                                                                          // this state is normally its result. If another
                                                                                                                          // refresh of the same server was still Pending,
                                                                                                                          // RefreshServerNode returned at once, and the
                                                                                                                          // license refresh below waits for that one to
                                                                                                                          // finish.
                                                                                                                          if(instance.Server.BackupServiceStatus.RequestState != RequestState.Failure)
                                                                                                                          {
                                                                                                                              RefreshInstanceNodeLicenseStatus(instance);
                                                                                                                          }
                                                                                                                      }
                                                                                                                      // A throw from any step above skips the callback;
                                                                                                                      // finally still decrements the counter and ends the
                                                                                                                      // update.
                                                                                                                      if (callBack != null)
                                                                                                                          callBack(instance);
                                                                                                                  }
                                                                                                                  finally
                                                                                                                  {
                                                                                                                      instanceNodeRefreshCount--;
                                                                                                                      // Closes the BeginUpdate opened at the start of this
                                                                                                                      // worker.
                                                                                                                      instance.EndUpdate(true);
                                                                                                                  }
                                                                                                              });
        }


        public static void RefreshInstanceNodeAsync(InstanceNode instance, bool recursive)
        {
            // Same background refresh with no completion callback.
            RefreshInstanceNodeAsync(instance, recursive, null);
        }


        public static void RefreshInstanceNode(InstanceNode instance, bool recursive)
        {
            // Unlike the async form, this always refreshes the license, even when the server
            // refresh failed. The license refresh then relies on Online and on the service lookup
            // to settle on an empty license.
            RefreshInstanceNodeInternal(instance);
            if (recursive)
            {
                RefreshServerNode(instance.Server);
                RefreshInstanceNodeLicenseStatus(instance);
            }
        }

        public static void RefreshInstanceNodeLicenseStatusAsync(InstanceNode instance)
        {
            // Runs the license refresh on a background thread, with the instance as the state
            // object.
            ThreadSpawner.StartBackground(string.Format("RefereshLicense [{0}]", instance.SqlServerName), RefreshInstanceNodeLicenseStatusInternal, instance);
        }

        public static void RefreshInstanceNodeLicenseStatus(InstanceNode instance)
        {
            RefreshInstanceNodeLicenseStatusInternal(instance);
        }

        /// <summary>
        /// Number of RefreshInstanceNodeAsync workers between their increment and their finally
        /// decrement; only the throttle loop in RefreshInstanceGroupNodeAsync reads it. volatile
        /// makes each read fetch the current value rather than one cached by the thread.
        /// </summary>
        private static volatile int instanceNodeRefreshCount = 0;
         
        /// <summary>
        /// Refreshes one server's backup service status. It checks reachability by ping unless user
        /// preferences disable it. It then reads readiness, version, configuration and metrics from
        /// the backup service, discovers cluster peers, and, for versions with backup server
        /// deletion support, asks the service to update its instance database lists. Errors become
        /// critical messages on BackupServiceStatus, and finally turns a status still Pending into
        /// Failure.
        /// </summary>
        private static void RefreshServerNodeBackupServiceStatusInternal(object serverNode)
        {
            ServerNode server = (ServerNode)serverNode;
            // A status already Pending means a refresh of this server is under way, so this call
            // changes nothing. The license refresh also watches this Pending state to know when to
            // wait.
            if(server.BackupServiceStatus.RequestState == RequestState.Pending)
            {
                return;
            }
            try
            {
                // Pending is set before any slow step to mark the refresh as started. Online
                // defaults to true, so a server counts as reachable when ping is disabled.
                server.BackupServiceStatus.Clear(RequestState.Pending);
                server.Online = true;
                if(!ApplicationModel.Instance.UserPreferences.DisableIcmpPing.Value)
                {
                    using (Ping ping = new Ping())
                    {
                        Logger.Debug("Pinging host " + server.Hostname);
                        // Uses a 10,000 ms timeout, and a local host name is sent to the loopback
                        // address. Only IPStatus.Success counts as online. Any other reply marks
                        // the server offline and skips the service query, leaving the status
                        // Pending until finally sets Failure.
                        PingReply reply = ping.Send(SqlServerHelper.ToLoopbackIfLocal(server.Hostname), 10000);
                        server.Online = (reply.Status == IPStatus.Success);
                    }
                }
                else
                {
                    server.Online = true;
                }
                if(server.Online)
                {
                    try
                    {
                        Version version;
                        BackupServiceConfig config;
                        BackupServiceSystemMetrics metrics;
                        server.BackupServiceStatus.RequestState = BackupServiceHelper.IsReady(server.Hostname, ServicePorts.Instance.BackupServerTcpPort, out version, out config, out metrics) ? RequestState.Success : RequestState.Failure;
                        server.BackupServiceVersion = version ?? new Version(0, 0, 0, 0);
                        server.BackupServiceConfiguration = config ?? new BackupServiceConfig();
                        server.BackupServiceSystemMetrics = metrics;

                        // Cluster discovery runs only from a server not already flagged as a
                        // cluster node, and each peer is flagged before its refresh, so a peer's
                        // refresh does not start discovery again. Each reported node gets its
                        // ServerNode from the model and is flagged. Peers other than the reporting
                        // machine are refreshed synchronously, but only while their NodeStatus is
                        // still Unknown. Example: if NODEA reports NODEA and NODEB, both are
                        // flagged, and NODEB is refreshed here if it was never refreshed.
                        if(metrics != null && ! server.IsClusterNode)
                        {
                            string clusteredNodeName = SqlServerHelper.GetInstanceName(metrics.MachineName);
                            if(string.IsNullOrEmpty(clusteredNodeName))
                            {
                                clusteredNodeName = metrics.MachineName;
                            }
                            foreach(string clusterNodeName in metrics.OperatingSystem.ClusterNodes)
                            {
                                ServerNode clusterNodeServer = server.Model.GetServer(clusterNodeName);
                                clusterNodeServer.IsClusterNode = true;
                                if(!clusterNodeName.Equals(metrics.MachineName, StringComparison.CurrentCultureIgnoreCase) && clusterNodeServer.NodeStatus.RequestState == RequestState.Unknown)
                                {
                                    RefreshServerNode(clusterNodeServer);
                                }
                            }
                        }

                        // Only a service whose version supports the backup server deletion feature
                        // is asked to update its instance database lists; a null version skips
                        // this step.
                        if(version != null && SQLsafeVersion.IsFeatureSupported(ProductFeature.BackupServerDeletionSupport, version))
                        {
                            // Loads the remotable object we need to access the backup service service remote methods
                            IBackupRemotable backupServiceObject =  BackupServiceHelper.GetBackupRemotableObject(server.Hostname, ServicePorts.Instance.BackupServerTcpPort);
                            if(backupServiceObject != null)
                            {
                                backupServiceObject.UpdateInstanceDatabaseLists();
                            }                               
                        }
                    }
                    catch(Exception ex)
                    {
                        // Errors from the service query are recorded but do not change
                        // RequestState themselves. If IsReady had already set Success, a later
                        // error, for example during cluster discovery, leaves Success with a
                        // critical message. If the error came before that assignment, finally
                        // turns Pending into Failure.
                        server.BackupServiceStatus.AddCriticalMessage(ex.Message);
                    }
                }               
            }
            catch (Exception ex)
            {
                // Catches errors around the ping step, such as a PingException from Ping.Send.
                server.BackupServiceStatus.AddCriticalMessage(ex.Message);
            }
            finally
            {
                // Makes sure the status leaves Pending: every path that never reached the IsReady
                // assignment, including an offline server, ends as Failure.
                if (server.BackupServiceStatus.RequestState == RequestState.Pending)
                    server.BackupServiceStatus.RequestState = RequestState.Failure;
                
            }
        }

        /// <summary>
        /// Refreshes the InstanceNode from the user provided connection.
        /// </summary>
        /// <param name="instanceNode">An instance of SQL Server Node</param>
        private static void RefreshInstanceNodeInternal(object instanceNode)
        {
            // Refreshes the instance over its own connection, setting its version, support flag,
            // case sensitivity, UTC offset, reported name and platform, then rebuilds its
            // databases. Any exception marks the instance Failure with an Unknown version and
            // clears its databases.
            var instance = (InstanceNode)instanceNode;
            // A call that finds NodeStatus Pending returns before BeginUpdate, so the finally
            // below never runs for it.
            if (instance.NodeStatus.RequestState == RequestState.Pending)
            {
                return;
            }
            instance.BeginUpdate();
            instance.IsSupportedVersion = true;
            instance.DatabasesRefreshing = true;
            // Statuses are reset before any I/O. NodeStatus and every database become Pending, and
            // AuthStatus becomes Unknown until the connection shows whether the credentials work.
            instance.NodeStatus.Clear(RequestState.Pending);
            instance.AuthStatus.Clear(RequestState.Unknown);
            foreach (DatabaseNode database in instance.Databases)
            {
                database.NodeStatus.Clear(RequestState.Pending);
            }
            
            try
            {

                if(!ApplicationModel.Instance.UserPreferences.DisableIcmpPing.Value)
                {
                    using (Ping ping = new Ping())
                    {
                        Logger.Debug("Pinging host " + instance.HostName);
                        PingReply reply = ping.Send(SqlServerHelper.ToLoopbackIfLocal(instance.HostName), 10000);
                        // Only Success continues. Timeout-like statuses and every other status
                        // throw, and the general catch below turns the message into a critical
                        // NodeStatus message and marks the instance Failure.
                        switch (reply.Status)
                        {
                            case IPStatus.Success:
                                break;
                            case IPStatus.TimedOut:
                            case IPStatus.TimeExceeded:
                            case IPStatus.TtlExpired:
                            case IPStatus.TtlReassemblyTimeExceeded:
                                throw new ApplicationException("Timeout while attempting to contact " + instance.HostName);
                            default:
                                throw new ApplicationException(instance.HostName + "did not respond.");
                        }
                    }
                }

                // Reaching the body means the connection opened, so authentication is recorded as
                // successful. A login failure arrives instead as a SqlException and is classified
                // below.
                using (SqlConnection connection = SqlServerHelper.OpenConnection(new SqlServerConnectionInfo(instance.SqlServerName, instance.AuthToken)))
                {
                    instance.AuthStatus.RequestState = RequestState.Success;
                    SqlServerVersion version;
                    // If TryRead fails, the version could not be read: the instance is marked
                    // Failure and its databases are cleared.
                    if (SqlServerVersion.TryRead(connection, out version))
                    {
                        instance.Version = version;
                        string message;
                        // An unsupported version stops the refresh with the helper's message. The
                        // return still passes through finally, and the databases keep their
                        // Pending status and existing nodes.
                        if (!SqlServerHelper.IsSqlServerSupported(version, out message))
                        {
                            instance.IsSupportedVersion = false;
                            instance.NodeStatus.RequestState = RequestState.Failure;
                            instance.NodeStatus.AddCriticalMessage(message);
                            return;
                        }
                        instance.IsCaseSensitive = SqlServerHelper.IsSqlServerCaseSensitive(connection);
                        // The UTC offset is read only for SQL Server 2000 and later; older
                        // versions keep the previous UtcOffset.
                        if(version >= SqlServerVersion.SQL2000)
                        {
                            instance.UtcOffset = SqlServerHelper.GetUtcOffset(connection);
                        }
                        instance.IsSupportedVersion = true;
                        instance.NodeStatus.RequestState = RequestState.Success;
                        instance.ReportedSqlServerName = SqlServerHelper.GetSqlServerName(connection);
                        instance.Server.OperatingSystem = version.Platform;
                        if (instance.NodeStatus.RequestState == RequestState.Success)
                        {
                            // Reuses this open connection, and also starts the background read of
                            // backup history.
                            RefreshDatabaseNodes(instance, connection);
                        }
                    }
                    else
                    {
                        instance.Version = SqlServerVersion.Unknown;
                        instance.NodeStatus.RequestState = RequestState.Failure;
                        instance.NodeStatus.AddCriticalMessage("Unable to determine SQL Server version.");
                        instance.ClearDatabases();
                    }
                }
            }
            catch (SqlException ex)
            {
                // Log arguments: {2} is the instance, {0} the error number and {1} the first
                // error's message.
                Logger.DebugFormat("Refresh Instance [SqlException]: {2}, [{0}] {1}", ex.Number, ex.Errors[0].Message, instance);
                // Only authentication errors mark AuthStatus Failure; other SQL errors leave it
                // Unknown. Every SqlException marks the node Failure with the error number
                // attached and clears the databases.
                if(ex.IsAuthException())
                {
                    instance.AuthStatus.RequestState = RequestState.Failure;
                    instance.AuthStatus.AddCriticalMessage(ex.Message);
                }
                instance.Version = SqlServerVersion.Unknown;
                instance.NodeStatus.RequestState = RequestState.Failure;
                instance.NodeStatus.AddCriticalMessage(ex.Message, ex.Number);
                instance.ClearDatabases();
            }
            catch (Exception ex)
            {
                Logger.DebugFormat("Refresh Instance [{0}]: {2}, {1}", ex.GetType().Name, ex.Message, instance);
                instance.Version = SqlServerVersion.Unknown;
                instance.NodeStatus.RequestState = RequestState.Failure;
                instance.NodeStatus.AddCriticalMessage(ex.Message);
                instance.ClearDatabases();
            }
            finally
            {
                // DatabasesRefreshing is cleared and the update ended on every path that got past
                // the Pending guard, including the unsupported-version return.
                instance.DatabasesRefreshing = false;
                instance.EndUpdate(true);
            }
        }

        /// <summary>
        /// Refreshes the agent license from the backup service on the instance's server. A missing
        /// service object, a null blob, an invalid token or an offline server all give
        /// SqlSafeLicenseToken.Empty with Success; only an exception gives Failure.
        /// </summary>
        private static void RefreshInstanceNodeLicenseStatusInternal(object instanceNode)
        {
            InstanceNode instance = (InstanceNode)instanceNode;
            ServerNode server = instance.Server;
            // A call that finds AgentLicenseStatus Pending returns at once.
            if (instance.AgentLicenseStatus.RequestState == RequestState.Pending)
            {
                return;
            }
            
            try
            {
                instance.AgentLicenseStatus.RequestState = RequestState.Pending;
                // Polls every 100 ms until the server refresh leaves Pending, so Online reflects a
                // completed refresh. The server refresh's finally moves the status out of Pending
                // when that refresh completes, which ends this wait.
                while (server.BackupServiceStatus.RequestState == RequestState.Pending)
                {
                    Thread.Sleep(100);
                }
                if (server.Online)
                {
                    var backupServiceObject = BackupServiceHelper.GetBackupServiceManagerObject(server.Hostname, ServicePorts.Instance.BackupServerTcpPort);
                    if (backupServiceObject != null)
                    {
                        var before = DateTime.Now.Ticks;
                        var blob = backupServiceObject.GetLicenseData(instance.SqlServerName);
                        
                        if (blob == null)
                        {
                            instance.AgentLicense = SqlSafeLicenseToken.Empty;
                        }
                        else
                        {
                            // The blob becomes a token bound to this instance name. A token that
                            // is not IsValid is replaced with Empty, so every assignment in this
                            // method stores either Empty or a valid token.
                            var license = SqlSafeLicenseToken.GetToken(blob, instance.SqlServerName);
                            if (license.IsValid)
                            {
                                instance.AgentLicense = license;
                            }
                            else
                            {
                                instance.AgentLicense = SqlSafeLicenseToken.Empty;
                            }
                        }
                    }
                    else
                    {
                        instance.AgentLicense = SqlSafeLicenseToken.Empty;
                    }
                }
                else
                {
                    instance.AgentLicense = SqlSafeLicenseToken.Empty;
                }
                // Success means the lookup finished, not that a license exists; AgentLicense may
                // be Empty.
                instance.AgentLicenseStatus.RequestState = RequestState.Success;
            }
            catch(Exception ex)
            {
                instance.AgentLicense = SqlSafeLicenseToken.Empty;
                instance.AgentLicenseStatus.RequestState = RequestState.Failure;
                instance.AgentLicenseStatus.AddCriticalMessage(ex.Message);
            }
        }
        /// <summary>
        /// Refreshes the Databases attached to an InstanceNode using the state of SQL Server connection.
        /// </summary>
        /// <param name="instance">The parent InstanceNode.</param>
        /// <param name="connection">An open SqlConnection to the SQL Server.</param>
        private static void RefreshDatabaseNodes(InstanceNode instance, SqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(instance, "instance");
            ArgumentHelper.AssertNotNull(connection, "connection");

            // Requires a connection that is already open; unlike the file refreshes, this method
            // does not open one itself.
            if (connection.State != ConnectionState.Open)
                throw new InvalidOperationException("Connection is not open.");

            // The query is chosen by the ServerVersion string. When it begins with "07.0", column
            // 5 is DATABASEPROPERTY IsTruncLog, an int where nonzero means simple recovery.
            // Otherwise column 5 is DATABASEPROPERTYEX Recovery text. Both queries return dbid,
            // name, owner login, status, creation date, that column and the distribution bit
            // (category bit 16), ordered by name.
            var sql2000 = connection.ServerVersion.StartsWith("07.0");
            var sql = sql2000 ? @"SELECT db.dbid, db.name AS [Database], suser_sname(db.sid) as owner, db.status, db.crdate, DATABASEPROPERTY(db.name, 'IsTruncLog'), cast(db.category & 16 as bit) as IsDistribution FROM [master].[dbo].[sysdatabases] db GROUP BY db.dbid, db.name, db.sid, db.crdate, db.status, db.category ORDER BY db.name" : @"SELECT db.dbid, db.name AS [Database], suser_sname(db.sid) as owner, db.status, db.crdate, DATABASEPROPERTYEX(db.name, 'Recovery'), cast(db.category & 16 as bit) as IsDistribution FROM [master].[dbo].[sysdatabases] db GROUP BY db.dbid, db.name, db.sid, db.crdate, db.status, db.category ORDER BY db.name";
            // Databases read in this pass, keyed by dbid. Every node here gets BeginUpdate below
            // and reaches EndUpdate in one of the two branches after the read. Dictionary.Add
            // throws on a repeated dbid.
            var databaseList = new System.Collections.Generic.Dictionary<int, DatabaseNode>();
            using (var command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                // Starts as every current database node, and each row read removes its node.
                // Whatever remains was not returned, or was skipped as forbidden, and is removed
                // after the read.
                var databasesToForget = new System.Collections.Generic.List<DatabaseNode>(instance.Databases);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // The whole add, update and remove pass holds the lock on
                    // instance.SyncRoot.Databases, so other code locking that object cannot see
                    // the list halfway through.
                    lock(instance.SyncRoot.Databases)
                    {                    
                        while(reader.Read())
                        {
                            int dbid = reader.GetInt16(0); //doesn't appear to work with GetInt32, and db ids are shorts in SQL 2000/2005 anyway so no loss of precision
                            var name = reader.GetString(1);
                            var owner = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                            // the values ($&^! MS uses are different between 2000 and 2005!!!
                            var status = (DatabaseStatus)reader.GetInt32(3);
                            var created = reader.GetDateTime(4);
                            // Examples: on the "07.0" path, IsTruncLog 1 gives true. Otherwise a
                            // Recovery of " SIMPLE " is trimmed and lowercased to "simple", giving
                            // true, while "FULL" gives false.
                            var isSimple = sql2000? reader.GetInt32(5) != 0 : reader.GetString(5).Trim().ToLower().Equals("simple") ;
                            var isDistribution= reader.GetBoolean(6);
                            
                            if(forbiddenDatabases.Contains(name))
                            {
                                continue;
                            }
                            
                            // Existing nodes are matched by name, so a database keeps its node
                            // across refreshes; new names are added with dbid, name and creation
                            // date. The node is then marked Pending, and its owner, status,
                            // recovery mode and distribution flag are overwritten.
                            var database = instance.HasDatabase(name)? instance.GetDatabase(name) : instance.AddDatabase(dbid, name, created);
                            databaseList.Add(dbid, database);
                            database.BeginUpdate();
                            database.NodeStatus.Clear(RequestState.Pending);
                            database.OwnerName = owner;
                            database.DatabaseStatus = status;
                            database.IsRecoveryModeSimple = isSimple;
                            database.IsDistributionDatabase = isDistribution;
                            databasesToForget.Remove(database);  
                        }
                        foreach (var db in databasesToForget)
                        {
                            // don't update and remove without event to keep the Instance database list in sync with forget events
                            db.EndUpdate(false);
                            db.Remove();
                        }
                    }                   
                }
                // Major above 8, SQL Server 2005 and later, loads the files of all databases with
                // one instance-wide query; older versions query each database separately.
                if (instance.Version.Major > 8)
                {
                    try
                    {
                        RefreshFileNodes(instance, databaseList, connection);
                    }
                    finally
                    {
                        // Ends the update of every database read above, even if the file refresh
                        // throws. Databases still Pending become Success; in this branch, file
                        // refresh errors are recorded on the instance, not on the databases.
                        foreach (var db in databaseList.Values)
                        {
                            if(db.NodeStatus.RequestState == RequestState.Pending)
                            {
                                db.NodeStatus.RequestState = RequestState.Success;
                            }
                            db.EndUpdate(true);
                        }
                    }
                }
                else
                {
                    foreach (var db in databaseList.Values)
                    {
                        // The per-database file refresh runs only for databases still Pending and
                        // not loading, offline or recovering. A failure there sets that database
                        // to Failure, which the next check leaves alone.
                        if(db.NodeStatus.RequestState == RequestState.Pending && !db.IsLoading && !db.IsOffline && !db.IsRecovering)
                        {
                            RefreshFileNodes(db, connection);
                        }
                        if(db.NodeStatus.RequestState == RequestState.Pending)
                        {
                            db.NodeStatus.RequestState = RequestState.Success;
                        }
                        db.EndUpdate(true);
                    }
                }
                // Last backup dates are read on a separate background thread with its own
                // connection, so this refresh does not wait for msdb.
                RefreshDatabaseNodeLastBackupDateAsync(instance);
            }
        }

        private static void RefreshDatabaseNodeLastBackupDateAsync(InstanceNode instance)
        {
            // Reads the latest full, differential or file backup (types D, I, F) per database from
            // msdb.dbo.backupset and applies it to the database node with the same name. Names
            // without a node are ignored, and any error is only logged.
            ThreadSpawner.StartBackground(string.Format("RefreshBackupHistory [{0}]", instance.SqlServerName), delegate
            {
                try
                {
                    Logger.DebugFormat("Retrieving backup history.");
                    using (var connection = SqlServerHelper.OpenConnection(new SqlServerConnectionInfo(instance.SqlServerName, instance.AuthToken)))
                    {
                        // time_zone counts 15-minute intervals, and DATEADD shifts the finish date
                        // by -time_zone*15/60 hours. For example, -20 gives -20*15 = -300, /60 =
                        // -5, *-1 = +5 hours.
                        var sql = @"SELECT database_name, MAX(DATEADD(hh,bs.time_zone*15/60*-1, bs.backup_finish_date)) AS [LastBackupDate] FROM [msdb].[dbo].[backupset] bs WHERE bs.type in ('D', 'I', 'F') GROUP BY database_name";
                        using (var table = SqlServerHelper.ExecuteQuery(connection, 300, sql))
                        {
                            if(table != null)
                            {
                                foreach(DataRow row in table.Rows)
                                {
                                    DatabaseNode database = instance.GetDatabase((string)row["database_name"]);
                                    if(database != null)
                                    {
                                        database.BeginUpdate();
                                        database.LastBackupDate = (DateTime)row["LastBackupDate"];
                                        database.EndUpdate(false);
                                    }
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logger.DebugFormat("An error occured while retrieving the backup history: {0}", ex.Message);
                }
                finally
                {
                    Logger.DebugFormat("Backup history retrieval complete.");
                }
            });
            
        }
        
        private static void RefreshDatabaseNodeLastBackupDate(DatabaseNode database, SqlConnection connection)
        {
            try
            {
                string sql = @"SELECT MAX(DATEADD(hh,bs.time_zone*15/60*-1, bs.backup_finish_date)) AS [LastBackupDate] FROM [msdb].[dbo].[backupset] bs WHERE bs.type in ('D', 'I', 'F') AND bs.database_name = @databaseName";
                object lastBackupDate = SqlServerHelper.ExecuteScalar(connection, sql, new SqlParameter("@databaseName", database.DatabaseName));
                database.LastBackupDate = (lastBackupDate is DateTime) ? TimeHelper.GetCurrentTimeZone().ToLocalTime((DateTime)lastBackupDate) : DateTime.MinValue;
            }
            catch(Exception ex)
            {
                Logger.DebugFormat("An error occured while retrieving the last backup time for database {0}:  {1}", database.DatabaseName, ex.Message);
            }   
        }

        /// <summary>
        /// Retrieves the DatabaseFile information for a Database
        /// </summary>
        /// <param name="database"></param>
        /// <param name="connection"></param>
        private static void RefreshFileNodes(DatabaseNode database, SqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(database, "database");
            ArgumentHelper.AssertNotNull(connection, "connection");
            // Unlike RefreshDatabaseNodes, this method opens a closed connection instead of
            // rejecting it.
            if (connection.State != ConnectionState.Open)
                connection.Open();

            try
            {
                // because the 2000 and 2005 databases do not have the exact same table structure we must retrieve our data from the sys.xxx tables
                // we only have to do this for 2000 instances. 2005 instances refresh the database list and the file lists from the same query(see RefreshFileNodes(InstanceNode, IDictionary<int, DatabaseNode>, SqlConnection) )
                var sql = database.Instance.Version.Major > 8 ?
                    string.Format(
                        @"use ""{0}"" {1}",
                        database.DatabaseName.Replace("\"", "\"\""),
                        @"SELECT g.data_space_id AS [groupid], s.name AS [name], s.physical_name AS [filename], CAST(s.size AS DECIMAL)*8 AS [kbsize], s.type_desc AS [type_desc] FROM sys.filegroups AS g RIGHT OUTER JOIN sys.database_files AS s ON (s.data_space_id=g.data_space_id)")
                    : string.Format(
                        @"use ""{0}"" {1}",
                        database.DatabaseName.Replace("\"", "\"\""),
                        @"select b.groupid, a.name, a.filename, CAST(a.size AS DECIMAL)*8 as kbsize, CAST(CASE when a.groupid=0 THEN 'LOG' ELSE 'ROWS' END AS nvarchar(60)) AS [type_desc] from sysfiles a left outer join sysfilegroups b on a.groupid = b.groupid");
                // The database name is written as a double-quoted identifier with each quote
                // doubled, so my"db becomes use "my""db". USE changes the session's database, so
                // the connection stays there afterwards. kbsize is size in 8 KB pages times 8; in
                // the legacy query, groupid 0 maps to LOG and every other groupid to ROWS.
                using (var command = new SqlCommand(sql, connection))
                {
                    command.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Snapshot of every (filegroup, file) pair on the node. Each row read
                        // removes its pair, and pairs left over are deleted after the read;
                        // logFiles works the same way for log files.
                        var databaseFiles = new UniqueItemCollection<Duo<DatabaseFileGroupNode, DatabaseFileNode>>();
                        foreach (var fg in database.FileGroups)
                        {
                            foreach (var f in fg.Files)
                            {
                                var df = new Duo<DatabaseFileGroupNode, DatabaseFileNode>(fg, f);
                                if (!databaseFiles.Contains(df))
                                    databaseFiles.Add(df);
                            }
                        }
                        var logFiles = new System.Collections.Generic.List<DatabaseFileNode>(database.LogFiles);
                        while (reader.Read())
                        {
                            // A NULL group id becomes 0.
                            var groupid = !reader.IsDBNull(0) ? reader.GetInt16(0) : 0; //doesn't appear to work with GetInt32, and db ids are shorts in SQL 2000/2005 anyway so no loss of precision
                            var name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).TrimEnd();
                            var filename = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).TrimEnd();
                            var size = reader.IsDBNull(3) ? 0.0M : reader.GetDecimal(3);
                            // a few differences between 2000 and 2005
                            var typeDescription = reader.IsDBNull(4) ? string.Empty : reader.GetString(4).Trim().ToUpper();
                            DatabaseFileType fileType;
                            // Only ROWS, LOG and FULLTEXT rows are kept. Any other type skips the
                            // row, so a matching file already on the node stays in the snapshot
                            // and is removed.
                            switch (typeDescription)
                            {
                                case "ROWS":
                                    fileType = DatabaseFileType.Data;
                                    break;
                                case "LOG":
                                    fileType = DatabaseFileType.Log;
                                    break;
                                case "FULLTEXT":
                                    fileType = DatabaseFileType.FullText;
                                    break;
                                default:
                                    continue; // we have no use for these here
                            }
                            // Log files are looked up by name on the database itself. Data and
                            // full-text files sit under a filegroup keyed by groupid, which is
                            // created the first time it is seen.
                            if (fileType == DatabaseFileType.Log)
                            {
                                var file = database.HasLogFile(name) ? database.GetLogFile(name) : database.AddLogFile(name);
                                file.PhysicalName = filename;
                                // kbsize is already in kilobytes: for example, 128 pages * 8 =
                                // 1024 KB.
                                file.Size = new ByteSize(size, ByteSizeUnit.Kilobyte);
                                logFiles.Remove(file);
                            }
                            else
                            {
                                var fileGroup = database.HasFileGroup(groupid) ? database.GetFileGroup(groupid) : database.AddFileGroup(groupid);
                                DatabaseFileNode file;
                                if (fileGroup.HasFile(name))
                                {
                                    file = fileGroup.GetFile(name);
                                }
                                else
                                {
                                    switch (fileType)
                                    {
                                        case DatabaseFileType.Data:
                                            file = fileGroup.AddDataFile(name);
                                            break;
                                        case DatabaseFileType.FullText:
                                            file = fileGroup.AddCatalogFile(name);
                                            break;
                                        default:
                                            continue; // we may have added the filegroup that needs cleanup later but don't care here
                                    }
                                }
                                file.PhysicalName = filename;
                                file.Size = new ByteSize(size, ByteSizeUnit.Kilobyte);
                                // Removing the pair marks this file as still present; a newly
                                // added file was never in the snapshot.
                                databaseFiles.Remove(new Duo<DatabaseFileGroupNode, DatabaseFileNode>(fileGroup, file));
                            }
                        }
                        // Anything left in the snapshot was not returned by the query, so the file
                        // is removed, and its filegroup too once it holds no files.
                        foreach (var f in databaseFiles)
                        {
                            f.Value2.Remove();
                            if (f.Value1.Files.Count == 0)
                                f.Value1.Remove();
                        }
                        foreach (var logFile in logFiles)
                            logFile.Remove();
                    }
                }
            }
            catch (SqlException ex)
            {
                // On any error, this database's file tree is emptied and the database is marked
                // Failure with the message, plus the SQL error number for a SqlException.
                database.ClearFileGroups();
                database.ClearLogFiles();
                database.NodeStatus.AddCriticalMessage(ex.Message, ex.Number);
                database.NodeStatus.RequestState = RequestState.Failure;
            } 
            catch (Exception ex)
            {
                database.ClearFileGroups();
                database.ClearLogFiles();
                database.NodeStatus.AddCriticalMessage(ex.Message);
                database.NodeStatus.RequestState = RequestState.Failure;
            }
        }
        /// <summary>
        /// Same as RefreshFileNodes(DatabaseNode, SqlConnection), but uses databaseList
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="databaseList"></param>
        /// <param name="connection"></param>
        private static void RefreshFileNodes(InstanceNode instance, System.Collections.Generic.IDictionary<int, DatabaseNode> databaseList, SqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(instance, "instance");
            ArgumentHelper.AssertNotNull(connection, "connection");
            if (connection.State != ConnectionState.Open)
                connection.Open();

            // This check is outside the try, so it is not turned into a status message and
            // propagates to the caller. Within this class it is only called when Major is above 8.
            if (instance.Version.Major <= 8)
                throw new InvalidOperationException("The function is only valid for SQL 2005 and later.");

            try
            {
                // string.Format with an empty string removes {0}, leaving use [master] followed by
                // the query. sys.master_files lists the files of every database, and database_id
                // links each row to databaseList.
                const string sql = @"use [master] {0}" + "SELECT s.database_id, s.data_space_id AS [groupid], s.name AS [name], s.physical_name AS [filename], " +
                                   "CAST(s.size AS DECIMAL)*8 AS [kbsize]," +
                                   " s.type_desc AS [type_desc] " +
                                   "FROM sys.filegroups AS g RIGHT OUTER JOIN sys.master_files AS s ON (s.data_space_id=g.data_space_id)";
                // Snapshot of every data, full-text and log file across all the instance's
                // databases. Each row read removes its file, and files left over are deleted after
                // the read.
                var databaseFiles = new UniqueItemCollection<DatabaseFileNode>();
                foreach (var db in instance.Databases)
                {
                    foreach (var fg in db.FileGroups)
                    {
                        foreach (var f in fg.Files)
                        {
                            if (!databaseFiles.Contains(f))
                                databaseFiles.Add(f);
                        }
                    }
                    foreach (var lf in db.LogFiles)
                    {
                        if (!databaseFiles.Contains(lf))
                            databaseFiles.Add(lf);
                    }
                }
                using (var command = new SqlCommand((string.Format(sql, "")), connection))
                {
                    command.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // database_id and data_space_id are int in sys.master_files, so
                            // GetInt32 is used here, where the legacy views needed GetInt16.
                            var dbid = reader.GetInt32(0);
                            var groupid = !reader.IsDBNull(1) ? reader.GetInt32(1) : 0;
                            var name = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                            var path = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                            var size = reader.IsDBNull(4) ? 0.0M : reader.GetDecimal(4);
                            var typeDescription = reader.IsDBNull(5) ? string.Empty : reader.GetString(5).Trim().ToUpper();
                            DatabaseFileType fileType;
                            switch (typeDescription)
                            {
                                case "ROWS":
                                    fileType = DatabaseFileType.Data;
                                    break;
                                case "LOG":
                                    fileType = DatabaseFileType.Log;
                                    break;
                                case "FULLTEXT":
                                    fileType = DatabaseFileType.FullText;
                                    break;
                                default:
                                    continue; // we have no use for these here
                            }
                            DatabaseNode database;
                            // Rows whose database_id was not read in this pass, such as tempdb,
                            // are ignored.
                            if( databaseList.TryGetValue(dbid, out database))
                            {
                                if (fileType == DatabaseFileType.Log)
                                {
                                    var file = database.HasLogFile(name) ? database.GetLogFile(name) : database.AddLogFile(name);
                                    file.PhysicalName = path;
                                    file.Size = new ByteSize(size, ByteSizeUnit.Kilobyte);
                                    databaseFiles.Remove(file);
                                }
                                else
                                {
                                    var fileGroup = database.HasFileGroup(groupid) ? database.GetFileGroup(groupid) : database.AddFileGroup(groupid);
                                    DatabaseFileNode file;
                                    if (fileGroup.HasFile(name))
                                    {
                                        file = fileGroup.GetFile(name);
                                    }
                                    else
                                    {
                                        switch (fileType)
                                        {
                                            case DatabaseFileType.Data:
                                                file = fileGroup.AddDataFile(name);
                                                break;
                                            case DatabaseFileType.FullText:
                                                file = fileGroup.AddCatalogFile(name);
                                                break;
                                            default:
                                                continue; // we may have added the filegroup that needs cleanup later but don't care here
                                        }
                                    }
                                    file.PhysicalName = path;
                                    file.Size = new ByteSize(size, ByteSizeUnit.Kilobyte);
                                    databaseFiles.Remove(file);
                                }
                            }
                        }
                        // Removes each file left over, and its filegroup once that filegroup holds
                        // no files.
                        foreach (var file in databaseFiles)
                        {
                            file.Remove();
                            if( file.Filegroup.Files.Count == 0)
                            {
                                file.Filegroup.Remove();
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // Errors go on the instance's NodeStatus, not on individual databases; the
                // caller's finally still turns each Pending database into Success.
                instance.NodeStatus.AddCriticalMessage(ex.Message, ex.Number);
                instance.NodeStatus.RequestState = RequestState.Failure;
            }
            catch (Exception ex)
            {
                instance.NodeStatus.AddCriticalMessage(ex.Message);
                instance.NodeStatus.RequestState = RequestState.Failure;
            }
        }
    }
}
