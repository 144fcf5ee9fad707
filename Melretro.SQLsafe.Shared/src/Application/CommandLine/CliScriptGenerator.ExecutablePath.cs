using System;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
	public partial class CliScriptGenerator
	{
		/// <summary>
		/// Returns the folder of the executable that starts <paramref name="command"/> (for example
		/// C:\Program Files\Melretro\SQLsafe\ from "C:\Program Files\Melretro\SQLsafe\SQLsafeCmd.exe" Backup ...),
		/// or an empty string when the executable is given without a folder or there is no command.
		/// </summary>
		public static string ScrapeExecutablePath(string command)
		{
			int start, length;
			string executable = GetExecutableToken(command, out start, out length);
			int slash = executable.LastIndexOfAny(new[] { '\\', '/' });
			return slash < 0 ? string.Empty : executable.Substring(0, slash + 1);
		}

		/// <summary>
		/// Moves the executable that starts <paramref name="command"/> into the folder <paramref name="path"/>,
		/// keeping its file name and the rest of the command; quoted when the result contains a space.
		/// </summary>
		public static string UpdateExecutablePath(string command, string path)
		{
			if (string.IsNullOrEmpty(command) || path == null)
				return command;

			int start, length;
			string executable = GetExecutableToken(command, out start, out length);
			if (executable.Length == 0)
				return command;

			string fileName = executable.Substring(executable.LastIndexOfAny(new[] { '\\', '/' }) + 1);
			string folder = path.Trim().Trim('"');
			if (folder.Length > 0 && folder[folder.Length - 1] != '\\' && folder[folder.Length - 1] != '/')
				folder += folder.IndexOf('/') >= 0 && folder.IndexOf('\\') < 0 ? "/" : "\\";

			string updated = folder + fileName;
			if (updated.Contains(" "))
				updated = "\"" + updated + "\"";

			return command.Substring(0, start) + updated + command.Substring(start + length);
		}

		/// <summary>
		/// The first token of a command without its quotes; <paramref name="start"/> and
		/// <paramref name="length"/> locate it in the command, quotes included.
		/// </summary>
		private static string GetExecutableToken(string command, out int start, out int length)
		{
			start = 0;
			length = 0;
			if (string.IsNullOrEmpty(command))
				return string.Empty;

			while (start < command.Length && char.IsWhiteSpace(command[start]))
				start++;
			if (start == command.Length)
				return string.Empty;

			int end;
			if (command[start] == '"')
			{
				end = command.IndexOf('"', start + 1);
				end = end < 0 ? command.Length : end + 1;
				length = end - start;
				return command.Substring(start, length).Trim('"');
			}

			end = start;
			while (end < command.Length && !char.IsWhiteSpace(command[end]))
				end++;
			length = end - start;
			return command.Substring(start, length);
		}
	}
}
