using System;

namespace Archives
{
	/// <summary>
	/// A conversion of one backup set: its engine threads (one writer per virtual device, indexed
	/// by device number) and what the streams that read the archive need to know of the set.
	/// </summary>
	internal abstract class RestoreSessionBase
	{
		/// <summary>Bytes read from an archive file at a time.</summary>
		internal abstract int GetNextSegmentSize();

		/// <summary>Size of the blocks the backup wrote its archive in.</summary>
		internal abstract int GetWriteBlockSize();

		/// <summary>Index of the backup set in its archive (1 for the first).</summary>
		internal abstract int GetBackupSetIndex();

		/// <summary>The operation's id, tagged with the caller's code.</summary>
		internal abstract string FormatOperationId(string code);

		/// <summary>The writers, indexed by virtual device number.</summary>
		internal abstract RestoreWriterBase[] GetEngineThreads();

		internal bool IsEngineThreadComplete(int deviceNumber)
		{
			return GetEngineThreads()[deviceNumber].IsComplete();
		}

		internal Exception GetEngineThreadException(int deviceNumber)
		{
			return GetEngineThreads()[deviceNumber].GetException();
		}

		/// <summary>True when one of the writers has failed.</summary>
		internal bool AnotherOperationHasExcepted()
		{
			return Array.Exists(GetEngineThreads(), writer => writer.GetException() != null);
		}
	}
}
