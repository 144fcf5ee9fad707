using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;

using Indispensable.Threading;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
  /// <summary>
  /// Representing a Sql Server instance in the registration model
  /// </summary>
  public sealed class InstanceNode
    : RegistrationModelNodeParent, INodeStatusKeeper
  {
    private const int UndefinedUtcOffset = 0xFFFFFF;

    private readonly string sqlServerName;

    private readonly Synchronized<string> networkName;
    private readonly Synchronized<string> cachedHostname;
    private readonly int hashcode;
    private readonly Synchronized<SqlServerVersion> version;
    private volatile bool isSupportedVersion;
    private readonly Synchronized<SqlServerAuthToken> authToken;
    private readonly Synchronized<string> friendlyName;
    private readonly Synchronized<SqlSafeLicenseToken> agentLicense;

    private readonly ReadOnlySynchronized<RequestStatus> nodeStatus;
    private readonly ReadOnlySynchronized<RequestStatus> agentLicenseStatus;
    private readonly ReadOnlySynchronized<RequestStatus> authStatus;

    private readonly ReadOnlySynchronized<DatabaseNodeCollection> databases;
    private volatile bool databasesRefreshing;

    private readonly SynchronizationFacade syncRoot;

    private readonly Synchronized<ServerNode> server;

    private volatile bool isCaseSensitive;
    private volatile bool isNetworkNameMismatch;

    private volatile string reportedSqlServerName;

    private readonly Synchronized<TimeSpan?> utcOffset;

    #region Construction
    /// <summary>
    /// Creates an instance node
    /// </summary>
    /// <param name="parentNode">the parent group node</param>
    /// <param name="sqlServerName">SQL Server instance name (e.g. <c>Localhost\SQLEXPRESS</c>, <c>MyServer</c>)</param>
    /// <param name="networkName">Network name (e.g. <c>192.168.1.100</c>, <c>MyServer</c>)</param>
    /// <param name="version">the version of the server for this instance</param>
    internal InstanceNode( InstanceGroupNode parentNode, string sqlServerName, string networkName, SqlServerVersion version )
      : base( parentNode )
    {
      ArgumentHelper.AssertNotNullOrEmpty( sqlServerName, "sqlServerName" );
      ArgumentHelper.AssertNotNull( version, "version" );

      this.sqlServerName = sqlServerName;
      this.reportedSqlServerName = null;
      this.networkName = new Synchronized<string>( networkName );
      this.cachedHostname = new Synchronized<string>( null, this.networkName.SyncRoot );
      // Computed once from the lower-cased name so that names differing only in case hash alike,
      // matching Equals. The name is readonly, so the hash never goes stale.
      this.hashcode = sqlServerName.ToLower().GetHashCode();
      this.version = new Synchronized<SqlServerVersion>( version );
      this.isSupportedVersion = false;
      this.authToken = new Synchronized<SqlServerAuthToken>( new SqlServerAuthToken( string.Empty, string.Empty ) );
      this.friendlyName = new Synchronized<string>( string.Empty );
      this.agentLicense = new Synchronized<SqlSafeLicenseToken>( SqlSafeLicenseToken.Empty );
      this.nodeStatus = new ReadOnlySynchronized<RequestStatus>( new RequestStatus( this, "NodeStatus" ) );
      this.agentLicenseStatus = new ReadOnlySynchronized<RequestStatus>( new RequestStatus( this, "LicenseStatus" ) );
      this.authStatus = new ReadOnlySynchronized<RequestStatus>( new RequestStatus( this, "AuthStatus" ) );
      this.databases = new ReadOnlySynchronized<DatabaseNodeCollection>( new DatabaseNodeCollection( this ) );
      this.syncRoot = new SynchronizationFacade( this );
      // Shares the network name's lock for the same reason as the cached host name.
      this.server = new Synchronized<ServerNode>( null, this.networkName.SyncRoot );
      this.isCaseSensitive = false;
      this.utcOffset = new Synchronized<TimeSpan?>( default(TimeSpan?) );
    }
    #endregion

    #region Synchronization
    /// <summary>
    /// Provides access to the underlying synchronization roots for collections contained within this object
    /// </summary>
    /// <remarks>
    /// Do not use these object for any purpose other than synchronization.
    /// Access to the collections obtained by these properties are not thread safe.
    /// </remarks>
    public SynchronizationFacade SyncRoot
    {
      get
      {
        return syncRoot;
      }
    }

    /// <summary>
    /// Provides synchronization facilities for the containing instance node
    /// </summary>
    /// <remarks>
    /// Do not use these object for any purpose other than synchronization.
    /// Access to the collections obtained by these properties are not thread safe.
    /// </remarks>
    public sealed class SynchronizationFacade
    {
      private readonly InstanceNode instanceNode;
      internal SynchronizationFacade( InstanceNode instanceNode )
      {
        this.instanceNode = instanceNode;
      }

      /// <summary>
      /// Provides synchronization for database nodes
      /// </summary>
      public object Databases
      {
        get
        {
          return this.instanceNode.databases.SyncRoot;
        }
      }
    }
    #endregion

    #region Naming
    /// <summary>
    /// The SQL Server name for the SQL Server instance (e.g. <c>Localhost\SQLEXPRESS</c>, <c>MyServer</c>)
    /// </summary>
    /// <remarks>
    /// This property is read only since it serves as the index to <see cref="RegistrationModelNodeParent"/>.
    /// </remarks>
    public string SqlServerName
    {
      get
      {
        return this.sqlServerName;
      }
    }

    /// <summary>
    /// The network name for the SQL Server instance
    /// </summary>
    /// <remarks>
    /// The network name can be empty.  In this case, <see cref="SqlServerName"/> will be returned.
    /// However, <see cref="SqlServerName"/> could have a network name in it (e.g. <c>192.168.1.100\SQLEXPRESS</c>).
    /// In this case the network name is returned in addition to the instance name.
    /// </remarks>
    public string NetworkName
    {
      get
      {
        // A null or empty network name falls back to SqlServerName, so callers never get an empty
        // value.
        if ( string.IsNullOrEmpty(this.networkName.Value) )
        {
          return this.sqlServerName;
        }
        else
        {
          return this.networkName.Value;
        }
      }

      set
      {
        // The comparison ignores case. A change in case alone raises no events and keeps the
        // cached host name and server link.
        if ( ! string.Equals( this.networkName.Value, value, StringComparison.CurrentCultureIgnoreCase ) )
        {
          // Listeners can veto the change. OnChanged is raised after the lock is released.
          if ( ! OnBeforeChanged( "NetworkName", this.networkName.Value, value ).Cancel )
          {
            lock ( this.networkName.SyncRoot )
            {
              this.networkName.Value = value;
              // Cleared so HostName recomputes from the new network name on its next read.
              this.cachedHostname.Value = null;

              // if its mapped to a different server, we have to cut the link
              if ( this.server.Value != null )
              {
                // Releases this node's reference before dropping the link. The Server getter then
                // resolves the server again on next access.
                Model.DecrementServerRefCount( this.server.Value );
                this.server.Value = null;
              }
            }

            OnChanged( "NetworkName" );
          }
        }
      }
    }

    /// <summary>
    /// The friendly name for the SQL Server instance
    /// </summary>
    public string FriendlyName
    {
      get
      {
        return this.friendlyName.Value;
      }

      set
      {
        ArgumentHelper.AssertNotNull( value, "FriendlyName" );

        if ( !OnBeforeChanged("FriendlyName", this.friendlyName.Value, value).Cancel )
        {
          this.friendlyName.Value = value;
          OnChanged( "FriendlyName" );
        }
      }
    }
    #endregion

    #region Core properties
    /// <summary>
    /// The version of SQL Server for this instance (e.g. <c>SQL Server 2005</c>)
    /// </summary>
    public SqlServerVersion Version
    {
      get
      {
        return this.version.Value;
      }

      set
      {
        ArgumentHelper.AssertNotNull( value, "Version" );

        if ( ! OnBeforeChanged( "Version", this.version.Value, value ).Cancel )
        {
          this.version.Value = value;
          this.OnChanged( "Version" );
        }
      }
    }

    /// <summary>
    /// Indicates if the SQL Server version is supported
    /// </summary>
    public bool IsSupportedVersion
    {
      get
      {
        return this.isSupportedVersion;
      }

      set
      {
        if ( ! this.OnBeforeChanged( "IsSupportedVersion", this.isSupportedVersion, value ).Cancel )
        {
          this.isSupportedVersion = value;
          this.OnChanged( "IsSupportedVersion" );
        }
      }
    }
    #endregion

    #region Authentication
    /// <summary>
    /// The <see cref="SqlServerAuthToken">authentication token</see> used to connect to this instance
    /// </summary>
    public SqlServerAuthToken AuthToken
    {
      get
      {
        return this.authToken.Value;
      }

      set
      {
        ArgumentHelper.AssertNotNull( value, "AuthToken" );

        if ( ! OnBeforeChanged( "AuthToken", this.authToken.Value, value ).Cancel )
        {
          this.authToken.Value = value;
          OnChanged( "AuthToken" );
        }
      }
    }

    /// <summary>
    /// Used to manage access to the authentication operation
    /// </summary>
    public RequestStatus AuthStatus
    {
      get
      {
        return this.authStatus.Value;
      }
    }
    #endregion

    #region Hostname and instance name properties
    /// <summary>
    /// Gets just the instance name
    /// </summary>
    public string InstanceName
    {
      get
      {
        // For example "Host\SQLEXPRESS" gives "SQLEXPRESS". A name without a backslash gives an
        // empty string.
        string result = sqlServerName.IndexOf('\\') > -1 ? ( sqlServerName.Substring( sqlServerName.IndexOf('\\') + 1 ) ).Trim() : string.Empty;

        return result.Length > 0 ? result : string.Empty;
      }
    }

    /// <summary>
    /// Gets just the SQL Host name  
    /// </summary>
    public string SqlHostName
    {
      get
      {
        int slash = sqlServerName.IndexOf('\\');
        // Text before the backslash, with any ",port" suffix removed. For example
        // "MyServer,1433\Inst" gives "MyServer".
        string result = slash > -1 ? ( sqlServerName.Substring( 0, slash ) ).Trim() : sqlServerName;

        int comma = result.IndexOf(',');
        if (comma > -1)
          result = result.Remove(comma);

        return result;
      }
    }

    /// <summary>
    /// Gets just the hostname portion of the network name
    /// </summary>
    /// <remarks>
    /// This is used by the agent service
    /// </remarks>
    public string HostName
    {
      get
      {
        lock ( this.cachedHostname.SyncRoot )
        {
          // An empty result is never cached, so it is recomputed on every call.
          if ( string.IsNullOrEmpty( this.cachedHostname.Value ) )
          {
            string hostname = NetworkName;

            int slash = hostname.IndexOf( '\\' );
            string result = slash > -1 ? ( hostname.Substring( 0, slash ) ).Trim() : hostname;

            int comma = result.IndexOf(',');
            if (comma > -1)
              result = result.Remove(comma);

            // "." names the local host. The host part of SqlServerName is tried first, then the
            // machine name.
            if ( result == "." )
              result = this.SqlHostName;

            if ( result == "." )
              result = Environment.MachineName;

            return ( this.cachedHostname.Value = result );
          }
          else
          {
            return this.cachedHostname.Value;
          }
        }
      }
    }
    #endregion

    #region SQLsafe Agent license
    /// <summary>
    /// The SQLsafe Agent license token
    /// </summary>
    public SqlSafeLicenseToken AgentLicense
    {
      get
      {
        return this.agentLicense.Value;
      }

      set
      {
        ArgumentHelper.AssertNotNull( value, "AgentLicense" );

        if ( ! OnBeforeChanged( "AgentLicense", this.agentLicense.Value, value ).Cancel )
        {
          this.agentLicense.Value = value;
          this.OnChanged( "AgentLicense" );
        }
      }
    }

    /// <summary>
    /// Manages the license request status and also interpretes this request status for sql status
    /// </summary>
    public RequestStatus AgentLicenseStatus
    {
      get
      {
        return this.agentLicenseStatus.Value;
      }
    }
    #endregion

    #region Database management
    /// <summary>
    /// A collection of databases on this instance node
    /// </summary>
    /// <remarks>
    /// The returned <see cref="ReadOnlyCollection&lt;DatabaseNode&gt;"/> synchronizes <em>read</em> access.  
    /// Use <see cref="InstanceNode.SyncRoot"/> to enumerarate through the collection.
    /// </remarks>
    public ReadOnlyCollection<DatabaseNode> Databases
    {
      get
      {
        // Each call returns a new read-only wrapper over the live collection, not a snapshot.
        // Enumerate it while holding SyncRoot.Databases.
        return new ReadOnlyCollection<DatabaseNode>( this.databases.Value );
      }
    }

    /// <summary>
    /// Manages the database refresh status
    /// </summary>
    /// <remarks>
    /// For UI purposes
    /// </remarks>
    public bool DatabasesRefreshing
    {
      get
      {
        return this.databasesRefreshing;
      }
      set
      {
        this.databasesRefreshing = value;
      }
    }
    #endregion

    /// <summary>
    /// The server object associated with this instance
    /// </summary>
    public ServerNode Server
    {
      get
      {
        lock ( this.server.SyncRoot )
        {
          // Resolved lazily from the model and held until NetworkName changes.
          if ( this.server.Value == null )
          {
            this.server.Value = Model.GetServer( this );
          }

          return this.server.Value;
        }
      }
    }

    /// <summary>
    /// The node status
    /// </summary>
    public RequestStatus NodeStatus
    {
      get
      {
        return this.nodeStatus.Value;
      }
    }

    /// <summary>
    /// The group that this instance node belongs to
    /// </summary>
    public InstanceGroupNode Group
    {
      get
      {
        return (InstanceGroupNode)this.ParentNode;
      }
    }

    /// <summary>
    /// Indicates if this instance is case sensitive
    /// </summary>
    public bool IsCaseSensitive
    {
      get
      {
        return this.isCaseSensitive;
      }
      set
      {
        if ( !this.OnBeforeChanged("IsCaseSensitive", this.isCaseSensitive, value).Cancel )
        {
          this.isCaseSensitive = value;
          this.OnChanged( "IsCaseSensitive" );
        }
      }
    }

    /// <summary>
    /// The SQL Server name (as given by the SQL Server instance)
    /// </summary>
    public string ReportedSqlServerName
    {
      get
      {
        // Until the instance has reported its own name, the configured name is returned.
        return this.reportedSqlServerName ?? this.sqlServerName;
      }

      set
      {
        if ( !this.OnBeforeChanged("ReportedSqlServerName", this.reportedSqlServerName, value).Cancel )
        {
          this.reportedSqlServerName = value;
          this.OnChanged( "ReportedSqlServerName" );
        }
      }
    }

    /// <summary>
    /// Indicates if the reported SQL server name differs from the name that was configured/assumed
    /// </summary>
    public bool ReportedSqlServerNameMismatch
    {
      get
      {
        // A name that has not been reported is never a mismatch. Case differences alone are
        // ignored.
        return this.reportedSqlServerName != null && !this.reportedSqlServerName.Equals( this.sqlServerName, StringComparison.CurrentCultureIgnoreCase );
      }
    }

    /// <summary>
    /// Gets or Sets the UTC offset of the node
    /// </summary>
    public TimeSpan UtcOffset
    {
      get
      {
        TimeSpan? result = this.utcOffset.Value;

        // With no explicit offset, the server's backup service metrics are used, or the local
        // offset when there are none.
        if ( !result.HasValue )
        {
          BackupServiceSystemMetrics metrics = this.Server.BackupServiceSystemMetrics;
          if ( metrics == null )
          {
            return TimeHelper.GetUtcOffset();
          }
          return ((SystemMetrics)metrics).GetUtcOffset();

        }
        return result.Value;
      }
      set
      {
        if ( !this.OnBeforeChanged("UtcOffset", this.utcOffset.Value, value).Cancel )
        {
          this.utcOffset.Value = value;
          this.OnChanged( "UtcOffset" );
        }
      }
    }

    /// <summary>
    /// Adds or replaces a member node
    /// </summary>
    /// <param name="id">the database id</param>
    /// <param name="name">the member node name</param>
    /// <param name="createdDate">the database created date</param>
    /// <returns>returns the newly added node</returns>
    public DatabaseNode AddDatabase( int id, string name, DateTime createdDate )
    {
      ArgumentHelper.AssertNotNullOrEmpty( name, "name" );

      DatabaseNode member = new DatabaseNode( this, id, name, createdDate );

      lock ( this.databases.SyncRoot )
      {
        this.databases.Value.Add( member );
      }

      return member;
    }

    internal void ClearDatabases()
    {
      lock ( this.databases.SyncRoot )
      {
        // Iterates a copy so that removals do not alter the collection being enumerated.
        foreach ( DatabaseNode database in new List<DatabaseNode>(this.databases.Value) )
        {
          database.Remove();
        }
      }
    }

    /// <summary>
    /// Checks if a database exists directly under this node
    /// </summary>
    /// <param name="name">the name of the member</param>
    /// <returns>returns <em>true</em> if <paramref name="name"/> exists, <em>false</em> if it does not</returns>
    public bool HasDatabase( string name )
    {
      // Reads without taking the lock. An exception from a concurrent change is retried up to 5
      // times, 10 ms apart. After five failures the result is false.
      for ( int attempt = 0; attempt < 5; ++attempt )
      {
        bool result;

        try
        {
          result = this.databases.Value.Contains( name );
        }
        catch ( Exception )
        {
          System.Threading.Thread.Sleep( 10 );
          continue;
        }

        return result;
      }

      return false;
    }

    /// <summary>
    /// Gets the <see cref="DatabaseNode">database node</see> with the specified name
    /// </summary>
    /// <param name="name">the name of the database node</param>
    /// <returns>returns the database node with the specified name, or <em>null</em> if it doesn't exist</returns>
    public DatabaseNode GetDatabase( string name )
    {
      // Same retry rule as HasDatabase. After five failed attempts the result is null.
      for ( int attempt = 0; attempt < 5; ++attempt )
      {
        try
        {
          return this.databases.Value.Contains( name ) ? this.databases.Value[name] : null;
        }
        catch ( Exception )
        {
          System.Threading.Thread.Sleep( 10 );
        }
      }

      return null;
    }

    /// <summary>
    /// Obtains the connection string for this instance
    /// </summary>
    /// <returns>returns the connection string for this instance</returns>
    public SqlServerConnectionToken GetConnectionToken()
    {
      return new SqlServerConnectionToken( new SqlServerDatabaseToken(this.SqlServerName), this.AuthToken );
    }

    /// <summary>
    /// Builds the text for this node
    /// </summary>
    /// <param name="text">builds the text for this node</param>
    protected override void BuildTextProperty( out string text )
    {
      // The friendly name is shown only when it is set and differs, ignoring case, from the server
      // name. For example "Prod (Host\SQL)".
      if ( string.IsNullOrEmpty(friendlyName.Value) || string.Compare( this.sqlServerName, friendlyName.Value, true ) == 0 )
      {
        text = this.SqlServerName;
      }
      else
      {
        text = this.FriendlyName + " (" + this.SqlServerName + ")";
      }
    }

    #region Overrides (Object)
    public override bool Equals( object obj )
    {
      // Identity is the SQL Server name alone, compared ignoring case. Other properties play no
      // part.
      return ( obj is InstanceNode ) && ( (InstanceNode)obj ).sqlServerName.Equals( this.sqlServerName, StringComparison.CurrentCultureIgnoreCase );
    }

    public override int GetHashCode()
    {
      return this.hashcode;
    }

    public override string ToString()
    {
      StringBuilder result = new StringBuilder();

      result.AppendFormat( "[InstanceNode] SqlServerName: {0}, Version: {1}", this.sqlServerName, this.version.Value );

      return result.ToString();
    }
    #endregion

    #region Database collection
    /// <summary>
    /// Collection of database nodes keyed by database name
    /// </summary>
    private sealed class DatabaseNodeCollection
      : RegistrationModelNodeCollection<DatabaseNode, InstanceNode, string>
    {
      public DatabaseNodeCollection( InstanceNode owner )
        : base( owner, new DatabaseNameComparer( owner ) )
      {
      }

      protected override string GetKeyForItem( DatabaseNode item )
      {
        return item.DatabaseName;
      }

      /// <summary>
      /// Compares database names according to the case sensitivity of the instance
      /// </summary>
      private sealed class DatabaseNameComparer : IEqualityComparer<string>
      {
        private readonly InstanceNode instance;

        public DatabaseNameComparer( InstanceNode instance )
        {
          ArgumentHelper.AssertNotNull( instance, "instance" );

          this.instance = instance;
        }

        public bool Equals( string x, string y )
        {
          // The instance's case rule is read on every call, so both comparisons follow
          // IsCaseSensitive as it is at that moment.
          return x.Equals( y, this.instance.isCaseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase );
        }

        public int GetHashCode( string obj )
        {
          if ( !this.instance.isCaseSensitive )
          {
            // Upper-casing makes names that differ only in case share a hash when the instance is
            // case-insensitive, which Equals requires.
            return obj.ToUpper().GetHashCode();
          }

          return obj.ToUpper().GetHashCode();
        }
      }
    }
    #endregion
  }
}
