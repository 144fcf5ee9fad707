using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Application;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards
{
    /// <summary>
    /// Wizard for creating and modifying SQLsafe restore policies
    /// </summary>
    internal partial class RestorePolicyWizard : WizardDialog, IPolicyWizardDialog
    {
        private const string DispatchId_Finish = "RestorePolicyWizard_Finish";

        /// <summary>
        /// The wizard data model object
        /// </summary>
        private readonly RestorePolicyWizardModel wizardModel;
        private RestorePolicyWizardModel wizardModelOriginal;

        #region Interface Properties
        /// <summary>
        /// The data model created or edited by the wizard
        /// </summary>
        public RestorePolicyWizardModel EditedModel
        {
            get { return wizardModel; }
        }
        #endregion        

        #region Constructors
        /// <summary>
        /// Initialize a new instance of the <see cref="RestorePolicyWizard"/> class.
        /// 
        /// Construct a new restore policy wizard 
        /// </summary>
        public RestorePolicyWizard() : this(new RestorePolicyWizardModel(), false)
        {}


        /// <summary>
        /// Initialize a new instance of the <see cref="RestorePolicyWizard"/> class.
        /// construct a new restore policy wizard   
        /// </summary>
        public RestorePolicyWizard(RestorePolicyWizardModel model) : this(model, true)
        {
        }

        /// <summary>
        /// Initialize a new instance of the <see cref="RestorePolicyWizard"/> class.
        /// Construct a new restore policy wizard setting the operation to Edit on the model 
        /// on true indicates edit state
        /// </summary>
        /// <param name="model"></param>
        /// <param name="edit"></param>
        public RestorePolicyWizard(RestorePolicyWizardModel model, bool edit)
        {
            InitializeComponent();
            // Pages edit a clone, so cancelling leaves the caller's model untouched. The original
            // is kept as the baseline for edit tasks.
            wizardModel = model.Clone();
            wizardModelOriginal = model;
            wizardModel.OpenedForEdit = edit;

            // We've opened for edit, so we already know everything is valid, ignore this warning.
            if (edit)
            {
                wizardModel.RestoreSource.LocationVerified = true;
            }

            // These page keys must match the _helpTopics keys below. All pages share the same
            // cloned model.
            AddPage("general", new RestorePolicyWizardGeneralPage(wizardModel));
            AddPage("source", new RestorePolicyWizardSourcePage(wizardModel));

            AddPage("target", new RestorePolicyWizardTargetPage(wizardModel));
            AddPage("notifications", new RestorePolicyWizardNotificationsPage(wizardModel));
            AddPage("summary", new RestorePolicyWizardSummaryPage(wizardModel));
            ShowHelp = true;

            // This subscribes after every page is added, so each page gets the help handler.
            foreach (WizardPage page in Pages)
            {
                page.ShowHelp += WizardPage_ShowHelp;
            }

            _helpTopics.Add("general", @"SQLsafe Help\Restore Policy Wizard General.htm");
            _helpTopics.Add("source", @"SQLsafe Help\Restore Policy Wizard Source.htm");
            _helpTopics.Add("target", @"SQLsafe Help\Restore Policy Wizard Target.htm");
            _helpTopics.Add("notifications", @"SQLsafe Help\Restore Policy Wizard Notifications.htm");
            _helpTopics.Add("summary", @"SQLsafe Help\Restore Policy Wizard Summary.htm");

            // This overrides the designer's 640x450 client size.
            Size = new System.Drawing.Size(830, 540);
        }
        #endregion

        /// <summary>
        /// Only a close with OK goes through the finish step. Cancel closes with no task dialog.
        /// </summary>
        private void RestoreWizard_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                HandleFinishClicked(e);
            }
        }

     

        private void HandleFinishClicked(FormClosingEventArgs e)
        {
            // An unchanged model closes without generating or confirming any tasks.
            if (!wizardModel.Dirty)
            {
                e.Cancel = false;
                return;
            }

            using (var dialog = new PolicyWizardTaskDialog(wizardModel))
            {
                List<PolicyTask> tasks;
                // An edit diffs the original against the clone. A new policy generates its tasks
                // from the clone alone.
                if (wizardModel.OpenedForEdit)
                {
                    tasks = PolicyTaskGenerator.GenerateTasksForPolicyEdit(wizardModelOriginal, wizardModel);
                }
                else
                {
                    tasks = PolicyTaskGenerator.GenerateTasksForNewPolicy(wizardModel);
                }
                dialog.AddTasks(tasks);

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    e.Cancel = false;
                    // The confirmed model becomes the baseline for any later comparison.
                    wizardModelOriginal = wizardModel;
                }
                else
                {
                    // Declining the tasks keeps the wizard open, so the user can keep editing.
                    e.Cancel = true;
                }
            }
        }

      

        #region IPolicyWizardDialog Interface

        IPolicyModel IPolicyWizardDialog.EditedModel
        {
            get { return EditedModel; }
        }

        DialogResult IPolicyWizardDialog.ShowDialog(IWin32Window owner)
        {
            return ShowDialog(owner);
        }
        #endregion

    }
}
