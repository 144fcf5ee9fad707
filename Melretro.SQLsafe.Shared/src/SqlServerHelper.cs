/*
 * Holds SQL Server name handling, connection building and thin command wrappers over
 * System.Data.SqlClient. SqlServerName splits "address\instance,port" text. The Names methods and
 * ToLoopbackIfLocal use it to normalize names, resolve network names and rewrite this machine's
 * name to the loopback address. BuildConnectionString chains those steps before OpenConnection
 * opens the connection. Every Execute method goes through CreateCommand, which applies the
 * connection, transaction, timeout and parameters. Query results are loaded into DataTables, and
 * GetColumnValue reads columns back through Convert, which yields the default for missing or NULL
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A SQL Server instance found on a machine.
    /// </summary>
    [Serializable]
    public sealed class SqlServerInstanceInfo
    {
        private readonly string serverName;
        /// <summary>
        /// Never null: the constructor stores an empty string for a null instance, so a default
        /// instance reads as empty.
        /// </summary>
        private readonly string instanceName;

        public SqlServerInstanceInfo(string serverName, string instanceName)
        {
            this.serverName = serverName;
            this.instanceName = instanceName ?? string.Empty;
        }

        public string ServerName { get { return serverName; } }
        public string InstanceName { get { return instanceName; } }

        /// <summary>"host" for a default instance, else "host\instance".</summary>
        public string SqlServerName
        {
            // An instance named MSSQLSERVER also gives the bare host here, just as an empty
            // instance does.
            get { return SqlServerHelper.GetSqlServerName(serverName, instanceName); }
        }
    }

    /// <summary>
    /// The parts of a server name as written on a command line: "address[\instance][,port]".
    /// </summary>
    public sealed class SqlServerName
    {
        private readonly string networkAddress;
        private readonly string instanceName;
        /// <summary>
        /// Stays 0 when there is no comma or when the text after it is not an integer.
        /// </summary>
        private readonly int port;

        /// <summary>
        /// Splits at the first comma, then at the first backslash. For example, "srv\inst,1433"
        /// gives address "srv", instance "inst" and port 1433. "srv,abc" gives port 0, because
        /// TryParse leaves 0 on failure.
        /// </summary>
        public SqlServerName(string name)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");
            string rest = name.Trim();
            int comma = rest.IndexOf(',');
            if (comma >= 0)
            {
                int.TryParse(rest.Substring(comma + 1).Trim(), out port);
                rest = rest.Substring(0, comma);
            }
            int slash = rest.IndexOf('\\');
            networkAddress = slash >= 0 ? rest.Substring(0, slash) : rest;
            instanceName = slash >= 0 ? rest.Substring(slash + 1) : string.Empty;
        }

        public string NetworkAddress { get { return networkAddress; } }
        public string InstanceName { get { return instanceName; } }
        /// <summary>The TCP port, or 0 when none is given.</summary>
        public int Port { get { return port; } }

        public override string ToString()
        {
            string name = string.IsNullOrEmpty(instanceName) ? networkAddress : networkAddress + "\\" + instanceName;
            // An instance written as MSSQLSERVER is kept as given. A port of 0, or one that would
            // not parse, is left out, so the text can differ from the input.
            return port == 0 ? name : name + "," + port;
        }
    }

    /// <summary>
    /// Connections, commands and name handling for SQL Server, over System.Data.SqlClient.
    /// Stored procedures and queries take their values as parameters.
    /// </summary>
    public static class SqlServerHelper
    {
        /// <summary>Seconds a command may run before it times out.</summary>
        public const int DefaultCommandTimout = 30;

        /// <summary>
        /// Host names that stand for this machine; Normalize compares them through
        /// ArgumentHelper.AnyMatch.
        /// </summary>
        private static readonly string[] LocalAliases = { ".", "(local)", "localhost", "127.0.0.1" };

        /// <summary>
        /// Maps a SQL Server name to the name used on the network (set by the console, which knows
        /// registered network names). Without it names are used as given.
        /// </summary>
        public static Func<string, string> NetworkNameResolver;

        #region Names

        public static string ResolveNetworkName(string sqlServerName)
        {
            // The delegate is copied to a local first, so a concurrent reset to null between the
            // check and the call cannot cause a call through null.
            Func<string, string> resolver = NetworkNameResolver;
            if (resolver == null || string.IsNullOrEmpty(sqlServerName))
            {
                return sqlServerName;
            }
            string resolved = resolver(sqlServerName);
            // A resolver that returns null or empty leaves the name unchanged.
            return string.IsNullOrEmpty(resolved) ? sqlServerName : resolved;
        }

        /// <summary>The host part of "host\instance,port".</summary>
        public static string GetHostName(string sqlServerName)
        {
            // Null and empty names pass through unchanged; any other name is parsed so that the
            // instance and port are dropped.
            if (string.IsNullOrEmpty(sqlServerName)) return sqlServerName;
            return new SqlServerName(sqlServerName).NetworkAddress;
        }

        /// <summary>The instance part of "host\instance"; empty for a default instance.</summary>
        public static string GetInstanceName(string sqlServerName)
        {
            if (string.IsNullOrEmpty(sqlServerName)) return string.Empty;
            return new SqlServerName(sqlServerName).InstanceName;
        }

        /// <summary>"server" for the default instance (empty or MSSQLSERVER), else "server\instance".</summary>
        public static string GetSqlServerName(string serverName, string instanceName)
        {
            // For example, ("SRV", "MSSQLSERVER") gives "SRV" and ("SRV", "Inst") gives
            // "SRV\Inst". serverName is not checked, so a null server with an instance gives
            // "\Inst".
            if (string.IsNullOrEmpty(instanceName) || string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
            {
                return serverName;
            }
            return serverName + "\\" + instanceName;
        }

        /// <summary>@@SERVERNAME of the connected instance.</summary>
        public static string GetSqlServerName(SqlConnection connection)
        {
            // The "as" cast yields null when @@SERVERNAME is NULL.
            return ExecuteScalar(connection, "SELECT @@SERVERNAME") as string;
        }

        /// <summary>
        /// Puts a server name in one form: trimmed, a local alias (".", "(local)", localhost)
        /// replaced by this machine's name unless keepLocalAlias, and a trailing MSSQLSERVER
        /// instance dropped.
        /// </summary>
        public static string NormalizeSqlServerInstanceName(string sqlServerName, bool keepLocalAlias)
        {
            // A null host name tells Normalize to leave local aliases untouched.
            return Normalize(sqlServerName, keepLocalAlias ? null : Environment.MachineName);
        }

        /// <summary>
        /// As above, with local aliases replaced by the given host name; a host name that is itself
        /// a local alias (the host is this machine) gives this machine's name.
        /// </summary>
        public static string NormalizeSqlServerInstanceName(string sqlServerName, string localHostName)
        {
            // For example, a host name of "localhost" or "." becomes Environment.MachineName, so
            // aliases never replace aliases.
            return Normalize(sqlServerName, string.IsNullOrEmpty(localHostName) || ArgumentHelper.AnyMatch(localHostName.Trim(), LocalAliases) ? Environment.MachineName : localHostName);
        }

        /// <summary>
        /// Worked case: ".\MSSQLSERVER,1433" with host "BOX" gives address "." (replaced by BOX),
        /// then instance MSSQLSERVER (dropped), then "BOX,1433". The instance's letter case is
        /// kept.
        /// </summary>
        private static string Normalize(string sqlServerName, string localHostName)
        {
            if (string.IsNullOrEmpty(sqlServerName)) return sqlServerName;
            SqlServerName name = new SqlServerName(sqlServerName);
            string host = name.NetworkAddress;
            if (localHostName != null && ArgumentHelper.AnyMatch(host, LocalAliases))
            {
                host = localHostName;
            }
            string result = GetSqlServerName(host, name.InstanceName);
            return name.Port == 0 ? result : result + "," + name.Port;
        }

        public static string EscapeQuotes(string value)
        {
            // Doubles single quotes for use inside a T-SQL string literal; for example, "O'Brien"
            // becomes "O''Brien". Null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>Prefixes a batch with USE [database].</summary>
        public static string PrependUse(string databaseName, string sql)
        {
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");
            // A closing bracket in the name is doubled, so "a]b" becomes "[a]]b]". sql may be null
            // and then yields only the USE line.
            return string.Format("USE [{0}];{1}{2}", databaseName.Replace("]", "]]"), Environment.NewLine, sql ?? string.Empty);
        }

        /// <summary>Instances installed on the machine, from its registry.</summary>
        public static SqlServerInstanceInfo[] GetServerInstances(string machineName)
        {
            List<SqlServerInstanceInfo> result = new List<SqlServerInstanceInfo>();
            try
            {
                // An empty name or this machine's name reads the local registry directly; any
                // other name opens the remote hive.
                bool local = string.IsNullOrEmpty(machineName) || string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                using (RegistryKey root = local ? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machineName))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    if (key != null)
                    {
                        // Each value name under this key is one instance name, and a default
                        // instance appears as MSSQLSERVER.
                        foreach (string instance in key.GetValueNames())
                        {
                            result.Add(new SqlServerInstanceInfo(local ? Environment.MachineName : machineName, instance));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are only logged at debug level. The caller gets whatever instances were
                // added before the error, often an empty array.
                Logger.Debug(string.Format("Could not list SQL Server instances on {0}: {1}", machineName, e.Message));
            }
            return result.ToArray();
        }

        public static SqlServerInstanceInfo[] GetLocalServerInstances()
        {
            return GetServerInstances(Environment.MachineName);
        }

        #endregion

        #region Connections

        public static string BuildConnectionString(SqlServerConnectionInfo info)
        {
            ArgumentHelper.AssertNotNull(info, "info");
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            // Order matters: the network name is resolved first, unless disabled, and the result
            // is then mapped to loopback if it names this machine.
            builder.DataSource = ToLoopbackIfLocal(info.DisableNetworkResolution ? info.InstanceName : ResolveNetworkName(info.InstanceName));
            if (!string.IsNullOrEmpty(info.DatabaseName))
            {
                builder.InitialCatalog = info.DatabaseName;
            }
            if (info.SecurityModel == SecurityModel.Integrated)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                // SQL authentication with a null user or password sends an empty string, not an
                // omitted key.
                builder.UserID = info.SqlUsername ?? string.Empty;
                builder.Password = info.SqlPassword ?? string.Empty;
            }
            builder.ConnectTimeout = info.ConnectionTimeout;
            builder.Pooling = info.Pooled;
            builder.ApplicationName = SqlServerConnectionInfo.DefaultApplicationName;
            return builder.ConnectionString;
        }

        /// <summary>
        /// A server or host on this machine named by the machine's name is reached through the
        /// loopback address, as Windows clients reach a local server: Mono resolves the machine's
        /// own name to its network interfaces, where a local server need not listen. Takes a data
        /// source (host\instance,port) or a host name; other names are returned as given.
        /// </summary>
        public static string ToLoopbackIfLocal(string dataSource)
        {
            if (string.IsNullOrEmpty(dataSource))
            {
                return dataSource;
            }
            SqlServerName name = new SqlServerName(dataSource);
            if (!string.Equals(name.NetworkAddress, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return dataSource;
            }
            string local = string.IsNullOrEmpty(name.InstanceName) ? "127.0.0.1" : "127.0.0.1\\" + name.InstanceName;
            return name.Port == 0 ? local : local + "," + name.Port;
        }

        /// <summary>Opens a connection; the caller disposes it.</summary>
        public static SqlConnection OpenConnection(SqlServerConnectionInfo info)
        {
            SqlConnection connection = new SqlConnection(BuildConnectionString(info));
            try
            {
                connection.Open();
            }
            catch
            {
                // Disposes the unopened connection before rethrowing so it is not left for the
                // finalizer. "throw;" keeps the original stack.
                connection.Dispose();
                throw;
            }
            return connection;
        }

        /// <summary>True when a connection can be opened.</summary>
        public static bool Ping(SqlServerConnectionInfo info)
        {
            // Any exception, including a failure building the connection string, gives false
            // rather than propagating.
            try
            {
                using (OpenConnection(info))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // info is checked for null here because the exception may have come from a null
                // info.
                Logger.Debug(string.Format("Could not connect to {0}: {1}", info == null ? null : info.InstanceName, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Extension method that scans every SqlError in the collection, not just the first, and
        /// returns true when any of them has one of the listed numbers.
        /// </summary>
        public static bool IsAuthException(this SqlException e)
        {
            if (e == null) return false;
            foreach (SqlError error in e.Errors)
            {
                switch (error.Number)
                {
                    case 18450: case 18452: case 18456: case 18457: case 18458: case 18459:
                    case 18460: case 18461: case 18463: case 18464: case 18465: case 18466:
                    case 18467: case 18468: case 18486: case 18487: case 18488:
                        return true;
                }
            }
            return false;
        }

        public static bool IsTimeoutException(SqlException e)
        {
            // Only the exception's top-level Number is checked; -2 is the number SqlClient reports
            // for a timeout.
            return e != null && e.Number == -2;
        }

        #endregion

        #region Server facts

        public static bool IsSqlServerSupported(SqlServerVersion version, out string message)
        {
            // Unknown reaches this branch only if it compares below SQL2000; the message then
            // carries no version name.
            if (version == null || version < SqlServerVersion.SQL2000)
            {
                message = version == null || version == SqlServerVersion.Unknown
                              ? SharedConstants.Exception_InvalidSqlServerVersion
                              : string.Format(SharedConstants.Exception_InvalidSqlServerVersionWithVersion, version.Name);
                return false;
            }
            message = null;
            return true;
        }

        /// <summary>Whether the server collation compares with case (a _CS or binary collation).</summary>
        public static bool IsSqlServerCaseSensitive(SqlConnection connection)
        {
            string collation = ExecuteScalar(connection, "SELECT CAST(SERVERPROPERTY('Collation') AS NVARCHAR(128))") as string;
            if (string.IsNullOrEmpty(collation)) return false;
            string upper = collation.ToUpperInvariant();
            // For example, Latin1_General_CS_AS and Latin1_General_BIN2 give true, while
            // SQL_Latin1_General_CP1_CI_AS gives false.
            return upper.Contains("_CS") || upper.EndsWith("_BIN") || upper.EndsWith("_BIN2");
        }

        /// <summary>The server's local time minus UTC.</summary>
        public static TimeSpan GetUtcOffset(SqlConnection connection)
        {
            object minutes = ExecuteScalar(connection, "SELECT DATEDIFF(mi, GETUTCDATE(), GETDATE())");
            // Minutes from UTC to server local time. For example, -300 gives -5 hours. A NULL
            // result gives zero.
            return minutes == null || minutes is DBNull ? TimeSpan.Zero : TimeSpan.FromMinutes(System.Convert.ToInt32(minutes));
        }

        public static bool DatabaseExists(SqlConnection connection, string databaseName)
        {
            // The name travels as a parameter, so no quoting is needed; any count above 0 means
            // the database exists.
            object count = ExecuteScalar(connection, "SELECT COUNT(*) FROM master.dbo.sysdatabases WHERE name = @name",
                                         NewParameter("@name", SqlDbType.NVarChar, 128, databaseName));
            return count != null && !(count is DBNull) && System.Convert.ToInt32(count) > 0;
        }

        public static bool ExtendedStoredProcedureExists(SqlServerConnectionInfo info, string procedureName)
        {
            // Opens and disposes its own connection, unlike DatabaseExists, which uses the
            // caller's.
            using (SqlConnection connection = OpenConnection(info))
            {
                object count = ExecuteScalar(connection, "SELECT COUNT(*) FROM master.dbo.sysobjects WHERE name = @name AND xtype = 'X'",
                                             NewParameter("@name", SqlDbType.NVarChar, 128, procedureName));
                return count != null && !(count is DBNull) && System.Convert.ToInt32(count) > 0;
            }
        }

        /// <summary>File version of SQL Server's virtual device interface (sqlvdi.dll), or null when it is not installed.</summary>
        public static Version GetSqlVDIVersion()
        {
            try
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                if (string.IsNullOrEmpty(common)) return null;
                // Looks only under Common Files\Microsoft SQL Server\80\COM. Any failure,
                // including reading the version, returns null, the same as when the file is
                // absent.
                string path = Path.Combine(Path.Combine(Path.Combine(Path.Combine(common, "Microsoft SQL Server"), "80"), "COM"), "sqlvdi.dll");
                if (!File.Exists(path)) return null;
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region Parameters

        public static SqlParameter NewParameter(string name, SqlDbType type, object value)
        {
            SqlParameter parameter = new SqlParameter(name, type);
            // Null becomes DBNull.Value, so the parameter is sent as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }

        public static SqlParameter NewParameter(string name, SqlDbType type, int size, object value)
        {
            SqlParameter parameter = new SqlParameter(name, type, size);
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }

        public static SqlParameter NewParameter(string name, SqlDbType type, object value, ParameterDirection direction)
        {
            SqlParameter parameter = NewParameter(name, type, value);
            parameter.Direction = direction;
            return parameter;
        }

        public static SqlParameter NewParameter<T>(string name, SqlDbType type, T value, ParameterDirection direction)
        {
            // Boxing routes the call to the object overload, so a null reference value still
            // becomes DBNull.
            return NewParameter(name, type, (object)value, direction);
        }

        #endregion

        #region Commands

        private static SqlCommand CreateCommand(SqlConnection connection, SqlTransaction transaction, int timeout, CommandType type, string text, SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(text, "text");
            // A non-null transaction must belong to this connection, or SqlClient refuses to run
            // the command.
            SqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = timeout;
            command.CommandType = type;
            command.CommandText = text;
            if (parameters != null)
            {
                foreach (SqlParameter parameter in parameters)
                {
                    // A null parameters array is allowed, and null entries in it are skipped.
                    if (parameter != null) command.Parameters.Add(parameter);
                }
            }
            return command;
        }

        private static DataTable Fill(SqlCommand command)
        {
            DataTable table = new DataTable();
            // Invariant locale keeps sorting and filtering of the table the same on every machine
            // culture.
            table.Locale = System.Globalization.CultureInfo.InvariantCulture;
            // The reader is disposed before the table is returned, which frees the connection for
            // the next command.
            using (SqlDataReader reader = command.ExecuteReader())
            {
                table.Load(reader);
            }
            return table;
        }

        public static int ExecuteNonQuery(SqlConnection connection, string sql, params SqlParameter[] parameters)
        {
            using (SqlCommand command = CreateCommand(connection, null, DefaultCommandTimout, CommandType.Text, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static object ExecuteScalar(SqlConnection connection, string sql, params SqlParameter[] parameters)
        {
            // Returns the first column of the first row, null when there are no rows, and DBNull
            // when that value is NULL.
            using (SqlCommand command = CreateCommand(connection, null, DefaultCommandTimout, CommandType.Text, sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>Opens a connection to the token's database, runs the query and closes it.</summary>
        public static object ExecuteScalar(SqlServerConnectionToken token, string sql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(token, "token");
            // The connection lives only for this one query and is disposed even when the query
            // throws.
            using (SqlConnection connection = OpenConnection(token))
            {
                return ExecuteScalar(connection, sql, parameters);
            }
        }

        public static DataTable ExecuteQuery(SqlConnection connection, string sql, params SqlParameter[] parameters)
        {
            return ExecuteQuery(connection, DefaultCommandTimout, sql, parameters);
        }

        public static DataTable ExecuteQuery(SqlConnection connection, int timeout, string sql, params SqlParameter[] parameters)
        {
            using (SqlCommand command = CreateCommand(connection, null, timeout, CommandType.Text, sql, parameters))
            {
                return Fill(command);
            }
        }

        public static DataTable ExecuteStoredProcedureQuery(SqlConnection connection, string procedure, params SqlParameter[] parameters)
        {
            return ExecuteStoredProcedureQuery(connection, null, procedure, parameters);
        }

        public static DataTable ExecuteStoredProcedureQuery(SqlConnection connection, SqlTransaction transaction, string procedure, params SqlParameter[] parameters)
        {
            using (SqlCommand command = CreateCommand(connection, transaction, DefaultCommandTimout, CommandType.StoredProcedure, procedure, parameters))
            {
                return Fill(command);
            }
        }

        /// <summary>Runs a stored procedure and returns its open reader; the caller disposes it.</summary>
        public static SqlDataReader ExecuteStoredProcedureQueryR(SqlConnection connection, string procedure, params SqlParameter[] parameters)
        {
            // Disposing the command leaves the reader open. Without MARS, the connection can run
            // no other command until the caller closes the reader.
            using (SqlCommand command = CreateCommand(connection, null, DefaultCommandTimout, CommandType.StoredProcedure, procedure, parameters))
            {
                return command.ExecuteReader();
            }
        }

        public static int ExecuteNonQueryStoredProc(SqlConnection connection, string procedure, params SqlParameter[] parameters)
        {
            // Overloads without a timeout use DefaultCommandTimout, which is 30 seconds.
            return ExecuteNonQueryStoredProc(connection, null, DefaultCommandTimout, procedure, parameters);
        }

        public static int ExecuteNonQueryStoredProc(SqlConnection connection, int timeout, string procedure, params SqlParameter[] parameters)
        {
            return ExecuteNonQueryStoredProc(connection, null, timeout, procedure, parameters);
        }

        public static int ExecuteNonQueryStoredProc(SqlConnection connection, SqlTransaction transaction, int timeout, string procedure, params SqlParameter[] parameters)
        {
            using (SqlCommand command = CreateCommand(connection, transaction, timeout, CommandType.StoredProcedure, procedure, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static object ExecuteScalarStoredProc(SqlConnection connection, string procedure, params SqlParameter[] parameters)
        {
            return ExecuteScalarStoredProc(connection, null, DefaultCommandTimout, procedure, parameters);
        }

        public static object ExecuteScalarStoredProc(SqlConnection connection, SqlTransaction transaction, int timeout, string procedure, params SqlParameter[] parameters)
        {
            using (SqlCommand command = CreateCommand(connection, transaction, timeout, CommandType.StoredProcedure, procedure, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        #endregion

        #region Columns

        /// <summary>The ordinal of a column, or -1 when the record has no such column.</summary>
        public static int GetColumnIndex(IDataRecord record, string columnName)
        {
            ArgumentHelper.AssertNotNull(record, "record");
            for (int i = 0; i < record.FieldCount; i++)
            {
                // Matching ignores case; with duplicate column names, the first ordinal wins.
                if (string.Equals(record.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public static T GetColumnValue<T>(string columnName, DataRow row)
        {
            return GetColumnValue(columnName, row, default(T));
        }

        /// <summary>The column's value, or defaultValue when the column is missing or NULL.</summary>
        public static T GetColumnValue<T>(string columnName, DataRow row, T defaultValue)
        {
            ArgumentHelper.AssertNotNull(row, "row");
            // A missing column gives the default, just as a NULL value does in Convert.
            if (!row.Table.Columns.Contains(columnName)) return defaultValue;
            return Convert<T>(row[columnName], defaultValue);
        }

        public static T GetColumnValue<T>(string columnName, IDataRecord record)
        {
            return GetColumnValue(columnName, record, default(T));
        }

        public static T GetColumnValue<T>(string columnName, IDataRecord record, T defaultValue)
        {
            int index = GetColumnIndex(record, columnName);
            if (index < 0) return defaultValue;
            return Convert<T>(record.GetValue(index), defaultValue);
        }

        private static T Convert<T>(object value, T defaultValue)
        {
            // Conversion order: null or DBNull gives the default, a value already of type T is
            // cast, and otherwise Nullable<T> is unwrapped to its underlying type.
            if (value == null || value is DBNull) return defaultValue;
            if (value is T) return (T)value;
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // Enum.ToObject needs an integral value; for example, int 2 gives the member with
            // value 2.
            if (target.IsEnum) return (T)Enum.ToObject(target, value);
            // A Guid is rebuilt from the value's string form.
            if (target == typeof(Guid)) return (T)(object)new Guid(value.ToString());
            // Everything else goes through ChangeType with the invariant culture. For example,
            // decimal 5 asked for as int? becomes int 5, and the cast to T then accepts it.
            return (T)System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
