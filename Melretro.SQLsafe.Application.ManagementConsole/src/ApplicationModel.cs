using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Management;
using Microsoft.Win32;
using Indispensable.Collections;
using Indispensable.Threading;
using System.Threading;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared.Service.Backup;


namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Represents the data model for the SQLsafe management console application.
    /// </summary>
    public sealed class ApplicationModel
    {
        /// <summary>
        /// The exact name of the user preferences file inside the user's profile.
        /// </summary>
        public const string UserPreferencesFilename = "ManagementConsole.xml";

        private Form mainForm;
        private ApplicationLaunchMilestone applicationLaunchMilestone;
        private readonly EnumerateSqlServerInstancesCommand getInstancesCommand;
        private readonly Synchronized<RepositoryConnectionStatus> repositoryConnectionStatus;
        private readonly Sync<ApplicationMode> applicationMode;
        private readonly Sync<Dictionary<ApplicationMode, List<RegistrationModelNode>>> applicationModeSelection;
        private readonly Synchronized<string[]> knownSqlServerInstances;
        private readonly OperationStatusModel statusModel;
        private readonly UserPreferencesManager userPreferencesManager;
        private readonly RegistrationModelManager registrationModelManager;
        private readonly TodayStatusModel todayStatusModel;
        private readonly PolicyStatusModel policyStatusModel;
        private readonly object policyLoaderLock = new object();
        private readonly ManagementServiceStatusManager managementServiceStatusManager;
        private RegisteredToolList registeredTools;
        private RegisteredTool sqlvdbTool = null;
        private bool sqlvdbAvailable = false;
        private volatile bool autofixJobs;
        private readonly ReentrantWorker<bool> policyLoader;
        private readonly ReentrantWorker<bool> globalRefresher;
        private readonly ReentrantWorker<bool> policyRefresher;

        /// <summary>
        /// The singleton is created eagerly by the static initializer. The constructor must not
        /// read Instance, because the field is still null while it runs.
        /// </summary>
        private static readonly ApplicationModel instance = new ApplicationModel();

        private ApplicationModel()
        {
            applicationLaunchMilestone = ApplicationLaunchMilestone.Prelaunch;
            applicationMode = new Sync<ApplicationMode>(ApplicationMode.Servers);
            applicationModeSelection = new Sync<Dictionary<ApplicationMode, List<RegistrationModelNode>>>(new Dictionary<ApplicationMode, List<RegistrationModelNode>>());
            statusModel = new OperationStatusModel();
            todayStatusModel = new TodayStatusModel();
            policyStatusModel = new PolicyStatusModel();
            getInstancesCommand = new EnumerateSqlServerInstancesCommand();
            getInstancesCommand.StateChanged += GetInstancesCommand_StateChanged;
            userPreferencesManager = new UserPreferencesManager(new UserPreferences());
            registrationModelManager = new RegistrationModelManager(new RegistrationModel());
            managementServiceStatusManager = new ManagementServiceStatusManager();
            knownSqlServerInstances = new Synchronized<string[]>(new string[] { });
            repositoryConnectionStatus = new Synchronized<RepositoryConnectionStatus>(RepositoryConnectionStatus.Unknown);
            // This runs before InitializeApplication fills the selection map. At this point the
            // Servers mode has no entry, so the setter creates a one-element list holding
            // SQLsafeToday.
            SelectedRegistrationNode = registrationModelManager.RegistrationModel.SQLsafeToday;
            // The constructor only sets up the three workers; nothing runs until DoWork is called.
            // The TimeSpan argument is passed as five seconds to each worker.
            policyLoader = new ReentrantWorker<bool>("PolicyLoader",
                TimeSpan.FromSeconds(5),
                (autofix) =>
                {
                    Logger.Debug("Refresh Policy START");
                    PolicyRegistrationHelper.UpdatePolicyGroupNodes();
                    // The autofix flag is passed only through here. LoadPolicies(autofixJobs) is
                    // called once at startup, and ReloadPolicies always passes false.
                    PolicyRegistrationHelper.UpdatePolicyJobStatusAsync(autofix);
                    Logger.Debug("Refresh Policy COMPLETE");
                });

            globalRefresher = new ReentrantWorker<bool>("GlobalRefresher",
                 TimeSpan.FromSeconds(5),
                (unused) =>
                {
                    // The steps run in this order: instance groups, then a policy reload, then
                    // listeners are told. GlobalRefresh handlers therefore run after both reloads
                    // have been queued.
                    RegistrationHelper.RefreshInstanceGroupNodeAsync(RegistrationModel.InstanceGroup);
                    ReloadPolicies();
                    GlobalRefresh.Raise(this, EventArgs.Empty);
                });

            policyRefresher = new ReentrantWorker<bool>("PolicyRefresher",
                 TimeSpan.FromSeconds(5),
                (unused) =>
                {
                    PolicyRegistrationHelper.RefreshPolicyStatus();
                });
        }

        /// <summary>
        /// Gets a boolean value indicating that the model should save the registration model.
        /// </summary>
        public bool PersistRegistrationModel
        {
            // This property inverts SuspendSave. Setting it true also triggers an immediate save,
            // as SuspendSave(false) does.
            get { return !registrationModelManager.SuspendSave; }
            set { registrationModelManager.SuspendSave = !value; }
        }

        /// <summary>
        /// Gets the singleton application model.
        /// </summary>
        public static ApplicationModel Instance
        {
            [DebuggerStepThrough]
            get { return instance; }
        }

        /// <summary>
        /// Gets or sets the main form for the SQLsafe management console application.
        /// </summary>
        public Form MainForm
        {
            get { return mainForm; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "MainForm");
                // MainForm can be set only once. A second assignment throws, and a null assignment
                // is rejected first.
                if (mainForm != null)
                {
                    throw new InvalidOperationException("MainForm can only be assigned once.");
                }
                mainForm = value;
            }
        }

        /// <summary>
        /// Gets or sets the application launch milestone.
        /// </summary>
        public ApplicationLaunchMilestone ApplicationLaunchMilestone
        {
            get { return applicationLaunchMilestone; }
            set
            {
                // Setting the same milestone again does not raise
                // ApplicationLaunchMilestoneChanged.
                if (value != applicationLaunchMilestone)
                {
                    applicationLaunchMilestone = value;
                    ApplicationLaunchMilestoneChanged.Raise(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets the active application mode.
        /// </summary>
        /// <value>The application mode.</value>
        public ApplicationMode ApplicationMode
        {
            get
            {
                return applicationMode.SyncValue;
            }

            set
            {
                // The event is raised while applicationMode's lock is held. A handler that reads
                // ApplicationMode or SyncValue on another thread will wait until the handler
                // returns.
                lock (applicationMode.SyncRoot)
                {
                    if (applicationMode.Value == value)
                        return;
                    applicationMode.Value = value;
                    ApplicationModeChanged.Raise(this, new ApplicationModeChangedEventArgs(value));
                }
            }
        }

        /// <summary>
        /// Gets the operation status data model component.
        /// </summary>
        /// <value>The status model.</value>
        public OperationStatusModel StatusModel
        {
            get { return statusModel; }
        }

        /// <summary>
        /// Gets the today status data model component.
        /// </summary>
        /// <value>The today status model.</value>
        public TodayStatusModel TodayStatusModel
        {
            get { return todayStatusModel; }
        }

        /// <summary>
        /// Gets the policy status data model component.
        /// </summary>
        /// <value>The Policy status model.</value>
        public PolicyStatusModel PolicyStatusModel
        {
            get { return policyStatusModel; }
        }

        /// <summary>
        /// Gets the user's personal management console preferences.
        /// </summary>
        public UserPreferences UserPreferences
        {
            get { return userPreferencesManager.UserPreferences; }
        }

        /// <summary>
        /// Gets the sql server registration model.
        /// </summary>
        public RegistrationModel RegistrationModel
        {
            get { return registrationModelManager.RegistrationModel; }
        }

        /// <summary>
        /// Gets a property indicating whether SQLvdb is available or not
        /// </summary>
        public bool SQLvdbAvailable
        {
            get { return this.sqlvdbAvailable; }
        }

        /// <summary>
        /// Gets the list of registered tools and their paths
        /// </summary>
        public RegisteredToolList RegisteredTools
        {
            get { return this.registeredTools; }
        }

        /// <summary>
        /// Gets the registered SQLvdb tool
        /// </summary>
        public RegisteredTool SQLvdbTool
        {
            get { return this.sqlvdbTool; }
        }



        /// <summary>
        /// Gets or sets the list of know sql server instances.
        /// </summary>
        public string[] KnownSqlServerInstances
        {
            get { return knownSqlServerInstances.Value; }
            set { knownSqlServerInstances.Value = value; }
        }

        /// <summary>
        /// Gets or sets the currently selected registration node.
        /// </summary>
        public RegistrationModelNode SelectedRegistrationNode
        {
            get
            {
                lock (applicationModeSelection.SyncRoot)
                {
                    List<RegistrationModelNode> nodeSet;
                    // Only the first node of the current mode's set is returned. With no entry, or
                    // an empty set, the result is null.
                    return applicationModeSelection.Value.TryGetValue(applicationMode.SyncValue, out nodeSet) ? nodeSet.Count > 0 ? nodeSet[0] : null : null;
                }
            }
            set
            {
                lock (applicationModeSelection.SyncRoot)
                {
                    ApplicationMode mode = applicationMode.SyncValue;
                    List<RegistrationModelNode> nodeSet;
                    if (!applicationModeSelection.Value.TryGetValue(mode, out nodeSet))
                    {
                        if (value == null)
                        {
                            return;
                        }
                        nodeSet = new List<RegistrationModelNode>(1);
                        applicationModeSelection.Value.Add(mode, nodeSet);
                    }
                    else
                    {
                        // Setting the same single node again returns before the event fires, so
                        // re-selecting the current node does not notify listeners.
                        if (nodeSet.Count == 1 && ReferenceEquals(nodeSet[0], value))
                        {
                            return;
                        }
                        // The existing list instance is cleared and reused rather than replaced.
                        // Anyone holding the list from an earlier event argument sees the new
                        // contents.
                        nodeSet.Clear();
                    }
                    // When an entry already exists, null is added as an element here. After that,
                    // the getter returns null and SelectedRegistrationNodes holds one null item.
                    nodeSet.Add(value);
                    if (SelectedRegistrationNodeChanged != null)
                        SelectedRegistrationNodeChanged(this, new RegistrationModelSelectionChangedEventArgs(mode, nodeSet));
                }
            }
        }

        /// <summary>
        /// Gets or sets the currently selected registration nodes.
        /// </summary>
        public IList<RegistrationModelNode> SelectedRegistrationNodes
        {
            get
            {
                lock (applicationModeSelection.SyncRoot)
                {
                    List<RegistrationModelNode> nodeSet;
                    // A copy is returned, so callers cannot change the stored selection through
                    // it.
                    return applicationModeSelection.Value.TryGetValue(applicationMode.SyncValue, out nodeSet) ? nodeSet.ToArray() : new RegistrationModelNode[] { };
                }
            }
            set
            {
                lock (applicationModeSelection.SyncRoot)
                {
                    ApplicationMode mode = applicationMode.SyncValue;
                    List<RegistrationModelNode> nodeSet;
                    if (!applicationModeSelection.Value.TryGetValue(mode, out nodeSet))
                    {
                        // A null or empty value with no existing entry is a no-op and raises no
                        // event. With an existing entry, the list is cleared and AddRange receives
                        // the value.
                        if (value == null || value.Count == 0)
                        {
                            return;
                        }
                        nodeSet = new List<RegistrationModelNode>(value);
                        applicationModeSelection.Value.Add(mode, nodeSet);
                    }
                    else
                    {
                        nodeSet.Clear();
                        nodeSet.AddRange(value);
                    }
                    // Unlike the single-node setter, this one raises the event even when the new
                    // set equals the old one.
                    if (SelectedRegistrationNodeChanged != null)
                        SelectedRegistrationNodeChanged(this, new RegistrationModelSelectionChangedEventArgs(mode, nodeSet));
                }
            }
        }

        /// <summary>
        /// Gets the application's settings directory.
        /// </summary>
        /// <remarks>This directory is the parent directory of the SQLsafe private storage folder.</remarks>
        public static DirectoryInfo ApplicationSettingsDirectory
        {
            get
            {
                return new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Melretro\SQLsafe"));
            }
        }

        /// <summary>
        /// Gets the management service status manager component.
        /// </summary>
        public ManagementServiceStatusManager ManagementService
        {
            get { return managementServiceStatusManager; }
        }

        /// <summary>
        /// Raised when the value of the ApplicationLaunchMilestone property changes.
        /// </summary>
        public event EventHandler<EventArgs> ApplicationLaunchMilestoneChanged;

        /// <summary>
        /// Raised when the value of the ApplicationMode property changes.
        /// </summary>
        public event EventHandler<ApplicationModeChangedEventArgs> ApplicationModeChanged;

        /// <summary>
        /// Raised when the value of the SelectedRegistrationNode property changes.
        /// </summary>
        public event EventHandler<RegistrationModelSelectionChangedEventArgs> SelectedRegistrationNodeChanged;

        public event EventHandler<EventArgs> ApplicationInitializationComplete;

        public event EventHandler<EventArgs> GlobalRefresh;

        /// <summary>
        /// Initializes the SQLsafe management console application.
        /// </summary>
        public void InitializeApplication()
        {
            // Set up the selected nodes list based on the registration model.
            applicationModeSelection.Value[ApplicationMode.Servers] = new List<RegistrationModelNode>();
            // These replace whatever the constructor set. Servers starts on SQLsafeToday and
            // Policies starts on BackupPolicyGroup.
            applicationModeSelection.Value[ApplicationMode.Servers].Add(registrationModelManager.RegistrationModel.SQLsafeToday);
            applicationModeSelection.Value[ApplicationMode.Policies] = new List<RegistrationModelNode>();
            applicationModeSelection.Value[ApplicationMode.Policies].Add(registrationModelManager.RegistrationModel.BackupPolicyGroup);

            SetLaunchMilestone(ApplicationLaunchMilestone.ApplicationStarted);

            // Initialize remoting.
            Logger.Debug("InitializeApplication: Calling InitializeRemoting().");
            // Remoting is registered before any service call. Initialize and ContactRepository
            // below depend on these channels.
            InitializeRemoting();

            // Load the user's personal preferences.
            Logger.Debug("InitializeApplication: Loading preferences.");
            // The preferences are loaded before the Changed handler is attached, so values read
            // from the file do not trigger ContactRepository. Load may also query the management
            // service to fill in the repository connection.
            userPreferencesManager.Load(new FileInfo(Path.Combine(ApplicationSettingsDirectory.FullName, UserPreferencesFilename)));
            userPreferencesManager.UserPreferences.GetRepositoryConnectionInfoSetting().Changed += RepositoryConnectionInfo_Changed;

            try
            {
                // Load the registration model.
                Logger.Debug("InitializeApplication: Loading registration model.");
                // A failed registration load is logged and startup continues with whatever the
                // model holds.
                registrationModelManager.Load();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load the registration model. Reason: " + ex.Message, ex);
            }

            try
            {
                registeredTools = ToolFinder.GetRegisteredTools(@"SOFTWARE\Melretro\RegisteredProducts\");
                foreach (var tool in registeredTools)
                {
                    // When more than one product ends with "SQLvdb", the last one in registry
                    // order wins.
                    if (tool.Product.EndsWith("SQLvdb"))
                    {
                        sqlvdbTool = tool;
                        sqlvdbAvailable = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load the Melretro registered products. Reason: " + ex.Message, ex);
            }

            // wire up the network name resolver
            SqlServerHelper.NetworkNameResolver = Instance.RegistrationModel.ResolveNetworkName;

            SetLaunchMilestone(ApplicationLaunchMilestone.LoadedUserPreferences);

            // Finish starting up the data models.
            managementServiceStatusManager.Initialize();

            SetLaunchMilestone(ApplicationLaunchMilestone.ContactedManagementService);

            Logger.Debug("InitializeApplication: Calling StartRepositoryPoller().");
            ContactRepository();

            // These milestones are set in sequence without waiting. ContactRepository only kicks
            // the connection manager and does not confirm that the repository is reachable.
            SetLaunchMilestone(ApplicationLaunchMilestone.VerifiedRepositoryConnection);
            SetLaunchMilestone(ApplicationLaunchMilestone.LoadedHomepageStatus);

            SetLaunchMilestone(ApplicationLaunchMilestone.LoadedResources);
            SetLaunchMilestone(ApplicationLaunchMilestone.FinishedLaunch);

            Logger.Debug("InitializeApplication: Calling LoadKnownSqlServers().");
            LoadKnownSqlServers();

            // The autofix flag must be read before LoadPolicies so that the first policy load can
            // use it.
            LoadAutoFixSetting();

            LoadPolicies(autofixJobs);

            Logger.Debug("InitializeApplication: Completed.");
        }


        public void OnApplicationInitializationComplete()
        {
            if (ApplicationInitializationComplete != null)
            {
                ApplicationInitializationComplete(this, EventArgs.Empty);
            }
        }

        public void OnGlobalRefresh()
        {
            globalRefresher.DoWork(true);
        }

        private void ContactRepository()
        {
            RepositoryConnectionManager.Kick();
        }

        public void ReloadPolicies()
        {
            LoadPolicies(false);
        }

        public void RefreshPolicies()
        {
            policyRefresher.DoWork(true);
        }


        public bool DoesOperationStatusExist()
        {
            object count = null;
            int countValue;
            bool executed = RepositoryConnectionManager.TryExecScalarSP("mc_GetActionsCount", out count);
            
            // If the call fails, returns null, or returns a non-integer, the result is false. Only
            // a count above zero returns true.
            if (executed && count != null && int.TryParse(count.ToString(), out countValue))
            {
                return (countValue > 0);
            }
            else
            {
                return false;   // if we can't tell just default to false, won't show in the popup menu which is safer
            }
        }

        private void SetLaunchMilestone(ApplicationLaunchMilestone milestone)
        {
            ApplicationLaunchMilestone = milestone;
        }

        private static void InitializeRemoting()
        {
            try
            {
                // This is needed for queries
                Logger.Debug("InitializeRemoting: Registering the backup service client remoting channel.");
                BackupServiceHelper.RegisterClientRemotingChannel();
                Logger.Debug("InitializeRemoting: Registering the management service client remoting channel.");
                ManagementServiceHelper.RegisterClientRemotingChannel();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to initialize remoting channels.", ex);
            }
        }

        private void LoadAutoFixSetting()
        {
            try
            {
                bool ret = SharedDataHelper.GetBoolean("autofix_jobs");
                if (ret == true)
                {
                    autofixJobs = true;
                    // The stored flag is deleted once it has been read, so the autofix request
                    // applies to a single startup only.
                    SharedDataHelper.DeleteData("autofix_jobs");
                }
            }
            catch (Exception ex)
            {
                Logger.WarnFormat("An error occured while determining if policy jobs should be automatically updated.\n\n{0}", ex);
            }
        }

        private void LoadKnownSqlServers()
        {
            try
            {
                getInstancesCommand.ExecuteAsync();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load known sql server instances." + "  Reason: " + ExceptionHelper.GetAllMessages(ex), ex);
            }
        }

        /// <summary>
        /// Shuts down the SQLsafe management console application.
        /// </summary>
        /// <remarks>Saves the user's application preferences, etc., then closes.</remarks>
        public void Shutdown()
        {
            // The preferences are saved before the remoting channels and the logger are shut down.
            userPreferencesManager.Save();
            BackupServiceHelper.UnregisterClientRemotingChannel();
            ManagementServiceHelper.UnregisterClientRemotingChannel();
            Logger.Close();
        }

        private void LoadPolicies(bool autofix)
        {
            policyLoader.DoWork(autofix);
        }

        private void GetInstancesCommand_StateChanged(object sender, CommandStateChangedEventArgs e)
        {
            if (e.State.Category == CommandStateCategory.CompleteSuccess)
            {
                // The instances array is cloned so later changes inside the command do not alter
                // the published list.
                KnownSqlServerInstances = (string[])getInstancesCommand.Instances.Clone();
            }
            else if (e.State.Category == CommandStateCategory.CompleteError)
            {
                Logger.Error("Failed to load SQL Server instances.  Reason : " + e.State.Message);
            }
        }

        private void RepositoryConnectionInfo_Changed(object sender, SettingChangedEventArgs e)
        {
            ContactRepository();
        }

        /// <summary>
        /// Provides a list of tools that are registered to run as part of the SQL safe suite
        /// </summary>
        public class ToolFinder
        {
            /// <summary>
            /// Looks for the list of registered Melretro tools (example would be SQLvdb) that have been registered with
            /// the Melretro suite.
            /// </summary>
            /// <param name="containerKeyName">The name of the registry key containing a list of products that are registered</param>
            /// <returns>
            /// A list of <see cref="RegisteredTool"/>RegisteredTools represents the set of tools that have been
            /// registered with the suite.
            /// </returns>
            public static RegisteredToolList GetRegisteredTools(string containerKeyName)
            {
                // A null key name or a missing registry key yields an empty list instead of
                // throwing.
                if (containerKeyName == null)
                {
                    return new RegisteredToolList();
                }

                using (RegistryKey containerKey = Registry.LocalMachine.OpenSubKey(containerKeyName, false))
                {
                    if (containerKey == null)
                    {
                        return new RegisteredToolList();
                    }

                    return GetRegisteredTools(containerKey);
                }
            }

            /// <summary>
            /// Looks for the list of registered Melretro tools (example would be SQLvdb) that have been registered with
            /// the Melretro suite.
            /// </summary>
            /// <param name="containerKey">The registry key containing a list of products that are registered</param>
            /// <returns>
            /// A list of <see cref="RegisteredTool"/>RegisteredTools represents the set of tools that have been
            /// registered with the suite.
            /// </returns>
            public static RegisteredToolList GetRegisteredTools(RegistryKey containerKey)
            {
                RegisteredToolList tools = new RegisteredToolList();

                if (containerKey == null)
                {
                    return tools;
                }


                string[] subKeyNames = containerKey.GetSubKeyNames();

                foreach (string subKeyName in subKeyNames)
                {
                    // OpenSubKey can return null if the subkey disappears or cannot be opened. In
                    // that case GetValue throws, and the finally block only guards the Close call.
                    RegistryKey productKey = containerKey.OpenSubKey(subKeyName, false);

                    try
                    {
                        string productName = null;
                        string productPath = null;

                        object value = productKey.GetValue("ProductName");
                        if (value is string)
                        {
                            productName = (string)value;
                        }


                        value = productKey.GetValue("ProductPath");
                        if (value is string)
                        {
                            productPath = (string)value;
                        }

                        // if we got both values and its not the management console registered we can add the RegisteredTool
                        if (productName != null && productPath != null && !productKey.Name.EndsWith("SQLsafe"))
                        {
                            tools.Add(new RegisteredTool(productKey.Name, productName, productPath));
                        }
                    }
                    finally
                    {
                        if (productKey != null)
                        {
                            productKey.Close();
                        }
                    }
                }

                return tools;
            }
        }

        /// <summary>
        /// A small class for keeping track of registered tools
        /// </summary>
        public class RegisteredToolList : List<RegisteredTool>
        {
            // No specialization
        }

        /// <summary>
        /// A small class for keeping track of registered tools
        /// </summary>
        public class RegisteredTool
        {
            string _product;
            string _name;
            string _path;

            public RegisteredTool(string product, string name, string path)
            {
                _product = product;
                _name = name;
                _path = path;
            }

            /// <summary>
            /// Gets/sets the product ie "SQLvdb"
            /// </summary>
            public string Product
            {
                get { return _product; }
                set { _product = value; }
            }

            /// <summary>
            /// Gets/sets the name of the product ie "SQLvdb Test Data Builder"
            /// </summary>
            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            /// <summary>
            /// Gets/sets the path of the executable
            /// </summary>
            public string Path
            {
                get { return _path; }
                set { _path = value; }
            }

            /// <summary>
            /// Gets whether or not this is a valid tool
            /// </summary>
            public bool IsValid
            {
                get
                {
                    if (_name == null || _name.Trim().Length == 0)
                    {
                        return false;
                    }

                    // A tool is valid only if it has a non-blank name and an executable path that
                    // exists right now. This is checked again on every Launch.
                    if (_path == null || !File.Exists(_path))
                    {
                        return false;
                    }

                    return true;
                }

            }

            /// <summary>
            /// Launches the tool if and only if it is valid, otherwise throws an ex
            /// </summary>
            public void Launch()
            {
                if (IsValid)
                {
                    ProcessStartInfo p = new ProcessStartInfo(_path);
                    FileInfo fi = new FileInfo(_path);

                    // The process starts without the shell, so the path must point to an
                    // executable file. The working directory is set to the executable's own
                    // folder.
                    p.UseShellExecute = false;
                    p.WorkingDirectory = fi.DirectoryName;
                    Process.Start(p);

                }
                else
                {
                    throw new Exception("Invalid Registered Tool");
                }
            }

            /// <summary>
            /// Provides an event handler so we can raise events on menu entries for tools
            /// </summary>
            /// <param name="sender">Who called</param>
            /// <param name="e">Parameters</param>
            public void LaunchEvent(object sender, EventArgs e)
            {
                Launch();
            }
        }

        /// <summary>
        /// Groups together logic that should be performed in support of operations related to the management service.
        /// </summary>
        public sealed class ManagementServiceStatusManager
        {
            private volatile bool managementServiceOnline;
            private readonly Sync<ManagementServiceConfig> cachedManagementServiceConfig;
            private readonly Sync<ManagementServiceSystemMetrics> cachedManagementServiceMetrics;
            private readonly Sync<Version> cachedManagementServiceVersion;
            private readonly Sync<Thread> workerThread;
            private readonly object refreshSync = new object();

            //
            // Constructor
            //

            /// <summary>
            /// Initializes a new instance of the ApplicationModel.ManagementServiceStatusManager class.
            /// </summary>
            public ManagementServiceStatusManager()
            {
                this.managementServiceOnline = false;
                this.cachedManagementServiceConfig = new Sync<ManagementServiceConfig>(null);
                // Metrics and version share the config's lock, so one Monitor.Enter on that root
                // guards all three cached values.
                this.cachedManagementServiceMetrics = new Sync<ManagementServiceSystemMetrics>(null, this.cachedManagementServiceConfig.SyncRoot);
                this.cachedManagementServiceVersion = new Sync<Version>(new Version(), this.cachedManagementServiceConfig.SyncRoot);
                this.workerThread = new Sync<Thread>(null);
            }

            //
            // Public interface
            //

            /// <summary>
            /// Performs late initialization of the management service status model.
            /// </summary>
            public void Initialize()
            {
                // The lock makes Initialize idempotent, so repeated calls start at most one
                // background refresh thread.
                var syncRoot = workerThread.SyncRoot;
                Monitor.Enter(syncRoot);

                try
                {
                    if (workerThread.Value == null)
                    {
                        workerThread.Value = ThreadSpawner.StartBackground("ManagementServiceStatusManager.RefreshWorker", RefreshWorker);
                    }
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
            }

            /// <summary>
            /// Gets the hostname of the management service.
            /// </summary>
            public string Hostname
            {
                get
                {
                    // An unset management service host is reported as an empty string rather than
                    // null.
                    return ApplicationModel.instance.userPreferencesManager.UserPreferences.AgentManagementService.Value ?? string.Empty;
                }
            }

            /// <summary>
            /// Gets a boolean value indicating whether the management service is online or not.
            /// </summary>
            public bool ServiceOnline
            {
                get
                {
                    return this.managementServiceOnline;
                }

                private set
                {
                    if (value != this.managementServiceOnline)
                    {
                        this.managementServiceOnline = value;
                    }
                    // The event is raised on every assignment, even when the value does not
                    // change. Listeners therefore get a notification after each poll, not only on
                    // transitions.
                    OnServiceStatusChanged();
                }
            }

            /// <summary>
            /// Gets the cached management service configuration object.
            /// </summary>
            public ManagementServiceConfig CachedConfig
            {
                get { return cachedManagementServiceConfig.SyncValue; }
            }

            /// <summary>
            /// Gets the cached management service metrics object.
            /// </summary>
            public ManagementServiceSystemMetrics CachedMetrics
            {
                get { return cachedManagementServiceMetrics.SyncValue; }
            }

            /// <summary>
            /// Gets the cached management service version object.
            /// </summary>
            public Version CachedVersion
            {
                get { return cachedManagementServiceVersion.SyncValue; }
            }

            //
            // Public methods
            //

            /// <summary>
            /// Determines whether the management service is online or not.
            /// Provides the version of the online service.
            /// </summary>
            /// <remarks>
            /// If this method returns true the corresponding management service version object will contain the management service version.
            /// Otherwise the default version value is returned.
            /// </remarks>
            /// <param name="version">The service version.</param>
            /// <param name="config">The service configuration object.</param>
            /// <returns>True if online, false otherwise.</returns>
            public bool IsOnline(out Version version, out ManagementServiceConfig config)
            {
                ManagementServiceSystemMetrics metrics;
                return IsOnline(out version, out config, out metrics);
            }

            public bool IsOnline(out Version version, out ManagementServiceConfig config, out ManagementServiceSystemMetrics metrics)
            {
                bool result;
                // The lock is taken so that version, config, metrics and the online flag are read
                // as one consistent snapshot.
                var syncRoot = cachedManagementServiceConfig.SyncRoot;
                Monitor.Enter(syncRoot);

                try
                {
                    version = cachedManagementServiceVersion.Value;
                    config = cachedManagementServiceConfig.Value;
                    metrics = cachedManagementServiceMetrics.Value;
                    result = managementServiceOnline;
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }

                return result;
            }

            /// <summary>
            /// Refreshes the management service status and configuration information.
            /// </summary>
            public void Refresh()
            {
                // TryEnter only succeeds while the worker is waiting, because the worker holds
                // refreshSync at all other times. A Refresh() call made while a poll is running is
                // dropped rather than queued, so the caller never blocks on a slow service check.
                if (Monitor.TryEnter(refreshSync))
                {
                    try
                    {
                        Monitor.Pulse(refreshSync);
                    }
                    finally
                    {
                        Monitor.Exit(refreshSync);
                    }
                }
            }

            public void UpdateCachedConfig(ManagementServiceConfig config)
            {
                ArgumentHelper.AssertNotNull(config, "config");
                this.cachedManagementServiceConfig.SyncValue = config;
            }

            //
            // Private methods
            //

            /// <summary>
            /// The main loop for the background thread worker.
            /// </summary>
            private void RefreshWorker()
            {
                // The worker holds refreshSync for its whole life and gives it up only inside
                // Monitor.Wait. This is the rule Refresh() relies on to know the worker is idle.
                Monitor.Enter(this.refreshSync);
                try
                {
                    while (true)
                    {
                        try
                        {
                            // The host is re-read from the preferences on each pass, so a change
                            // to AgentManagementService takes effect at the next poll without
                            // restarting the thread.
                            var agentManagementService = ApplicationModel.Instance.UserPreferences.AgentManagementService.Value;
                            if (string.IsNullOrEmpty(agentManagementService))
                            {
                                ServiceOnline = false;
                            }
                            else
                            {
                                Version serviceVersion;
                                ManagementServiceConfig serviceConfig;
                                ManagementServiceSystemMetrics metrics;
                                var online = ManagementServiceHelper.IsReady(agentManagementService, out serviceVersion, out serviceConfig, out metrics);
                                if (online)
                                {
                                    // This is the same lock object as the config and metrics,
                                    // since both were built with the config's SyncRoot. The three
                                    // cached values therefore change together, and IsOnline never
                                    // sees a version from one poll and a config from another.
                                    var cachedSync = this.cachedManagementServiceVersion.SyncRoot;
                                    Monitor.Enter(cachedSync);
                                    try
                                    {
                                        this.cachedManagementServiceVersion.Value = serviceVersion;
                                        this.cachedManagementServiceConfig.Value = serviceConfig;
                                        this.cachedManagementServiceMetrics.Value = metrics;
                                    }
                                    finally
                                    {
                                        Monitor.Exit(cachedSync);
                                    }
                                }
                                // The cached values are kept when the service is offline, so
                                // CachedConfig, CachedMetrics and CachedVersion still hold the
                                // last successful poll after the service drops.
                                ServiceOnline = online;
                            }
                        }
                        finally
                        {
                            // Both branches wait 10000 ms, so the status is polled every 10
                            // seconds whether the service is online or not. Refresh() pulses this
                            // monitor to cut the wait short. The wait releases refreshSync while
                            // it sleeps, which is what lets Refresh() acquire it.
                            Monitor.Wait(this.refreshSync, this.managementServiceOnline ? 10000 : 10000);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this.refreshSync);
                }
            }

            /// <summary>
            /// Raises the <see cref="ServiceStatusChanged"/> event.
            /// </summary>
            private void OnServiceStatusChanged()
            {
                if (ServiceStatusChanged != null)
                {
                    ServiceStatusChanged(this, EventArgs.Empty);
                }
            }
            /// <summary>
            /// Raised when the management service status is updated.
            /// </summary>
            public event EventHandler<EventArgs> ServiceStatusChanged;
        }

        /// <summary>
        /// Groups together operations related to the the sqlsafe registration model.
        /// </summary>
        private sealed class RegistrationModelManager : IDisposable
        {
            private readonly RegistrationModel model;
            private readonly RegistrationModelReader reader;
            private readonly RegistrationModelWriter writer;
            private readonly UniqueItemCollection<RegistrationModelNode> monitoredItems;
            private volatile bool loading;
            private volatile bool suspendSave;

            /// <summary>
            /// Initializes a new instance of the RegistrationModelManager class.
            /// </summary>
            /// <param name="model">The registration model.</param>
            public RegistrationModelManager(RegistrationModel model)
            {
                ArgumentHelper.AssertNotNull(model, "model");
                this.model = model;
                this.reader = new RegistrationModelReader();
                this.writer = new RegistrationModelWriter();
                this.monitoredItems = new UniqueItemCollection<RegistrationModelNode>();
                this.loading = false;
                this.suspendSave = false;
                this.model.DescendantAdded += new EventHandler<RegistrationModelNodeEventArgs>(RegistrationModel_DescendantAdded);
                this.model.DescendantRemoved += new EventHandler<RegistrationModelNodeEventArgs>(RegistrationModel_DescendantRemoved);
            }

            /// <summary>
            /// Gets the registration model.
            /// </summary>
            public RegistrationModel RegistrationModel
            {
                get { return this.model; }
            }

            /// <summary>
            /// Gets or sets a boolean value indicating that the model will not be saved when changes are detected.
            /// </summary>
            public bool SuspendSave
            {
                get
                {
                    return this.suspendSave;
                }
                set
                {
                    this.suspendSave = value;
                    if (!value)
                        Save();
                }
            }

            /// <summary>
            /// Loads the registration model.
            /// </summary>
            public void Load()
            {
                try
                {
                    // The loading flag suppresses Save while nodes are added during the read.
                    // Without it, each DescendantAdded would rewrite the file part-way through
                    // loading.
                    this.loading = true;
                    // The fallback import runs only when the read fails and the machine is not a
                    // configured cluster node.
                    if (!reader.Read(this.model))
                    {
                        // this is only for the case when SQLsafe is installed locally on the computer, no registration.xml available
                        // but only for non-clustered instances since those don't register
                        ClusterState clusterState = NativeMethods.GetNodeClusterState();
                        if (clusterState == ClusterState.NotInstalled ||
                            clusterState == ClusterState.NotConfigured)                       
                        {
                            reader.ImportLocalInstances(this.model);
                            // When the import finds no instances or groups, every local instance
                            // found on this machine is registered. An empty result still writes an
                            // empty model.
                            if (this.model.InstanceGroup.Instances.Count == 0 && this.model.InstanceGroup.InstanceGroups.Count == 0)
                            {
                                SqlServerInstanceInfo[] instances = SqlServerHelper.GetServerInstances(Environment.MachineName);
                                foreach (SqlServerInstanceInfo serverInstance in instances)
                                {
                                    this.model.InstanceGroup.AddInstance(serverInstance.SqlServerName, null);
                                }
                            }
                            // The write goes straight through the writer, so it bypasses both the
                            // loading and suspendSave checks.
                            writer.Write(this.model);
                        }
                    }
                }
                finally
                {
                    this.loading = false;
                }
            }

            /// <summary>
            /// Closes the registration model data access layer.
            /// </summary>
            public void Close()
            {
                ((IDisposable)this).Dispose();
            }

            /// <summary>
            /// This save is skipped while loading or suspended. Changes made during a suspension
            /// are written only when SuspendSave is cleared.
            /// </summary>
            private void Save()
            {
                if (!this.loading && !this.suspendSave)
                    this.writer.Write(this.model);
            }

            //
            // IDisposable interface
            //

            void IDisposable.Dispose()
            {
                this.model.DescendantAdded -= new EventHandler<RegistrationModelNodeEventArgs>(RegistrationModel_DescendantAdded);
                this.model.DescendantRemoved -= new EventHandler<RegistrationModelNodeEventArgs>(RegistrationModel_DescendantRemoved);
                foreach (RegistrationModelNode node in this.monitoredItems)
                    node.Changed -= new EventHandler<System.ComponentModel.PropertyChangedEventArgs>(Node_Changed);
            }

            //
            // Event handlers
            //

            private void RegistrationModel_DescendantAdded(object sender, RegistrationModelNodeEventArgs e)
            {
                if (e.Node is InstanceNode || e.Node is InstanceGroupNode)
                {
                    Save();
                    if (!monitoredItems.Contains(e.Node))
                    {
                        monitoredItems.Add(e.Node);
                    }
                    // The Changed handler is attached on every add, even when the node is already
                    // monitored. Adding the same node twice subscribes it twice.
                    e.Node.Changed += new EventHandler<System.ComponentModel.PropertyChangedEventArgs>(Node_Changed);
                }
            }

            private void RegistrationModel_DescendantRemoved(object sender, RegistrationModelNodeEventArgs e)
            {
                if (e.Node is InstanceNode || e.Node is InstanceGroupNode)
                {
                    e.Node.Changed -= new EventHandler<System.ComponentModel.PropertyChangedEventArgs>(Node_Changed);
                    monitoredItems.Remove(e.Node);
                    Save();
                }
            }

            private void Node_Changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // Only a renamed instance group or a changed instance AuthToken triggers a save.
                // Other property changes are not persisted here.
                if ((sender is InstanceGroupNode && e.PropertyName == "Name" || sender is InstanceNode && e.PropertyName == "AuthToken"))
                    Save();
            }
        }

        /// <summary>
        /// Groups together operations related to the user preferences, settings and registry.
        /// </summary>
        private sealed class UserPreferencesManager : IDisposable
        {
            private readonly UserPreferences prefs;
            private FileInfo configFile;
            private volatile bool updating;
            private volatile bool redetectRepository;

            /// <summary>
            /// Maps legacy type names to contemporary types.
            /// </summary>
            private sealed class CompatibilityBinder : System.Runtime.Serialization.SerializationBinder
            {
                public override Type BindToType(string assemblyName, string typeName)
                {
                    // This prints to the console for every SQLsafe type name, in addition to the
                    // mapping below.
                    if (typeName.StartsWith("Melretro.SQLsafe"))
                        Console.WriteLine("Trying to deserialize: {0}, {1}", assemblyName, typeName);
                    switch (typeName)
                    {
                        case "Melretro.SQLsafe.Application.ManagementCommands.SqlServerDatabaseToken":
                            return typeof(SqlServerDatabaseToken);
                        case "Melretro.SQLsafe.Application.ManagementCommands.SqlServerConnectionInfo":
                            return typeof(SqlServerConnectionInfo);
                        case "Melretro.SQLsafe.Application.ManagementCommands.SqlServerVersion":
                            return typeof(SqlServerVersion);
                        case "Melretro.SQLsafe.Application.ManagementCommands.SqlServerAuthToken":
                            return typeof(SqlServerAuthToken);
                        default:
                            // Names that are not listed bind by their own type and assembly name.
                            // Type.GetType returns null when the type cannot be found.
                            return Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
                    }
                }
            }

            /// <summary>
            /// Initializes a new instance of the UserPreferencesManager class.
            /// </summary>
            /// <param name="prefs">The user preferences.</param>
            public UserPreferencesManager(UserPreferences prefs)
            {
                ArgumentHelper.AssertNotNull(prefs, "prefs");
                this.prefs = prefs;
                this.configFile = null;
            }

            /// <summary>
            /// Settings named here are read as SqlServerConnectionInfo. All others return null,
            /// which leaves the type as stored.
            /// </summary>
            private static Type CompatibilityRemapper(string settingName)
            {
                switch (settingName)
                {
                    case "UserPreferences.RepositoryConnectionInfo":
                        return typeof(SqlServerConnectionInfo);
                }

                return null;
            }

            /// <summary>
            /// Gets or sets the application preferences file.
            /// </summary>
            public FileInfo ConfigFile
            {
                get { return configFile; }
                set { configFile = value; }
            }

            /// <summary>
            /// Gets the user's personal application preferences.
            /// </summary>
            public UserPreferences UserPreferences
            {
                get { return prefs; }
            }

            /// <summary>
            /// Loads the user's personal application preferences.
            /// </summary>
            /// <param name="configFile">The configuration file to load.</param>
            public void Load(FileInfo configFile)
            {
                this.configFile = configFile;
                Load();
            }

            /// <summary>
            /// Loads the user's personal application preferences.
            /// </summary>
            public void Load()
            {
                if (configFile == null)
                {
                    Logger.Warn("User preferences loaded without a configuration file defined.");
                }

                if (configFile != null && configFile.Exists)
                {
                    try
                    {
                        using (SettingsReader reader = new SettingsReader(configFile.FullName))
                        {
                            reader.Binder = new CompatibilityBinder();
                            reader.TypeRemapper = new Converter<string, Type>(CompatibilityRemapper);

                            try
                            {
                                // The updating flag stops Save and SettingsStore_Changed from
                                // writing the file back while it is being read.
                                this.updating = true;
                                reader.Read(prefs.SettingsStore, true);
                            }
                            finally
                            {
                                this.updating = false;
                            }
                        }
                    }
                    catch (System.Xml.XmlException e)
                    {
                        Logger.Error("Error loading preferences file.", e);
                    }

                }

                VerifyAndUpdate();
            }

            /// <summary>
            /// Checks for settings that have been updated due to application changes
            /// See Sql-52583, some default settings changed but are persisted so users
            /// need to be updated to the new standards.
            /// </summary>
            private void VerifyAndUpdate()
            {
                SettingValue<String> setting;

                // carry over a customized legacy TSM low level setting
                if (prefs.SettingsStore.ContainsSetting<String>("UserPreferences.BackupTsmLowLevel"))
                {
                    setting = prefs.SettingsStore.GetSetting<string>("UserPreferences.BackupTsmLowLevel");

                    if (!String.IsNullOrEmpty(setting.Value))
                    {
                        // A customized value is carried over into BackupTsmLowLevel. Empty values
                        // and the default pattern, compared without regard to case, are dropped.
                        if (!setting.Value.Equals("%database%_%timestamp%.safe", StringComparison.CurrentCultureIgnoreCase))
                        {
                            prefs.BackupTsmLowLevel.Value = setting.Value;
                        }
                    }

                    // we always remove this setting if it exists, which coerces the Management Service to report a default value for the setting
                    prefs.SettingsStore.RemoveSetting<string>("UserPreferences.BackupTsmLowLevel");
                }

                // check the last known installed management service name from last time w/ the currently detected one
                // if they are different, we use the new name and reconfigure
                //
                // at this point we also check the installation date, if its different from the last known we consider the install "new"
                // and also configure to the found Management Console

                // get the last known value, note this doesn't change here
                SettingValue<string> lastknownSetting = prefs.SettingsStore.GetSetting<string>("UserPreferencesManager.LastKnownAgentManagementServiceInRegistry");
                // get the currently detected value, this is what we'd like to ALWAYS be using
                string regSetting = RegistrySettings.ManagementConsole.ManagementServiceComputer;

                SettingValue<string> lastknownInstallDateSetting = prefs.SettingsStore.GetSetting<string>("UserPreferencesManager.LastKnownInstallDateInRegistry");
                string regInstallDateSetting = RegistrySettings.ManagementConsole.InstallDate;

                this.redetectRepository = false;

                // Any change in the registry's service host or install date overrides the user's
                // stored service host and forces a repository re-detect.
                if (lastknownSetting.Value != regSetting || lastknownInstallDateSetting.Value != regInstallDateSetting)
                {
                    // detected a new Management Console, need to set it
                    lastknownSetting.Value = regSetting;
                    prefs.AgentManagementService.Value = regSetting;

                    lastknownInstallDateSetting.Value = regInstallDateSetting;

                    this.redetectRepository = true;

                    Logger.Debug(String.Format("[UserPreferencesManager] Retrieved AgentManagementService value [{0}] from registry.", prefs.AgentManagementService.Value));
                    Logger.Debug("[UserPreferencesManager] Will attempt to look for an updated Repository setting.");
                }
                else if (prefs.AgentManagementService.Value == null)
                {
                    // no value was found anywhere in the settings, go for the registry
                    prefs.AgentManagementService.Value = regSetting;
                    // also set this for it to be detected below
                    this.redetectRepository = true;

                    Logger.Debug("[UserPreferencesManager] AgentManagementService not configured, checking registry for setting.");
                    Logger.Debug(String.Format("[UserPreferencesManager] Retrieved AgentManagementService value [{0}] from registry.", prefs.AgentManagementService.Value));
                }

                String serviceName = prefs.AgentManagementService.Value;

                // A repository lookup is attempted only if a service name is known. This call
                // blocks on the management service during startup.
                if (this.redetectRepository || !prefs.IsRepositoryConfigured())
                {
                    if (!String.IsNullOrEmpty(serviceName))
                    {
                        Logger.Debug(String.Format("[UserPreferencesManager] Will attempt to get Repository connection information from Management Service {0}.", serviceName));

                        Version serviceVersion;
                        ManagementServiceConfig serviceConfig;
                        if (ManagementServiceHelper.IsReady(serviceName, out serviceVersion, out serviceConfig))
                        {
                            SqlServerConnectionInfo connectionInfo;
                            if (serviceConfig.TryGetRepositoryConnectionInfo(out connectionInfo))
                            {
                                // The instance name is normalized against the service host before
                                // it is stored in the preferences.
                                connectionInfo.InstanceName = SqlServerHelper.NormalizeSqlServerInstanceName(connectionInfo.InstanceName, serviceName);
                                prefs.GetRepositoryConnectionInfoSetting().Value = connectionInfo;
                                Logger.Debug("[UserPreferencesManager] Successfully retrieved Repository connection information from Management Service.");
                                Logger.Debug(String.Format("[UserPreferencesManager] DatabaseName = '{0}', InstanceName = '{1}', SecurityModel = '{2}', Username = '{3}'", connectionInfo.DatabaseName, connectionInfo.InstanceName, connectionInfo.SecurityModel, connectionInfo.SqlUsername));
                            }
                            else
                            {
                                Logger.Error("[UserPreferencesManager] Failed to retrieve Repository connection information from Management Service.  Reason: Connection information invalid.");
                            }
                        }
                        else
                        {
                            Logger.Error("[UserPreferencesManager] Failed to retrieve Repository connection information from Management Service.  Reason: Management Service is not online.");
                        }
                        // The method returns after any lookup attempt, successful or not, so the
                        // "already configured" log below is not reached.
                        return;
                    }
                }

                Logger.Debug("[UserPreferencesManager] Repository connection already configured, Management Service configuration will be ignored.");
                if (prefs.GetRepositoryConnectionInfoSetting().Value != null)
                {
                    Logger.DebugFormat("Repository.ConnectionTimeout: {0}", prefs.GetRepositoryConnectionInfoSetting().Value.ConnectionTimeout);
                }
            }

            /// <summary>
            /// Saves the user's personal application preferences.
            /// </summary>
            public void Save()
            {
                try
                {
                    // If configFile.Directory is null, the exception is caught and logged here,
                    // unlike in SettingsStore_Changed.
                    if (!updating && configFile != null)
                    {
                        if (!configFile.Directory.Exists)
                            configFile.Directory.Create();

                        using (SettingsWriter writer = new SettingsWriter(configFile.FullName))
                        {
                            writer.Write(prefs.SettingsStore, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Error occured while saving preferences file.", e);
                }
            }

            //
            //IDisposable interface.
            //

            void IDisposable.Dispose()
            {
                // This unsubscribes a handler that no shown code subscribes, so
                // SettingsStore_Changed does not run from the code here.
                this.prefs.SettingsStore.Changed -= new EventHandler<SettingChangedEventArgs>(SettingsStore_Changed);
            }

            private void SettingsStore_Changed(object sender, SettingChangedEventArgs e)
            {
                if (!this.updating && configFile != null)
                {
                    if (!configFile.Directory.Exists)
                        configFile.Directory.Create();

                    using (SettingsWriter writer = new SettingsWriter(configFile.FullName))
                    {
                        writer.Write(prefs.SettingsStore, false);
                    }
                }
            }
        }
    }
}
