namespace Interop.ObjectStructures
{
	/// <summary>
	/// Creates the storage providers used by TapeStream.
	/// </summary>
	internal sealed partial class ProviderFactory
	{
		/// <summary>
		/// The private constructor stops instances from being created. The class is used only
		/// through static members.
		/// </summary>
		private ProviderFactory()
		{
		}
	}
}
