/*
 * Checks the console's main window in the test process itself, with no child process. Each test
 * sets the mode on the shared ApplicationModel singleton, opens a MainForm and pumps its messages
 * with DoEvents. It then finds the content pane's single view manager and checks which view it
 * selects and shows. AllNodes flattens the server tree so a registered instance is found at any
 * depth. Because the singleton outlives each test, the first test removes the instance it
 * registers in a finally block, and the second sets the mode itself before the form opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Xunit;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>
	/// The console's main window: its content pane shows the view of the application mode, and
	/// the mode switch on the tool bar shows each view.
	/// </summary>
	public class ConsoleWindowTests
	{
		private static ViewManagerControl<ApplicationMode> GetViews(MainForm form)
		{
			// Single throws when the content pane holds no view manager or more than one, so a
			// change to the window's layout fails here and not at a later assertion.
			return form.ContentPane.Controls.OfType<ViewManagerControl<ApplicationMode>>().Single();
		}

		/// <summary>
		/// Pre-order and recursive: each node comes before its children, so a root A with child B
		/// and grandchild C yields A, B, C.
		/// </summary>
		internal static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
		{
			foreach (TreeNode node in nodes)
			{
				yield return node;
				foreach (TreeNode child in AllNodes(node.Nodes))
				{
					yield return child;
				}
			}
		}

		[Fact]
		public void MainWindowShowsTheServersViewWithTheRegisteredInstances()
		{
			ApplicationModel model = ApplicationModel.Instance;
			// Added to the singleton model shared by every test in this process, which is why the
			// finally block removes it even when an assertion fails.
			InstanceNode instance = model.RegistrationModel.InstanceGroup.AddInstance("CONSOLEUI-HOST\\SQL1", "CONSOLEUI-HOST");
			try
			{
				model.ApplicationMode = ApplicationMode.Servers;
				using (var form = new MainForm())
				{
					form.Show();
					// Lets the shown form handle its pending messages, so the selected view exists
					// and is visible before it is inspected.
					System.Windows.Forms.Application.DoEvents();

					ViewManagerControl<ApplicationMode> views = GetViews(form);
					var serverView = Assert.IsType<ServerView>(views.SelectedViewItem.Control);
					Assert.True(serverView.Visible);
					// StartsWith, ignoring case, because the node's text may carry more after the
					// instance name.
					Assert.Contains(AllNodes(serverView.Tree.Nodes), n => n.Text.StartsWith("CONSOLEUI-HOST\\SQL1", StringComparison.OrdinalIgnoreCase));
				}
			}
			finally
			{
				instance.Remove();
			}
		}

		[Fact]
		public void ModeSwitchOnTheToolbarShowsEachView()
		{
			ApplicationModel model = ApplicationModel.Instance;
			model.ApplicationMode = ApplicationMode.Servers;
			using (var form = new MainForm())
			{
				form.Show();
				System.Windows.Forms.Application.DoEvents();
				ViewManagerControl<ApplicationMode> views = GetViews(form);
				var expected = new[]
				{
					Tuple.Create("Policies", ApplicationMode.Policies, typeof(PoliciesStatusView)),
					Tuple.Create("Reports", ApplicationMode.Reports, typeof(BaseControl)),
					Tuple.Create("Agents", ApplicationMode.Agents, typeof(AgentStatusView)),
					Tuple.Create("Servers", ApplicationMode.Servers, typeof(ServerView)),
				};
				foreach (var step in expected)
				{
					// Access key marks are stripped, so a button labelled "&Policies" matches
					// "Policies"; Single fails if the label is missing or appears twice.
					var button = form.Toolbar.Items.OfType<ToolStripButton>().Single(b => b.Text.Replace("&", "") == step.Item1);
					button.PerformClick();
					System.Windows.Forms.Application.DoEvents();

					Assert.Equal(step.Item2, model.ApplicationMode);
					Control shown = views.SelectedViewItem.Control;
					Assert.Equal(step.Item3, shown.GetType());
					Assert.True(shown.Visible);
					// After each click exactly one of the manager's views may be visible.
					Assert.Single(views.Keys, key => views.GetView(key).Control.Visible);
					Assert.True(button.Checked);
				}

				// Policies mode without any policy shows the "No policies" panel.
				form.Toolbar.Items.OfType<ToolStripButton>().Single(b => b.Text.Replace("&", "") == "Policies").PerformClick();
				System.Windows.Forms.Application.DoEvents();
				var policies = (PoliciesStatusView)views.SelectedViewItem.Control;
				Assert.True(policies.NoPoliciesBox.Visible);
			}
		}
	}
}
