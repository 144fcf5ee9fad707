using System;
using System.Net;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A Windows user name and password. A user name may carry its domain as "DOMAIN\user".
    /// Converts to and from <see cref="NetworkCredential"/>.
    /// </summary>
    [Serializable]
    public sealed class AuthToken : IEquatable<AuthToken>
    {
        private readonly string username;
        private readonly string password;

        public AuthToken(string username, string password)
        {
            // Null becomes empty here, so Username, the split in ToNetworkCredential and
            // GetHashCode never see null.
            this.username = username ?? string.Empty;
            this.password = password ?? string.Empty;
        }

        public string Username
        {
            get { return username; }
        }

        public string Password
        {
            get { return password; }
        }

        public NetworkCredential ToNetworkCredential()
        {
            // Only the first backslash splits the name: "A\b\c" gives domain "A" and user "b\c".
            int separator = username.IndexOf('\\');
            if (separator >= 0)
            {
                return new NetworkCredential(username.Substring(separator + 1), password, username.Substring(0, separator));
            }
            return new NetworkCredential(username, password);
        }

        public static AuthToken FromNetworkCredential(NetworkCredential credential)
        {
            if (credential == null)
            {
                return null;
            }
            string name = string.IsNullOrEmpty(credential.Domain)
                              ? credential.UserName
                              : credential.Domain + "\\" + credential.UserName;
            return new AuthToken(name, credential.Password);
        }

        public static implicit operator AuthToken(NetworkCredential credential)
        {
            return FromNetworkCredential(credential);
        }

        public static implicit operator NetworkCredential(AuthToken token)
        {
            // A null token converts to null instead of throwing, matching FromNetworkCredential's
            // null return.
            return token == null ? null : token.ToNetworkCredential();
        }

        /// <summary>User names compare without case, passwords exactly.</summary>
        public bool Equals(AuthToken other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            return string.Equals(username, other.username, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(password, other.password, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AuthToken);
        }

        public override int GetHashCode()
        {
            // The name is lowercased because Equals compares names ignoring case, so equal tokens
            // get the same hash.
            return ArgumentHelper.GetHashCode(username.ToLowerInvariant(), password);
        }

        public override string ToString()
        {
            // The password is left out of this text.
            return string.Format("AuthToken [Username={0}]", username);
        }
    }
}
