using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Threading;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Provides functionality for retrieving status information for servers, databases and instances of SQLsafe Backup
    /// </summary>
	public static class StatusManager
	{
		/// <summary>
		/// Key format is "host\instance\database". Host and instance are lowercased, but the
		/// database name keeps its case, so lookups must build keys the same way.
		/// </summary>
		private const string TSQL_DATABASE_ID_GLOBAL =
			"\r\nSELECT\t[dbo].[databases].[database_id],\r\n\t\tLOWER([dbo].[servers].[name]) + '\\' + LOWER([dbo].[instances].[name]) + '\\' + [dbo].[databases].[name],\r\n\t\t[dbo].[instances].[instance_id],\r\n\t\tLOWER([dbo].[servers].[name]) + '\\' + LOWER([dbo].[instances].[name])\r\nFROM\t[dbo].[databases] WITH (NOLOCK)\r\nJOIN\t[dbo].[instances] WITH (NOLOCK)\r\n\t\tON ([dbo].[databases].[instance_id] = [dbo].[instances].[instance_id])\r\nJOIN\t[dbo].[servers] WITH (NOLOCK) \r\n\t\tON ([dbo].[instances].[server_id] = [dbo].[servers].[server_id])\r\n";

		private const string TSQL_DATABASE_ID_SERVER =
			"\r\nSELECT\t[dbo].[databases].[database_id], \r\n\t\tLOWER([dbo].[servers].[name]) + '\\' + LOWER([dbo].[instances].[name]) + '\\' + [dbo].[databases].[name],\r\n\t\t[dbo].[instances].[instance_id],\r\n\t\tLOWER([dbo].[servers].[name]) + '\\' + LOWER([dbo].[instances].[name])\r\nFROM\t[dbo].[databases] WITH (NOLOCK)\r\nJOIN\t[dbo].[instances] WITH (NOLOCK) \r\n\t\tON ([dbo].[databases].[instance_id] = [dbo].[instances].[instance_id])\r\nJOIN\t[dbo].[servers] WITH (NOLOCK) \r\n\t\tON ([dbo].[instances].[server_id] = [dbo].[servers].[server_id])\r\nWHERE\tLOWER([dbo].[servers].[name]) = @serverName\r\n";

		/// <summary>
		/// Holds database keys (host\instance\db) and instance keys (host\instance) side by side.
		/// The full load adds only database keys; the per-server load adds both.
		/// </summary>
		private static readonly Dictionary<string, int> statusIdCache = new Dictionary<string, int>();

		private static readonly NodeStatusInfoCollection nodeStatuses = new NodeStatusInfoCollection();

		/// <summary>
		/// Set by the worker itself, so two quick calls to Initialize can both start a thread
		/// before either sets it. The worker checks the flag again on entry.
		/// </summary>
		private static volatile bool gettingStatusIds;

		private static volatile bool gotStatusIds;

		private static readonly char[] keySplitter = new char[] { '\\' };

		private static Sync<Dictionary<string, DateTime>> lastServerCachePopulate;

		static StatusManager()
		{
			gettingStatusIds = false;
			gotStatusIds = false;
			StatusManager.lastServerCachePopulate = new Sync<Dictionary<string, DateTime>>(new Dictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase));
		}

        /// <summary>
        /// Initalizes the status manager and retrieves status ids cache
        /// </summary>
		public static void Initialize()
		{
			// Skipped while a load is running. A load that finishes still resets the flag in its
			// finally block.
			if (!gettingStatusIds)
			{
				new Thread(RetrieveStatusIds) { IsBackground = true, Name = "DatabaseIdWorker" }.Start();
			}
		}

        /// <summary>
        /// Releads the status ids
        /// </summary>
		public static void Reinitialize()
		{
			// Clearing gotStatusIds first lets the worker run the full query again instead of
			// returning at once.
			gotStatusIds = false;
			Initialize();
		}

        /// <summary>
        /// Gets a list of instance ids
        /// </summary>
        /// <remarks>
        /// Accepts <see cref="InstanceGroupNode"/>, <see cref="InstanceNode"/>, <see cref="DatabaseNode"/> types
        /// </remarks>
        /// <param name="node">SQLsafe regisration model node</param>
        /// <returns>List of ids</returns>
		public static int[] GetInstanceIds(RegistrationModelNode node)
		{
			SortedList<int, int> ids = new SortedList<int, int>();
            if (node is InstanceGroupNode)
            {
                GetInstanceIds((InstanceGroupNode)node, ids);
            }
            else if (node is InstanceNode)
            {
                GetInstanceId((InstanceNode)node, ids);
            }
            else if (node is DatabaseNode)
            {
                GetInstanceId((DatabaseNode)node, ids);
            }

			if (ids.Count > 0)
			{
    			return new List<int>(ids.Values).ToArray();
			}

			// {-1} means no ids were found. Callers get a one-element array, never an empty one.
			return new int[] { -1 };
		}

		private static void GetInstanceIds(InstanceGroupNode group, SortedList<int, int> ids)
		{
            for (int i = 0; i < group.InstanceGroups.Count; i++)
            {
                GetInstanceIds(group.InstanceGroups[i], ids);
            }

            for (int i = 0; i < group.Instances.Count; i++)
            {
                GetInstanceId(group.Instances[i], ids);
            }
		}
		
		private static void GetInstanceId(InstanceNode instance, SortedList<int, int> ids)
		{
			int id;
			string key = BuildStatusKey(instance);
			if (TryGetStatusId(key, out id))
			{
                if (!ids.ContainsKey(id))
                {
				    ids.Add(id, id);
                }	
				return;
			}
			
			// if we dont' have it in the cache, try populting the cache from the server	
			PopulateCacheForServer(instance.SqlHostName);
			// The second lookup may still miss if the server was already queried less than a
			// minute ago.
			if (TryGetStatusId(key, out id))
			{
                if (!ids.ContainsKey(id))
                {
				    ids.Add(id, id);
                }	
			}
		}
		
		private static void GetInstanceId(DatabaseNode database, SortedList<int, int> ids)
		{
			GetInstanceId(database.Instance, ids);
		}

        /// <summary>
        /// Gets a list of database ids
        /// </summary>
        /// <remarks>
        /// Accepts <see cref="InstanceGroupNode"/>, <see cref="InstanceNode"/>, <see cref="DatabaseNode"/> types
        /// </remarks>
        /// <param name="node">Repository model node</param>
        /// <returns>List of database ids</returns>
		public static int[] GetDatabaseIds(RegistrationModelNode node)
		{
			SortedList<int, int> ids = new SortedList<int, int>();
		    if (node is InstanceGroupNode)
		    {
		        GetDatabaseIds((InstanceGroupNode)node, ids);
		    }
		    else if (node is InstanceNode)
		    {
		        GetDatabaseIds((InstanceNode)node, ids);
		    }
		    else if (node is DatabaseNode)
		    {
		        GetDatabaseId((DatabaseNode)node, ids);
		    }

			if (ids.Count > 0)
			{
                return new List<int>(ids.Values).ToArray();
			}

			return new int[] { -1 };
		}

        /// <summary>
        /// Gets a database id for a database node
        /// </summary>
        /// <param name="database">Repository database model node</param>
        /// <returns>database id</returns>
		public static int GetDatabaseId(DatabaseNode database)
		{
			string key = BuildStatusKey(database);
			return GetDatabaseId(key);
		}

        /// <summary>
        /// Gets a database id using a database status key
        /// </summary>
        /// <param name="databaseKey">key to retrieve database id</param>
        /// <returns>database id</returns>
		public static int GetDatabaseId(string databaseKey)
		{
			if (databaseKey != null)
			{
				int id;
                if (TryGetStatusId(databaseKey, out id))
				{
					return id;
				}
				
				// The first segment is taken as the host, so a key with no backslash uses the
				// whole key as the host name.
				string[] parts = databaseKey.Split(new char[] { '\\' });
				if(parts.Length > 0)
				{
					// if we dont' have it in the cache, try populting the cache from the server	
					PopulateCacheForServer(parts[0]);
					if (TryGetStatusId(databaseKey, out id))
					{
						return id;
					}
				}
			}

            return -1;
		}

        /// <summary>
        /// Gets a database id using host name, instance name and database name
        /// </summary>
        /// <param name="hostName">host name on which instance name is installed</param>
        /// <param name="instanceName">instance name of database</param>
        /// <param name="databaseName">database name to retrive database id</param>
        /// <returns>database id</returns>
		public static int GetDatabaseId(string hostName, string instanceName, string databaseName)
		{
			if (hostName != null && instanceName != null && databaseName != null)
			{
				int id;
				string key = BuildStatusKey(hostName, instanceName, databaseName);
				if (TryGetStatusId(key, out id))
				{
					return id;
				}
				
				// if we dont' have it in the cache, try populting the cache from the server	
				PopulateCacheForServer(hostName);
				if (TryGetStatusId(key, out id))
				{
					return id;
				}
			}

            return -1;
		}

        /// <summary>
        /// Gets a database id using <see cref="SqlServerDatabaseToken"/>
        /// </summary>
        /// <param name="database">database token</param>
        /// <returns>database id</returns>
		public static int GetDatabaseId(SqlServerDatabaseToken database)
		{
			string key = BuildStatusKey(database);
			return GetDatabaseId(key);
		}

        private static void GetDatabaseIds(InstanceGroupNode group, SortedList<int, int> ids)
        {
            for (int i = 0; i < group.InstanceGroups.Count; i++)
            {
                GetDatabaseIds(group.InstanceGroups[i], ids);
            }
    
            for (int i = 0; i < group.Instances.Count; i++)
            {
                GetDatabaseIds(group.Instances[i], ids);
            }
        }

		private static void GetDatabaseIds(InstanceNode instance, SortedList<int, int> ids)
		{
			for(int i = 0; i < instance.Databases.Count; ++i)
			{
				GetDatabaseId(instance.Databases[i], ids);
			}
		}
		
		private static void GetDatabaseId(DatabaseNode database, SortedList<int, int> ids)
		{
			int id;
			string key = BuildStatusKey(database);
			if (TryGetStatusId(key, out id))
			{
                if (!ids.ContainsKey(id))
                {
				    ids.Add(id, id);
                }	
				return;
			}
			
			// if we dont' have it in the cache, try populting the cache from the server	
			PopulateCacheForServer(database.Instance.Server.Hostname);
			if (TryGetStatusId(key, out id))
			{
                if (!ids.ContainsKey(id))
                {
				    ids.Add(id, id);
                }	
			}
		}

        /// <summary>
        /// Builds a database status key
        /// </summary>
        /// <param name="hostName">name of the host on which database instance is installed</param>
        /// <param name="instanceName">name of the database instance</param>
        /// <param name="databaseName">name of the database</param>
        /// <returns>database status key</returns>
		public static string BuildStatusKey(string hostName, string instanceName, string databaseName)
		{
			if (hostName != null && instanceName != null && databaseName != null)
			{
                return string.Concat(hostName.ToLower(), @"\", instanceName.ToLower(), @"\", databaseName);
			}
			
			return string.Empty;
		}

        /// <summary>
        /// Builds a database status key
        /// </summary>
        /// <param name="node">repository model to create the status key</param>
        /// <returns>status key</returns>
		public static string BuildStatusKey(RegistrationModelNode node)
		{
            if (node is ServerNode)
            {
                return ((ServerNode)node).Hostname.ToLower();
            }
            else if (node is InstanceNode)
            {
                return string.Concat(((InstanceNode)node).SqlHostName.ToLower(), @"\", ((InstanceNode)node).InstanceName.ToLower());
            }
            else if (node is DatabaseNode)
            {
                return string.Concat(((DatabaseNode)node).Instance.SqlHostName.ToLower(), @"\", 
                    ((DatabaseNode)node).Instance.InstanceName.ToLower(), @"\", ((DatabaseNode)node).DatabaseName);
            }

            return String.Empty;
		}

        /// <summary>
        /// Builds a database status key using <see cref="SqlServerDatabaseToken"/>
        /// </summary>
        /// <param name="token">database token</param>
        /// <returns>database status key</returns>
		public static string BuildStatusKey(SqlServerDatabaseToken token)
		{
		    ArgumentHelper.AssertNotNull(token, "token");

		    string hostName = SqlServerHelper.GetHostName(token.InstanceName);
            if(hostName == token.InstanceName)
            { // the token is a server, not an instance
                // A default instance gives "host\\db" (two backslashes), which leaves an empty
                // instance segment when the key is split.
                return token.InstanceName.ToLower() + @"\\" + token.DatabaseName;
            }

			return token.InstanceName.ToLower() + "\\" + token.DatabaseName;
		}

        /// <summary>
        /// Tries to parse a status key into components
        /// </summary>
        /// <param name="key">status key to parse</param>
        /// <param name="hostName">host name part of the status key</param>
        /// <param name="instanceName">name of database instance</param>
        /// <param name="databaseName">name of database</param>
        /// <returns>true if parsed successfully otherwise false</returns>
        public static bool TryParseStatusKey(string key, out string hostName, out string instanceName, out string databaseName)
        {
            if (!string.IsNullOrEmpty(key))
            {
                string[] parts = key.Split(keySplitter);
                // Only an exact three-part key parses. A server or instance key yields false with
                // every output null.
                if(parts.Length == 3)
                {
                    hostName = parts[0];
                    instanceName = parts[1];
                    databaseName = parts[2];
                    return true;
                }
            }

            hostName = null;
            instanceName = null;
            databaseName = null;
            return false;
        }

        /// <summary>
        /// Gets the host name from status key
        /// </summary>
        /// <param name="key">status key</param>
        /// <returns>host name</returns>
        public static string GetHostNameFromStatusKey(string key)
        {
            return GetStatusKeyPart(key, 0);
        }

        /// <summary>
        /// Gets the instance name from status key
        /// </summary>
        /// <param name="key">status key</param>
        /// <returns>instance name</returns>
        public static string GetInstanceNameFromStatusKey(string key)
        {
            return GetStatusKeyPart(key, 1);
        }

        /// <summary>
        /// Gets the database name from status key
        /// </summary>
        /// <param name="key">status key</param>
        /// <returns>database name</returns>
        public static string GetDatabaseNameFromStatusKey(string key)
        {
            return GetStatusKeyPart(key, 2);
        }

        /// <summary>
        /// Populates cache for the server
        /// </summary>
        /// <param name="hostName">name of the host</param>
		private static void PopulateCacheForServer(string hostName)
		{
            ArgumentHelper.AssertNotNullOrEmpty(hostName, "hostName");

			// The lock covers only the throttle check and the timestamp update. The query itself
			// runs unlocked, so several servers can be loaded at once.
			lock (lastServerCachePopulate.SyncRoot)
			{
				DateTime then;
				if (lastServerCachePopulate.Value.TryGetValue(hostName, out then))
				{
				    // Each host is queried at most once a minute. For example, a miss at 10:00:30
				    // after a load at 10:00:00 returns without querying.
				    if (then.AddMinutes(1) > DateTime.Now)
				    {
				        return;
				    }
				}

                // Recorded before the query runs, so a failed query is also not retried for a
                // minute.
                lastServerCachePopulate.Value[hostName] = DateTime.Now;
			}

			try
			{
				using (SqlConnection connection = RepositoryConnectionManager.OpenConnection())
				using (SqlCommand command = new SqlCommand(TSQL_DATABASE_ID_SERVER, connection))
				{
					command.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
					command.Parameters.AddWithValue("@serverName", hostName.ToLower());

					using (SqlDataReader result = command.ExecuteReader())
					{
						while (result.Read())
						{
							// Column 1 is the database key and 0 its id; column 3 is the instance
							// key and 2 its id.
							lock (statusIdCache)
							{
								statusIdCache[result.GetString(1)] = result.GetInt32(0);
								statusIdCache[result.GetString(3)] = result.GetInt32(2);
							}
						}
					}
				}
			}
			catch (Exception x)
			{
				Logger.ErrorFormat("An error occured while populating the status ID cache.  {0}", x);
			}
		}

		private static bool TryGetStatusId(string key, out int id)
		{
			lock (statusIdCache)
			{
				return statusIdCache.TryGetValue(key, out id);
			}
		}

        private static string GetStatusKeyPart(string key, int part)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // Text with no separator, such as a bare host key, returns empty even when part 0 is
            // requested.
            if (!key.Contains(@"\"))
            {
                return string.Empty;
            }

            string[] parts = key.Split(new char[] { '\\' });
            if (part > parts.Length - 1)
            {
                return string.Empty;
            }

            return parts[part];
        }

		private static void RetrieveStatusIds()
		{
			try
			{
				if (!gettingStatusIds)
				{
					if (!gotStatusIds)
					{
						gettingStatusIds = true;

						using (SqlConnection connection = RepositoryConnectionManager.OpenConnection())
						using (SqlCommand command = new SqlCommand(StatusManager.TSQL_DATABASE_ID_GLOBAL, connection))
						{
							command.CommandTimeout = SqlServerHelper.DefaultCommandTimout;

							using (SqlDataReader result = command.ExecuteReader())
							{
								gotStatusIds = false;

								// The cache is replaced only once all rows are read, so a query
								// that fails leaves the old entries in place. The swap is made
								// under the same lock that lookups on other threads take.
								Dictionary<string, int> loaded = new Dictionary<string, int>();

								while (result.Read())
								{
									loaded[result.GetString(1)] = result.GetInt32(0);
								}

								lock (statusIdCache)
								{
									statusIdCache.Clear();
									foreach (KeyValuePair<string, int> entry in loaded)
									{
										statusIdCache[entry.Key] = entry.Value;
									}
								}

								// Stays false if reading throws partway, so the next Initialize
								// reloads everything.
								gotStatusIds = true;
							}
						}
					}
				}
			}
			catch (Exception x)
			{
                Logger.Debug(String.Format("Error retrieving status ids from Repository.  Error: {0}", x));
			}
			finally
			{
				gettingStatusIds = false;
			}
		}
	
        /// <summary>
        /// Refresh status for the registration models
        /// </summary>
        /// <param name="node">registration model</param>
        /// <returns>the node's status model, which the refresh fills when it finishes</returns>
        public static OperationStatusModel RefreshStatus(RegistrationModelNode node)
		{
			NodeStatusInfo info;
			// There is one NodeStatusInfo per node for the lifetime of the process. Entries are
			// added and never removed.
			if(! nodeStatuses.TryGetValue(node, out info))
			{
				info = new NodeStatusInfo(node);
				nodeStatuses.Add(info);
			}

			info.GetStatus();
			return info.StatusModel;
        }

		private class NodeStatusInfo
		{
			private Thread thread;
			private readonly RegistrationModelNode node;
			private volatile bool isBusy;
			private readonly OperationStatusModel statusModel; private readonly RequestStatus requestStatus;
			private readonly GetOperationStatusCommand statusCmd;

			public NodeStatusInfo(RegistrationModelNode node)
			{
				this.node = node;
				statusModel = new OperationStatusModel();
				requestStatus = new RequestStatus(node, "status");
				statusCmd = new GetOperationStatusCommand();
			}

			public RegistrationModelNode Node
			{
				get { return node; }
			}

			public Thread Thread
			{
				get { return thread; }
			}

			public bool IsBusy
			{
				get { return isBusy; }
			}
			
			public OperationStatusModel StatusModel
			{
				get { return statusModel; }
			}
			
			public RequestStatus RequestStatus
			{
				get { return requestStatus; }
			}

			public void GetStatus()
			{
                // A refresh requested while one is running is dropped rather than queued.
                if (! isBusy)
				{
					isBusy = true;

					// isBusy is false at this point, so the old worker has reached its finally
					// block. Abort only stops a thread that is still finishing.
					if(thread != null && thread.IsAlive)
					{
						thread.Abort();
					}
					
					thread = new Thread(Worker);
					thread.IsBackground = true;
					thread.Name = string.Format("NodeStatusThread for {0}", node);					
					thread.Start();
				}
			}

			private void Worker()
			{
				try
				{
					requestStatus.Clear(RequestState.Pending);
					
					// The console-wide filter settings object is shared rather than copied, so
					// Refresh below changes it for every node.
					statusModel.ServerStatusFilterSettings = ApplicationModel.Instance.StatusModel.ServerStatusFilterSettings;
					if(RepositoryConnectionManager.RepositoryAvailable)
					{
						statusModel.ServerStatusFilterSettings.StatusFilter.Refresh();
						
						statusCmd.Repository = RepositoryConnectionManager.RepositoryProvider;
						// The command gets a copy that names this node's databases or instances.
						ServerStatusFilter filter = (ServerStatusFilter)statusModel.ServerStatusFilterSettings.StatusFilter.Clone();
						filter.IdClass = node is DatabaseNode ? 'D' : 'I';
						filter.Ids = node is DatabaseNode ? GetDatabaseIds(node) : GetInstanceIds(node);
						statusCmd.Filter = filter;
						statusCmd.Execute();
	
						if (statusCmd.State.Category == CommandStateCategory.Succeeded)
						{
                            // The result array is cloned so that a later Execute on the reused
                            // command does not change the items this model holds.
                            statusModel.ServerStatusItems = (ServerStatusItem[])statusCmd.StatusItems.Clone();
		                    requestStatus.RequestState = RequestState.Success;
		                }
		                else
		                {
		                    requestStatus.AddCriticalMessage(statusCmd.State.Message);
		                    requestStatus.RequestState = RequestState.Failure;
		                }
		            }
		            else
		            {
                        statusModel.ServerStatusItems = new ServerStatusItem[0];
						requestStatus.AddCriticalMessage("Not connected to repository.");
						requestStatus.RequestState = RequestState.Failure;
		            }
				}
				catch(Exception x)
				{
					requestStatus.AddCriticalMessage(x.Message);
					requestStatus.RequestState = RequestState.Failure;
				}
				finally
				{
					// In finally, so an exception never leaves the node blocked from further
					// refreshes.
					isBusy = false;
				}
			}
		}

		private class NodeStatusInfoCollection : Indispensable.Collections.KeyedCollection<RegistrationModelNode, NodeStatusInfo>
		{
			protected override RegistrationModelNode GetKeyForItem(NodeStatusInfo item)
			{
				return item.Node;
			}
		}
	}
}
