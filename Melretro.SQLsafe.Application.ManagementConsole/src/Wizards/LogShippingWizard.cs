/*
 * Runs a six-page log shipping policy wizard in which every page edits the object returned by
 * model.Clone(), while the model passed in is kept for comparison. Page keys double as keys for
 * the help topics. When the form closes with OK and changes are not yet saved, policy tasks are
 * generated and shown in a task dialog. Cancelling that dialog keeps the wizard open.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards
{
	/// <summary>
	/// Log Shipping Wizard dialog
	/// </summary>
	internal partial class LogShippingWizard : WizardDialog, IPolicyWizardDialog 
	{
		private readonly LogShippingWizardModel wizardModel;
		/// <summary>
		/// Starts as the model passed in and is replaced by the edited model once the task dialog
		/// is confirmed.
		/// </summary>
		private LogShippingWizardModel wizardModelOriginal; // used when changes are confirmed and saved
		
		public LogShippingWizardModel EditedModel 
		{
			get { return wizardModel; }
		}

		public LogShippingWizard(LogShippingWizardModel model) : this(model, true)
		{}
		
		/// <summary>
		/// Only the public model constructor passes true. The parameterless one passes false, so
		/// OpenedForEdit stays unset and Finish generates new-policy tasks.
		/// </summary>
		private LogShippingWizard(LogShippingWizardModel model, bool edit)
		{
			ArgumentHelper.AssertNotNull(model, "wizardModel");
			this.wizardModel = model.Clone();
			if (edit)
				wizardModel.OpenedForEdit = true;
			wizardModelOriginal = model;
			
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();

			//
			// Add pages to the wizard.
			//
			AddPage("general", new LogShippingGeneralPage(wizardModel));
			AddPage("database", new LogShippingPrimaryDatabasePage(wizardModel));
			AddPage("location", new LogShippingPrimaryLocationPage(wizardModel));
			AddPage("secondary", new LogShippingSecondaryListPage(wizardModel));
			AddPage("notifications", new LogShippingNotificationsPage(wizardModel));
			AddPage("summary", new LogShippingSummaryPage(wizardModel));
			
			// Set after InitializeComponent, so this replaces the designer's 640x450 client size.
			Size = new System.Drawing.Size(750, 575);
			ShowHelp = true;
			foreach (WizardPage page in Pages)
				page.ShowHelp += WizardPage_ShowHelp;

			// Keys must match the AddPage keys above so each page finds its topic.
			_helpTopics.Add("general", "SQLsafe Help\\LSPW General.htm"); //$NON-NLS-1$
			_helpTopics.Add("database", "SQLsafe Help\\LSPW Primary.htm"); //$NON-NLS-1$
			_helpTopics.Add("location", "SQLsafe Help\\LSPW Location.htm"); //$NON-NLS-1$
			_helpTopics.Add("secondary", "SQLsafe Help\\LSPW Secondary.htm"); //$NON-NLS-1$
			_helpTopics.Add("notifications", "SQLsafe Help\\LSPW Notifications.htm"); //$NON-NLS-1$
			_helpTopics.Add("summary", "SQLsafe Help\\LSPW Summary.htm"); //$NON-NLS-1$
		}

		public LogShippingWizard() : this(new LogShippingWizardModel(), false)
		{}
		
		public LogShippingWizardModel WizardModel { get { return wizardModel; } }
		
		private void LogShippingWizard_FormClosing(object sender, FormClosingEventArgs e)
		{
			if(DialogResult == DialogResult.OK)
			    HandleFinishClicked(e);
		}
		
		private void HandleFinishClicked(FormClosingEventArgs e)
		{
			// Already-saved changes close without showing the task dialog.
			if(wizardModel.ChangesSaved)
			{
				e.Cancel = false;
			}
			else
			{
				using(PolicyWizardTaskDialog td = new PolicyWizardTaskDialog(wizardModel))
				{
					List<PolicyTask> tasks = new List<PolicyTask>();
                    // Edits generate tasks from the difference against the original model.
                    if (wizardModel.OpenedForEdit)
                        tasks = PolicyTaskGenerator.GenerateTasksForPolicyEdit(wizardModelOriginal, wizardModel);
                    else
                        tasks = PolicyTaskGenerator.GenerateTasksForNewPolicy(wizardModel);
					td.AddTasks(tasks);
					if(td.ShowDialog(this) == DialogResult.OK)
					{
						e.Cancel = false;
						wizardModelOriginal = wizardModel;
					} else
					{
						// Cancelling the close returns the user to the wizard with edits intact.
						e.Cancel = true;
					}
				}
			}
		}

		IPolicyModel IPolicyWizardDialog.EditedModel
		{
			get { return EditedModel; }
		}

		/// <summary>
		/// Forwards to the inherited form ShowDialog.
		/// </summary>
		DialogResult IPolicyWizardDialog.ShowDialog(IWin32Window owner)
		{
			return ShowDialog(owner);
		}
	}
}
