namespace Melretro.SQLsafe.Application.ManagementConsole
{
    using Melretro.SQLsafe.Shared;
    using Melretro.SQLsafe.Shared.Application.Installers;

    /// <summary>
    /// Sql Auth Request event args on policy tasks.
    /// </summary>
    public class PolicyTaskSqlAuthRequestEventArgs : InstallerSqlAuthRequestEventArgs
    {
        private bool skip = false;

        /// <summary>
        /// Initializes a new instance of the PolicyTaskSqlAuthRequestEventArgs class.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="token">The token.</param>
        public PolicyTaskSqlAuthRequestEventArgs(string instanceName, SqlServerAuthToken token)
            : base(instanceName, token)
        {
            this.skip = false;
        }

        /// <summary>
        /// Get/Set whether the user asked to skip this instance.
        /// </summary>
        public bool Skip
        {
            get { return skip; }
            set { skip = value; }
        }
    }
}
