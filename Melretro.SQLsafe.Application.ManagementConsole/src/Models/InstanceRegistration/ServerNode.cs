/*
 * Holds one host machine in the registration tree, created by RegistrationModel.GetServer and
 * keyed there by its lowercased host name. Each machine fact sits in its own Synchronized wrapper,
 * and most setters store the value and then call OnChanged with the property name. The two
 * RequestStatus objects take this node as owner, so their changes also reach OnChanged, under
 * "NodeStatus" or "BackupServiceStatus". Identity rests only on the host name: equality and
 * hashing ignore its case, and every other field may change without affecting either.
 */
using System;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Indispensable.Threading;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
	/// <summary>
	/// Host machine node. Equality and the hash code ignore host name case, so the model's
	/// reference counts treat "SRV" and "srv" as one server.
	/// </summary>
	public sealed class ServerNode : RegistrationModelNodeParent , INodeStatusKeeper
	{
		/// <summary>
		/// Kept in the casing the caller passed to GetServer; it is used for equality, the hash
		/// code and the display text.
		/// </summary>
		private readonly string hostname;
		private readonly Synchronized <bool> online;
		private readonly Synchronized<int> processorCount;
		private readonly Synchronized <ByteSize> ramSize;
        private readonly Synchronized<string> operatingSystem;
        private readonly Synchronized<Version> operatingSystemVersion;
		private readonly ReadOnlySynchronized <RequestStatus> nodeStatus;

		private readonly ReadOnlySynchronized <RequestStatus> backupServiceStatus;
        private readonly Synchronized<Version> backupServiceVersion;
        private readonly Synchronized<BackupServiceConfig> backupServiceConfig;
        private readonly Synchronized<BackupServiceSystemMetrics> backupServiceMetrics;
        private readonly Synchronized<Boolean> isClusterNode;

		private readonly int hashcode;

        internal ServerNode( RegistrationModel parentNode, string hostname)
		: base( parentNode )
		{
			// Null or empty names fail here, so the model's GetServer cannot add a server for an
			// empty host name.
			ArgumentHelper.AssertNotNullOrEmpty(hostname, "hostname");

			this.hostname = hostname;
			// Hash code fixed at construction from the lowercased name, matching the case-ignoring
			// Equals; the host name is readonly, so it cannot drift.
			this.hashcode = hostname.ToLower().GetHashCode();
			this.online = new Synchronized <bool>( false );
			this.processorCount = new Synchronized <int>( 0 );
			// Before any report, RAM is 0 MB and the processor count is 0.
			this.ramSize = new Synchronized <ByteSize>( new ByteSize( 0, ByteSizeUnit.MB  ) );
            // Starts as "Unknown", and the setter refuses null, so readers always get a string.
            this.operatingSystem = new Synchronized<string>( "Unknown" );
            this.operatingSystemVersion = new Synchronized<Version>( new Version(0,0,0,0) ); 
			// The name passed here is what this node's OnChanged receives whenever the status
			// changes.
			this.nodeStatus = new ReadOnlySynchronized <RequestStatus>( new RequestStatus( this, "NodeStatus" ) );

			this.backupServiceStatus = new ReadOnlySynchronized <RequestStatus>( new RequestStatus( this, "BackupServiceStatus" ) );
            this.backupServiceVersion = new Synchronized<Version>( new Version( 0, 0, 0,0  ) );
            // Starts as a default config object, and the setter refuses null, so this property
            // never yields null.
            this.backupServiceConfig = new Synchronized<BackupServiceConfig>( new BackupServiceConfig() );
            // Metrics start null and stay null until reported; readers must check for null.
            this.backupServiceMetrics = new Synchronized<BackupServiceSystemMetrics>( null );
            this.isClusterNode = new Synchronized<bool>(false);
		}

		public string Hostname
		{
			get
			{
				return hostname;
			}
		}

		public bool Online
		{
			get
			{
				return online.Value;
			}
			// Raises the change notice even when the value is unchanged.
			set
			{
				online.Value = value;
				OnChanged( "Online" );
			}
		}

        public string OperatingSystem
        {
            get 
            { 
                return operatingSystem.Value; 
            }
            set 
            { 
                ArgumentHelper.AssertNotNull(value, "OperatingSystem");
                // Assigned and then announced in two steps, so a reader between them sees the new
                // value before listeners are told.
                operatingSystem.Value = value; 
                OnChanged( "OperatingSystem" ); 
            }
        }

		public RequestStatus BackupServiceStatus
		{
			get
			{
				return backupServiceStatus.Value;
			}
		}

        public Version BackupServiceVersion
        {
            get
            {
                return backupServiceVersion.Value;
            }
            set
            {
                ArgumentHelper.AssertNotNull(value, "BackupServiceVersion");
                backupServiceVersion.Value = value;
                OnChanged("BackupServiceVersion");
            }
        }

        public BackupServiceConfig BackupServiceConfiguration
        {
            get { return backupServiceConfig.Value; }
            set
            {
                ArgumentHelper.AssertNotNull (value, "BackupServiceConfiguration");
                backupServiceConfig.Value = value;
                OnChanged("BackupServiceConfiguration");
            }
        }

        public BackupServiceSystemMetrics BackupServiceSystemMetrics
        {
            get
            {
                return backupServiceMetrics.Value;
            }
            set
            {
                // Unlike the version and config setters, this accepts null, which puts the metrics
                // back into their unreported state.
                backupServiceMetrics.Value = value;
                OnChanged("BackupServiceSystemMetrics");
            }
        }

        public Boolean IsClusterNode
        {
            get
            {
                return isClusterNode.Value;
            }
            // Unlike the other setters, this raises no change notice, so listeners are not told.
            set
            {
                isClusterNode.Value = value;
            }
        }

        protected override void BuildTextProperty( out string text )
		{
			// Display text is the host name as stored, with no lowercasing.
			text = String.Format( "{0}", this.hostname);
		}

        public RequestStatus NodeStatus
        {
            get
            {
                return nodeStatus.Value;
            }
        }
        

        public override bool Equals(object obj)
        {
            // Compares with the current culture while the hash code uses ToLower, also current
            // culture, so the two stay consistent.
            return obj is ServerNode && hostname.Equals(((ServerNode)obj).hostname, StringComparison.CurrentCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            return hashcode;
        }

        public override string ToString()
        {
            // Reads each wrapper separately, so if setters run concurrently, one line can mix
            // values from different moments.
            return String.Format("[ServerNode] SqlHostname: {0}, Online: {1}, OS: {2}, Processors: {3}, RAM: {4}", 
                hostname, online.Value, operatingSystem.Value, processorCount.Value, ramSize.Value);
        }
    }
}
