namespace Melretro.SQLsafe.Application.ManagementConsole
{
	using System;
	using System.Collections.Generic;

	using Melretro.SQLsafe.Shared;
	using Melretro.SQLsafe.Shared.Application;
	using Melretro.SQLsafe.Shared.Application.Installers;
	using Melretro.SQLsafe.Shared.Application.Policy;
	using Melretro.SQLsafe.Shared.Service.Backup;

	/// <summary>
	/// Use this class to generate the necessary policy tasks for policy actions.
	/// </summary>
	public static class PolicyTaskGenerator
	{
		/// <summary>
		/// Generate the tasks for a new policy.
		/// </summary>
		/// <param name="policy">The policy to generate the tasks for.</param>
		/// <returns>A value that represents the result of the operation.</returns>
		public static List<PolicyTask> GenerateTasksForNewPolicy(IPolicyModel policy)
		{
			// Tasks run in list order, so positions matter: any agent upgrade and access test go
			// first, then backups and restores, and the save always goes last.
			List<PolicyTask> result = new List<PolicyTask>();

			if (policy.AutoCreateJobs)
			{
				Dictionary<string, PolicyInstanceInfo> currentInstances = new Dictionary<string, PolicyInstanceInfo>();
				List<PolicyJobInfo> jobInfoItems = policy.GenerateJobInfoItems();

				foreach (PolicyJobInfo jobInfoItem in jobInfoItems)
				{
					PolicyTask task = new CreateJobTask(policy, jobInfoItem);
					result.Add(task);

					// Only tasks needing a current agent add their server, keyed by SQL Server
					// name, so each server appears once in the upgrade task however many jobs it
					// has.
					if (task.RequiresCurrentAgent && !currentInstances.ContainsKey(jobInfoItem.InstanceInfo.SqlServerName))
						currentInstances.Add(jobInfoItem.InstanceInfo.SqlServerName, jobInfoItem.InstanceInfo);
				}

				// Create an agent upgrade and access test task.
				List<PolicyInstanceInfo> currentServers = new List<PolicyInstanceInfo>();
				
				foreach (PolicyInstanceInfo info in currentInstances.Values)
					currentServers.Add(info);

				// Inserted at positions 0 and 1 after the job tasks are built, so the upgrade runs
				// before the access test and both run before any job is created. The access test
				// covers every policy instance, not only those needing an upgrade.
				result.Insert(0, new AgentUpgradeTask(currentServers));
				result.Insert(1, new TestAccessTask(policy.Instances));
			}

			// The cast assumes every log shipping policy is a LogShippingWizardModel; any other
			// model gives null here and fails on the first member access.
			if (policy.PolicyType == PolicyType.LogShipping)
			{
				LogShippingWizardModel logShippingModel = policy as LogShippingWizardModel;

				// Need to restore all the databases on the secondary server.
				List<RestoreOperationConfig> restoreConfigs = new List<RestoreOperationConfig>();

				// First get the full backup if we need it.
				int restoreIndex = 2;

				// Restore tasks are inserted from index 2, right after the upgrade and access
				// test. That slot holds only when AutoCreateJobs added those two tasks; otherwise
				// index 2 may fall past the end of the list and Insert throws.
				foreach (LogShippingWizardModel.SecondaryDatabaseModel dbModel in logShippingModel.SecondaryDatabases)
				{
					// One full backup serves all secondaries, so the loop stops at the first
					// database that needs full initialization. Databases opened for edit already
					// exist and are skipped.
					if (!dbModel.OpenedForEdit && (dbModel.InitializeDatabase == LogShippingWizardModel.InitializationType.Full))
					{
						result.Insert(restoreIndex++, new FullBackupTask(logShippingModel, logShippingModel.CreateFullBackupConfig()));
						break;
					}
				}

				// Gather the restore configs, there might be more than one per secondary database.
				foreach (LogShippingWizardModel.SecondaryDatabaseModel dbModel in logShippingModel.SecondaryDatabases)
				{
					if (!dbModel.OpenedForEdit && dbModel.InitializeDatabase != LogShippingWizardModel.InitializationType.None)
					{
						restoreConfigs.AddRange(logShippingModel.CreateInitRestoreConfigs(dbModel));
						// Only the last config returned for each database is marked as log
						// shipping and given the log folder. With a full and a differential config
						// for one database, only the differential gets these values.
						restoreConfigs[restoreConfigs.Count - 1].IsLogShippingOperation = true;
						restoreConfigs[restoreConfigs.Count - 1].LogShippingFolder = dbModel.TLogBackupLocation;
					}
				}

				// Now run the restore.
				for (int index = 0; index < restoreConfigs.Count; index++)
				{
					// restoreIndex keeps counting up, so restores follow the backup in gather
					// order and all come before the save task.
					result.Insert(restoreIndex++, new FullRestoreTask(logShippingModel, restoreConfigs[index]));
				}
			}

			result.Add(new SavePolicyTask(policy));

			return result;
		}

