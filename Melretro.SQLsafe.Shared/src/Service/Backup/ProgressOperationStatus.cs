using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Progress of a running operation. A later record overtakes it, so it is temporal.
	/// </summary>
	[Serializable]
	public class ProgressOperationStatus : OperationStatus, ITemporalStatus
	{
		private readonly int progressInterval;
		private OperationStatusCode statusCode;
		private Guid operationGuid;
		private long uncompressedKB;
		private long compressedKB;

		/// <param name="progressInterval">Seconds between progress records (ProgressStatusInterval).</param>
		public ProgressOperationStatus(int progressInterval)
		{
			this.progressInterval = progressInterval;
		}

		/// <summary>Seconds between progress records of the operation.</summary>
		public int ProgressInterval
		{
			get { return progressInterval; }
		}

		public OperationStatusCode StatusCode
		{
			get { return statusCode; }
			set { statusCode = value; }
		}

		public Guid OperationGuid
		{
			get { return operationGuid; }
			set { operationGuid = value; }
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
