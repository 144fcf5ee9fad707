using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Thrown when the folder an archive file should be in does not exist or cannot be reached.
	/// Crosses the remoting boundary from the backup agent, so it is serializable.
	/// </summary>
	[Serializable]
	public class InvalidBackupArchiveDirectoryException : SQLsafeException
	{
		public InvalidBackupArchiveDirectoryException()
			: base()
		{
		}

		public InvalidBackupArchiveDirectoryException(string message)
			: base(message)
		{
		}

		public InvalidBackupArchiveDirectoryException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected InvalidBackupArchiveDirectoryException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
