using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Indispensable.Mvc;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// One page of a <see cref="WizardDialog"/>. The wizard raises PageLoaded once, PageEnter each
	/// time the page is shown, PageBeforeValidating and PageValidating before it is left and
	/// PageExited when it is left. While shown, the page is the wizard dispatch controller's
	/// first command target.
	/// </summary>
	public class WizardPage : UserControl, IDispatchCommandTarget<string>
	{
		/// <summary>
		/// The application model; null when the page is built by a designer.
		/// </summary>
		protected ApplicationModel model;

		private string title = string.Empty;
		private string subtitle = string.Empty;
		private string instructions = string.Empty;
		private string instructions2 = string.Empty;
		private DispatchController<string> wizardDispatchController = new DispatchController<string>();

		public WizardPage()
		{
			if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
			{
				model = ApplicationModel.Instance;
			}
			HelpRequested += WizardPage_HelpRequested;
		}

		#region Properties

		[Category("Wizard")]
		public string Title
		{
			get { return title; }
			set { title = value ?? string.Empty; }
		}

		[Category("Wizard")]
		public string Subtitle
		{
			get { return subtitle; }
			set { subtitle = value ?? string.Empty; }
		}

		[Category("Wizard")]
		public string Instructions
		{
			get { return instructions; }
			set { instructions = value ?? string.Empty; }
		}

		[Category("Wizard")]
		public string Instructions2
		{
			get { return instructions2; }
			set { instructions2 = value ?? string.Empty; }
		}

		/// <summary>
		/// The controller of the wizard that hosts the page.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DispatchController<string> WizardDispatchController
		{
			get { return wizardDispatchController; }
			internal set { wizardDispatchController = value; }
		}

		/// <summary>
		/// The application-level dispatch controller (the main window's).
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DispatchController<string> DispatchController
		{
			get { return DispatchController<string>.DefaultInstance; }
		}

		#endregion

		#region Events

		public event EventHandler PageLoaded;
		public event EventHandler PageEnter;
		public event EventHandler PageExited;
		public event EventHandler PageBeforeValidating;
		public event EventHandler<PageValidatingEventArgs> PageValidating;
		/// <summary>Raised when the user asks for help on the page.</summary>
		public event EventHandler ShowHelp;
		/// <summary>Raised when the page's content changed, so the wizard revalidates it.</summary>
		public event EventHandler PageChanged;

		#endregion

		#region Methods

		protected void OnPageChanged()
		{
			EventHandler handler = PageChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		internal void RaisePageLoaded()
		{
			Raise(PageLoaded);
		}

		internal void RaisePageEnter()
		{
			Raise(PageEnter);
		}

		internal void RaisePageExited()
		{
			Raise(PageExited);
		}

		internal void RaiseShowHelp()
		{
			Raise(ShowHelp);
		}

		/// <summary>
		/// Runs PageBeforeValidating and PageValidating; true when the page may be left.
		/// </summary>
		internal bool ValidatePage(PageValidatingEventArgs e)
		{
			Raise(PageBeforeValidating);
			EventHandler<PageValidatingEventArgs> handler = PageValidating;
			if (handler != null)
			{
				handler(this, e);
			}
			return !e.Cancel && e.CriticalMessages.Count == 0;
		}

		/// <summary>
		/// Asks each host's Backup Agent whether it runs in FIPS mode. A host that cannot be asked
		/// counts as not FIPS enabled and adds a message.
		/// </summary>
		protected Dictionary<string, bool> ProcessFips(string[] hosts, IList<ValidationMessage> messages)
		{
			var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
			foreach (string host in hosts)
			{
				if (result.ContainsKey(host))
				{
					continue;
				}
				bool enabled = false;
				try
				{
					enabled = BackupServiceHelper.GetBackupRemotableObject(host).IsFipsEnabled();
				}
				catch (Exception ex)
				{
					Logger.Error("Could not read the FIPS mode of " + host + ": " + ex.Message, ex);
					messages.Add(new ValidationMessage(string.Format("Could not determine whether FIPS mode is enabled on \"{0}\": {1}", host, ex.Message)));
				}
				result.Add(host, enabled);
			}
			return result;
		}

		public virtual bool QueryStatus(DispatchCommand<string> command)
		{
			return false;
		}

		public virtual bool Execute(DispatchCommand<string> command)
		{
			return false;
		}

		private void WizardPage_HelpRequested(object sender, HelpEventArgs hlpevent)
		{
			hlpevent.Handled = true;
			RaiseShowHelp();
		}

		private void Raise(EventHandler handler)
		{
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		#endregion
	}
}
