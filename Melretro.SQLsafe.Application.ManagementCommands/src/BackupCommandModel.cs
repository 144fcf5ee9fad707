/*
 * Submits each batch operation held in the inherited operations dictionary, either through the
 * batch's synchronous call or its async call. Both public methods share one loop.
 */
using System;
using System.Collections.Generic;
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
	public class BackupCommandModel : AgentCommandModel
	{
        #region constructor
		public BackupCommandModel() : base()
		{
		}
		#endregion

		#region Public Methods

		public void Submit()
		{
			this.SubmitBackups(false);
		}

		public void SubmitAsync()
		{
				this.SubmitBackups(true);
		}

		/// <summary>
		/// Batches are submitted one per server in dictionary order. The first failure is logged
		/// and rethrown, so servers after it are not submitted.
		/// </summary>
		private void SubmitBackups(bool isAsync)
		{
			// The dictionary must not be changed while this loop runs, or MoveNext throws
			// InvalidOperationException.
			Dictionary<string,AgentBatchOperationModel>.Enumerator em= this.operations.GetEnumerator();

			while(em.MoveNext())
			{
				
				try
				{
					if(isAsync)
					{
						// Only exceptions thrown before this call returns reach the catch below;
						// later failures of the async submit are not seen here.
						em.Current.Value.SubmitOperationBatchAsync();
					}
					else
					{
						em.Current.Value.SubmitOperationBatch();
					}
				}
				catch (Exception e)
				{
					LogError(string.Format(Melretro.SQLsafe.Application.ManagementCommands.Strings.BackupCommandExecuteFailedWithReason,ExceptionHelper.GetAllMessages(e)));
					throw;
				}

				
			}
		}

		#endregion
	}
}
