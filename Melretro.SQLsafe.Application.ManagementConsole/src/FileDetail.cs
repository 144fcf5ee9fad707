using Melretro.SQLsafe.Application.ManagementCommands;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// The outcome of one file's access test (<see cref="FileAccessTesterDialog"/>).
	/// </summary>
	public class FileDetail
	{
		private readonly string path;
		private readonly TestFileAccessCommandResult result;
		private readonly string message;

		public FileDetail(string path, TestFileAccessCommandResult result, string message)
		{
			this.path = path;
			this.result = result;
			this.message = message ?? string.Empty;
		}

		public string Path
		{
			get { return path; }
		}

		/// <summary>What the test found, as shown to the user.</summary>
		public string Message
		{
			get { return message; }
		}

		public bool Passed
		{
			get { return result == TestFileAccessCommandResult.Success; }
		}
	}
}
