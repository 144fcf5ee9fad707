using System;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Immutable status message raised by an installer. Message is never null; Data may be null
    /// when the two-argument constructor is used.
    /// </summary>
    public sealed class InstallerEventArgs : EventArgs
    {
        private readonly string _message;
        private readonly bool _noAbort;
        private readonly object _data;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerEventArgs"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="noAbort">if set to <c>true</c> [no abort].</param>
        public InstallerEventArgs(string message, bool noAbort)
            : this(message, noAbort, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerEventArgs"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="noAbort">if set to <c>true</c> [no abort].</param>
        /// <param name="data">The data.</param>
        public InstallerEventArgs(string message, bool noAbort, object data)
        {
            // A null message is rejected here, so handlers can use Message without a null check.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            _message = message;
            _noAbort = noAbort;
            _data = data;
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Optional payload; null unless the three-argument constructor was given one.
        /// </summary>
        public object Data
        {
            get { return _data; }
        }

        public bool NoAbort
        {
            get { return _noAbort; }
        }
    }
}
