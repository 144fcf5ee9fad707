using System;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Asks a handler for another Windows identity. The current identity may be null, since the
    /// constructor does not check it. NewIdentity and Hostname stay null until a handler sets them.
    /// </summary>
    public class InstallerWindowsIdentityRequestEventArgs : EventArgs
    {
        private readonly WindowsIdentityToken _identity;
        private WindowsIdentityToken _newIdentity;
        private bool _cancel;
        private string _hostname;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerWindowsIdentityRequestEventArgs"/> class.
        /// </summary>
        /// <param name="identity">The identity.</param>
        public InstallerWindowsIdentityRequestEventArgs(WindowsIdentityToken identity)
        {
            _identity = identity;
            // Starts as false, so a handler that does nothing lets the operation go on.
            _cancel = false;
        }

        /// <summary>
        /// Gets the current identity.
        /// </summary>
        /// <value>The current identity.</value>
        public WindowsIdentityToken CurrentIdentity
        {
            get { return _identity; }
        }

        /// <summary>
        /// Gets or sets the new identity.
        /// </summary>
        /// <value>The new identity.</value>
        public WindowsIdentityToken NewIdentity
        {
            get { return _newIdentity; }
            set { _newIdentity = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to cancel.
        /// </summary>
        /// <value><c>true</c> if cancel; otherwise, <c>false</c>.</value>
        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }

        /// <summary>
        /// Gets or sets the hostname.
        /// </summary>
        /// <value>The hostname.</value>
        public string Hostname
        {
            get { return _hostname; }
            set { _hostname = value; }
        }
    }
}
