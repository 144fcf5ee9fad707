using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
	/// <summary>
	/// Turns operation configs into a script that performs them: a SQLsafeCmd command line
	/// (<see cref="CliScriptGenerator"/>) or a T-SQL batch (<see cref="TsqlScriptGenerator"/>).
	/// </summary>
	public interface IScriptGenerator
	{
		/// <summary>The product version the script must stay compatible with; null means the current one.</summary>
		Version CliVersion { get; set; }

		/// <summary>True when server arguments carry the whole server\instance name.</summary>
		bool AllowExtendedServerNames { get; }

		/// <summary>One script line per backup config.</summary>
		string GetScript(params BackupOperationConfig[] configs);

		/// <summary>
		/// One backup script for <paramref name="config"/>, over <paramref name="includeDatabases"/> when
		/// given (else the config's database), leaving out <paramref name="excludeDatabases"/>.
		/// </summary>
		string GetScript(BackupOperationConfig config, IList<string> includeDatabases, IList<string> excludeDatabases);

		/// <summary>One script line per restore, verify or instant restore config.</summary>
		string GetScript(params RestoreOperationConfig[] configs);
	}
}
