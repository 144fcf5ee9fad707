using System;
using Melretro.SQLsafe.Shared;

// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Application.ManagementConsole
{
  public enum PolicyOperationType
  {
    Backup,
    Restore,
    // Log shipping: the primary runs the log backups, the secondaries the restores.
    ShippingPrimary = Backup,
    ShippingSecondary = Restore
  }

  public enum PolicyLocationType
  {
    Disk,
    Tape,
    DiskStriped,
    // Names other versions of the code use for the same kinds.
    File = Disk,
    Local = Disk,
    Archive = Disk,
    TSM = Tape,
    Striped = DiskStriped,
    Multiple = DiskStriped,
    Multihost = DiskStriped
  }

  public enum PolicyJobDataType
  {
    JobMeta,
    JobStep,
    JobSchedule
  }

  /// <summary>
  /// The explicit values are kept fixed so stored or compared numbers keep their meaning.
  /// </summary>
  public enum PolicyJobExistenceType
  {
    Exists = 0,
    ExistsWasModified = ExistsMismatch,
    NeedsUpdate = ExistsMismatch,
    ExistsOnAgentAndDiffers = ExistsMismatch,
    MissingMoreInfoVersion = ExistsMismatch,
    ExistsMismatch = 1,
    NoExistsWasCreated = NotExists,
    DontExist = NotExists,
    NotExists = 2,
    ExistsOtherPolicy = 3,

    // Names other versions of the code use for the same states.
    ExistsWasUnmodified = Exists,
    Missing = NotExists,
    MissingFromAgent = NotExists
  }

  public enum PolicyEditState
  {
    Create,
    Update,
    Delete,
    NoChange,
    /// <summary>
    /// A job item whose instance has no counterpart in the edited policy; no task is made for it.
    /// </summary>
    Orphaned,

    // Names other versions of the code use for the same states.
    New = Create,
    Added = Create,
    Edited = Update,
    Modified = Update,
    Deleted = Delete,
    Removed = Delete,
    Remove = Delete,
    Unchanged = NoChange
  }

  public enum DatabasePolicyOperationCredentialType
  {
    ServiceAccount,
    WindowsAccount,
    // Names the policy location control and its credential dialog use.
    SqlServerAgentService = ServiceAccount,
    WindowsCredential = WindowsAccount
  }

  /// <summary>
  /// Negative values keep these statuses apart from any non-negative number used alongside them.
  /// </summary>
  public enum JobCreationStatus
  {
    Working = -100,
    Success = -101,
    Failed = -102,
    Deleted = -103
  }

  public enum PolicyMembershipType
  {
    Included,
    Excluded,
    Include = Included,
    Exclude = Excluded
  }

  /// <summary>
  /// This starts at 1, so a zero value matches no member.
  /// </summary>
  public enum PolicyType
  {
    Backup = 1,

    LogShipping = 2,

    Restore = 3,

    // Names other versions of the code use for the same policy types.
    Database = Backup,
    LogShip = LogShipping,
    RestorePolicy = Restore
  }

  public enum DatabasedPolicyOperationTimeframe
  {
    Minutes,
    Hours,
    Days,
    Weeks,
    Months
  }

  public interface IPolicyJobOwner
  {
    Guid JobGuid { get; set; }
  }
}
