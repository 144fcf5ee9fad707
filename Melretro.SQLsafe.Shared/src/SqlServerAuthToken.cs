using System;
using System.Runtime.Serialization;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// An object that contains SQL Server credentials.
    /// 
    /// Default implementations are provided as static instances (singletons):
    /// 
    /// <list type="bullet">
    /// <item>
    /// Integrated security: blank user name and password are used.
    /// </item>
    /// <item>
    /// SQL security using built-in sa account: blank password is used.
    /// </item>
    /// </list>
    /// </summary>
    [Serializable]
    public sealed class SqlServerAuthToken : IEquatable<SqlServerAuthToken>
    {
        public static SqlServerAuthToken DefaultIntegrated = new SqlServerAuthToken(String.Empty, String.Empty, SecurityModel.Integrated);
        public static SqlServerAuthToken DefaultUser = new SqlServerAuthToken("sa", String.Empty, SecurityModel.User);

        private readonly string username;
        private readonly string password;
        private readonly SecurityModel securityModel;

        /// <summary>
        /// Optional so payloads without this field still deserialize. It is recomputed in
        /// OnDeserializedMethod either way.
        /// </summary>
        [OptionalField]
        private int hashcode;

        /// <summary>
        /// Creates a new instance of the <see cref="SqlServerAuthToken"/> class.
        /// </summary>
        /// <param name="username">The login name.</param>
        /// <param name="password">The password.</param>
        /// <param name="securityModel">The authentication mode.  Integrated or User (i.e., SQL)</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="username"/> or <paramref name="password"/> is <c>null</c>.</exception>
        public SqlServerAuthToken(string username, string password, SecurityModel securityModel)
        {
            ArgumentHelper.AssertNotNull(username, "username");
            ArgumentHelper.AssertNotNull(password, "password");

            this.username = username;
            this.password = password;
            this.securityModel = securityModel;

            // Cached once. The fields it depends on are readonly, so the value stays valid.
            GenerateHashcode();
        }

        /// <summary>
        /// Initializes a new token for a SQL Server login; without a user name it stands for
        /// integrated (Windows) authentication.
        /// </summary>
        /// <param name="username">The login name.</param>
        /// <param name="password">The password.</param>
        public SqlServerAuthToken(string username, string password)
            : this(username, password, String.IsNullOrEmpty(username) ? SecurityModel.Integrated : SecurityModel.User)
        {
        }

        public string Username
        {
            get { return username; }
        }

        public string Password
        {
            get { return password; }
        }

        public SecurityModel SecurityModel
        {
            get { return securityModel; }
        }

        public override string ToString()
        {
            // Prints the password's hash code as 8 hex digits, never the password itself.
            return String.Format("SqlServerAuthToken [SecurityModel={0}, Username={1}, Password Hashcode={2:x8}]", securityModel, username, password != null ? password.GetHashCode() : 0);
        }

        public override bool Equals(Object obj)
        {
            if (!(obj is SqlServerAuthToken)) return false;

            return Equals((SqlServerAuthToken)obj);
        }

        public override int GetHashCode()
        {
            return hashcode;
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            GenerateHashcode();
        }

        #region IEquatable<SqlServerAuthToken> interface

        /// <summary>
        /// Usernames compare case-insensitively and passwords case-sensitively. SecurityModel is
        /// not compared, so tokens differing only in model are equal. The cached hashes are
        /// compared first as a quick reject.
        /// </summary>
        public bool Equals(SqlServerAuthToken other)
        {
            if (other == null)
                return false;

            return hashcode.Equals(other.hashcode)
                && String.Equals(username == null ? null : username.ToLower(), other.username == null ? null : other.username.ToLower())
                && String.Equals(password, other.password);
        }

        #endregion

        private void GenerateHashcode()
        {
            // The username is lower-cased here to match Equals, so tokens that are equal always
            // produce the same hash.
            hashcode = ArgumentHelper.GetHashCode(
                username != null ? username.ToLower() : String.Empty,
                password != null ? password : String.Empty);
        }

    }

   
}
