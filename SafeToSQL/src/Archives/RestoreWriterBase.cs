using System;

namespace Archives
{
	/// <summary>
	/// One engine thread of a conversion: it writes the data of one virtual device into its
	/// native backup file. The streams that read the archive for it ask it for its session, its
	/// device and its state.
	/// </summary>
	internal abstract class RestoreWriterBase
	{
		/// <summary>The session this writer belongs to.</summary>
		internal abstract RestoreSessionBase GetContext();

		/// <summary>The virtual device whose data this writer writes.</summary>
		internal abstract int GetDeviceNumber();

		/// <summary>Records the error that ends this writer (the first one is kept).</summary>
		internal abstract void SetException(Exception exception);

		/// <summary>The error that ended this writer, or null.</summary>
		internal abstract Exception GetException();

		/// <summary>True once this writer has stopped, done or failed.</summary>
		internal abstract bool IsComplete();
	}
}
