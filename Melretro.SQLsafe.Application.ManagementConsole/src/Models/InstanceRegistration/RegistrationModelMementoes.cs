using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
  /// <summary>
  /// A base class used to store memento information in the model
  /// </summary>
  /// <remarks>
  /// Used primarily to support clipboard operations
  /// </remarks>
  [Serializable]
  public abstract class RegistrationModelNodeMemento
  {
    /// <summary>
    /// Restores the memento
    /// </summary>
    /// <param name="model">the model</param>
    public abstract void Restore( RegistrationModel model );

    /// <summary>
    /// Gets all the names in the grouping traversed withing the model
    /// </summary>
    /// <param name="parent">the parent node</param>
    /// <returns>returns an array of strings representing each grounp node names traversed</returns>
    protected static string[] GetGrouping( RegistrationModelNodeParent parent )
    {
      ArgumentHelper.AssertNotNull( parent, "parent" );

      List<string> result = new List<string>();

      // Stops before the root group, so the root's name is never included. After Reverse the path
      // runs root-first, for example root > A > B gives ["A", "B"].
      while ( parent is InstanceGroupNode && parent.ParentNode is InstanceGroupNode )
      {
        result.Add( ((InstanceGroupNode)parent).Name );

        parent = (InstanceGroupNode)parent.ParentNode;
      }

      result.Reverse();

      return result.ToArray();
    }

    /// <summary>
    /// Ensures that the grouping as specified exists within the model
    /// </summary>
    /// <param name="model">the model</param>
    /// <param name="grouping">an array of names representing the grouping of nodes</param>
    /// <returns>returns the deepest group node that is specified in <paramref name="grouping"/></returns>
    protected static InstanceGroupNode RestoreGrouping( RegistrationModel model, string[] grouping )
    {
      ArgumentHelper.AssertNotNull( model, "model" );
      ArgumentHelper.AssertNotNull( grouping, "grouping" );

      InstanceGroupNode result = model.InstanceGroup;
      
      foreach ( string name in grouping )
      {
        // Blank names are skipped, so the node stays in the group reached so far.
        if ( name.Trim().Length > 0 )
        {
          // The returned group becomes the parent for the next name, rebuilding the path one level
          // at a time.
          result = result.AddInstanceGroup( name );
        }
      }

      return result;
    }
  }

  /// <summary>
  /// Mementos for <see cref="InstanceNode"/>
  /// </summary>
  [Serializable]
  sealed class InstanceNodeMemento : RegistrationModelNodeMemento
  {
    private readonly string[] grouping;

    private readonly string sqlServerName;
    /// <summary>
    /// Lets mementos serialized without these fields still deserialize. The missing fields arrive
    /// as null and Restore replaces them.
    /// </summary>
    [OptionalField]
    private readonly string friendlyName;
    [OptionalField]
    private readonly string networkName;
    private readonly SqlServerVersion sqlVersion;
    private readonly SqlServerAuthToken authToken;

    /// <summary>
    /// Creates a new instance of <see cref="InstanceNodeMemento"/>
    /// </summary>
    /// <param name="sqlServerName">the SQL Server Name</param>
    /// <param name="friendlyName">the friendly name</param>
    /// <param name="networkName">the network name</param>
    /// <param name="grouping">grouping of the parent</param>
    /// <param name="sqlVersion">the version of SQL Server</param>
    /// <param name="authToken">the authenitcation token</param>
    private InstanceNodeMemento( string sqlServerName, string friendlyName, string networkName, string[] grouping, SqlServerVersion sqlVersion, SqlServerAuthToken authToken )
    {
      this.sqlServerName = sqlServerName;
      this.friendlyName = friendlyName;
      this.networkName = networkName;
      this.grouping = grouping;
      this.sqlVersion = sqlVersion;
      this.authToken = authToken;
    }

    /// <summary>
    /// Creates the memento for a given node
    /// </summary>
    /// <param name="instance">the node from which we are capturing the memento</param>
    /// <returns>returns a memento that have information about <paramref name="instance"/></returns>
    public static InstanceNodeMemento Create( InstanceNode instance )
    {
      ArgumentHelper.AssertNotNull( instance, "instance" );

      // NetworkName falls back to SqlServerName, so the stored network name is never empty.
      return new InstanceNodeMemento( instance.SqlServerName, instance.FriendlyName, instance.NetworkName, RegistrationModelNodeMemento.GetGrouping( instance.ParentNode ), instance.Version, instance.AuthToken );
    }

    /// <summary>
    /// Restores the memento
    /// </summary>
    /// <param name="model">the model</param>
    public override void Restore( RegistrationModel model )
    {
      ArgumentHelper.AssertNotNull( model, "model" );

      InstanceGroupNode parent = RestoreGrouping( model, this.grouping );

      InstanceNode node = parent.AddInstance( this.sqlServerName, this.networkName );

      // Each null field is replaced with a default so the restored node always has a value for it.
      node.AuthToken = this.authToken ?? SqlServerAuthToken.DefaultIntegrated;
      node.FriendlyName = this.friendlyName ?? string.Empty;
      node.Version = this.sqlVersion ?? SqlServerVersion.Unknown;
    }
  }
}
