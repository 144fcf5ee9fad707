using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Checks file names given for a SQL Server host, whose paths follow that host's rules rather
	/// than the console's: a drive (C:\...), a share (\\server\share\...) or, for an agent on a
	/// Unix host, a path from the root (/...).
	/// </summary>
	public static class SqlServerFileBrowserHelper
	{
		private static readonly char[] InvalidCharacters = { '<', '>', '"', '|', '?', '*' };

		/// <summary>
		/// A name is valid when it is not blank, holds no character that a file name may not hold,
		/// and has a colon only as its drive separator.
		/// </summary>
		public static bool IsValidFilename(string path)
		{
			if (string.IsNullOrEmpty(path) || path.Trim().Length == 0)
			{
				return false;
			}
			if (path.IndexOfAny(InvalidCharacters) >= 0 || path.LastIndexOf(':') > 1 || path.IndexOf(':') == 0)
			{
				return false;
			}
			foreach (char c in path)
			{
				if (c < ' ')
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Whether the path is complete: from a drive's root, a share or the file system's root.
		/// </summary>
		public static bool IsPathRooted(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}
			if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
			{
				return true;
			}
			if (path.StartsWith(@"\\", StringComparison.Ordinal))
			{
				string[] parts = path.Substring(2).Split('\\');
				return parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0;
			}
			return path[0] == '/';
		}

		/// <summary>
		/// Whether the path names a folder only (it ends with a separator), not a file.
		/// </summary>
		public static bool IsPathOnly(string path)
		{
			return !string.IsNullOrEmpty(path) && (path.EndsWith(@"\", StringComparison.Ordinal) || path.EndsWith("/", StringComparison.Ordinal));
		}
	}
}
