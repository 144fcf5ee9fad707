using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>
	/// The running console of the policy tests (in a child process, as ConsoleStartupTests run it):
	/// started with SQL Server instances registered in Policies mode, the wizards' and the task
	/// runner's buttons, the answers to message boxes, and the jobs in msdb.
	/// </summary>
	internal sealed class PolicyTestConsole
	{
		private readonly HashSet<Form> answered = new HashSet<Form>();

		/// <summary>The task runner's last results: name, state, message.</summary>
		public List<string[]> Results;

		public MainForm Form;

		/// <summary>
		/// Starts the console as the program does, with the stand-in's instance (with the databases,
		/// made when missing) and the other instances given registered, in Policies mode, and runs
		/// the script; the other instances are unregistered after it.
		/// </summary>
		public void Run(FormScript script, string[] databases, params string[] otherInstances)
		{
			using (var master = new SqlConnection(TestDatabase.ConnectionString("master")))
			{
				master.Open();
				foreach (string database in databases)
				{
					if (Convert.ToInt32(new SqlCommand("SELECT count(*) FROM sys.databases WHERE name = '" + database + "'", master).ExecuteScalar()) == 0)
						new SqlCommand("CREATE DATABASE [" + database + "]", master).ExecuteNonQuery();
				}
			}
			ApplicationModel model = ApplicationModel.Instance;
			using (Form = new MainForm())
			{
				model.MainForm = Form;
				ConsoleStartupTests.Start();
				var instances = new List<InstanceNode>();
				foreach (string server in new[] { TestDatabase.Server }.Concat(otherInstances))
				{
					InstanceNode instance = model.RegistrationModel.InstanceGroup.AddInstance(server, null);
					instance.AuthToken = new SqlServerAuthToken(TestDatabase.User, TestDatabase.Password, SecurityModel.User);
					instances.Add(instance);
				}
				model.ApplicationMode = ApplicationMode.Policies;
				model.OnApplicationInitializationComplete();
				Form.Show();
				try
				{
					script.Run();
				}
				finally
				{
					// The registrations outlive the console (the repository keeps them): the other
					// instances' go, so that the next console registers the stand-in's alone.
					instances.Skip(1).ToList().ForEach(i => i.Remove());
				}
			}
			model.Shutdown();
		}

		public PoliciesStatusView View
		{
			get { return (PoliciesStatusView)Form.ContentPane.Controls.OfType<ViewManagerControl<ApplicationMode>>().Single().SelectedViewItem.Control; }
		}

		/// <summary>Clicks the item of the policies tree's menu.</summary>
		public void ClickMenu(string text)
		{
			FormScript.Click(View, View.Tree.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text));
		}

		/// <summary>Selects the policy in the policies tree; false while it is not there.</summary>
		public bool SelectPolicy(string name)
		{
			TreeNode node = View.Tree.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>()).FirstOrDefault(n => n.Text == name);
			if (node == null)
				return false;
			View.Tree.SelectedNode = node;
			return true;
		}

		/// <summary>On the wizard's page, clicks Next; false while another page shows.</summary>
		public static bool Next<T>(string page) where T : WizardDialog
		{
			T wizard = FormScript.Open<T>();
			if (wizard == null || wizard.CurrentPageKey != page)
				return false;
			FormScript.Click(FormScript.Button(wizard, "Next >"));
			return true;
		}

		public static bool Finish<T>() where T : WizardDialog
		{
			T wizard = FormScript.Open<T>();
			if (wizard == null || wizard.CurrentPageKey != "summary")
				return false;
			FormScript.Click(FormScript.Button(wizard, "Finish"));
			return true;
		}

		public static bool StartTasks()
		{
			var dialog = FormScript.Open<PolicyWizardTaskDialog>();
			if (dialog == null)
				return false;
			FormScript.Click(FormScript.Button(dialog, "Start"));
			return true;
		}

		/// <summary>
		/// Answers the tasks' questions Yes; once the tasks ran, keeps their results (name, state,
		/// message) and closes the runner.
		/// </summary>
		public bool TasksEnd()
		{
			var dialog = FormScript.Open<PolicyWizardTaskDialog>();
			if (Answer(dialog.Text, "Yes") || !dialog.Finished)
				return false;
			Results = dialog.TaskList.Items.Cast<ListViewItem>().Select(i => new[] { i.SubItems[0].Text, i.SubItems[1].Text, i.SubItems[2].Text }).ToList();
			FormScript.Click(FormScript.Button(dialog, "Close"));
			return true;
		}

		/// <summary>Clicks the button of the message box with the caption (once); false without one.</summary>
		public bool Answer(string caption, string button, string expected = null)
		{
			Form box = FormScript.MessageBox(caption);
			if (box == null || !answered.Add(box))
				return false;
			if (expected != null)
				Assert.Contains(expected, FormScript.MessageText(box));
			FormScript.Click(FormScript.Button(box, button));
			return true;
		}

		/// <summary>Clicks the link of the label that carries the data (posted, as a click is).</summary>
		public static void ClickLink(LinkLabel label, object data)
		{
			LinkLabel.Link link = label.Links.Cast<LinkLabel.Link>().First(l => Equals(l.LinkData, data));
			MethodInfo onLinkClicked = typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance);
			label.BeginInvoke((MethodInvoker)(() => onLinkClicked.Invoke(label, new object[] { new LinkLabelLinkClickedEventArgs(link) })));
		}

		/// <summary>The jobs in msdb named like the pattern: name, enabled, step subsystem, command, schedule frequency type, id, interval.</summary>
		public static List<object[]> Jobs(string namePattern)
		{
			var jobs = new List<object[]>();
			using (var msdb = new SqlConnection(TestDatabase.ConnectionString("msdb")))
			{
				msdb.Open();
				var command = new SqlCommand(@"SELECT j.name, j.enabled, s.subsystem, s.command, sc.freq_type, j.job_id, sc.freq_interval
					FROM sysjobs j JOIN sysjobsteps s ON s.job_id = j.job_id JOIN sysjobschedules js ON js.job_id = j.job_id
					JOIN sysschedules sc ON sc.schedule_id = js.schedule_id WHERE j.name LIKE @p ORDER BY j.name", msdb);
				command.Parameters.AddWithValue("@p", namePattern);
				using (SqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var row = new object[reader.FieldCount];
						reader.GetValues(row);
						jobs.Add(row);
					}
				}
			}
			return jobs;
		}

		public static int Count(SqlConnection connection, string sql, string parameter)
		{
			var command = new SqlCommand(sql, connection);
			command.Parameters.AddWithValue("@p", parameter);
			return Convert.ToInt32(command.ExecuteScalar());
		}
	}
}