		/// <summary>
		/// Generate the tasks for a policy edit.
		/// </summary>
		/// <param name="oldPolicy">The old version of the policy.</param>
		/// <param name="newPolicy">The new version of the policy.</param>
		/// <returns>A value that represents the result of the operation.</returns>
		public static List<PolicyTask> GenerateTasksForPolicyEdit(IPolicyModel oldPolicy, IPolicyModel newPolicy)
		{
			List<PolicyTask> result = new List<PolicyTask>();
			// needsUpgradeTask is false only when jobs are being turned off without deleting them.
			// In that case no job, upgrade or access tasks are built.
			bool needsUpgradeTask = true;
			bool wantsUpgradeTask = false;

			if (oldPolicy.AutoCreateJobs || newPolicy.AutoCreateJobs)
			{
				// First determine whether we need to run a job generation.

				// Two exceptions:  We have an existing policy with jobs and we're converting to monitor only; so we'll delete the jobs.
				//					We're turning off jobs and not converting monitor only; in that case don't do anything related to jobs.

				if (oldPolicy.AutoCreateJobs && !newPolicy.AutoCreateJobs && !newPolicy.ConvertToMonitorOnlyDeleteJobs)
					needsUpgradeTask = false;

				if (needsUpgradeTask)
				{
					// This has jobs options on either before or after edits.

					Dictionary<string, PolicyInstanceInfo> currentInstances = new Dictionary<string, PolicyInstanceInfo>();
					List<PolicyInstanceInfo> allInstances = new List<PolicyInstanceInfo>();
					// Job items are built from the difference between the old and new policy; each
					// item's EditState decides whether its job is created, updated or deleted.
					List<PolicyJobInfo> jobInfoItems = oldPolicy.GenerateJobInfoItems(newPolicy);

					foreach (PolicyJobInfo jobInfoItem in jobInfoItems)
					{
						PolicyTask task = null;

						if (jobInfoItem.InstanceInfo.EditState == PolicyEditState.Deleted)
							task = new DeleteJobTask(newPolicy, jobInfoItem);
						else if (jobInfoItem.InstanceInfo.EditState == PolicyEditState.Added)
							task = new CreateJobTask(newPolicy, jobInfoItem);
						else if (jobInfoItem.InstanceInfo.EditState == PolicyEditState.Unchanged || jobInfoItem.InstanceInfo.EditState == PolicyEditState.Edited)
							task = new UpdateJobTask(newPolicy, jobInfoItem);
						else if (jobInfoItem.InstanceInfo.EditState == PolicyEditState.Orphaned)
							continue;	// Skip this one if it's orphaned.

						result.Add(task);
						allInstances.Add(jobInfoItem.InstanceInfo);

						if (task.RequiresCurrentAgent && !currentInstances.ContainsKey(jobInfoItem.InstanceInfo.SqlServerName))
							currentInstances.Add(jobInfoItem.InstanceInfo.SqlServerName, jobInfoItem.InstanceInfo);
					}

					// Create an agent upgrade and access test task.
					List<PolicyInstanceInfo> currentServers = new List<PolicyInstanceInfo>();

					foreach (PolicyInstanceInfo info in currentInstances.Values)
						currentServers.Add(info);

					// The access test always follows an upgrade when there is one, so restore
					// tasks start at index 2; with no upgrade they start at index 1.
					if (currentServers.Count > 0)
					{
						result.Insert(0, new AgentUpgradeTask(currentServers));
						result.Insert(1, new TestAccessTask(allInstances));
						wantsUpgradeTask = true;
					}
					else
					{
						// No jobs differences, but other changes probably, still need access test.
						result.Insert(0, new TestAccessTask(allInstances));
					}
				}
			}

			// When no job tasks were built, the list is empty at this point and inserting at index
			// 1 would throw. This path relies on job tasks existing whenever a secondary needs
			// initializing.
			if (newPolicy.PolicyType == PolicyType.LogShipping)
			{
				LogShippingWizardModel logShippingModel = newPolicy as LogShippingWizardModel;

				// Need to restore any newly added databases on the secondary.
				List<RestoreOperationConfig> restoreConfigs = new List<RestoreOperationConfig>();

				// First get the full backup if we need it.
				int restoreIndex = wantsUpgradeTask ? 2 : 1;

				foreach (LogShippingWizardModel.SecondaryDatabaseModel dbModel in logShippingModel.SecondaryDatabases)
				{
					if (!dbModel.OpenedForEdit && (dbModel.InitializeDatabase == LogShippingWizardModel.InitializationType.Full))
					{
						result.Insert(restoreIndex++, new FullBackupTask(logShippingModel, logShippingModel.CreateFullBackupConfig()));
						break;
					}
				}

				// Gather the restore configs, there might be more than one per secondary database.
				foreach (LogShippingWizardModel.SecondaryDatabaseModel dbModel in logShippingModel.SecondaryDatabases)
				{
					if (!dbModel.OpenedForEdit && dbModel.InitializeDatabase != LogShippingWizardModel.InitializationType.None)
					{
						restoreConfigs.AddRange(logShippingModel.CreateInitRestoreConfigs(dbModel));
						restoreConfigs[restoreConfigs.Count - 1].IsLogShippingOperation = true;
						restoreConfigs[restoreConfigs.Count - 1].LogShippingFolder = dbModel.TLogBackupLocation;
					}
				}

				// Now run the restore.
				for (int index = 0; index < restoreConfigs.Count; index++)
				{
					result.Insert(restoreIndex++, new FullRestoreTask(logShippingModel, restoreConfigs[index]));
				}

				// Just in case someone changed the file locations.
				foreach (LogShippingWizardModel.SecondaryDatabaseModel dbModel in logShippingModel.SecondaryDatabases)
				{
					// This condition could occur on both a new database and an existing database.
					if (dbModel.OpenedForEdit && (!dbModel.TLogBackupLocation.Equals(dbModel.TLogBackupLocationOrig)))
					{
						// Sync file copies are appended after the restores but still before the
						// save.
						result.Add(new CopySyncFileTask(dbModel));
					}
				}
				
			}

			result.Add(new SavePolicyTask(newPolicy));

			return result;
		}

