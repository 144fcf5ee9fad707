/*
 * Runs a TestFileAccessCommand for each path of each FileTestItem on a background thread that
 * starts when the dialog is first shown. It stores one FileDetail per path in the item and sets
 * the item's Passed. Each result is turned into text by GetMessage and added to the list on the UI
 * thread through BeginInvoke; after the last file, the summary shows how many files failed and OK
 * is enabled. Closing the dialog aborts a thread that is still running. Callers fill
 * FileTestItems, may set OperationType before showing the dialog, and read the items' outcomes
 * after it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Tests, through each server's Backup Agent, that the files of the items can be written (backup)
	/// or read (restore), and lists the outcome of each file. Each item's FileDetails and Passed are
	/// set. OK closes the dialog once the tests are done; Cancel closes it with DialogResult.Abort.
	/// </summary>
	internal class FileAccessTesterDialog : BaseDialog
	{
		private readonly List<FileTestItem> fileTestItems = new List<FileTestItem>();
		/// <summary>
		/// Backup by default; used for every item whose own OperationType is null.
		/// </summary>
		private OperationType operationType = OperationType.Backup;
		private readonly ListView results;
		private readonly Label summary;
		private readonly Button okButton;
		private readonly Button cancelButton;
		/// <summary>
		/// Set in OnShown and null until then.
		/// </summary>
		private Thread worker;

		public FileAccessTesterDialog()
		{
			Text = "Test File Access";
			ClientSize = new Size(560, 300);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			results = new ListView { Name = "results", View = View.Details, FullRowSelect = true, Location = new Point(12, 12), Size = new Size(536, 210), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
			results.Columns.Add("File", 260);
			results.Columns.Add("Server", 90);
			results.Columns.Add("Result", 180);
			summary = new Label { Location = new Point(12, 230), Size = new Size(536, 30), Text = "Testing access..." };
			// Disabled until ShowDone runs, so OK cannot close the dialog while tests are pending.
			okButton = new Button { Name = "okButton", Text = "OK", Location = new Point(392, 266), Size = new Size(75, 23), DialogResult = DialogResult.OK, Enabled = false, UseVisualStyleBackColor = true };
			// Cancel closes with Abort, which callers can tell apart from a completed run (OK).
			cancelButton = new Button { Text = "Cancel", Location = new Point(473, 266), Size = new Size(75, 23), DialogResult = DialogResult.Abort, UseVisualStyleBackColor = true };
			Controls.AddRange(new Control[] { results, summary, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
		}

		/// <summary>The operation the files are tested for, unless an item names its own.</summary>
		public OperationType OperationType
		{
			get { return operationType; }
			set { operationType = value; }
		}

		public List<FileTestItem> FileTestItems
		{
			get { return fileTestItems; }
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// A background thread, so it does not keep the process alive; it starts in OnShown,
			// when the window handle that BeginInvoke needs exists.
			worker = new Thread(TestAll) { IsBackground = true, Name = "FileAccessTester" };
			worker.Start();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			if (worker != null && worker.IsAlive)
			{
				// Stops a test run that is still in progress, for example after Cancel.
				worker.Abort();
			}
			base.OnFormClosed(e);
		}

		private void TestAll()
		{
			int failed = 0;
			foreach (FileTestItem item in fileTestItems)
			{
				// Earlier results are cleared so that a rerun does not append to them.
				item.FileDetails.Clear();
				for (int i = 0; i < item.FilePaths.Count; i++)
				{
					// Ordinal is 1-based: the first path gets 1.
					FileDetail detail = Test(item, item.FilePaths[i], i + 1);
					item.FileDetails.Add(detail);
					// Counts failures across all items, so two items with one failed file each
					// give 2.
					failed += detail.Passed ? 0 : 1;
					ShowDetail(item, detail);
				}
				// TrueForAll is true for an empty list, so an item with no paths passes.
				item.Passed = item.FileDetails.TrueForAll(d => d.Passed);
			}
			ShowDone(failed);
		}

		private FileDetail Test(FileTestItem item, string path, int ordinal)
		{
			// The item's own operation type wins over the dialog's default.
			OperationType type = item.OperationType ?? operationType;
			var command = new TestFileAccessCommand(item.ServerName);
			command.OperationType = type;
			command.Filename = path;
			command.StorageDevice = item.StorageDevice;
			command.Credential = item.Credential;
			command.Ordinal = ordinal;
			TestFileAccessCommandResult result;
			// The result comes from the out parameter; the state's message is kept only when the
			// command reports failure, and GetMessage uses it only for results it does not name.
			command.Execute(out result);
			string message = command.State.Category == CommandStateCategory.Failed ? command.State.Message : null;
			return new FileDetail(path, result, GetMessage(result, type, item.ServerName, message));
		}

		private static string GetMessage(TestFileAccessCommandResult result, OperationType type, string server, string message)
		{
			switch (result)
			{
				case TestFileAccessCommandResult.Success:
					return "Access verified";
				case TestFileAccessCommandResult.FileNotFound:
					// For a backup, a file that is not found is reported as a missing folder; for
					// a restore, as a missing file.
					return type == OperationType.Backup ? "The folder does not exist" : "The file does not exist";
				case TestFileAccessCommandResult.InvalidBackupArchiveDirectory:
					return "The folder does not exist";
				case TestFileAccessCommandResult.FileNotSpecified:
					return "No file is named, or the name is a folder";
				case TestFileAccessCommandResult.UnauthorizedAccess:
				case TestFileAccessCommandResult.SecurityError:
					return "Access is denied";
				case TestFileAccessCommandResult.SocketError:
					return "The Backup Agent on " + server + " could not be reached";
				case TestFileAccessCommandResult.UncMacrosNotSupported:
					return "The Backup Agent does not support macros in network paths";
				case TestFileAccessCommandResult.PathTooLong:
					return "The path is too long";
				case TestFileAccessCommandResult.FileInUse:
					return "The file is in use";
				default:
					// Falls back to the command's failure message, or to generic text when there
					// is none.
					return string.IsNullOrEmpty(message) ? "The access test failed" : message;
			}
		}

		private void ShowDetail(FileTestItem item, FileDetail detail)
		{
			RunOnUiThread(delegate
			{
				var row = new ListViewItem(new[] { detail.Path, item.ServerName, detail.Message });
				// Failed rows are drawn in Firebrick; passed rows use the normal window text
				// color.
				row.ForeColor = detail.Passed ? SystemColors.WindowText : Color.Firebrick;
				row.Tag = detail;
				results.Items.Add(row);
			});
		}

		private void ShowDone(int failed)
		{
			RunOnUiThread(delegate
			{
				// For example, two failures give "Access to 2 file(s) could not be verified."
				summary.Text = failed == 0
					? "Access to every file was verified."
					: string.Format("Access to {0} file(s) could not be verified.", failed);
				okButton.Enabled = true;
				okButton.Focus();
			});
		}

		private void RunOnUiThread(MethodInvoker action)
		{
			try
			{
				if (!IsDisposed)
				{
					// BeginInvoke queues the action on the UI thread without waiting; the
					// IsDisposed check and the catch drop updates once the form is gone or has no
					// handle.
					BeginInvoke(action);
				}
			}
			catch (InvalidOperationException)
			{
			}
		}
	}
}
