using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Short status of an operation the agent returns to a caller polling it.
	/// </summary>
	[Serializable]
	public class SimpleProgressOperationStatus : OperationStatus
	{
		private readonly Guid operationGuid;
		private OperationStatusCode statusCode;
		private int progress;
		private string resultText;

		public SimpleProgressOperationStatus(Guid operationGuid)
		{
			this.operationGuid = operationGuid;
			this.statusCode = OperationStatusCode.Queued;
		}

		public Guid OperationGuid
		{
			get { return operationGuid; }
		}

		public OperationStatusCode StatusCode
		{
			get { return statusCode; }
			set { statusCode = value; }
		}

		/// <summary>Percent done (0-100).</summary>
		public int Progress
		{
			get { return progress; }
			set { progress = value; }
		}

		public string ResultText
		{
			get { return resultText; }
			set { resultText = value; }
		}
	}
}
