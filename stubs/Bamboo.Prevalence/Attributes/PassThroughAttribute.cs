// Stand-in for Bamboo.Prevalence (not on NuGet), written from the members Shared's StatusManager/StatusQueue use.
using System;

namespace Bamboo.Prevalence.Attributes
{
	/// <summary>
	/// Marks a method of a prevalent system that the transparent engine runs directly, without writing it
	/// to the command log (queries, or changes that a snapshot is taken right after).
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public sealed class PassThroughAttribute : Attribute
	{
	}
}
