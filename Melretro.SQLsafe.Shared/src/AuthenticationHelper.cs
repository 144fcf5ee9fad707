using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Logs Windows users on, impersonates them and connects network shares with their
    /// credentials. Off Windows there is no logon API: a user cannot be logged on there, and share
    /// connections are left to the system.
    /// </summary>
    public static class AuthenticationHelper
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;
        private const int RESOURCETYPE_DISK = 1;
        private const int ERROR_ALREADY_ASSIGNED = 85;
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// The identity of the given user (logged on interactively), or the process identity when
        /// no user name is given.
        /// </summary>
        public static WindowsIdentity GetCurrentIdentity(string username, string password)
        {
            if (string.IsNullOrEmpty(username))
            {
                return WindowsIdentity.GetCurrent();
            }
            return LogonUser(username, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT);
        }

        /// <summary>
        /// Impersonates the user. For a UNC path the logon only supplies network credentials, so
        /// local access keeps the caller's rights. Returns null when no user is given; pass the
        /// result to <see cref="UndoImpersonation"/>.
        /// </summary>
        public static WindowsImpersonationContext ImpersonateRemoteUser(string username, string password, bool isUncPath)
        {
            if (string.IsNullOrEmpty(username))
            {
                return null;
            }
            WindowsIdentity identity = isUncPath
                                           ? LogonUser(username, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50)
                                           : LogonUser(username, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT);
            return identity.Impersonate();
        }

        /// <summary>Reverts an impersonation and clears the reference; null is ignored.</summary>
        public static void UndoImpersonation(ref WindowsImpersonationContext context)
        {
            if (context != null)
            {
                try
                {
                    context.Undo();
                }
                finally
                {
                    context.Dispose();
                    context = null;
                }
            }
        }

        /// <summary>
        /// Connects the share a UNC path lies on with the given credentials, so later file access
        /// to it succeeds. Does nothing for local paths, without a user name, or off Windows. A
        /// share already connected is accepted.
        /// </summary>
        public static void InitWNet(string path, string username, string password)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(username) || !IsWindows || !path.StartsWith(@"\\"))
            {
                return;
            }

            string share = GetShareRoot(path);
            if (share == null)
            {
                return;
            }

            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = RESOURCETYPE_DISK;
            resource.lpRemoteName = share;

            int result = WNetAddConnection2(ref resource, password, username, 0);
            if (result != 0 && result != ERROR_ALREADY_ASSIGNED && result != ERROR_SESSION_CREDENTIAL_CONFLICT)
            {
                Logger.Debug(string.Format("WNetAddConnection2 to {0} failed: {1}", share, new Win32Exception(result).Message));
            }
        }

        /// <summary>"\\server\share" of a UNC path, or null when it has no share part.</summary>
        private static string GetShareRoot(string path)
        {
            string[] parts = path.Substring(2).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return null;
            }
            return @"\\" + parts[0] + @"\" + parts[1];
        }

        private static WindowsIdentity LogonUser(string username, string password, int logonType, int provider)
        {
            if (!IsWindows)
            {
                throw new SQLsafeException(string.Format("Could not log on user {0}: Windows logon is not available on this platform.", username));
            }
            string domain = null;
            string user = username;
            int separator = username.IndexOf('\\');
            if (separator >= 0)
            {
                domain = username.Substring(0, separator);
                user = username.Substring(separator + 1);
            }
            else if (username.IndexOf('@') < 0)
            {
                domain = ".";
            }

            IntPtr token;
            if (!LogonUser(user, domain, password ?? string.Empty, logonType, provider, out token))
            {
                int error = Marshal.GetLastWin32Error();
                throw new SQLsafeException(string.Format("Could not log on user {0}. {1}", username, new Win32Exception(error).Message));
            }
            try
            {
                return new WindowsIdentity(token);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LogonUserW")]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection2W")]
        private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);
    }
}
