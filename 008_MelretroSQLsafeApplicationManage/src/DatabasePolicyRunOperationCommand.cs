using System;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
  public enum PolicyOperationType
  {
    Backup,
    Restore
  }

  public enum PolicyLocationType
  {
    Disk,
    Tape,
    DiskStriped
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
    ExistsMismatch = 1,
    NotExists = 2,
    ExistsOtherPolicy = 3

  }

  public enum PolicyEditState
  {
    Create,
    Update,
    Delete,
    NoChange
  }

  public enum DatabasePolicyOperationCredentialType
  {
    ServiceAccount,
    WindowsAccount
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
    Excluded
  }

  /// <summary>
  /// This starts at 1, so a zero value matches no member.
  /// </summary>
  public enum PolicyType
  {
    Backup = 1,

    LogShipping = 2,

    Restore = 3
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
