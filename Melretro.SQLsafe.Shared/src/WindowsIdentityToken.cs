/*
 * Keeps a Windows identity with an optional password held in a read-only SecureString, and on
 * request builds an AuthToken from the identity's name and the plain-text password.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace Melretro.SQLsafe.Shared
{
    public sealed class WindowsIdentityToken
    {
        private readonly WindowsIdentity identity;
        private readonly SecureString password;

        public WindowsIdentityToken(WindowsIdentity identity, string password)
        {
            this.identity = identity;
            // A null or empty password leaves the field null, so GetAuthToken then returns null.
            if (!String.IsNullOrEmpty(password))
            {
                this.password = new SecureString();
                foreach (Char c in password) { this.password.AppendChar(c); }
                this.password.MakeReadOnly();
            }
        }

        public WindowsIdentity Identity
        {
            get { return identity; }
        }

        public AuthToken GetAuthToken()
        {
            if (password != null)
            {
                // The password is copied to an unmanaged BSTR, which the finally block zeroes and
                // frees even if building the AuthToken throws.
                IntPtr passwordUnmanagedString = Marshal.SecureStringToBSTR(password);
                try
                {
                    string passwordString = Marshal.PtrToStringBSTR(passwordUnmanagedString);
                    return new AuthToken(identity.Name, passwordString);
                }
                finally
                {
                    Marshal.ZeroFreeBSTR(passwordUnmanagedString);
                }
            }

            return null;
        }
    }
}
