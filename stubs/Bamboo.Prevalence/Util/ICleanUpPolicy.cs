// Stand-in for Bamboo.Prevalence (not on NuGet), written from the members Shared's StatusManager uses.
namespace Bamboo.Prevalence.Util
{
	/// <summary>Decides which files of an engine's directory are deleted after a snapshot.</summary>
	public interface ICleanUpPolicy
	{
		void Cleanup(PrevalenceEngine engine);
	}
}