		/// <summary>
		/// Generate the tasks for a policy delete.
		/// </summary>
		/// <param name="policy">The policy.</param>
		/// <param name="deleteJobs">Indicates whether to delete the jobs as well.</param>
		/// <returns>A value that represents the result of the operation.</returns>
		public static List<PolicyTask> GenerateTasksForPolicyDelete(IPolicyModel policy, bool deleteJobs)
		{
			List<PolicyTask> result = new List<PolicyTask>();

			// With deleteJobs false the jobs stay on the servers and only the repository policy is
			// removed. No access test runs in that case.
			if (policy.AutoCreateJobs)
			{
				if (deleteJobs)
				{
                    List<PolicyInstanceInfo> instancesInPolicy = new List<PolicyInstanceInfo>();
					List<PolicyJobInfo> jobInfoItems = policy.GenerateJobInfoItems();

					foreach (PolicyJobInfo jobInfoItem in jobInfoItems)
					{
                        instancesInPolicy.Add(jobInfoItem.InstanceInfo);
						result.Add(new DeleteJobTask(policy, jobInfoItem));
					}

                    // The list gets one entry per job item, so an instance with several jobs
                    // appears more than once in the access test.
                    result.Insert(0, new TestAccessTask(instancesInPolicy));
				}
			}

			// Delete the policy.
			PolicyTask policyDeleteTask = new DeletePolicyTask(policy);
			result.Add(policyDeleteTask);

			return result;
		}

		/// <summary>
		/// Generate tasks for manual jobs at an instance level.
		/// </summary>
		/// <param name="policy">The policy to use.</param>
		/// <param name="jobInfoItems">The job info items used to gen.</param>
		/// <returns>A value that represents the result of the operation.</returns>
		public static List<PolicyTask> GenerateTasksForItems(IPolicyModel policy, List<PolicyJobInfo> jobInfoItems)
		{
			return GenerateTasksForItems(policy, jobInfoItems, false, false);
		}

