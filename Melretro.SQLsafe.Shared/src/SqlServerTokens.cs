/*
 * Describes how to reach a SQL Server database in three layers. SqlServerDatabaseToken holds the
 * instance and database. SqlServerConnectionToken pairs it with a SqlServerAuthToken.
 * SqlServerConnectionInfo flattens both into mutable fields and adds connection options. The two
 * token classes are immutable apart from IsCaseSensitive and define value equality;
 * SqlServerConnectionInfo has no equality of its own. A connection token becomes a fresh
 * SqlServerConnectionInfo through an implicit conversion, and a SqlServerConnectionInfo can build
 * new database and auth tokens from its current fields, with its password passing through
 * EncryptionHelper on every write and read.
 */
using System;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Names a database on a SQL Server instance ("host" or "host\instance"). Instance names
    /// compare without case, database names exactly.
    /// </summary>
    [Serializable]
    public sealed class SqlServerDatabaseToken : IEquatable<SqlServerDatabaseToken>
    {
        private readonly string instanceName;
        private readonly string databaseName;

        /// <summary>
        /// Defaults the database to master, so a token made from an instance alone still names a
        /// database to connect to.
        /// </summary>
        public SqlServerDatabaseToken(string instanceName)
            : this(instanceName, "master")
        {
        }

        public SqlServerDatabaseToken(string instanceName, string databaseName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            this.instanceName = instanceName;
            // A null database name is stored as the empty string, so Equals, GetHashCode and
            // ToString never see null here.
            this.databaseName = databaseName ?? string.Empty;
        }

        public string InstanceName
        {
            get { return instanceName; }
        }

        public string DatabaseName
        {
            get { return databaseName; }
        }

        public bool Equals(SqlServerDatabaseToken other)
        {
            // Instance names match ignoring case, and database names must match exactly. For
            // example, "HOST\SQL1"/"Sales" equals "host\sql1"/"Sales" but not "host\sql1"/"sales".
            return !ReferenceEquals(other, null)
                   && string.Equals(instanceName, other.instanceName, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(databaseName, other.databaseName, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SqlServerDatabaseToken);
        }

        public override int GetHashCode()
        {
            // Upper-casing the instance name gives instance names that differ only in case the
            // same hash input, in line with the case-insensitive comparison in Equals.
            return ArgumentHelper.GetHashCode(instanceName.ToUpperInvariant(), databaseName);
        }

        public override string ToString()
        {
            // Joins the two parts with a dot, giving for example "host\sql1.Sales"; a null
            // database name leaves the text ending in the dot.
            return string.Format("{0}.{1}", instanceName, databaseName);
        }
    }

    /// <summary>
    /// A database and the credentials to reach it. Converts to a
    /// <see cref="SqlServerConnectionInfo"/> for opening connections.
    /// </summary>
    [Serializable]
    public sealed class SqlServerConnectionToken : IEquatable<SqlServerConnectionToken>
    {
        private readonly SqlServerDatabaseToken databaseToken;
        private readonly SqlServerAuthToken authToken;
        /// <summary>
        /// Not readonly, and left out of Equals, GetHashCode and the conversion to
        /// SqlServerConnectionInfo, so two tokens that differ only here compare equal.
        /// </summary>
        private bool isCaseSensitive;

        public SqlServerConnectionToken(SqlServerDatabaseToken databaseToken, SqlServerAuthToken authToken)
        {
            ArgumentHelper.AssertNotNull(databaseToken, "databaseToken");
            ArgumentHelper.AssertNotNull(authToken, "authToken");
            this.databaseToken = databaseToken;
            this.authToken = authToken;
        }

        public SqlServerDatabaseToken DatabaseToken { get { return databaseToken; } }
        public SqlServerAuthToken AuthToken { get { return authToken; } }
        public string InstanceName { get { return databaseToken.InstanceName; } }
        public string DatabaseName { get { return databaseToken.DatabaseName; } }
        /// <summary>
        /// Derived from the instance name by SqlServerHelper.GetHostName on each read rather than
        /// stored.
        /// </summary>
        public string Hostname { get { return SqlServerHelper.GetHostName(databaseToken.InstanceName); } }
        public string Username { get { return authToken.Username; } }
        public string Password { get { return authToken.Password; } }
        public SecurityModel SecurityModel { get { return authToken.SecurityModel; } }

        /// <summary>Whether the instance compares names with case (set by whoever knows).</summary>
        public bool IsCaseSensitive
        {
            get { return isCaseSensitive; }
            set { isCaseSensitive = value; }
        }

        /// <summary>
        /// Builds a new SqlServerConnectionInfo on every conversion, so changing the result leaves
        /// this token as it is; a null token converts to null.
        /// </summary>
        public static implicit operator SqlServerConnectionInfo(SqlServerConnectionToken token)
        {
            return token == null ? null : new SqlServerConnectionInfo(token.databaseToken, token.authToken);
        }

        public bool Equals(SqlServerConnectionToken other)
        {
            // Both parts must be equal; how credentials compare is decided by SqlServerAuthToken's
            // own Equals.
            return !ReferenceEquals(other, null) && databaseToken.Equals(other.databaseToken) && authToken.Equals(other.authToken);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SqlServerConnectionToken);
        }

        public override int GetHashCode()
        {
            return ArgumentHelper.GetHashCode(databaseToken, authToken);
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", databaseToken, authToken);
        }
    }

    /// <summary>
    /// Everything needed to open a connection: instance, database, credentials and options.
    /// The SQL password is kept encrypted, also when the object is serialized.
    /// </summary>
    [Serializable]
    public sealed class SqlServerConnectionInfo
    {
        /// <summary>
        /// Static, so one value is shared by every SqlServerConnectionInfo in the process.
        /// </summary>
        private static string defaultApplicationName = "SQLsafe";

        private string instanceName;
        private string databaseName;
        private SecurityModel securityModel;
        private string sqlUsername;
        private string sqlPassword;
        /// <summary>
        /// Both constructors start from these defaults: a 15-second connect timeout and pooling
        /// switched on.
        /// </summary>
        private int connectionTimeout = 15;
        private bool pooled = true;
        private bool disableNetworkResolution;

        public SqlServerConnectionInfo(string instanceName, SqlServerAuthToken authToken)
            : this(new SqlServerDatabaseToken(instanceName, "master"), authToken)
        {
        }

        /// <summary>
        /// A null auth token falls back to SqlServerAuthToken.DefaultIntegrated, and ApplyAuthToken
        /// then copies its security model, user name and password.
        /// </summary>
        public SqlServerConnectionInfo(SqlServerDatabaseToken databaseToken, SqlServerAuthToken authToken)
        {
            ArgumentHelper.AssertNotNull(databaseToken, "databaseToken");
            this.instanceName = databaseToken.InstanceName;
            this.databaseName = databaseToken.DatabaseName;
            ApplyAuthToken(authToken ?? SqlServerAuthToken.DefaultIntegrated);
        }

        /// <summary>
        /// Unlike the token constructor, this one does not check instanceName, so its result can
        /// fail IsValid.
        /// </summary>
        public SqlServerConnectionInfo(string instanceName, string databaseName, SecurityModel securityModel, string sqlUsername, string sqlPassword)
        {
            this.instanceName = instanceName;
            this.databaseName = databaseName;
            this.securityModel = securityModel;
            this.sqlUsername = sqlUsername ?? string.Empty;
            // Assigns through the SqlPassword property rather than the field, so the value is
            // stored encrypted.
            this.SqlPassword = sqlPassword ?? string.Empty;
        }

        /// <summary>Application name given to SQL Server for connections of this process.</summary>
        public static string DefaultApplicationName
        {
            get { return defaultApplicationName; }
            set { defaultApplicationName = value; }
        }

        public string InstanceName
        {
            get { return instanceName; }
            set { instanceName = value; }
        }

        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        public SecurityModel SecurityModel
        {
            get { return securityModel; }
            set { securityModel = value; }
        }

        public string SqlUsername
        {
            get { return sqlUsername; }
            set { sqlUsername = value; }
        }

        public string SqlPassword
        {
            // Decrypts on every read; the field is only written by the setter below, so it holds
            // QuickEncrypt output.
            get { return EncryptionHelper.QuickDecrypt(sqlPassword); }
            // Whether FIPS is enabled is checked at each write and passed to the encryption.
            set { sqlPassword = EncryptionHelper.QuickEncrypt(value, EncryptionHelper.IsFipsEnabled()); }
        }

        /// <summary>Seconds to wait while connecting.</summary>
        public int ConnectionTimeout
        {
            get { return connectionTimeout; }
            set { connectionTimeout = value; }
        }

        public bool Pooled
        {
            get { return pooled; }
            set { pooled = value; }
        }

        /// <summary>When set, InstanceName is used as given instead of through the network name resolver.</summary>
        public bool DisableNetworkResolution
        {
            get { return disableNetworkResolution; }
            set { disableNetworkResolution = value; }
        }

        /// <summary>An instance is named and, for SQL logins, a user name is given.</summary>
        public bool IsValid
        {
            get
            {
                // For example, instance "host\sql1" with SQL login security and an empty user name
                // is invalid, while the same with Integrated security is valid whatever the user
                // name.
                return !string.IsNullOrEmpty(instanceName)
                       && (securityModel == SecurityModel.Integrated || !string.IsNullOrEmpty(sqlUsername));
            }
        }

        public bool IsDefaultInstance()
        {
            // The instance part that SqlServerHelper.GetInstanceName returns counts as the default
            // instance when it is empty or equals MSSQLSERVER in any case.
            string instance = SqlServerHelper.GetInstanceName(instanceName);
            return string.IsNullOrEmpty(instance) || string.Equals(instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase);
        }

        public SqlServerAuthToken GetAuthToken()
        {
            // Reads the password through SqlPassword, so the new token receives the decrypted
            // text.
            return new SqlServerAuthToken(sqlUsername ?? string.Empty, SqlPassword ?? string.Empty, securityModel);
        }

        public void ApplyAuthToken(SqlServerAuthToken authToken)
        {
            ArgumentHelper.AssertNotNull(authToken, "authToken");
            this.securityModel = authToken.SecurityModel;
            this.sqlUsername = authToken.Username;
            this.SqlPassword = authToken.Password;
        }

        public SqlServerDatabaseToken GetDatabaseToken()
        {
            // Goes through SqlServerDatabaseToken's constructor, so the instance name check made
            // there applies here as well.
            return new SqlServerDatabaseToken(instanceName, databaseName);
        }

        public override string ToString()
        {
            // The password is left out of this text.
            return string.Format("{0}.{1} [SecurityModel={2}, Username={3}]", instanceName, databaseName, securityModel, sqlUsername);
        }
    }
}
