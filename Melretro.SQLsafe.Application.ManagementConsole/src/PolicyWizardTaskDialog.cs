using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Installers;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Applies a policy: lists the tasks generated for it and, on Start, runs them in order on a
	/// worker thread, showing each task's state and message. It answers the tasks' questions: a
	/// prompt becomes a message box, an agent upgrade request asks for a Windows account
	/// (WindowsAuthDialog) unless the host's agent is current, a file the agent cannot reach asks
	/// for the location's account. Closing after the run returns
	/// OK; closing before it returns Cancel.
	/// </summary>
	internal class PolicyWizardTaskDialog : BaseDialog
	{
		private readonly IPolicyModel model;
		private readonly List<PolicyTask> tasks = new List<PolicyTask>();
		private readonly ListView taskList;
		private readonly Label resultLabel;
		private readonly Button startButton;
		private readonly Button closeButton;
		private volatile bool running;
		private bool finished;

		public PolicyWizardTaskDialog(IPolicyModel model)
		{
			ArgumentHelper.AssertNotNull(model, "model");
			this.model = model;

			SuspendLayout();
			Text = "Apply Policy " + model.Name;
			ClientSize = new Size(640, 360);
			MinimumSize = new Size(400, 250);
			var instructions = new Label { Text = "These tasks apply the policy. Click Start to run them.", Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 8, 8, 0) };
			taskList = new ListView { Name = "taskList", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
			taskList.Columns.Add("Task", 260);
			taskList.Columns.Add("Status", 125);
			taskList.Columns.Add("Message", 235);
			// Sized as the dialog before the buttons anchored to its right are added.
			var buttons = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 40) };
			resultLabel = new Label { Name = "resultLabel", Location = new Point(8, 12), Size = new Size(440, 20), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
			startButton = new Button { Name = "startButton", Text = "&Start", Size = new Size(75, 23), Location = new Point(472, 8), Anchor = AnchorStyles.Right | AnchorStyles.Top };
			closeButton = new Button { Name = "closeButton", Text = "Cancel", Size = new Size(75, 23), Location = new Point(556, 8), Anchor = AnchorStyles.Right | AnchorStyles.Top };
			startButton.Click += StartButton_Click;
			closeButton.Click += delegate { Close(); };
			buttons.Controls.AddRange(new Control[] { resultLabel, startButton, closeButton });
			Controls.Add(taskList);
			Controls.Add(instructions);
			Controls.Add(buttons);
			AcceptButton = startButton;
			ResumeLayout(false);
		}

		/// <summary>True once every task has run.</summary>
		internal bool Finished
		{
			get { return finished; }
		}

		internal ListView TaskList
		{
			get { return taskList; }
		}

		/// <summary>
		/// Adds tasks to run after the ones already added.
		/// </summary>
		public void AddTasks(List<PolicyTask> newTasks)
		{
			foreach (PolicyTask task in newTasks)
			{
				tasks.Add(task);
				task.StatusChanged += Task_StatusChanged;
				task.PromptUser += Task_PromptUser;
				task.AgentUpgradeRequest += Task_AgentUpgradeRequest;
				task.FileAccessCredentialsRequest += Task_FileAccessCredentialsRequest;
				var item = new ListViewItem(new[] { task.Name, task.State.ToString(), task.Message ?? string.Empty }) { Tag = task };
				taskList.Items.Add(item);
			}
			startButton.Enabled = tasks.Count > 0;
		}

		private void StartButton_Click(object sender, EventArgs e)
		{
			running = true;
			startButton.Enabled = false;
			closeButton.Enabled = false;
			resultLabel.Text = "Running...";
			var worker = new Thread(RunTasks) { IsBackground = true, Name = "Apply policy " + model.Name };
			worker.Start();
		}

		/// <summary>
		/// Runs every task in order with one settings object, as the tasks expect: a task that
		/// aborts cancels the ones after it.
		/// </summary>
		private void RunTasks()
		{
			var settings = new PolicyTaskSettings(model);
			foreach (PolicyTask task in tasks)
			{
				try
				{
					task.Execute(ref settings);
				}
				catch (Exception ex)
				{
					Logger.Error("Policy task \"" + task.Name + "\" failed.", ex);
				}
			}
			running = false;
			BeginInvoke(new MethodInvoker(OnTasksFinished));
		}

		private void OnTasksFinished()
		{
			finished = true;
			int failed = tasks.FindAll(t => t.State != PolicyTaskState.CompletedSuccess).Count;
			resultLabel.Text = failed == 0
				? "All tasks completed successfully."
				: string.Format("{0} of {1} tasks did not complete.", failed, tasks.Count);
			closeButton.Text = "Close";
			closeButton.Enabled = true;
			AcceptButton = closeButton;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (running)
			{
				e.Cancel = true;
				return;
			}
			DialogResult = finished ? DialogResult.OK : DialogResult.Cancel;
			base.OnFormClosing(e);
		}

		private void Task_StatusChanged(object sender, InstallerEventArgs e)
		{
			var task = (PolicyTask)sender;
			RunOnUiThread(delegate
			{
				foreach (ListViewItem item in taskList.Items)
				{
					if (item.Tag == task)
					{
						item.SubItems[1].Text = task.State.ToString();
						item.SubItems[2].Text = task.Message ?? string.Empty;
					}
				}
			}, false);
		}

		private void Task_PromptUser(object sender, InstallerPromptEventArgs e)
		{
			RunOnUiThread(delegate
			{
				e.DialogResult = MessageDialog.Show(this, e.Message, Text, MessageBoxType.Question,
					e.ShowCancel ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo);
			}, true);
		}

		/// <summary>
		/// A host whose Backup Agent answers with the current version needs nothing. Otherwise a
		/// Windows account of the host is asked for and the agent installed with it; without one
		/// the request is cancelled.
		/// </summary>
		private void Task_AgentUpgradeRequest(object sender, PolicyTaskWindowsIdentityRequestEventArgs e)
		{
			// The request names the SQL Server's host (perhaps with a port); the agent runs on the host.
			string host = e.InstanceNode != null ? e.InstanceNode.HostName : SqlServerHelper.GetHostName(e.HostName);
			Version version;
			bool ready = BackupServiceHelper.IsReady(host, ServicePorts.Instance.BackupServerTcpPort, out version);
			if (ready && version != null && version >= SQLsafeVersion.Current)
			{
				return;
			}
			RunOnUiThread(delegate
			{
				using (var dialog = new WindowsAuthDialog(host))
				{
					dialog.Message = ready
						? string.Format("The SQLsafe Backup Agent on {0} is version {1}; this policy needs version {2}. Enter a Windows account that administers {0} to upgrade it.", host, version, SQLsafeVersion.Current)
						: string.Format("The SQLsafe Backup Agent on {0} does not answer. Enter a Windows account that administers {0} to install it.", host);
					if (dialog.ShowDialog(this) != DialogResult.OK)
					{
						e.Cancel = true;
						return;
					}
					e.NewIdentity = dialog.WindowsIdentity;
				}
				try
				{
					var installer = new BackupServiceInstaller(host, ApplicationModel.Instance.ManagementService.Hostname, null);
					installer.WindowsIdentity = e.NewIdentity;
					installer.Install();
				}
				catch (Exception ex)
				{
					LogError(ex);
					ShowErrorMessage(ex.Message);
					e.Cancel = true;
				}
			}, true);
		}

		/// <summary>
		/// A file that a task's operation writes or reads on a host: the host's Backup Agent checks
		/// that it reaches the file with the task's account. Where it does not, a Windows account
		/// for the location is asked for and checked in turn; without one the request is cancelled.
		/// </summary>
		private void Task_FileAccessCredentialsRequest(object sender, PolicyTaskFileAccessRequestEventArgs e)
		{
			var tester = new TestFileAccessModel(e.HostName);
			NetworkCredential credential = e.Credential;
			while (true)
			{
				TestFileAccessCommandResult result;
				string message;
				try
				{
					result = tester.TestFileAccess(e.OperationType, e.Filename, StorageDevice.Disk, credential == null ? null : credential.UserName,
						credential == null ? null : credential.Password, 1, null, null, out message);
				}
				catch (Exception ex)
				{
					LogError(ex);
					result = TestFileAccessCommandResult.UnknownError;
				}
				if (result == TestFileAccessCommandResult.Success)
				{
					e.Credential = credential;
					e.FileAccessResult = PolicyPromptResult.OK;
					return;
				}
				bool chosen = false;
				RunOnUiThread(delegate
				{
					using (var dialog = new PolicyLocationCredentialDialog())
					{
						dialog.Text = string.Format("{0} cannot reach {1} ({2})", e.HostName, e.Filename, result);
						dialog.Credential = credential;
						chosen = dialog.ShowDialog(this) == DialogResult.OK;
						credential = dialog.CredentialType == PolicyOperationCredentialType.WindowsCredential ? dialog.Credential : null;
					}
				}, true);
				if (!chosen)
				{
					e.FileAccessResult = PolicyPromptResult.Cancel;
					return;
				}
			}
		}

		private void RunOnUiThread(MethodInvoker action, bool wait)
		{
			if (!InvokeRequired)
			{
				action();
			}
			else if (wait)
			{
				Invoke(action);
			}
			else
			{
				BeginInvoke(action);
			}
		}
	}
}