		/// <summary>
		/// Generate tasks for manual jobs at an instance level.
		/// </summary>
		/// <param name="policy">The policy to use.</param>
		/// <param name="jobInfoItems">The job info items used to gen.</param>
		/// <param name="includeSave">Whether or not to include a save task.</param>
		/// <param name="forceNoCurrentAgent">Whether or not to automatically exclude the agent upgrade check.</param>
		/// <returns>A value that represents the result of the operation.</returns>
		public static List<PolicyTask> GenerateTasksForItems(IPolicyModel policy, List<PolicyJobInfo> jobInfoItems, bool includeSave, bool forceNoCurrentAgent)
		{
			List<PolicyTask> result = new List<PolicyTask>();
			Dictionary<string, PolicyInstanceInfo> currentInstances = new Dictionary<string, PolicyInstanceInfo>();

			foreach (PolicyJobInfo jobInfoItem in jobInfoItems)
			{
				UpdateJobTask task = new UpdateJobTask(policy, jobInfoItem);
				result.Add(task);
				
				// With forceNoCurrentAgent set, no server is collected and neither the upgrade
				// task nor the access test is added.
				if(task.RequiresCurrentAgent && !forceNoCurrentAgent && !currentInstances.ContainsKey(jobInfoItem.InstanceInfo.SqlServerName))
					currentInstances.Add(jobInfoItem.InstanceInfo.SqlServerName, jobInfoItem.InstanceInfo);
			}

			if (!forceNoCurrentAgent)
			{
				// Create an agent upgrade and access test task.
				List<PolicyInstanceInfo> currentServers = new List<PolicyInstanceInfo>();

				foreach (PolicyInstanceInfo info in currentInstances.Values)
					currentServers.Add(info);

				AgentUpgradeTask upgradeTask = new AgentUpgradeTask(currentServers);
				TestAccessTask accessTask = new TestAccessTask(policy.Instances);
				result.Insert(0, upgradeTask);
				result.Insert(1, accessTask);
			}

			if (includeSave)
			{
				PolicyTask saveTask = new SavePolicyTask(policy);
				result.Add(saveTask);
			}

			return result;
		}

		#region Run Policy Jobs
		/// <summary>
		/// Generate tasks to run the policy jobs.
		/// </summary>
		/// <param name="policy">The policy model.</param>
		/// <param name="backupType">The backup type.</param>
		/// <returns>A value that represents the result of the operation.</returns>
		public static List<PolicyTask> GenerateTasksForRunPolicyJobs(PolicyWizardModel policy, BackupType backupType)
		{
			List<PolicyTask> result = new List<PolicyTask>();

			if (policy.AutoCreateJobs)
			{
				// Only jobs matching backupType are run; no access test is added, so access relies
				// on tokens and authorizations already in place.
				List<PolicyJobInfo> jobInfoItems = policy.GenerateJobInfoItems(backupType);

				foreach (PolicyJobInfo jobInfoItem in jobInfoItems)
				{
					result.Add(new RunJobTask(policy, jobInfoItem));
				}
			}

			return result;
		}

		/// <summary>
		/// Generate tasks to run the policy jobs.
		/// </summary>
		/// <param name="policy">The policy model.</param>
		/// <param name="operationType">The operation type.</param>
		/// <returns>A value that represents the result of the operation.</returns>
		public static List<PolicyTask> GenerateTasksForRunPolicyJobs(LogShippingWizardModel policy, PolicyOperationType operationType)
		{
			List<PolicyTask> result = new List<PolicyTask>();

			if (policy.AutoCreateJobs)
			{
				List<PolicyJobInfo> jobInfoItems = policy.GenerateJobInfoItems(operationType);

				foreach (PolicyJobInfo jobInfoItem in jobInfoItems)
				{
					result.Add(new RunJobTask(policy, jobInfoItem));
				}
			}

			return result;
		}

		/// <summary>
		/// Generate tasks to run the policy jobs.
		/// </summary>
		/// <param name="policy">The policy model.</param>
		/// <returns>A value that represents the result of the operation.</returns>
		public static List<PolicyTask> GenerateTasksForRunPolicyJobs(RestorePolicyWizardModel policy)
		{
			List<PolicyTask> result = new List<PolicyTask>();

			// The explicit interface cast is required because the model implements these members
			// explicitly.
			if (((IPolicyModel)policy).AutoCreateJobs)
			{
				List<PolicyJobInfo> jobInfoItems = ((IPolicyModel)policy).GenerateJobInfoItems();

				foreach (PolicyJobInfo jobInfoItem in jobInfoItems)
				{
					result.Add(new RunJobTask(policy, jobInfoItem));
				}
			}

			return result;
		}
		#endregion
	}
}
