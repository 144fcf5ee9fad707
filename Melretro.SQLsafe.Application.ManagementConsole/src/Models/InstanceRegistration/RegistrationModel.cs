/*
 * Serves as the root of the instance registration tree. It owns the top instance group, the three
 * policy groups and a detached summary node, and it answers name lookups over them. Nodes report
 * additions and removals through OnDescendantAdded and OnDescendantRemoved. Before raising the
 * public events, those two methods update a table of instances keyed by lowercased SQL Server name
 * and a per-server count of instances. GetServer creates servers on demand, and a server is
 * dropped when its last counted instance is removed. Lookups lock the shared table or collection
 * through its SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Indispensable.Collections;
using Indispensable.Threading;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
	public sealed class RegistrationModel : RegistrationModelNodeParent
	{
		private readonly DetachedNode sqlsafeTodayNode;
		private readonly ReadOnlySynchronized <InstanceGroupNode> instanceGroup;
		/// <summary>
		/// Maps the lowercased SqlServerName to its instance. Only OnDescendantAdded and
		/// OnDescendantRemoved change it; the host and network-name lookups scan it.
		/// </summary>
		private readonly ReadOnlySynchronized <LookupTable <string, InstanceNode>> instanceLookup;
		/// <summary>
		/// Keyed by lowercased Hostname through ServerNodeCollection.
		/// </summary>
		private readonly ReadOnlySynchronized <ServerNodeCollection> servers;
		/// <summary>
		/// Number of registered instances on each server. A server leaves servers when its count
		/// would drop below one.
		/// </summary>
		private readonly ReadOnlySynchronized <Dictionary <ServerNode, Int32>> serverReferences;
		private readonly ReadOnlySynchronized <PolicyGroupNode> backupPolicyGroup;
		private readonly ReadOnlySynchronized <PolicyGroupNode> logShippingPolicyGroup;
		private readonly ReadOnlySynchronized <PolicyGroupNode> restorePolicyGroup;

		public RegistrationModel()
			: base( null )
		{
			// Each model gets a fresh Guid here, so this node's id differs between model
			// instances. The node is not a child of any group.
			this.sqlsafeTodayNode = new DetachedNode( this, "SQLsafe Today", Guid.NewGuid() );
			this.instanceGroup = new ReadOnlySynchronized <InstanceGroupNode>( new InstanceGroupNode( this, "SQL Server Instances" ) );
			this.instanceLookup = new ReadOnlySynchronized <LookupTable <string, InstanceNode>>( new LookupTable <string, InstanceNode>() );
			this.servers = new ReadOnlySynchronized <ServerNodeCollection>( new ServerNodeCollection( this ) );
			this.serverReferences = new ReadOnlySynchronized <Dictionary <ServerNode, Int32>>( new Dictionary <ServerNode, Int32>() );

			this.backupPolicyGroup = new ReadOnlySynchronized < PolicyGroupNode >( new PolicyGroupNode( this, "Backup Policies", PolicyType.Backup ) );
			this.logShippingPolicyGroup = new ReadOnlySynchronized <PolicyGroupNode>( new PolicyGroupNode( this, "Log Shipping Policies", PolicyType.LogShipping ) );
			this.restorePolicyGroup = new ReadOnlySynchronized < PolicyGroupNode >( new PolicyGroupNode( this, "Restore Policies", PolicyType.Restore ) );
		}

		public ReadOnlyCollection <ServerNode> Servers
		{
			get
			{
				// Wraps the live collection rather than copying it, so the view reflects later
				// additions and removals.
				return new ReadOnlyCollection < ServerNode >( servers.Value );
			}
		}

		public InstanceGroupNode InstanceGroup
		{
			get
			{
				return instanceGroup.Value;
			}
		}

		public DetachedNode SQLsafeToday
		{
			get
			{
				return sqlsafeTodayNode;
			}
		}

		public PolicyGroupNode BackupPolicyGroup
		{
			get
			{
				return backupPolicyGroup.Value;
			}
		}

		public PolicyGroupNode LogShippingPolicyGroup
		{
			get
			{
				return logShippingPolicyGroup.Value;
			}
		}

		public PolicyGroupNode RestorePolicyGroup
		{
			get
			{
				return restorePolicyGroup.Value;
			}
		}

		/// <summary>
		/// The root answers Model with itself, so walking up from a node ends here.
		/// </summary>
		public override RegistrationModel Model
		{
			get
			{
				return this;
			}
		}

		protected override void BuildTextProperty( out string text )
		{
			text = "(RegistrationModel)";
		}

		#region Events

		public event EventHandler <RegistrationModelNodeEventArgs> DescendantAdded;
		/// <summary>
		/// Runs before the DescendantAdded handlers, so when they fire, an added instance is
		/// already found by the lookups and its server's count is raised.
		/// </summary>
		internal void OnDescendantAdded( RegistrationModelNode node )
		{
			InstanceNode instance = node as InstanceNode;
			if ( instance != null )
			{
				lock ( instanceLookup.SyncRoot )
				{
					// Keyed by the lowercased SqlServerName, which is the form the lookup methods
					// reduce their normalized argument to.
					instanceLookup.Value.Add( instance, instance.SqlServerName.ToLower() );
				}

				// The count lets DecrementServerRefCount drop the ServerNode once no instance uses
				// it.
				IncrementServerRefCount( instance.Server );
			}

			// Copying the delegate first keeps an unsubscribe on another thread from nulling it
			// between the check and the call.
			EventHandler <RegistrationModelNodeEventArgs> handler = DescendantAdded;
			if ( handler != null )
			{
				handler( this, new RegistrationModelNodeEventArgs( node ) );
			}
		}

		public event EventHandler <PropertyChangedEventArgs> DescendantChanged;
		internal void OnDescendantChanged( RegistrationModelNode node, PropertyChangedEventArgs e )
		{
			EventHandler <PropertyChangedEventArgs> handler = DescendantChanged;
			if ( handler != null )
			{
				// Unlike the added and removed events, the sender here is the changed node, not
				// the model.
				handler( node, e );
			}
		}

		public event EventHandler <RegistrationModelNodeEventArgs> DescendantRemoved;
		/// <summary>
		/// Handlers run after the instance is gone from the lookup and its server count is lowered.
		/// </summary>
		internal void OnDescendantRemoved( RegistrationModelNode node )
		{
			InstanceNode instance = node as InstanceNode;
			if ( instance != null )
			{
				lock ( instanceLookup.SyncRoot )
				{
					instanceLookup.Value.Remove( instance.SqlServerName.ToLower() );
				}

				DecrementServerRefCount( instance.Server );
			}

			EventHandler <RegistrationModelNodeEventArgs> handler = DescendantRemoved;
			if ( handler != null )
			{
				handler( this, new RegistrationModelNodeEventArgs( node ) );
			}
		}

		#endregion

		#region Private Classes

		private sealed class ServerNodeCollection : RegistrationModelNodeCollection <ServerNode, RegistrationModel, string>
		{
			public ServerNodeCollection( RegistrationModelNodeParent owner )
				: base( owner )
			{}

			/// <summary>
			/// Lowercasing the key lets GetServer's lowercased lookups match regardless of case.
			/// </summary>
			protected override string GetKeyForItem( ServerNode item )
			{
				return item.Hostname.ToLower();
			}
		}

		#endregion


		#region Lookups
		public bool HasInstance( string sqlServerName)
		{
			ArgumentHelper.AssertNotNull(sqlServerName, "sqlServerName");
			// Normalized and then lowercased to match the keys stored by OnDescendantAdded.
			sqlServerName = SqlServerHelper.NormalizeSqlServerInstanceName(sqlServerName, false);
			lock ( (instanceLookup).SyncRoot )
			{
				return instanceLookup.Value.Contains(sqlServerName.ToLower());
			}
		}

		/// <summary>
		/// Tries the key first. If no instance has that SQL Server name, it scans for one whose
		/// NetworkName matches ignoring case, and it returns null when neither matches.
		/// </summary>
		public InstanceNode GetInstanceByName( string sqlServerName)
		{
			ArgumentHelper.AssertNotNull(sqlServerName, "sqlServerName");
			sqlServerName = SqlServerHelper.NormalizeSqlServerInstanceName(sqlServerName, false);
			lock((instanceLookup).SyncRoot)
			{
				InstanceNode instance = instanceLookup.Value.GetSingleValue(sqlServerName.ToLower());
				if (instance == null)
				{
					foreach (InstanceNode node in instanceLookup.Value.GetValues(typeof(InstanceNode)))
					{
						if (sqlServerName.Equals(node.NetworkName, StringComparison.CurrentCultureIgnoreCase))
						{
							return node;
						}
					}
				}
				return instance;
			}

		}

		/// <summary>
		/// Returns null when the instance is unknown; otherwise the instance performs the database
		/// lookup.
		/// </summary>
		public DatabaseNode GetDatabaseByName( string sqlServerName, string databaseName )
		{
			InstanceNode instanceNode = GetInstanceByName( sqlServerName );
			if ( instanceNode  == null )
				return null;
			return instanceNode.GetDatabase( databaseName );
		}

		/// <summary>
		/// Matches on SqlHostName or HostName, ignoring case; the else-if adds a node at most once
		/// when both match. The result is a new list, so callers can enumerate it after the lock is
		/// released.
		/// </summary>
		public ReadOnlyCollection<InstanceNode> GetInstancesByHostName( string hostName)
		{
			ArgumentHelper.AssertNotNull(hostName, "hostName");

			List<InstanceNode> nodes = new List< InstanceNode >();
			lock ((instanceLookup).SyncRoot)
			{
				foreach (InstanceNode node in instanceLookup.Value.GetValues(typeof(InstanceNode)))
				{
					if (String.Compare(node.SqlHostName, hostName, true) == 0)
					{
						nodes.Add(node);
					}
					else if (String.Compare(node.HostName, hostName, true) == 0)
					{
						nodes.Add(node);
					}
				}
			}
			return nodes.AsReadOnly();
		}

		/// <summary>
		/// Copies the values under the lock, so the returned list does not change while the table
		/// does.
		/// </summary>
		public ReadOnlyCollection<InstanceNode> GetAllInstances()
		{
			List<InstanceNode> result = new List<InstanceNode>();
			lock ((instanceLookup).SyncRoot)
			{
				foreach (InstanceNode node in instanceLookup.Value.GetValues( typeof ( InstanceNode ) ) )
				{
					result.Add( node ); 
				}
			}
			return result.AsReadOnly();
		}

		#endregion

		/// <summary>
		/// Resolves through the instance's HostName, not its SqlHostName.
		/// </summary>
		internal ServerNode GetServer(InstanceNode instance)
		{
			ArgumentHelper.AssertNotNull(instance, "instance");
			return GetServer(instance.HostName);
		}

		/// <summary>
		/// Returns the server keyed by the lowercased name if there is one. Otherwise, if the name
		/// is some instance's SqlHostName, it returns the server already registered under that
		/// instance's HostName; for example, an alias whose instance has HostName DBHOST1 yields
		/// the dbhost1 server. Failing both, it creates and adds a new ServerNode.
		/// </summary>
		public ServerNode GetServer(string hostName)
		{
			string normalizedHostName = hostName.ToLower();
			ServerNode server = null;
			lock ((servers).SyncRoot)
			{
				if (servers.Value.Contains(normalizedHostName))
				{
					server = servers.Value[normalizedHostName];
				}
				else
				{
					// Takes the instanceLookup lock while the servers lock is held, so code that
					// takes both must keep this order.
					ReadOnlyCollection<InstanceNode> instances = GetInstancesByHostName(normalizedHostName);
					InstanceNode targetInstance = ListHelper.Find(instances, delegate(InstanceNode i) { return i.SqlHostName.Equals(normalizedHostName, StringComparison.CurrentCultureIgnoreCase); });
					if(targetInstance != null && servers.Value.Contains(targetInstance.HostName.ToLower()))
					{
						server = servers.Value[targetInstance.HostName.ToLower()];
					}
					else
					{
						// Stored with the caller's casing; the collection key is still the
						// lowercased form.
						server = new ServerNode(this, hostName);
						servers.Value.Add(server);
					}
				}
			}
			return server;
		}

		/// <summary>
		/// Prefers the HostName of the first instance on that host whose last request succeeded.
		/// Otherwise it falls back to GetServer, which may create and add a ServerNode for an
		/// unknown host.
		/// </summary>
		public string GetNetworkName(string hostName)
		{
			foreach(InstanceNode instance in GetInstancesByHostName(hostName))
			{
                if (instance.NodeStatus.RequestState == RequestState.Success)
					return instance.HostName;
			}

			ServerNode server = GetServer(hostName);
			if(server == null)
				return hostName;
			return server.Hostname;
		}

		/// <summary>
		/// Counts instances per server: two instances on one server give 2, and removing both takes
		/// the server out of servers.
		/// </summary>
		private void IncrementServerRefCount(ServerNode server)
		{
			if (serverReferences.Value.ContainsKey(server))
			{
				int refs = serverReferences.Value[server];
				serverReferences.Value[server] = refs + 1;
			}
			else
			{
				serverReferences.Value.Add(server, 1);
			}
		}

		/// <summary>
		/// A server with no entry is ignored. At a count of 1, the entry and the ServerNode are
		/// removed instead of storing 0.
		/// </summary>
		internal void DecrementServerRefCount(ServerNode server)
		{
			if (serverReferences.Value.ContainsKey(server))
			{
				int refs = serverReferences.Value[server];
				if (refs > 1)
				{
					serverReferences.Value[server] = refs - 1;
				}
				else
				{
					servers.Value.Remove(server);
					serverReferences.Value.Remove(server);
				}
			}
		}

		/// <summary>
		/// Tokens are dictionary keys, so token equality decides which instances share a count. For
		/// example, tokens used 3, 1 and 2 times come out in the order 3, 2, 1.
		/// </summary>
		public List<SqlServerAuthToken> GetKnownAuthTokens()
		{
			Dictionary<SqlServerAuthToken, int> tokenRefs = new Dictionary<SqlServerAuthToken, int>();

			// count the number of times each key appears in our servers
			foreach (InstanceNode instanceNode in GetAllInstances())
			{
				SqlServerAuthToken token = instanceNode.AuthToken;
				if (tokenRefs.ContainsKey(token))
				{
					int refs = tokenRefs[token];
					tokenRefs[token] = refs + 1;
				}
				else
				{
					tokenRefs.Add(token, 1);
				}
			}
			//sort them by the number of times they are used, most first
			List<SqlServerAuthToken> knownKeys = new List<SqlServerAuthToken>(tokenRefs.Keys);
			knownKeys.Sort(delegate(SqlServerAuthToken x, SqlServerAuthToken y)
			{
				// Putting y before x gives descending order. List.Sort is not stable, so tokens
				// with equal counts have no set order.
				return tokenRefs[y] - tokenRefs[x];
			});
			return knownKeys;
		}

		/// <summary>
		/// Falls back to the given name unchanged when no instance matches by SQL Server name or
		/// network name.
		/// </summary>
		public string ResolveNetworkName(string sqlServerName)
		{
			InstanceNode instanceNode = GetInstanceByName(sqlServerName);
			if( instanceNode == null )
				return sqlServerName;

			return instanceNode.NetworkName;
		}

		/// <summary>
		/// Returns false with a null instance when the name is already known. New instances go into
		/// the Discovered Instances group under the root group.
		/// </summary>
		public bool TryAddUnknownInstance(string sqlServerName, out InstanceNode instance)
		{
			if(GetInstanceByName(sqlServerName) == null)
			{
				InstanceGroupNode discoveredInstances = instanceGroup.Value.AddInstanceGroup("Discovered Instances");
				// Adding the group saves the model; an instance registered meanwhile stays where it is.
				if(GetInstanceByName(sqlServerName) == null)
				{
					instance = discoveredInstances.AddInstance(sqlServerName, null);
					return true;
				}
			}
			instance = null;
			return false;
		}

		#region Policy Lookup

		/// <summary>
		/// Checks the backup, log shipping and restore groups in that order, stopping at the first
		/// hit.
		/// </summary>
		public bool HasPolicy( string policyName )
		{
			return backupPolicyGroup.Value.HasPolicy( policyName ) || logShippingPolicyGroup.Value.HasPolicy( policyName ) || restorePolicyGroup.Value.HasPolicy( policyName );
		}

		public bool HasPolicy( Guid policyGuid )
		{
			return backupPolicyGroup.Value.HasPolicy( policyGuid ) || logShippingPolicyGroup.Value.HasPolicy( policyGuid ) || restorePolicyGroup.Value.HasPolicy( policyGuid );
		}

		/// <summary>
		/// The first non-null result wins, so a name present in two groups resolves to the earlier
		/// group in that order.
		/// </summary>
		public PolicyNode GetPolicy( string policyName )
		{
			return backupPolicyGroup.Value.GetPolicy( policyName ) ??
				   logShippingPolicyGroup.Value.GetPolicy( policyName ) ??
				   restorePolicyGroup.Value.GetPolicy( policyName );
		}

		public PolicyNode GetPolicy( Guid policyGuid )
		{
			return backupPolicyGroup.Value.GetPolicy( policyGuid ) ??
				   logShippingPolicyGroup.Value.GetPolicy( policyGuid ) ??
				   restorePolicyGroup.Value.GetPolicy( policyGuid );
		}

		/// <summary>
		/// Locks each group in turn rather than all at once, so the list is not one atomic view
		/// across groups. The order is backup, log shipping, restore.
		/// </summary>
		public ReadOnlyCollection<PolicyNode> GetAllPolicies()
		{
            List<PolicyNode> result = new List<PolicyNode>();
			lock ((backupPolicyGroup).SyncRoot)
			{
                result.AddRange(backupPolicyGroup.Value.Policies);
			}

            lock ((logShippingPolicyGroup).SyncRoot)
            {
                result.AddRange(logShippingPolicyGroup.Value.Policies);
            }

            lock ((restorePolicyGroup).SyncRoot)
            {
                result.AddRange(restorePolicyGroup.Value.Policies);
            }
            return result.AsReadOnly();
		}

		#endregion
	}
}
