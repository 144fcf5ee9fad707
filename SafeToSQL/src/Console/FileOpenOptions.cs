using System;
using System.IO;

namespace Console
{
	/// <summary>
	/// File options used when opening files.
	/// </summary>
	internal static class FileOpenOptions
	{
		/// <summary>
		/// Unbuffered file i/o flag.
		/// </summary>
		private const System.IO.FileOptions NoBuffering = (FileOptions)0x20000000;

		/// <summary>
		/// Asynchronous, sequential, unbuffered file i/o.
		/// </summary>
		internal const System.IO.FileOptions AsyncSequentialUnbuffered = FileOptions.Asynchronous | NoBuffering | FileOptions.SequentialScan;
	}
}
