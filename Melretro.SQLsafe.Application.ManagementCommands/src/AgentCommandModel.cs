/*
 * Groups operation configs by backup server name, keeping one batch model per server so that each
 * server's configs collect in one list. AddConfig throws when a config has no server name.
 * Otherwise it creates the batch model the first time a name is seen and then appends the config;
 * a config added twice is appended twice.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Indispensable;
using Indispensable.Threading;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
	public class AgentCommandModel : CommandModel
	{

		#region private members
		/// <summary>
		/// Keyed by the config's BackupServer string exactly as given; the default string comparer
		/// makes keys that differ only in letter case separate entries.
		/// </summary>
		protected Dictionary<string, AgentBatchOperationModel> operations = null;
		#endregion

		#region constructor
		public AgentCommandModel()
		{
			
			operations = new Dictionary<string, AgentBatchOperationModel>();

		}
		#endregion

		#region Public Methods

		public void AddConfig(OperationConfig config)
		{
			if(string.IsNullOrEmpty(config.BackupServer))
                throw new Exception("");

			if(!operations.ContainsKey(config.BackupServer))
				this.operations.Add(config.BackupServer, new AgentBatchOperationModel(config.BackupServer));

				this.operations[config.BackupServer].OperationConfigs.Add(config);
		}
		#endregion

    }
}
