using System.Runtime.CompilerServices;

namespace Defaults
{
	/// <summary>
	/// Holds byte values for the C_SAFE and C_SQLSAFE markers; 0 and 1 are the shown values.
	/// </summary>
	internal sealed class BackupConstants
	{
		/// <summary>
		///		C_SAFE byte value.
		/// </summary>
		const int C_SAFE_Byte = 0;

		/// <summary>
		///		C_SQLSAFE byte value.
		/// </summary>
		const int C_SQLSAFE_Byte = 1;

		public BackupConstants()
		{
		}
	}
}
