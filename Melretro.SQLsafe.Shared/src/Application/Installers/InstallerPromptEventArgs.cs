using System;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Asks a handler to answer a prompt. The handler overwrites DialogResult with its answer; the
    /// value passed in stands until it does.
    /// </summary>
    public class InstallerPromptEventArgs : EventArgs
    {
        private readonly string _message;
        private DialogResult _dialogResult;
        /// <summary>
        /// Defaults to false, so the cancel option is hidden unless a handler or caller sets it.
        /// </summary>
        private bool _showCancel;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerPromptEventArgs"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="dialogResult">The dialog result.</param>
        public InstallerPromptEventArgs(string message, DialogResult dialogResult)
        {
            // A null message is rejected so that a dialog always has text to show.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            _message = message;
            _dialogResult = dialogResult;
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
        /// Gets or sets the dialog result.
        /// </summary>
        /// <value>The dialog result.</value>
        public DialogResult DialogResult
        {
            get { return _dialogResult; }
            set { _dialogResult = value; }
        }

        /// <summary>
        /// Gets or sets whether the cancel option should be shown
        /// </summary>
        public bool ShowCancel
        {
            get { return _showCancel; }
            set { _showCancel = value; }
        }
    }
}
