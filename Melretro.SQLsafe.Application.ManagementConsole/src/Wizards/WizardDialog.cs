using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Indispensable.Mvc;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards
{
	/// <summary>
	/// Hosts wizard pages in the order they are added, with Back, Next, Finish, Cancel and Help.
	/// Leaving a page forwards validates it fully (Next and Finish). A silent validation, when the
	/// page reports a change, only decides whether Finish is enabled on the last page: pages fail
	/// it until their full validation has run its checks (server, file access), so it does not
	/// hold Next back. Finish closes the dialog with DialogResult.OK.
	/// </summary>
	public class WizardDialog : BaseForm
	{
		/// <summary>Help topic per page key, for <see cref="WizardPage_ShowHelp"/>.</summary>
		protected IDictionary<string, string> _helpTopics = new Dictionary<string, string>();

		private readonly List<string> keys = new List<string>();
		private readonly List<WizardPage> pages = new List<WizardPage>();
		private readonly HashSet<WizardPage> loadedPages = new HashSet<WizardPage>();
		private readonly DispatchController<string> wizardDispatchController = new DispatchController<string>();
		private int current = -1;

		private readonly Panel headerPanel;
		private readonly Label titleLabel;
		private readonly Label instructionsLabel;
		private readonly Panel pagePanel;
		private readonly Panel buttonPanel;
		private readonly Button helpButton;
		private readonly Button backButton;
		private readonly Button nextButton;
		private readonly Button finishButton;
		private readonly Button cancelButton;

		public WizardDialog()
		{
			SuspendLayout();
			headerPanel = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.White, Padding = new Padding(12, 8, 12, 4) };
			titleLabel = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font("Tahoma", 9.75F, FontStyle.Bold) };
			instructionsLabel = new Label { Dock = DockStyle.Fill };
			headerPanel.Controls.Add(instructionsLabel);
			headerPanel.Controls.Add(titleLabel);

			pagePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };

			buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 42 };
			helpButton = NewButton("&Help", 8, AnchorStyles.Left | AnchorStyles.Top);
			cancelButton = NewButton("Cancel", 0, AnchorStyles.Right | AnchorStyles.Top);
			finishButton = NewButton("&Finish", 0, AnchorStyles.Right | AnchorStyles.Top);
			nextButton = NewButton("&Next >", 0, AnchorStyles.Right | AnchorStyles.Top);
			backButton = NewButton("< &Back", 0, AnchorStyles.Right | AnchorStyles.Top);
			cancelButton.DialogResult = DialogResult.Cancel;
			helpButton.Click += delegate { WizardPage_ShowHelp(CurrentPage, EventArgs.Empty); };
			backButton.Click += delegate { MoveTo(current - 1, false); };
			nextButton.Click += delegate { MoveTo(current + 1, true); };
			finishButton.Click += delegate { Finish(); };
			buttonPanel.Controls.AddRange(new Control[] { helpButton, backButton, nextButton, finishButton, cancelButton });
			buttonPanel.Resize += delegate { LayoutButtons(); };

			Controls.Add(pagePanel);
			Controls.Add(headerPanel);
			Controls.Add(buttonPanel);
			CancelButton = cancelButton;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ShowHelp = false;
			ResumeLayout(false);
		}

		#region Properties

		/// <summary>The pages in wizard order.</summary>
		public IEnumerable<WizardPage> Pages
		{
			get { return pages; }
		}

		/// <summary>Whether the Help button is shown.</summary>
		public bool ShowHelp
		{
			get { return helpButton.Visible; }
			set { helpButton.Visible = value; }
		}

		/// <summary>The dispatch controller whose first target is the page shown.</summary>
		public DispatchController<string> WizardDispatchController
		{
			get { return wizardDispatchController; }
		}

		public WizardPage CurrentPage
		{
			get { return current >= 0 ? pages[current] : null; }
		}

		public string CurrentPageKey
		{
			get { return current >= 0 ? keys[current] : null; }
		}

		#endregion

		#region Methods

		public void AddPage(string key, WizardPage page)
		{
			if (keys.Contains(key))
			{
				throw new ArgumentException("A page with the key \"" + key + "\" is already added.", "key");
			}
			keys.Add(key);
			pages.Add(page);
			page.WizardDispatchController = wizardDispatchController;
			page.Dock = DockStyle.Fill;
			page.Visible = false;
			page.PageChanged += Page_PageChanged;
			pagePanel.Controls.Add(page);
		}

		/// <summary>
		/// Adds a button of the wizard's own at the left of the button row, before Help.
		/// </summary>
		protected void AddButton(Button button)
		{
			button.Size = new Size(75, 23);
			button.Top = 10;
			button.Left = helpButton.Left;
			button.Anchor = AnchorStyles.Left | AnchorStyles.Top;
			helpButton.Left = button.Right + 6;
			buttonPanel.Controls.Add(button);
		}

		/// <summary>
		/// When Finish (DialogResult.OK) closes the wizard, runs its operation; when it cannot be
		/// submitted, the wizard says why and stays open.
		/// </summary>
		protected void SubmitOnFinish(FormClosingEventArgs e, string operation, MethodInvoker submit)
		{
			if (e.Cancel || DialogResult != DialogResult.OK)
			{
				return;
			}
			Cursor previous = Cursor;
			Cursor = Cursors.WaitCursor;
			try
			{
				submit();
			}
			catch (Exception ex)
			{
				Logger.Error("The " + operation + " could not be submitted: " + ex.Message, ex);
				MessageDialog.Show(this, "The " + operation + " could not be submitted.<br><br>" + ex.Message, Text, MessageBoxType.Error);
				e.Cancel = true;
				DialogResult = DialogResult.None;
			}
			finally
			{
				Cursor = previous;
			}
		}

		/// <summary>
		/// Opens the help topic registered for the page shown.
		/// </summary>
		protected void WizardPage_ShowHelp(object sender, EventArgs e)
		{
			string topic;
			if (CurrentPageKey != null && _helpTopics.TryGetValue(CurrentPageKey, out topic))
			{
				DocumentationHelper.ShowHelp(this, topic);
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (pages.Count > 0 && current < 0)
			{
				Show(0);
			}
		}

		private void Show(int index)
		{
			WizardPage leaving = CurrentPage;
			if (leaving != null)
			{
				wizardDispatchController.ReleaseTarget(leaving);
				leaving.Visible = false;
				leaving.RaisePageExited();
			}

			current = index;
			WizardPage page = pages[index];
			titleLabel.Text = page.Title;
			// A page that gives no instructions is introduced by its subtitle.
			string instructions = page.Instructions.Length > 0 ? page.Instructions : page.Subtitle;
			instructionsLabel.Text = string.IsNullOrEmpty(page.Instructions2) ? instructions : instructions + Environment.NewLine + page.Instructions2;
			page.Visible = true;
			// The page is the first target before it is entered, so that the commands it binds on
			// entering get their state from it.
			wizardDispatchController.CaptureTarget(page);
			if (loadedPages.Add(page))
			{
				page.RaisePageLoaded();
			}
			page.RaisePageEnter();
			UpdateButtons();
		}

		/// <summary>
		/// Moving forward validates the page shown first; moving back does not.
		/// </summary>
		private void MoveTo(int index, bool validate)
		{
			if (index < 0 || index >= pages.Count)
			{
				return;
			}
			if (validate && !ValidateCurrentPage(false))
			{
				return;
			}
			Show(index);
		}

		private void Finish()
		{
			if (!ValidateCurrentPage(false))
			{
				return;
			}
			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Validates the page shown. A full validation shows the critical messages and focuses the
		/// first message's control.
		/// </summary>
		private bool ValidateCurrentPage(bool silent)
		{
			WizardPage page = CurrentPage;
			if (page == null)
			{
				return true;
			}
			var e = new PageValidatingEventArgs(silent);
			Cursor previous = Cursor;
			if (!silent)
			{
				Cursor = Cursors.WaitCursor;
			}
			bool valid;
			try
			{
				valid = page.ValidatePage(e);
			}
			finally
			{
				Cursor = previous;
			}
			if (!valid && !silent && e.CriticalMessages.Count > 0)
			{
				var text = new StringBuilder();
				foreach (ValidationMessage message in e.CriticalMessages)
				{
					text.AppendLine(message.Text);
				}
				MessageDialog.Show(this, text.ToString(), Text, MessageBoxType.Error);
				Control focus = e.CriticalMessages[0].Control;
				if (focus != null && focus.CanFocus)
				{
					focus.Focus();
				}
			}
			return valid;
		}

		private void Page_PageChanged(object sender, EventArgs e)
		{
			if (ReferenceEquals(sender, CurrentPage))
			{
				UpdateButtons();
			}
		}

		private void UpdateButtons()
		{
			backButton.Enabled = current > 0;
			nextButton.Enabled = current < pages.Count - 1;
			finishButton.Enabled = current == pages.Count - 1 && ValidateCurrentPage(true);
			AcceptButton = nextButton.Enabled ? nextButton : finishButton;
		}

		private Button NewButton(string text, int left, AnchorStyles anchor)
		{
			return new Button { Text = text, Size = new Size(75, 23), Top = 10, Left = left, Anchor = anchor, UseVisualStyleBackColor = true };
		}

		private void LayoutButtons()
		{
			int x = buttonPanel.ClientSize.Width - 8;
			foreach (Button button in new[] { cancelButton, finishButton, nextButton, backButton })
			{
				x -= button.Width;
				button.Left = x;
				x -= 6;
			}
		}

		#endregion
	}
}
