namespace Melretro.SQLsafe.Application.ManagementConsole
{
    using System;
    using System.Collections.Generic;

    using Melretro.SQLsafe.Shared;

    /// <summary>
    /// Use this class to pass in and out parameters of the tasks.
    /// </summary>
    public class PolicyTaskSettings
    {
        private readonly IPolicyModel model = null;
        /// <summary>
        /// Both maps are keyed by SQL Server name with the default case-sensitive comparer, so
        /// names that differ only in case get separate entries.
        /// </summary>
        private readonly Dictionary<string, PolicyTaskAuthType> taskAuthorizations;
        private readonly Dictionary<string, SqlServerAuthToken> authTokens;

        /// <summary>
        /// Last error encountered during a task.
        /// </summary>
        public string lastErrorMessage = null;

        private bool authorizationsInitialized = false;
        private bool abort = false;

        /// <summary>
        /// Initializes a new instance of the PolicyTaskSettings class.
        /// </summary>
        /// <param name="model">The policy model.</param>
        public PolicyTaskSettings(IPolicyModel model)
        {
            this.model = model;
            this.taskAuthorizations = new Dictionary<string, PolicyTaskAuthType>();
            this.authTokens = new Dictionary<string, SqlServerAuthToken>();
        }

        #region Public Properties
        /// <summary>
        /// Gets a value that determines whether any tasks created errors.
        /// </summary>
        public bool ErrorsHaveOccurred
        {
            // An empty message counts as no error, so a task must set a non-empty message to
            // report a failure.
            get { return !String.IsNullOrEmpty(lastErrorMessage); }
        }

        /// <summary>
        /// Gets and sets the last error message.
        /// </summary>
        public string LastErrorMessage
        {
            get { return lastErrorMessage; }
            set { lastErrorMessage = value;}
        }

        /// <summary>
        /// Gets the policy model.
        /// </summary>
        public IPolicyModel Model
        {
            get { return model; }
        }

        /// <summary>
        /// Gets and sets a value that determines whether authorizations have been initialized.
        /// </summary>
        public bool AuthorizationsInitialized
        {
            get { return authorizationsInitialized; }
            set { authorizationsInitialized = value; }
        }

        /// <summary>
        /// Gets and sets a value that determines whether to abort a task.
        /// </summary>
        public bool Abort
        {
            get { return abort; }
            set { abort = value; }
        }
        #endregion

        #region Sql Server Authorization Tasks
        /// <summary>
        /// Set the sql server task authorization.
        /// </summary>
        /// <param name="sqlServerName">The sql server name.</param>
        /// <param name="taskAuthorization">The task authorization.</param>
        public void SetSqlServerTaskAuthorization(string sqlServerName, PolicyTaskAuthType taskAuthorization)
        {
            if (!taskAuthorizations.ContainsKey(sqlServerName))
                taskAuthorizations.Add(sqlServerName, taskAuthorization);
            else
                taskAuthorizations[sqlServerName] = taskAuthorization;
        }

        /// <summary>
        /// Gets the sql server task authorization.
        /// </summary>
        /// <param name="sqlServerName">The sql server name.</param>
        /// <returns>A value that represents the result of the operation.</returns>
        public PolicyTaskAuthType GetSqlServerTaskAuthorization(string sqlServerName)
        {
            // Asking about an unknown server records and returns Authorized, so every server is
            // authorized until a task says otherwise.
            if (!taskAuthorizations.ContainsKey(sqlServerName))
                SetSqlServerTaskAuthorization(sqlServerName, PolicyTaskAuthType.Authorized);

            return taskAuthorizations[sqlServerName];
        }

        /// <summary>
        /// Sets the Sql server auth token.
        /// </summary>
        /// <param name="sqlServerName">The sql server name.</param>
        /// <param name="authToken">The auth token.</param>
        public void SetSqlServerAuthToken(string sqlServerName, SqlServerAuthToken authToken)
        {
            if (!authTokens.ContainsKey(sqlServerName))
                authTokens.Add(sqlServerName, authToken);
            else
                authTokens[sqlServerName] = authToken;
        }

        /// <summary>
        /// Gets the sql server auth token.
        /// </summary>
        /// <param name="sqlServerName">Name of the SQL server.</param>
        /// <returns>A value that represents the result of the operation.</returns>
        public SqlServerAuthToken GetSqlServerAuthToken(string sqlServerName)
        {
            // Returns null for an unknown server instead of throwing.
            if (!authTokens.ContainsKey(sqlServerName))
                return null;

            return authTokens[sqlServerName];
        }

        #endregion
    }
}
