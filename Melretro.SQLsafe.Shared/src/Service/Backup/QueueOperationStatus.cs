using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Record written when an operation is queued; it holds the start record's fields but no
	/// file names or script.
	/// </summary>
	[Serializable]
	public class QueueOperationStatus : StartOperationStatus
	{
		private DateTime queuedTime;

		/// <summary>Time the operation was queued, in UTC.</summary>
		public DateTime QueuedTime
		{
			get { return queuedTime; }
			set { queuedTime = value; }
		}
	}
}
