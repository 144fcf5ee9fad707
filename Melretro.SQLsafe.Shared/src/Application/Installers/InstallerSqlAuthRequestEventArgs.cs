using System;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Raised when a SQL login fails. A handler either sets NewAuthToken or sets Cancel; the
    /// original token stays readable through AuthToken for prefilling.
    /// </summary>
    public class InstallerSqlAuthRequestEventArgs : EventArgs
    {
        private readonly string _instanceName;
        private readonly SqlServerAuthToken _authToken;
        private SqlServerAuthToken _newAuthToken;
        private bool _cancel;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerSqlAuthRequestEventArgs"/> class.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="token">The token.</param>
        public InstallerSqlAuthRequestEventArgs(string instanceName, SqlServerAuthToken token)
        {
            // The instance name must be non-empty and the token non-null, so a handler can show
            // both without checks.
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(token, "token");

            _instanceName = instanceName;
            _authToken = token;
            // Stays null until a handler supplies a token; callers must not take a null here as a
            // reply.
            _newAuthToken = null;
            _cancel = false;
        }

        /// <summary>
        /// Gets the name of the instance.
        /// </summary>
        /// <value>The name of the instance.</value>
        public string InstanceName
        {
            get { return _instanceName; }
        }

        /// <summary>
        /// Gets the authentication token.
        /// </summary>
        /// <value>The auth token.</value>
        public SqlServerAuthToken AuthToken
        {
            get { return _authToken; }
        }

        /// <summary>
        /// Gets or sets the new auth token.
        /// </summary>
        /// <value>The new auth token.</value>
        public SqlServerAuthToken NewAuthToken
        {
            get { return _newAuthToken; }
            set
            {
                // Null cannot be assigned. A handler that has no token should set Cancel instead.
                ArgumentHelper.AssertNotNull(value, "NewAuthToken");
                _newAuthToken = value;
            }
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
    }
}
