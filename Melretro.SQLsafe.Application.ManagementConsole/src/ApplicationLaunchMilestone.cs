namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
	/// Enumeration of some important milestones that have been passed during the process of launching SQLsafe Management Console.
	/// Use <see cref="ApplicationLaunchMilestone.Prelaunch"/> when it comes to cases when program termination occurs before it actually starts.
	/// </summary>
	public enum ApplicationLaunchMilestone
    {
        /// <summary>
        /// Indicates that the application hasn't performed any actions.
        /// </summary>
        Prelaunch = -1,
        /// <summary>
        /// Indicates that the main application window is opened and fully initialized.
        /// </summary>
        ApplicationStarted = 0,
        /// <summary>
        /// Indicates that all related user preferences are loaded.
        /// </summary>
        LoadedUserPreferences = 1,
        /// <summary>
        /// Indicates that an attempt to establish connection with the Management Service has been made.
        /// <remarks>No matter whether the connection is severed or not this milestone is passed.</remarks>
        /// </summary>
        ContactedManagementService = 2,
        /// <summary>
        /// Indicates that connection with repository is successfully established if <see cref="ApplicationLaunchMilestone.ContactedManagementService"/> is passed.
        /// </summary>
        VerifiedRepositoryConnection = 3,
        /// <summary>
        /// Indicates that the Home page data is loaded successfully.
        /// </summary>
        LoadedHomepageStatus = 4,
        /// <summary>
        /// Indicates that some of Management Service data (e.g <see cref="Melretro.SQLsafe.Shared.Service.Backup.ServerResources"/>) is loaded successfully.
        /// </summary>
        LoadedResources = 5,
        /// <summary>
        /// Indicates that the opening sequence is completed.
        /// </summary>
        FinishedLaunch = 6,
    }
}
