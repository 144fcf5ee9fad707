using System;
using System.Security.Principal;

namespace Restore
{
	/// <summary>
	/// Thrown for features this tool does not support; it derives from NotSupportedException so
	/// callers can catch it as that type.
	/// </summary>
	[Serializable]
	internal sealed class UnsupportedFunctionException : NotSupportedException
	{
		/// <summary>
		///		Builds a new instance of a NotSupportedException.
		/// </summary>
		internal UnsupportedFunctionException()
			: base("This functionality is not supported in SafeTOSQL.")
		{
		}
	}
}
