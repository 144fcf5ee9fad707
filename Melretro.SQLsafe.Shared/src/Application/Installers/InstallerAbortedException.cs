using System;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Current installer state cannot complete an operation.
    /// </summary>
    public sealed class InstallerAbortedException : Exception
    {
        /// <summary>
        /// Set once in the constructor; callers read it to tell whether the installer finished its
        /// work before it stopped.
        /// </summary>
        private readonly bool _complete;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerAbortedException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="complete">True if the installer completed its work before being aborted.</param>
        public InstallerAbortedException(string message, bool complete) : base(message)
        {
            _complete = complete;
        }

        /// <summary>
        /// Gets whether the installer completed its assigned work before being aborted (ie. End message would have been printed, if applicable).
        /// </summary>
        /// <value><c>true</c> if completed; otherwise, <c>false</c>.</value>
        public bool Complete
        {
            get { return _complete; }
        }
    }
}
