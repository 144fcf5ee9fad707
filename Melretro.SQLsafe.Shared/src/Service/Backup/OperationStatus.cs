using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Base of every status record an operation reports. Records travel from the agent to the
	/// management service by remoting and wait in the persistent status queue, so they are
	/// serializable.
	/// </summary>
	[Serializable]
	public abstract class OperationStatus
	{
		/// <summary>Rank given to codes that are no known status; higher than every real rank.</summary>
		private const int UnrankedStatus = 1000;

		/// <summary>True for a finished operation that succeeded, with or without warnings.</summary>
		public static bool IsSuccessStatus(OperationStatusCode statusCode)
		{
			switch (statusCode)
			{
				case OperationStatusCode.Success:
				case OperationStatusCode.Warning:
					return true;
				default:
					return false;
			}
		}

		/// <summary>True for a finished operation or policy job that failed.</summary>
		public static bool IsErrorStatus(OperationStatusCode statusCode)
		{
			switch (statusCode)
			{
				case OperationStatusCode.Error:
				case OperationStatusCode.ERROR_ZERO_BYTE_FILE:
				case OperationStatusCode.STOPPED:
				case OperationStatusCode.ValidationFailed:
				case OperationStatusCode.RestoreSizeExceeded:
				case OperationStatusCode.ConnectionFailed:
				case OperationStatusCode.ServiceFailure:
				case OperationStatusCode.LoginFailure:
				case OperationStatusCode.MissingJob:
					return true;
				default:
					return false;
			}
		}

		/// <summary>True while an operation is queued or running.</summary>
		public static bool IsPendingStatus(OperationStatusCode statusCode)
		{
			switch (statusCode)
			{
				case OperationStatusCode.Queued:
				case OperationStatusCode.Executing:
				case OperationStatusCode.Progress2:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Ranks a status by seriousness: the lower the rank, the more serious the status. Codes
		/// that are no known status rank 1000, below every real status.
		/// </summary>
		public static int RankOperationStatusCode(OperationStatusCode statusCode)
		{
			switch (statusCode)
			{
				case OperationStatusCode.Error: return 0;
				case OperationStatusCode.ERROR_ZERO_BYTE_FILE: return 1;
				case OperationStatusCode.ServiceFailure: return 2;
				case OperationStatusCode.ConnectionFailed: return 3;
				case OperationStatusCode.LoginFailure: return 4;
				case OperationStatusCode.MissingJob: return 5;
				case OperationStatusCode.ValidationFailed: return 6;
				case OperationStatusCode.RestoreSizeExceeded: return 7;
				case OperationStatusCode.STOPPED: return 8;
				case OperationStatusCode.Overdue: return 9;
				case OperationStatusCode.DelayedRestore: return 10;
				case OperationStatusCode.Warning: return 11;
				case OperationStatusCode.Cancelled: return 12;
				case OperationStatusCode.JobCancelled: return 13;
				case OperationStatusCode.Skipped: return 14;
				case OperationStatusCode.Executing: return 15;
				case OperationStatusCode.Progress2: return 16;
				case OperationStatusCode.Queued: return 17;
				case OperationStatusCode.NotExecuted: return 18;
				case OperationStatusCode.Success: return 19;
				default: return UnrankedStatus;
			}
		}
	}
}
