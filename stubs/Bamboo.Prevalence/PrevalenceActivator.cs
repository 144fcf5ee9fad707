// Stand-in for Bamboo.Prevalence (not on NuGet), written from the members Shared's StatusManager uses.
using System;

namespace Bamboo.Prevalence
{
	/// <summary>Creates prevalence engines.</summary>
	public static class PrevalenceActivator
	{
		/// <summary>
		/// Creates an engine for a system of type <paramref name="systemType"/> (a MarshalByRefObject), kept in
		/// <paramref name="prevalenceBase"/>. The system is rebuilt from the snapshot and command logs found
		/// there, or created with its parameterless constructor when there are none.
		/// </summary>
		public static PrevalenceEngine CreateTransparentEngine(Type systemType, string prevalenceBase)
		{
			return new PrevalenceEngine(systemType, prevalenceBase);
		}
	}
}
