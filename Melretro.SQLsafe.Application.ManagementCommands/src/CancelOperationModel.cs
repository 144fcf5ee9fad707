/*
 * Aborts operations on one server's backup agent through a remote object looked up on the backup
 * server TCP port. CancelOperations connects lazily by calling InitializeAgentApi while the model
 * is not initialized, then aborts each guid in turn. Setting Servername clears the initialized
 * flag, so the next cancel connects to the new server. An empty server name leaves the agent
 * marked unavailable, which makes CancelOperations throw before any abort is tried.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Indispensable;
using Indispensable.Threading;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
	public class CancelOperationModel : AgentCommandModel
	{

		#region  Fields

		private IBackupRemotable agentApi;
		private bool isInitialized = false;

		private string serverName;
		
		private bool agentAvailable = false;

		#endregion

        #region  constructor

		public CancelOperationModel()
		{
			serverName= string.Empty;
		}

		public CancelOperationModel(string serverName)
		{
			this.serverName = serverName;

		}


		#endregion

        #region  Bindable properties

		public bool IsInitialized
		{
			get { return isInitialized; }
		}

		public string Servername
		{
			get { return serverName; }
			set 
			{ 
                this.serverName = value;
				// Without this reset, agentApi would still point at the previous server's agent on
				// the next cancel.
				this.isInitialized = false;
			}
		}

		//Programatically set, not bindable.
		public bool AgentAvailable
		{
			get {return agentAvailable;}
			set {agentAvailable = value;}
		}
		#endregion

		#region  methods

		public void CancelOperations(Guid[] operationGuids)
		{
			if(!isInitialized)
				InitializeAgentApi() ;

			// Reached after an empty server name or a failed lookup; isInitialized stays false in
			// both cases, so each later call tries to connect again.
			if(!agentAvailable)
                throw new ApplicationException("Backup agent not available on " + serverName);

			// A failing abort is logged and the remaining guids are still aborted; the caller is
			// then told through an exception.
			Exception firstError = null;
			// An empty guid array aborts nothing and throws nothing, although the connection is
			// still made above.
			for (int x=0; x < operationGuids.Length; x++)
			{
				try
				{
					agentApi.AbortOperation(operationGuids[x]);
				}
				catch(Exception en)
				{
					LogError(ExceptionHelper.GetAllMessages(en));
					if(firstError == null)
						firstError = en;
				}
			}
			if(firstError != null)
				throw new ApplicationException("Some operations could not be aborted on " + serverName, firstError);

		}

		public void InitializeAgentApi()
		{
			if(string.IsNullOrEmpty(this.serverName))
			{
				agentAvailable=false;
				return;
			}
			RemotingHelper.TurnOffCustomErrors();

			BackupServiceHelper.RegisterClientRemotingChannel();
			agentApi = BackupServiceHelper.GetBackupRemotableObject(serverName,ServicePorts.Instance.BackupServerTcpPort);
			agentAvailable = (agentApi != null);
			// Initialized only when the lookup returned an object, so a failed lookup is retried
			// rather than cached.
			isInitialized = agentAvailable;
		}

		#endregion

	}

}
