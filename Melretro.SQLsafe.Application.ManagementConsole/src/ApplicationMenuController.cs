using System.Collections.Generic;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// The console's policy commands: each opens its wizard or dialog for the selected policy and
	/// applies what the user confirms through the task runner (PolicyWizardTaskDialog), then has
	/// the policy tree reloaded from the repository.
	/// </summary>
	internal static class ApplicationMenuController
	{
		private const string Caption = "SQLsafe Management Console";

		/// <summary>Creates a backup policy with the backup policy wizard.</summary>
		public static void ShowBackupPolicyWizard(IWin32Window owner)
		{
			ShowWizard(owner, new BackupPolicyWizard());
		}

		/// <summary>Creates a log shipping policy with the log shipping policy wizard.</summary>
		public static void ShowLogShippingPolicyWizard(IWin32Window owner)
		{
			ShowWizard(owner, new LogShippingWizard());
		}

		/// <summary>Creates a restore policy with the restore policy wizard.</summary>
		public static void ShowRestorePolicyWizard(IWin32Window owner)
		{
			ShowWizard(owner, new RestorePolicyWizard());
		}

		/// <summary>Edits the selected policy in the wizard of its kind.</summary>
		public static void ShowPolicyEditor(IWin32Window owner)
		{
			IPolicyModel policy = PolicyModelHelper.GetSelectedPolicyModel();
			if (policy is PolicyWizardModel)
			{
				ShowWizard(owner, new BackupPolicyWizard((PolicyWizardModel)policy));
			}
			else if (policy is LogShippingWizardModel)
			{
				ShowWizard(owner, new LogShippingWizard((LogShippingWizardModel)policy));
			}
			else if (policy is RestorePolicyWizardModel)
			{
				ShowWizard(owner, new RestorePolicyWizard((RestorePolicyWizardModel)policy));
			}
		}

		/// <summary>A policy the wizard applied has the policy tree reloaded.</summary>
		private static void ShowWizard(IWin32Window owner, IPolicyWizardDialog wizard)
		{
			using ((Form)wizard)
			{
				if (wizard.ShowDialog(owner) == DialogResult.OK)
				{
					ApplicationModel.Instance.ReloadPolicies();
				}
			}
		}

		/// <summary>
		/// Disables the selected policy, or enables it when it is disabled: its jobs follow.
		/// </summary>
		public static void ShowPolicyDisableDialog(IWin32Window owner)
		{
			IPolicyModel policy = PolicyModelHelper.GetSelectedPolicyModel();
			if (policy == null)
			{
				return;
			}
			string action = policy.Enabled ? "Disable" : "Enable";
			if (MessageDialog.Show(owner, string.Format("{0} the policy \"{1}\" and its SQL Server Agent jobs?", action, policy.Name),
				Caption, MessageBoxType.Question, MessageBoxButtons.YesNo) != DialogResult.Yes)
			{
				return;
			}
			IPolicyModel changed = Clone(policy);
			changed.Enabled = !policy.Enabled;
			RunTasks(owner, changed, changed.GetResyncTasks(true, true));
		}

		/// <summary>Brings the selected policy's out-of-date jobs in line with the policy.</summary>
		public static void ShowResyncJobsDialog(IWin32Window owner)
		{
			IPolicyModel policy = PolicyModelHelper.GetSelectedPolicyModel();
			if (policy == null)
			{
				return;
			}
			List<PolicyTask> tasks = policy.GetResyncTasks(false, true);
			if (tasks.Count == 0)
			{
				MessageDialog.Show(owner, "The policy's jobs are up to date.", Caption, MessageBoxType.Information);
				ApplicationModel.Instance.ReloadPolicies();
				return;
			}
			RunTasks(owner, policy, tasks);
		}

		/// <summary>Deletes the selected policy with its jobs.</summary>
		public static void ShowPolicyDeleteDialog(IWin32Window owner)
		{
			IPolicyModel policy = PolicyModelHelper.GetSelectedPolicyModel();
			if (policy == null)
			{
				return;
			}
			if (MessageDialog.Show(owner, string.Format("Delete the policy \"{0}\" and its SQL Server Agent jobs?", policy.Name),
				Caption, MessageBoxType.Question, MessageBoxButtons.YesNo) != DialogResult.Yes)
			{
				return;
			}
			RunTasks(owner, policy, PolicyTaskGenerator.GenerateTasksForPolicyDelete(policy, true));
		}

		/// <summary>Starts the selected backup policy's jobs of one backup type now.</summary>
		public static void ShowBackupPolicyRunJobsDialog(IWin32Window owner, BackupType backupType)
		{
			var policy = PolicyModelHelper.GetSelectedPolicyModel() as PolicyWizardModel;
			if (policy != null)
			{
				RunTasks(owner, policy, PolicyTaskGenerator.GenerateTasksForRunPolicyJobs(policy, backupType), false);
			}
		}

		/// <summary>Starts the selected log shipping policy's backup or restore jobs now.</summary>
		public static void ShowLogShipPolicyRunJobsDialog(IWin32Window owner, PolicyOperationType operationType)
		{
			var policy = PolicyModelHelper.GetSelectedPolicyModel() as LogShippingWizardModel;
			if (policy != null)
			{
				RunTasks(owner, policy, PolicyTaskGenerator.GenerateTasksForRunPolicyJobs(policy, operationType), false);
			}
		}

		/// <summary>Starts the selected restore policy's job now.</summary>
		public static void ShowRestorePolicyRunJobsDialog(IWin32Window owner)
		{
			var policy = PolicyModelHelper.GetSelectedPolicyModel() as RestorePolicyWizardModel;
			if (policy != null)
			{
				RunTasks(owner, policy, PolicyTaskGenerator.GenerateTasksForRunPolicyJobs(policy), false);
			}
		}

		private static void RunTasks(IWin32Window owner, IPolicyModel policy, List<PolicyTask> tasks)
		{
			RunTasks(owner, policy, tasks, true);
		}

		private static void RunTasks(IWin32Window owner, IPolicyModel policy, List<PolicyTask> tasks, bool reload)
		{
			using (var dialog = new PolicyWizardTaskDialog(policy))
			{
				dialog.AddTasks(tasks);
				if (dialog.ShowDialog(owner) == DialogResult.OK && reload)
				{
					ApplicationModel.Instance.ReloadPolicies();
				}
			}
		}

		/// <summary>A copy of the policy, made by its kind's own clone, to be changed and saved.</summary>
		private static IPolicyModel Clone(IPolicyModel policy)
		{
			if (policy is LogShippingWizardModel)
			{
				return ((LogShippingWizardModel)policy).Clone();
			}
			if (policy is RestorePolicyWizardModel)
			{
				return ((RestorePolicyWizardModel)policy).Clone();
			}
			return ((PolicyWizardModel)policy).Clone();
		}
	}
}
