/*
 * Drives the console's servers-mode Operation Status view end to end and checks what it lists and
 * shows, and how its actions change the repository. Each test first writes operation statuses
 * through CommandsRepository. Run then creates the databases, starts the console with the test
 * server registered and waits for the repository and the database list. It then hands the
 * servers-mode view to the test's steps. Select picks tree nodes and waits for the list to match
 * the node's refreshed status model, WaitFor pumps the message loop while polling, and Scalar
 * reads the repository to confirm what Delete and Cancel wrote.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Tests.BackupAgent;
using Melretro.SQLsafe.Tests.ManagementCommands;
using Melretro.SQLsafe.Tests.ManagementService;
using Xunit;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>
	/// The servers mode's Operation Status view, driven in the running console (a child process, as
	/// ConsoleStartupTests start it) with the SQL Server stand-in registered as an instance; the
	/// operations are in the repository as the status writer stores the statuses that an agent on
	/// this machine reports.
	/// </summary>
	[Collection(ManagementServiceCollection.Name)]
	public sealed class OperationStatusViewTests : IClassFixture<ConsoleManagementService>
	{
		/// <summary>
		/// Upper bound for every WaitFor poll; a condition still false after 40 seconds fails the
		/// assert.
		/// </summary>
		private static readonly TimeSpan Wait = TimeSpan.FromSeconds(40);
		private readonly ManagementServiceHost service;
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets its own eight-character suffix
		/// and its database names differ from other tests'.
		/// </summary>
		private readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);

		public OperationStatusViewTests(ConsoleManagementService running)
		{
			service = running.Host;
		}

		[Fact]
		public void Root_ShowsTodaysOperationsAndTheSavingsComputedFromThem()
		{
			// The service port is passed only from the parent, and 0 inside the child; the body
			// runs only when InChild returns true.
			if (!ConsoleStartupTests.InChild(ConsoleStartupTests.IsChild ? 0 : service.Port, testClass: typeof(OperationStatusViewTests)))
				return;

			var agent = new CommandsRepository();
			// Two minutes back, so these operations count as today's in the savings below.
			DateTime start = DateTime.UtcNow.AddMinutes(-2);
			agent.Write("SQL1", "sales", OperationType.Backup, BackupType.Full, OperationStatusCode.Success, start);
			agent.Write("SQL1", "sales", OperationType.Backup, BackupType.Log, OperationStatusCode.Success, start);
			agent.Write("SQL1", "hr", OperationType.Backup, BackupType.Full, OperationStatusCode.Error, start);

			Run(null, view =>
			{
				Assert.Equal("SQLsafe Today", view.Tree.SelectedNode.Text);
				Assert.True(view.RoiLabel.Visible);
				// Matching on agent.ServerName counts just these three writes, the failed one
				// included.
				WaitFor(() => Items(view).Count(i => i.Server == agent.ServerName) == 3);

				// Today's savings: the successful backups of the list that ended today.
				ServerStatusItem[] saving = Items(view).Where(i => i.OperationType == OperationType.Backup && i.IsSuccess()
					&& i.EndTime.ToUniversalTime().Date == DateTime.UtcNow.Date).ToArray();
				// E.g. 10240 KB uncompressed and 3072 KB compressed give 7168 KB saved, so MbSaved
				// is 7.00 and CompressionRatio 100*7168/10240 = 70.
				decimal uncompressed = saving.Sum(i => i.UncompressedKb);
				decimal saved = uncompressed - saving.Sum(i => i.CompressedKb);
				// The label must contain this value's string form between "today: " and a space,
				// so the expectation is built with the same rounding the label is checked against.
				var today = new RoiStatisticValue
				{
					MbSaved = Math.Round(saved / 1024, 2),
					CompressionRatio = Math.Round(100 * saved / uncompressed, MidpointRounding.AwayFromZero)
				};
				WaitFor(() => view.RoiLabel.Text.Contains("today: " + today + " "));
				// The label text is the failure message, to show what was computed.
				Assert.True(today.MbSaved >= 6, view.RoiLabel.Text);
			});
		}

		[Fact]
		public void InstanceAndDatabase_ShowTheirOwnOperationsNewestFirst_AndErrorsOnlyNarrowsThem()
		{
			if (!ConsoleStartupTests.InChild(ConsoleStartupTests.IsChild ? 0 : service.Port, testClass: typeof(OperationStatusViewTests)))
				return;

			string sales = "sales" + suffix, hr = "hr" + suffix;
			var agent = new CommandsRepository(Environment.MachineName);
			DateTime now = DateTime.UtcNow;
			// Start times 30, 20 and 10 minutes ago make the newest-first order hr Full, sales
			// Log, sales Full.
			agent.Write("", sales, OperationType.Backup, BackupType.Full, OperationStatusCode.Success, now.AddMinutes(-30));
			agent.Write("", sales, OperationType.Backup, BackupType.Log, OperationStatusCode.Error, now.AddMinutes(-20), null, "disk full");
			agent.Write("", hr, OperationType.Backup, BackupType.Full, OperationStatusCode.Success, now.AddMinutes(-10));

			Run(new[] { sales, hr }, view =>
			{
				Select(view, n => n.Tag is InstanceNode);
				// Filtered to these two databases, as the instance node may also list other
				// operations.
				Assert.Equal(new[] { hr + " Full", sales + " Transaction Log", sales + " Full" },
					Items(view).Where(i => i.Database == sales || i.Database == hr).Select(i => i.Database + " " + i.BackupTypeString).ToArray());
				AssertNewestFirst(view);

				Select(view, n => IsDatabase(n, sales));
				// The item text is the status; sales's error at 20 minutes ago precedes its
				// success at 30.
				Assert.Equal(new[] { "Error", "Success" }, view.StatusList.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());

				// Errors only, chosen at the instance; then the database again.
				Select(view, n => n.Tag is InstanceNode);
				// Leaves only the Error status checked, chosen while the instance is selected.
				foreach (CheckBox check in view.StatusChecks)
					check.Checked = check.Text == "Error";
				Select(view, n => IsDatabase(n, sales));
				// The filter carries over to the database node, leaving only the failed log
				// backup.
				Assert.Equal(new[] { "Transaction Log" }, Items(view).Select(i => i.BackupTypeString).ToArray());
				// The filter lives in the shared model, so completed operations stay hidden.
				Assert.False(ApplicationModel.Instance.StatusModel.ServerStatusFilterSettings.StatusFilter.ShowCompleted);

				// The console's global refresh reads them again.
				agent.Write("", sales, OperationType.Backup, BackupType.Differential, OperationStatusCode.Error, DateTime.UtcNow.AddMinutes(-1));
				ApplicationModel.Instance.OnGlobalRefresh();
				// Two errors now, and the new Differential, a minute old, sorts first.
				WaitFor(() => Items(view).Length == 2);
				Assert.Equal("Differential", Items(view)[0].BackupTypeString);
			});
		}

		[Fact]
		public void DatabaseWithoutOperations_ShowsAnEmptyList()
		{
			if (!ConsoleStartupTests.InChild(ConsoleStartupTests.IsChild ? 0 : service.Port, testClass: typeof(OperationStatusViewTests)))
				return;

			string busy = "busy" + suffix, idle = "idle" + suffix;
			// Only busy gets an operation; idle has none.
			new CommandsRepository(Environment.MachineName).Write("", busy, OperationType.Backup, BackupType.Full, OperationStatusCode.Success, DateTime.UtcNow.AddMinutes(-5));

			Run(new[] { busy, idle }, view =>
			{
				Select(view, n => n.Tag is InstanceNode);
				Assert.Contains(Items(view), i => i.Database == busy);

				Select(view, n => IsDatabase(n, idle));
				// Selecting a database with no operations must empty the list and the details, not
				// keep the instance's rows.
				Assert.Empty(view.StatusList.Items);
				Assert.Equal(string.Empty, view.DetailsBox.Text);
			});
		}

		[Fact]
		public void SelectedOperation_ShowsItsMessageAndArchives_CancelAndDeleteChangeTheRepository()
		{
			if (!ConsoleStartupTests.InChild(ConsoleStartupTests.IsChild ? 0 : service.Port, testClass: typeof(OperationStatusViewTests)))
				return;

			string ops = "ops" + suffix;
			var agent = new CommandsRepository(Environment.MachineName);
			DateTime now = DateTime.UtcNow;
			// Adds a second, striped archive file and the message "disk full" to the failed
			// backup.
			StartOperationStatus failed = agent.Write("", ops, OperationType.Backup, BackupType.Full, OperationStatusCode.Error, now.AddMinutes(-20),
				s => s.StripedBackupFiles.Add(@"D:\Backups\" + ops + ".2.safe"), "disk full");
			// Five minutes old, so this running backup is index 0 and the failed one index 1.
			agent.Write("", ops, OperationType.Backup, BackupType.Full, OperationStatusCode.Executing, now.AddMinutes(-5));
			string[] archives = { failed.BackupFilename, @"D:\Backups\" + ops + ".2.safe" };

			Run(new[] { ops }, view =>
			{
				Select(view, n => IsDatabase(n, ops));
				Assert.Equal(2, Items(view).Length);
				// With nothing selected, neither action is enabled.
				Assert.False(view.CancelButton.Enabled);
				Assert.False(view.DeleteButton.Enabled);

				// The failed backup: its message and archive files.
				view.StatusList.Items[1].Selected = true;
				// Index 1 is the failed backup; Delete enabling shows the selection has been
				// handled.
				WaitFor(() => view.DeleteButton.Enabled);
				Assert.Contains("disk full", view.DetailsBox.Text);
				Assert.All(archives, a => Assert.Contains(a, view.DetailsBox.Text));
				// A finished operation cannot be cancelled.
				Assert.False(view.CancelButton.Enabled);

				view.DeleteButton.PerformClick();
				// Delete must mark each archive row in action_files as deleted.
				Assert.Equal(new[] { true, true }, archives.Select(a => Scalar<bool>(
					"SELECT deleted_date IS NOT NULL FROM action_files WHERE filename = @p", a)).ToArray());
				// The row stays listed, now with the status text Deleted.
				WaitFor(() => view.StatusList.Items.Count == 2 && view.StatusList.Items[1].Text == "Deleted");

				// The running backup.
				view.StatusList.Items[0].Selected = true;
				// Only the running operation enables Cancel.
				WaitFor(() => view.CancelButton.Enabled);
				// The id is read before the click, as the refresh after it may replace the list
				// items.
				int actionId = ((ServerStatusItem)view.StatusList.Items[0].Tag).ActionId;
				view.CancelButton.PerformClick();
				// The repository status becomes the Cancelled code, while the list shows the text
				// "Canceled".
				Assert.Equal((int)OperationStatusCode.Cancelled, Scalar<int>("SELECT status FROM actions WHERE action_id = @p", actionId));
				WaitFor(() => view.StatusList.Items.Count == 2 && view.StatusList.Items[0].Text == "Canceled");
			});
		}

		/// <summary>
		/// In the child: creates the databases on the stand-in, starts the console as the program
		/// does with the stand-in registered, waits until its databases are listed and the repository
		/// is connected, and runs the steps on the servers mode's view; then shuts down.
		/// </summary>
		private static void Run(string[] databases, Action<ServerView> steps)
		{
			// Null means no databases, so the create, wait and drop loops do nothing.
			databases = databases ?? new string[0];
			foreach (string database in databases)
				SourceDatabase.Execute("master", "CREATE DATABASE [" + database + "]");
			ApplicationModel model = ApplicationModel.Instance;
			// The finally block shuts the model down and drops the databases even when a step
			// throws.
			try
			{
				using (var form = new MainForm())
				{
					// The form is given to the model before startup.
					model.MainForm = form;
					ConsoleStartupTests.Start();
					// Registers the test server with SQL authentication so its databases can be
					// listed.
					InstanceNode instance = model.RegistrationModel.InstanceGroup.AddInstance(TestDatabase.Server, null);
					instance.AuthToken = new SqlServerAuthToken(TestDatabase.User, TestDatabase.Password, SecurityModel.User);
					// Each step waits on the previous one: service online, then the repository
					// connection is kicked and awaited, then initialization completes.
					WaitFor(() => model.ManagementService.ServiceOnline);
					RepositoryConnectionManager.Kick();
					WaitFor(() => RepositoryConnectionManager.RepositoryConnectionStatus == RepositoryConnectionStatus.Connected);
					model.OnApplicationInitializationComplete();
					form.Show();
					// Waits until every named database is known and the database list is no longer
					// refreshing, so the tree nodes exist.
					WaitFor(() => databases.All(d => instance.GetDatabase(d) != null) && !instance.DatabasesRefreshing);

					// Single throws unless exactly one view manager exists; the cast fails if the
					// selected view is not a ServerView.
					var view = (ServerView)form.ContentPane.Controls.OfType<ViewManagerControl<ApplicationMode>>().Single().SelectedViewItem.Control;
					steps(view);
				}
			}
			finally
			{
				model.Shutdown();
				foreach (string database in databases)
					SourceDatabase.Execute("master", "DROP DATABASE [" + database + "]");
			}
		}

		private static ServerStatusItem[] Items(ServerView view)
		{
			// Each list item's Tag holds its ServerStatusItem, in the list's display order.
			return view.StatusList.Items.Cast<ListViewItem>().Select(i => (ServerStatusItem)i.Tag).ToArray();
		}

		private static void AssertNewestFirst(ServerView view)
		{
			DateTime[] starts = Items(view).Select(i => i.StartTime).ToArray();
			// Equal only if the start times are already in descending order.
			Assert.Equal(starts.OrderByDescending(t => t).ToArray(), starts);
		}

		private static bool IsDatabase(TreeNode node, string name)
		{
			return node.Tag is DatabaseNode && ((DatabaseNode)node.Tag).DatabaseName == name;
		}

		/// <summary>
		/// Selects the tree node as a click does (the tree is rebuilt as the model changes), and waits
		/// until the view lists what the node's refresh read.
		/// </summary>
		private static void Select(ServerView view, Func<TreeNode, bool> match)
		{
			TreeNode node = null;
			// The tree is rebuilt as the model changes, so the node is searched again on every
			// poll.
			WaitFor(() => (node = ConsoleWindowTests.AllNodes(view.Tree.Nodes).FirstOrDefault(match)) != null);
			Application.ManagementConsole.OperationStatusModel status = StatusManager.RefreshStatus((RegistrationModelNode)node.Tag);
			int refreshes = 0;
			EventHandler<EventArgs> count = delegate { Interlocked.Increment(ref refreshes); };
			// Subscribed before selecting, so a change raised by the selection itself is counted.
			status.ServerStatusItemsChanged += count;
			try
			{
				view.Tree.SelectedNode = node;
				// Both an update and a list matching the model's items are required, so a stale
				// list from the previous node does not pass.
				WaitFor(() => refreshes > 0 && Items(view).SequenceEqual(status.ServerStatusItems));
			}
			finally
			{
				status.ServerStatusItemsChanged -= count;
			}
		}

		private static void WaitFor(Func<bool> condition)
		{
			Assert.True(ManagementServiceHost.WaitFor(delegate
			{
				// The tests run on the UI thread, so pending messages are pumped on every poll to
				// let the view update.
				System.Windows.Forms.Application.DoEvents();
				return condition();
			}, Wait));
		}

		private static T Scalar<T>(string sql, object value)
		{
			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				var command = new SqlCommand(sql, connection);
				command.Parameters.AddWithValue("@p", value);
				// The unboxing cast requires T to be exactly the type the query returns.
				return (T)command.ExecuteScalar();
			}
		}
	}
}
