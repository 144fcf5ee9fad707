using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// A file on a server, by its path there. Paths compare without regard to case, as on the
	/// Windows hosts of SQL Server.
	/// </summary>
	public sealed class RemoteFileInfo : IEquatable<RemoteFileInfo>
	{
		private readonly string path;

		public RemoteFileInfo(string path)
		{
			this.path = path ?? string.Empty;
		}

		public string Path
		{
			get { return path; }
		}

		/// <summary>The file's name, after the last \ or /.</summary>
		public string Name
		{
			get { return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1); }
		}

		public bool Equals(RemoteFileInfo other)
		{
			return other != null && string.Equals(path, other.path, StringComparison.OrdinalIgnoreCase);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as RemoteFileInfo);
		}

		public override int GetHashCode()
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode(path);
		}

		public override string ToString()
		{
			return path;
		}
	}
}
