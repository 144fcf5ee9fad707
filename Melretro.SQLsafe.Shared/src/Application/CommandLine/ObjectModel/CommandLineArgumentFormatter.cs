using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
	/// <summary>
	/// Formats one argument (its name, or "*" for a bare value, and its values) as script text.
	/// <paramref name="state"/> starts null and is passed from argument to argument of one command line.
	/// </summary>
	public delegate string CommandLineArgumentFormatter(string name, IEnumerable<string> values, ref object state);
}
