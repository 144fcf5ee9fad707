using System;
using System.Linq;
using System.Threading;
using Melretro.SQLsafe.Shared;
using System.Data.SqlClient;
using System.Data;
using System.Net.NetworkInformation;
using Melretro.SQLsafe.Application.ManagementCommands;


namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Static class holding our tracking the connection to our repository.
    /// This class also provides access to an important utility - a trivial
    /// IRepositoryConnectionProvider that allows you to obtain connections
    /// that work.
    /// </summary>
    public static class RepositoryConnectionManager
    {
        /// <summary>
        /// Current status, as updated by our worker thread.
        /// </summary>
        static volatile RepositoryConnectionStatus repositoryConnectionStatus;
        
        /// <summary>
        /// A record of the user preferences to use.
        /// </summary>
        static UserPreferences userPrefs;

        /// <summary>
        /// A moratorium on new connection attempts.
        /// </summary>
        static DateTime connectionMoratorium = DateTime.MinValue;

        /// <summary>
        /// Lock object we use to control access to certain members.
        /// </summary>
        static readonly object syncRoot = new object();

        /// <summary>
        /// Static constructor.
        /// </summary>
        static RepositoryConnectionManager()
        {
            // Starts as Unknown until the first open attempt sets a real status.
            repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
            // Preferences are captured once; the connection info itself is read again on every
            // Contact call.
            userPrefs = ApplicationModel.Instance.UserPreferences;
        }

        #region Connection state

        /// <summary>
        /// This is the current state of repository connection.
        /// </summary>
        public static RepositoryConnectionStatus RepositoryConnectionStatus
        {
            get { return repositoryConnectionStatus; }
        }

        /// <summary>
        /// This is a cached attempt to see if the repository is available at all.
        /// Basically, if our last attempt to connect was no good, for a number of 
        /// possible reasons, this is false.
        /// </summary>
        public static bool RepositoryAvailable
        {
            get
            {
                // Depends on enum order: every status up to and including RepositoryUnavailable
                // counts as available, so new statuses must be placed with care.
                return repositoryConnectionStatus <= RepositoryConnectionStatus.RepositoryUnavailable;
            }
        }
        #endregion

        #region Connection provider

        /// <summary>
        /// This allows any client that wants to obtain a repository connection to fire one up.
        /// </summary>
        public static readonly IRepositoryConnectionProvider RepositoryProvider = new RepositoryConnectionProvider();
        
        /// <summary>
        /// Innards of RepositoryProvider.  Allows you to open a repository connection, internally
        /// forwarding on to OpenConnection.
        /// </summary>
        private sealed class RepositoryConnectionProvider : IRepositoryConnectionProvider
        {
            #region IRepositoryConnectionProvider implementation

            /// <summary>
            /// Forwards to RepositoryConnectionManager.OpenConnection.
            /// </summary>
            /// <returns>The resulting SqlConnection.</returns>
            /// <exception cref="RepositoryConnectionException">Connection couldn't be opened cleanly</exception>
            public SqlConnection OpenConnection()
            {
                return RepositoryConnectionManager.OpenConnection();
            }

            /// <summary>
            /// Forwards to RepositoryConnectionManager.TryOpenConnection.
            /// </summary>
            /// <param name="connection">The resulting SqlConnection.</param>
            /// <returns>True if the connection opened, false if it didn't.</returns>
            public bool TryOpenConnection(out SqlConnection connection)
            {
                return RepositoryConnectionManager.TryOpenConnection(out connection);
            }

            #endregion IRepositoryConnectionProvider implementation
        }

        #endregion

        /// <summary>
        /// Notification event that raises when the repository status info changes.
        /// </summary>
        public static event EventHandler<EventArgs> RepositoryStatusChanged;

        /// <summary>
        /// Quick kick to force a verification of the repository connection.
        /// We poke at it quick.
        /// </summary>
        public static void Kick()
        {
            SqlConnection connection;
            // Failure is swallowed here; its result is only the status change made by
            // OpenConnection.
            if (TryOpenConnection(out connection))
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Wraps a SqlServerHelper utility that includes stored procedures and parameters into a single call.
        /// </summary>
        /// <param name="procName">Stored procedure to execute.</param>
        /// <param name="parameters">Parameters to the stored procedure.</param>
        /// <returns>The DataTable resulting from executing the stored procedure.</returns>
        public static DataTable ExecQuerySP(string procName, params SqlParameter[] parameters)
        {
            // OpenConnection throws on failure, so the connection is non-null inside the using
            // block and is disposed on both paths.
            using (SqlConnection connection = OpenConnection())
            {
                try
                {
                    return SqlServerHelper.ExecuteStoredProcedureQuery(connection, procName, parameters);
                }
                catch (Exception e)
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                    // Lets the status reflect errors raised during the query itself, not just
                    // while opening.
                    DiagnoseException(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Wraps a SqlServerHelper utility that includes sql text and parameters into a single call.
        /// </summary>
        /// <param name="tsql">Transaction Sql to execute.</param>
        /// <param name="parameters">Parameters to the transaction sql.</param>
        /// <returns>Returns a System.Data.DataTable object containing the results of the executed query.</returns>
        public static DataTable ExecQueryR(string tsql, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = OpenConnection())
            {
                try
                {
                    return SqlServerHelper.ExecuteQuery(connection, tsql, parameters);
                }
                catch(Exception e)
                {
                    if(connection != null)
                    {
                        connection.Close();
                    }
                    DiagnoseException(e);
                    throw;
                }
            }

        }

        /// <summary>
        /// Wraps a SqlServerHelper utility that includes stored procedures and parameters into a single call, with silent failure.
        /// </summary>
        /// <param name="procName">Stored procedure to execute.</param>
        /// <param name="data">DataTable resulting from the stored procedure.</param>
        /// <param name="parameters">Parameters to the stored procedure.</param>
        /// <returns>True if the exec worked and success appears to have occurred.</returns>
        public static bool TryExecQuerySP(string procName, out DataTable data, params SqlParameter[] parameters)
        {
            try
            {
                data = ExecQuerySP(procName, parameters);
                // A successful call that returns no rows still reports false, and data is then set
                // to the table rather than null.
                return data != null && data.Rows.Count > 0;
            }
            catch(Exception)
            {
                data = null;
                return false;
            }
        }


        /// <summary>
        /// Wraps a SqlServerHelper utility that includes stored procedures and parameters into a single call.
        /// Does not permit a return result.
        /// </summary>
        /// <param name="procName">Stored procedure to execute.</param>
        /// <param name="parameters">Parameters to the stored procedure.</param>
        public static void ExecNonQuerySP(string procName, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = OpenConnection())
            {
                try
                {
                    SqlServerHelper.ExecuteNonQueryStoredProc(connection, procName, parameters);
                }
                catch (Exception e)
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                    DiagnoseException(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Wraps a SqlServerHelper utility that includes stored procedures and parameters into a single call, with silent failure.
        /// </summary>
        /// <param name="procName">Stored procedure to execute.</param>
        /// <param name="parameters">Parameters to the stored procedure.</param>
        /// <returns>True if the stored procedure executed without raising an exception.</returns>
        public static bool TryExecNonQuerySP(string procName, params SqlParameter[] parameters)
        {
            try
            {
                ExecNonQuerySP(procName, parameters);
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps a SqlServerHelper utility that includes stored procedures and parameters into a single call.
        /// </summary>
        /// <param name="procName">Stored procedure to execute.</param>
        /// <param name="parameters">Parameters to the stored procedure.</param>
        /// <returns>Object returned from executing the stored procedure.</returns>
        public static object ExecScalarSP(string procName, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = OpenConnection())
            {
                try
                {
                    return SqlServerHelper.ExecuteScalarStoredProc(connection, procName, parameters);
                }
                catch (Exception e)
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                    DiagnoseException(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Wraps a SqlServerHelper utility that includes stored procedures and parameters into a single call, with silent failure.
        /// </summary>
        /// <param name="procName">Stored procedure to execute.</param>
        /// <param name="parameters">Parameters to the stored procedure.</param>
        /// <param name="value">Value reulting from the execution of the stored procedure.</param>
        /// <returns>True if the function completed success, false if not.</returns>
        public static bool TryExecScalarSP(string procName, out Object value, params SqlParameter[] parameters)
        {
            try
            {
                value = ExecScalarSP(procName, parameters);
                return true;
            }
            catch(Exception)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Wraps a SqlServerHelper utility that includes sql text and parameters into a single call.
        /// </summary>
        /// <param name="tsql">Transaction Sql to execute.</param>
        /// <param name="parameters">Parameters to the transaction sql.</param>
        /// <returns>Object returned from executing the transaction sql.</returns>
        public static object ExecScalarTSQL(string tsql, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = OpenConnection())
            {
                try
                {
                    return SqlServerHelper.ExecuteScalar(connection, tsql, parameters);
                }
                catch (Exception e)
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                    DiagnoseException(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Wraps a SqlServerHelper utility that includes sql text and parameters into a single call, with silent failure.
        /// </summary>
        /// <param name="tsql">Transaction Sql to execute.</param>
        /// <param name="parameters">Parameters to the transaction sql.</param>
        /// <param name="value">Value reulting from the execution of the stored procedure.</param>
        /// <returns>True if the function completed success, false if not.</returns>
        public static bool TryExecScalarTSQL(string tsql, out Object value, params SqlParameter[] parameters)
        {
            try
            {
                value = ExecScalarTSQL(tsql, parameters);
                return true;
            }
            catch(Exception)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Reports a change of the repository status to all who listen.
        /// </summary>
        private static void OnRepositoryStatusChanged()
        {
            EventHandler<EventArgs> handler = RepositoryStatusChanged;
            if (handler != null)
            {
                // The sender is EventArgs.Empty instead of an object, since the class is static.
                handler(EventArgs.Empty, EventArgs.Empty);
            }
        }

        /// <summary>
        /// This utility contacts the repository database.
        /// We are not locked when this is called.
        /// </summary>
        private static void Contact(out SqlConnection connection, out SqlServerConnectionInfo connectionInfo)
        {
            connection = null;
            // Read on every attempt, so a changed preference applies on the next connection
            // without a restart.
            connectionInfo = userPrefs.GetRepositoryConnectionInfoSetting().Value;

            if (connectionInfo == null)
            {
                throw new RepositoryConnectionException(RepositoryConnectionStatus.NotConfigured, "User preferences repository connection information is not set.");
            }
            if (!connectionInfo.IsValid)
            {
                throw new RepositoryConnectionException(RepositoryConnectionStatus.NotConfigured, "User preferences repository connection information is not valid.");
            }
            // The ping runs before the SQL open so an unreachable host fails fast with a specific
            // status instead of a connection timeout.
            if (!userPrefs.DisableIcmpPing.Value)
            {
                using (Ping pingSender = new Ping())
                {
                    // Reduces the instance name to a host name so the ping targets the machine,
                    // not the SQL instance.
                    string netBIOSOrFQDN = SqlServerHelper.GetHostName(
                        SqlServerHelper.NormalizeSqlServerInstanceName(connectionInfo.InstanceName, false));
                    PingReply reply = pingSender.Send(SqlServerHelper.ToLoopbackIfLocal(netBIOSOrFQDN));
                    if (reply.Status != IPStatus.Success)
                    {
                        if (reply.Status == IPStatus.DestinationNetworkUnreachable)
                        {
                            throw new RepositoryConnectionException(RepositoryConnectionStatus.NetworkUnreachable,
                                                                    "Repository database network is unreachable.");
                        }
                        // Any other ping failure, including a timeout, is reported as host
                        // unreachable.
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.HostUnreachable, "Repository database host is unreachable.");
                    }
                }
            }
            // Runs only once all checks pass; if it throws, connection stays null and the caller
            // has nothing to close.
            connection = SqlServerHelper.OpenConnection(connectionInfo);
        }

        /// <summary>
        /// Exception carrying the repository connection status that caused a failure.
        /// </summary>
        private sealed class RepositoryConnectionException : Exception
        {
            private RepositoryConnectionStatus errorStatus;

            public RepositoryConnectionException(RepositoryConnectionStatus errorStatus, string message)
                :base(message)
            {
                this.errorStatus = errorStatus;
            }

            public RepositoryConnectionStatus ErrorStatus
            {
                get { return errorStatus; }
            }
        }


        /// <summary>
        /// Once we have a connection, validate that it is to the node we want and is
        /// okay in content.
        /// </summary>
        private static void Validate(SqlConnection connection, SqlServerConnectionInfo connectionInfo)
        {
            string repositoryVersion = null;
            Exception exception = null;
            // Errors from the version query are held back, not thrown, so the identity check below
            // can still report maintenance first.
            try
            {
                repositoryVersion = SqlServerHelper.ExecuteScalar(connection, SharedResources.Tsql_GetRepositoryVersion) as string;
                if (string.IsNullOrEmpty(repositoryVersion))
                {
                    throw new RepositoryConnectionException(RepositoryConnectionStatus.IncompatibleVersion,
                                                        @"Repository database did not return the expected result when querying version information.");
                }
 
            }
            catch(Exception e)
            {
                exception = e;
            }

            if (exception == null)
            {
                // Throws on a badly formed version string; that exception escapes as-is and
                // DiagnoseException turns it into Unknown.
                Version version = new Version(repositoryVersion);
                Version need = SQLsafeVersion.CurrentRepository;
                if (!SQLsafeVersion.IsCurrentRepository(version))
                {
                    throw new RepositoryConnectionException(RepositoryConnectionStatus.IncompatibleVersion,
                                                            String.Format("Repository database is not compatible with this console.  Version found: {0}, version needed: {1}", version, need));
                }
            }

            // The identity check runs only while not already Connected, so normal calls skip the
            // management service round trip.
            if ( repositoryConnectionStatus != RepositoryConnectionStatus.Connected)
            {
                ApplicationModel.ManagementServiceStatusManager managementService = ApplicationModel.Instance.ManagementService;

                // we must verify that this is our repository and not some other instance's.
                Version serverVersion;
                Melretro.SQLsafe.Shared.Service.Management.ManagementServiceConfig managementServiceInfo;
                Melretro.SQLsafe.Shared.ManagementServiceSystemMetrics metrics;
                // If the service is offline or gives no info, identity cannot be checked and the
                // connection is accepted on version alone.
                if (managementService.IsOnline(out serverVersion, out managementServiceInfo, out metrics) && managementServiceInfo != null)
                {
                    // Maintenance takes priority over any held version error, since this exception
                    // is thrown before it.
                    if (metrics.IsMaintenanceRunning)
                    {
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.MaintenanceRunning,
                            @"Repository is not available when it is being upgraded.");
                    }
                    else
                    {
                        SqlServerConnectionInfo connInfo;
                        // okay, the service is up, and no maintenance is occurring, so
                        // verify our connection indeed is to this repository.
                        if(exception == null && managementServiceInfo.TryGetRepositoryConnectionInfo(out connInfo))
                        {
                            // normalize the name by adding local host if necessary
                            connectionInfo.InstanceName = SqlServerHelper.NormalizeSqlServerInstanceName(connectionInfo.InstanceName, System.Environment.MachineName);
                            //if named pipes wasn't sent in the connection string, reassemble by changing the name to match
                            //the hostname
                            if (!String.IsNullOrEmpty(managementService.Hostname))
                            {
                                // Both sides are normalized against their own host so that a local
                                // name such as "." on either machine compares as the same server.
                                connInfo.InstanceName = SqlServerHelper.NormalizeSqlServerInstanceName(connInfo.InstanceName, managementService.Hostname);
                            }

                            // A repository is matched by its auth and database tokens; if either
                            // differs it counts as a different repository.
                            if (!connInfo.GetAuthToken().Equals(connectionInfo.GetAuthToken())
                                || !connInfo.GetDatabaseToken().Equals(connectionInfo.GetDatabaseToken()))
                            {
                                // this is not the server we want.
                                repositoryConnectionStatus = RepositoryConnectionStatus.IncorrectRepository;
                                StatusManager.Initialize();
                                // Returns without throwing, so OpenConnection hands back a
                                // connection to the wrong repository with status
                                // IncorrectRepository.
                                return;
                            }

                        }
                    }
                }


                if (exception != null)
                {
                    // The held exception is rethrown only after maintenance and identity checks
                    // have had their chance to report.
                    throw exception;
                }

                repositoryConnectionStatus = RepositoryConnectionStatus.Connected;
                // Runs only on the change to Connected, so it is not repeated on every later call.
                StatusManager.Initialize();
            }
        }
    
        /// <summary>
        /// Given an exception, try to infer what's failed and change the
        /// repository connection status accordingly.
        /// </summary>
        /// <param name="e">The exception that just got fired.</param>
        private static void DiagnoseException(Exception e)
        {
            if (e is SqlException)
            {
                SqlException se = e as SqlException;
                if (SqlServerHelper.IsAuthException(se))
                {
                    repositoryConnectionStatus = RepositoryConnectionStatus.AuthFailure;
                }
                else if (se.Number == -2)
                {
                    repositoryConnectionStatus = RepositoryConnectionStatus.ConnectionTimeout;
                }
                else
                {
                    repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
                }
                Logger.Debug(ExceptionHelper.GetAllMessages(e));
            }
            else if (e is RepositoryConnectionException)
            {
                RepositoryConnectionException rce = e as RepositoryConnectionException;
                // Carries the specific status chosen where the failure was detected.
                repositoryConnectionStatus = rce.ErrorStatus;
            }
            else
            {
                repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
                Logger.Debug(ExceptionHelper.GetAllMessages(e));
            }
        }

        /// <summary>
        /// Tries to open a repository connection.
        /// </summary>
        /// <returns>On failure, raises an exception.</returns>
        public static SqlConnection OpenConnection()
        {
            // Reentrancy desired.
            lock (syncRoot)
            {
                RepositoryConnectionStatus oldStatus = repositoryConnectionStatus;
                SqlConnection connection = null;
                try
                {
                    SqlServerConnectionInfo connectionInfo;
                    Contact(out connection, out connectionInfo);
                    Validate(connection, connectionInfo);
                    return connection;
                }
                catch (Exception e)
                {
                    if (connection != null)
                    {
                        // On failure the half-opened connection is closed here, since the caller
                        // gets no reference to it.
                        connection.Close();
                    }

                    DiagnoseException(e);
                    throw;
                }
                finally
                {
                    // Compares with the status at entry so listeners fire once per real change, on
                    // success or failure.
                    if(oldStatus != repositoryConnectionStatus)
                    {
                        // Handlers run on a background thread, outside this lock, so a handler
                        // that calls OpenConnection cannot block this call; UI handlers must
                        // marshal back to their thread.
                        ThreadSpawner.StartBackground("RepositoryStatusChanged", OnRepositoryStatusChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Tries to open a repository connection.
        /// </summary>
        /// <param name="connection">The connection object that will be set if the open succeeds (or set to null, if it fails.)</param>
        /// <returns>True if the connection exists.</returns>
        public static bool TryOpenConnection(out SqlConnection connection)
        {
            try
            {
                connection = OpenConnection();
                return true;
            }
            catch (Exception)
            {
                // All failures give false with a null connection; the cause is left only in
                // RepositoryConnectionStatus.
                connection = null;
                return false;
            }
        }

    }
}
