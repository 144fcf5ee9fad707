using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Tests.ManagementService;
using Melretro.SQLsafe.Tests.Shared;
using Microsoft.Win32;
using Xunit;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>Test classes that start a management service: a machine runs one at a time.</summary>
	[CollectionDefinition(Name)]
	public sealed class ManagementServiceCollection
	{
		public const string Name = "Management service";
	}

	/// <summary>
	/// The management service the console tests start, in the test process only (not in the
	/// child processes that run the console).
	/// </summary>
	public sealed class ConsoleManagementService : IDisposable
	{
		internal readonly ManagementServiceHost Host = ConsoleStartupTests.IsChild ? null : new ManagementServiceHost(TestDatabase.Repository);

		public void Dispose()
		{
			if (Host != null)
				Host.Dispose();
		}
	}

	/// <summary>
	/// The console's start-up (ApplicationModel.InitializeApplication) and Shutdown, each run in a
	/// child process as the console runs: its own registry (MONO_REGISTRY_PATH) and its own
	/// ManagementConsole.xml (HOME), the management service under mono-service.
	/// </summary>
	[Collection(ManagementServiceCollection.Name)]
	public sealed partial class ConsoleStartupTests : IClassFixture<ConsoleManagementService>
	{
		private const string PortVariable = "SQLSAFE_CONSOLE_TEST_SERVICE_PORT";
		private const string PhaseVariable = "SQLSAFE_CONSOLE_TEST_PHASE";
		private const string AgentPortVariable = "SQLSAFE_CONSOLE_TEST_AGENT_PORT";
		private static readonly TimeSpan Wait = TimeSpan.FromSeconds(40);
		private readonly ManagementServiceHost service;

		public ConsoleStartupTests(ConsoleManagementService running)
		{
			service = running.Host;
		}

		internal static bool IsChild
		{
			get { return ChildProcess.IsChild; }
		}

		[Fact]
		public void StartUp_LearnsTheRepositoryFromTheServiceAndConnects()
		{
			if (!InChild(IsChild ? 0 : service.Port))
				return;

			ApplicationModel model = Start();
			SqlServerConnectionInfo repository = model.UserPreferences.GetRepositoryConnectionInfoSetting().Value;
			Assert.NotNull(repository);
			Assert.Equal(TestDatabase.Repository, repository.DatabaseName);
			Assert.EndsWith(TestDatabase.Server.Substring(TestDatabase.Server.IndexOf(',')), repository.InstanceName);
			// The connection manager checks the repository's version and, with the service online,
			// that no maintenance runs and that it is the service's repository.
			Assert.True(ManagementServiceHost.WaitFor(() => model.ManagementService.ServiceOnline, Wait));
			RepositoryConnectionManager.Kick();
			Assert.True(ManagementServiceHost.WaitFor(() => RepositoryConnectionManager.RepositoryConnectionStatus == RepositoryConnectionStatus.Connected, Wait),
				"Repository: " + RepositoryConnectionManager.RepositoryConnectionStatus);
			model.Shutdown();
		}

		[Fact]
		public void RegisteredInstance_SurvivesARestartAndIsRefreshedFromTheServer()
		{
			string phase = Environment.GetEnvironmentVariable(PhaseVariable);
			if (!InChild(IsChild ? 0 : service.Port, new[] { "register", "restart" }))
				return;

			ApplicationModel model = ApplicationModel.Instance;
			if (phase == "register")
			{
				Start();
				Assert.Empty(model.RegistrationModel.InstanceGroup.Instances);
				InstanceNode added = model.RegistrationModel.InstanceGroup.AddInstance(TestDatabase.Server, null);
				added.AuthToken = new SqlServerAuthToken(TestDatabase.User, TestDatabase.Password, SecurityModel.User);
				model.Shutdown();
				return;
			}

			// As the program starts: main window, start-up, then the refresh once started.
			using (var form = new MainForm())
			{
				model.MainForm = form;
				Start();
				InstanceNode instance = Assert.Single(model.RegistrationModel.InstanceGroup.Instances);
				Assert.Equal(SqlServerHelper.NormalizeSqlServerInstanceName(TestDatabase.Server, false), instance.SqlServerName);
				model.OnApplicationInitializationComplete();
				form.Show();
				Assert.True(ManagementServiceHost.WaitFor(delegate
				{
					System.Windows.Forms.Application.DoEvents();
					return instance.NodeStatus.RequestState == RequestState.Failure
						|| instance.GetDatabase(TestDatabase.Repository) != null && !instance.DatabasesRefreshing;
				}, Wait));
				Assert.True(instance.NodeStatus.RequestState == RequestState.Success, string.Join("; ", instance.NodeStatus.CriticalMessages));
				Assert.Equal(RequestState.Success, instance.AuthStatus.RequestState);
				Assert.Equal(11, instance.Version.Major);
				DatabaseNode database = instance.GetDatabase(TestDatabase.Repository);
				Assert.Contains(database.FileGroups.SelectMany(g => g.Files), f => f.PhysicalName.EndsWith(TestDatabase.Repository + ".mdf"));
			}
			model.Shutdown();
		}

		[Fact]
		public void ServiceStopped_ConsoleStartsAndSaysSo()
		{
			// A port where no management service listens.
			if (!InChild(int.Parse(ManagementServiceHost.StoppedServer().Split(',')[1])))
				return;

			ApplicationModel model = ApplicationModel.Instance;
			using (var form = new MainForm())
			{
				model.MainForm = form;
				Start();
				form.Show();
				Assert.False(model.UserPreferences.IsRepositoryConfigured());
				Assert.True(ManagementServiceHost.WaitFor(delegate
				{
					System.Windows.Forms.Application.DoEvents();
					return form.ManagementServiceStatusText == "Management Service on 127.0.0.1 is not available";
				}, Wait), form.ManagementServiceStatusText);
				Assert.False(model.ManagementService.ServiceOnline);
				Assert.Equal(RepositoryConnectionStatus.NotConfigured, RepositoryConnectionManager.RepositoryConnectionStatus);
			}
			model.Shutdown();
		}

		/// <summary>
		/// In the child: points the console at the management service on this machine, as the
		/// installer's registry values do, and starts it up.
		/// </summary>
		internal static ApplicationModel Start()
		{
			int port = int.Parse(Environment.GetEnvironmentVariable(PortVariable));
			using (RegistryKey root = Registry.LocalMachine.CreateSubKey(@"Software\Melretro\SQLsafe"))
			{
				root.SetValue("ManagementServiceTcpPort", port, RegistryValueKind.DWord);
				string agentPort = Environment.GetEnvironmentVariable(AgentPortVariable);
				if (!string.IsNullOrEmpty(agentPort))
					root.SetValue("BackupAgentTcpPort", int.Parse(agentPort), RegistryValueKind.DWord);
				root.SetValue("Shared Path", ChildFolder);
				using (RegistryKey console = root.CreateSubKey("Management Console"))
					console.SetValue("ManagementServiceComputer", "127.0.0.1");
			}
			Logger.Initialize(Logger.EventApplication.ManagementConsole, "SQLsafe Management Console", false, false, false);
			ApplicationModel model = ApplicationModel.Instance;
			model.InitializeApplication();
			return model;
		}

		internal static string ChildFolder
		{
			get { return Environment.GetEnvironmentVariable("HOME"); }
		}

		/// <summary>
		/// In the child, returns true and the test goes on. Here, runs the calling test in a child
		/// process once per phase (sharing one fresh HOME and registry folder), asserts each passed,
		/// and returns false.
		/// </summary>
		internal static bool InChild(int servicePort, string[] phases = null, [CallerMemberName] string method = null, Type testClass = null)
		{
			return InChild(testClass ?? typeof(ConsoleStartupTests), servicePort, 0, phases, method);
		}

		/// <summary>
		/// As above for a test of any class; agentPort (when not 0) is the backup agent's port that
		/// Start writes into the console's registry.
		/// </summary>
		internal static bool InChild(Type testClass, int servicePort, int agentPort, string[] phases, string method)
		{
			if (IsChild)
				return true;

			string folder = Path.Combine(Path.GetTempPath(), "console-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				foreach (string phase in phases ?? new[] { string.Empty })
				{
					ChildProcess.Run(testClass, method, new Dictionary<string, string>
					{
						{ PortVariable, servicePort.ToString() },
						{ AgentPortVariable, agentPort == 0 ? string.Empty : agentPort.ToString() },
						{ PhaseVariable, phase },
						{ "MONO_REGISTRY_PATH", Path.Combine(folder, "registry") },
						{ "HOME", folder },
						{ "XDG_CONFIG_HOME", Path.Combine(folder, ".config") }
					});
				}
			}
			finally
			{
				Directory.Delete(folder, true);
			}
			return false;
		}
	}
}
