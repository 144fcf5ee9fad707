// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Status of an operation, stored as an int in the repository (last_status, action_status)
	/// and in notification settings (2 success, 3 error, 4 cancel, 5 skip, 6 warning).
	/// Several parts name the same status differently; those names are aliases.
	/// </summary>
	public enum OperationStatusCode
	{
		WAITING = Queued,
		OperationQueued = Queued,
		Queued = 0,

		PROCESSING = Executing,
		Progress = Executing,
		/// <summary>Running; progress records carry this code.</summary>
		Executing = 1,
		OperationRunning = Executing,

		SUCCESS = Success,
		success = Success,
		Succeeded = Success,
		Complete = Success,
		CompletedSuccess = Success,
		Success = 2,
		ExecutedSuccess = Success,

		ERROR = Error,
		Failed = Error,
		Failure = Error,
		OperationErrored = Error,
		Error = 3,

		CANCELLED = Cancelled,
		Canceled = Cancelled,
		Cancelled = 4,
		Cancel = Cancelled,
		StoppedByUser = Cancelled,
		OperationAborted = Cancelled,

		Skipped = 5,
		SKIPPED = Skipped,
		Skip = Skipped,
		/// <summary>The policy task reports this code as "Skipped".</summary>
		Unknown = Skipped,

		SuccessWithWarnings = Warning,
		CompleteWithWarnings = Warning,
		/// <summary>Completed with warnings.</summary>
		Warning = 6,
		WarningsSeen = Warning,
		WARNING_DEADLOCKED_TERMINATED = Warning,
		/// <summary>The backup policy task reports this code as done, apart from Succeeded.</summary>
		Completed = Warning,

		VERIFYING_DATABASE = Progress2,
		/// <summary>Second phase of a running operation (verifying a backup, instant restore online).</summary>
		Progress2 = 7,

		/// <summary>Halted before it finished.</summary>
		STOPPED = 8,
		ERROR_ZERO_BYTE_FILE = 9,

		/// <summary>Did not start as scheduled.</summary>
		Overdue = 10,
		NotStarted = Overdue,
		NotExecuted = 11,

		ValidationFailed = 12,
		OperationInvalid = ValidationFailed,
		DelayedRestore = 13,
		RestoreSizeExceeded = 14,
		ConnectionFailed = 15,

		// Policy job statuses.
		ServiceFailure = 16,
		LoginFailure = 17,
		JobCancelled = 18,
		MissingJob = 19
	}

	/// <summary>Kind of status record <see cref="Management.Status.OperationStatusFactory"/> builds.</summary>
	public enum OperationStatusType
	{
		Queue = 0,
		Start = 1,
		Update = 2,
		Progress = 3,
		Progress2 = 4,
		End = 5,
		DeleteBackupArchives = 6,
		BackupHistory = 7,
		InstanceDatabaseList = 8,
		SimpleProgress = 9,
		StatusCheck = 10
	}
}
