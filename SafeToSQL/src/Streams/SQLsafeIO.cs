using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Streams
{
	/// <summary>
	/// The asynchronous writer behind a block stream that writes a backup archive: it connects to
	/// the archive's share with the operation's Windows credentials and collects the messages of
	/// I/O retries, which the block stream hands on to the operation. SafeToSQL only reads
	/// archives, so it never creates one.
	/// </summary>
	internal sealed class SQLsafeIO : IDisposable
	{
		private readonly List<string> m_retryMessages = new List<string>();

		internal SQLsafeIO(int cacheCount, int overlaps, string fileName, string username, string password, IoErrorRetrySettings retrySettings)
		{
			if (fileName != null)
			{
				AuthenticationHelper.InitWNet(fileName, username, password);
			}
		}

		/// <summary>Messages of the I/O retries so far.</summary>
		internal List<string> RetryMessages
		{
			get { return m_retryMessages; }
		}

		public void Dispose()
		{
			m_retryMessages.Clear();
		}
	}
}
