using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Operations
{
	/// <summary>
	/// Wrapper object for RestoreOperationConfig that adds SafeToSQL-specific properties and methods.
	/// </summary>
	public sealed class RestoreOptions : Melretro.SQLsafe.Shared.Service.Backup.RestoreOperationConfig
	{
		/// <summary>
		/// Separator list.
		/// </summary>
		private readonly List<string> m_separators;

		/// <summary>
		/// Output directory; the usage text says an empty value defaults to the archive's folder.
		/// </summary>
		private string m_outputDir;
		/// <summary>
		/// Named pipe name and overwrite flag; nothing shown here sets them.
		/// </summary>
		private string m_namedPipeName;
		private bool m_overwrite;

		/// <summary>
		/// Builds a new instance of the <see cref="RestoreOptions"/> class.
		/// </summary>
		public RestoreOptions()
		{
			// Starts empty so callers can add separators without checking for null.
			m_separators = new List<string>();
		}

		/// <summary>
		/// Folder of the converted files; empty for the archive's folder.
		/// </summary>
		public string OutputDirectory
		{
			get { return m_outputDir; }
			set { m_outputDir = value; }
		}
	}
}
