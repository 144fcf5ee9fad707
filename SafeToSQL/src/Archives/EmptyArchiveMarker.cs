/*
 * Declares a sealed marker class with only an empty constructor.
 */
namespace Archives
{
	internal sealed class EmptyArchiveMarker
	{
		public EmptyArchiveMarker()
		{
		}
	}
}
