/*
 * Carries the outcome of one finished operation as plain settable values on an OperationStatus
 * subclass. It holds where the operation ran, what kind it was, when it ran, and its status code,
 * text and sizes. Nothing is validated or derived, so StartTime and EndTime stay exactly as set.
 * Unset members keep their defaults: Guid.Empty, DateTime.MinValue, zero or null.
 */
using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Record written when an operation ends, with its result.
	/// </summary>
	[Serializable]
	public class EndOperationStatus : OperationStatus
	{
		private string serverName;
		private string instanceName;
		private string databaseName;
		private BackupType backupType;
		private OperationType operationType;
		private int utcOffset;
		private Guid operationGuid;
		private DateTime startTime;
		private DateTime endTime;
		private Guid policyGuid;
		private string resultText;
		private OperationStatusCode statusCode;
		/// <summary>
		/// Sizes in KB use long because a 3 TB backup is 3,221,225,472 KB, beyond int's
		/// 2,147,483,647.
		/// </summary>
		private long uncompressedKB;
		/// <summary>
		/// Compressed and uncompressed sizes are set independently; nothing here computes a ratio
		/// or checks that one is smaller.
		/// </summary>
		private long compressedKB;

		public string ServerName
		{
			get { return serverName; }
			set { serverName = value; }
		}

		public string InstanceName
		{
			get { return instanceName; }
			set { instanceName = value; }
		}

		public string DatabaseName
		{
			get { return databaseName; }
			set { databaseName = value; }
		}

		public BackupType BackupType
		{
			get { return backupType; }
			set { backupType = value; }
		}

		public OperationType OperationType
		{
			get { return operationType; }
			set { operationType = value; }
		}

		/// <summary>Local offset from UTC in hours.</summary>
		public int UtcOffset
		{
			get { return utcOffset; }
			set { utcOffset = value; }
		}

		public Guid OperationGuid
		{
			get { return operationGuid; }
			set { operationGuid = value; }
		}

		/// <summary>Start time in UTC.</summary>
		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		/// <summary>End time in UTC.</summary>
		public DateTime EndTime
		{
			get { return endTime; }
			set { endTime = value; }
		}

		public Guid PolicyGuid
		{
			get { return policyGuid; }
			set { policyGuid = value; }
		}

		public string ResultText
		{
			get { return resultText; }
			set { resultText = value; }
		}

		public OperationStatusCode StatusCode
		{
			get { return statusCode; }
			set { statusCode = value; }
		}

		public long UncompressedKB
		{
			get { return uncompressedKB; }
			set { uncompressedKB = value; }
		}

		public long CompressedKB
		{
			get { return compressedKB; }
			set { compressedKB = value; }
		}
	}
}
