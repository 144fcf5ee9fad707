namespace Melretro.SQLsafe.Shared {
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.ComponentModel;

    /// <summary>
    /// Impersonation using Windows accounts
    /// </summary>
    public class Impersonation : IDisposable{
        /// <summary>
        /// The logon type and provider passed to LogonUser: 2 requests an interactive logon, and 0
        /// the system default provider.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private volatile bool disposed = false;

        private WindowsImpersonationContext impersonationContext;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int LogonUser(string lpszUserName,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DuplicateToken(IntPtr hToken,
            int impersonationLevel,
            ref IntPtr hNewToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Initializes an instance of the Impersonation class.
        /// </summary>
        /// <param name="userName">Windows account username to impersonate.</param>
        /// <param name="domainName">Windows account domain name to impersonate.</param>
        /// <param name="password">Windows account password to impersonate.</param>
        public Impersonation(string userName, string domainName, string password) {
            // If this throws, the caller gets no instance to dispose, but the token handles are
            // still closed inside ImpersonateValidUser.
            ImpersonateValidUser(userName, domainName, password);
        }

        /// <summary>
        /// Ends the impersonation session.
        /// </summary>
        public void Close() {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// Explicitly implemented, so callers reach it through Close, a cast or a using block. The
        /// flag makes repeated calls do nothing. There is no finalizer, so the impersonation of the
        /// constructing thread lasts until this runs.
        /// </summary>
        void IDisposable.Dispose() {
            if (!disposed) {
                disposed = true;
                UndoImpersonation();
            }
        }

        /// <summary>
        /// Logs on as a windows user and performs the impersonation setup.
        /// </summary>
        /// <param name="userName">Windows account username to impersonate.</param>
        /// <param name="domain">Windows account domain name to impersonate.</param>
        /// <param name="password">Windows account password to impersonate.</param>
        /// <exception cref="System.ComponentModel.Win32Exception">An error occured while attempting to impersonate the context.</exception>
        private void ImpersonateValidUser(string userName, string domain, string password) {
            WindowsIdentity newId;
            IntPtr token = IntPtr.Zero;
            IntPtr tokenDuplicate = IntPtr.Zero;

            try {
                // Drops any impersonation already active on the thread, so the logon runs under
                // the process identity.
                if (RevertToSelf()) {
                    if (LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token) != 0) {
                        // Level 2 is SecurityImpersonation. The WindowsIdentity is built from this
                        // impersonation-level duplicate.
                        if (DuplicateToken(token, 2, ref tokenDuplicate) != 0) {
                            newId = new WindowsIdentity(tokenDuplicate);
                            impersonationContext = newId.Impersonate();
                        }
                        else {
                            // GetLastWin32Error is valid here because the imports set SetLastError
                            // and no other call intervenes.
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                    }
                    else {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally {
                // Runs whether or not an exception was thrown, so neither handle from LogonUser or
                // DuplicateToken stays open.
                if (token != IntPtr.Zero) {
                    CloseHandle(token);
                }
                if (tokenDuplicate != IntPtr.Zero) {
                    CloseHandle(tokenDuplicate);
                }
            }
        }

        /// <summary>
        /// Ends the impersonation context.
        /// </summary>
        private void UndoImpersonation() {
            if (impersonationContext != null) {
                impersonationContext.Undo();
            }
        }
    }
}
