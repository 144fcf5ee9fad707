using System;
using System.Reflection;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Operations;
using Restore;
using Streams;

namespace Console
{
	/// <summary>
	/// The SafeToSQL command line (see ConsoleMessages.UsageText): converts a backup set of a
	/// SQLsafe backup archive into SQL Server native backup files, one per virtual device, or
	/// lists the archive's backup sets. Exits with 0 when it has done what was asked.
	/// </summary>
	internal static class SafeToSQL
	{
		private static int Main(string[] args)
		{
			Logger.Initialize(Logger.EventApplication.SafeToSQL, "SafeToSQL", false, false, false);
			System.Console.WriteLine(ConsoleMessages.BannerFormat, Assembly.GetExecutingAssembly().GetName().Version, Environment.Is64BitProcess ? "64-bit" : "32-bit");

			bool list;
			string error;
			RestoreOptions options = ParseArguments(args, out list, out error);
			if (error != null)
			{
				System.Console.Error.WriteLine(error);
				return 1;
			}
			if (options == null)
			{
				System.Console.WriteLine(ConsoleMessages.UsageText);
				return Array.IndexOf(args, ConsoleMessages.HelpSwitch) >= 0 ? 0 : 1;
			}

			try
			{
				if (list)
				{
					ListBackupSets(options);
					return 0;
				}
				using (RestoreSession session = new RestoreSession(options))
				{
					string[] files = session.Run(ConfirmOverwrite);
					if (files == null)
					{
						System.Console.WriteLine(ServiceConstants.ConversionCancelledMessage);
						return 1;
					}
					foreach (string file in files)
					{
						System.Console.WriteLine(file);
					}
				}
				return 0;
			}
			catch (Exception x)
			{
				Logger.Debug(x);
				System.Console.Error.WriteLine(x.Message);
				return 1;
			}
		}

		/// <summary>
		/// Reads the command line (switches in any case). Returns null when it asks for the usage
		/// (/?, or no archive named) or when error tells what is wrong with it.
		/// </summary>
		private static RestoreOptions ParseArguments(string[] args, out bool list, out string error)
		{
			RestoreOptions options = new RestoreOptions();
			list = false;
			error = null;
			for (int i = 0; i < args.Length; i++)
			{
				string arg = args[i];
				if (arg == ConsoleMessages.HelpSwitch)
				{
					return null;
				}
				if (IsSwitch(arg, ConsoleMessages.ListSwitch))
				{
					list = true;
					continue;
				}
				if (!arg.StartsWith("-"))
				{
					if (!string.IsNullOrEmpty(options.BackupFilename))
					{
						error = string.Format(ConsoleMessages.InvalidParameterFormat, arg);
						return null;
					}
					options.BackupFilename = arg;
					continue;
				}
				if (!IsSwitch(arg, ConsoleMessages.OutputSwitch) && !IsSwitch(arg, ConsoleMessages.BackupFileSwitch)
					&& !IsSwitch(arg, ConsoleMessages.BackupSetSwitch) && !IsSwitch(arg, ConsoleMessages.PasswordSwitch))
				{
					error = string.Format(ConsoleMessages.InvalidParameterFormat, arg);
					return null;
				}
				if (i + 1 == args.Length)
				{
					error = string.Format(ConsoleMessages.MissingValueFormat, arg);
					return null;
				}
				string value = args[++i];
				int index;
				if (IsSwitch(arg, ConsoleMessages.OutputSwitch))
				{
					options.OutputDirectory = value;
				}
				else if (IsSwitch(arg, ConsoleMessages.BackupFileSwitch))
				{
					options.StripedBackupFiles.Add(value);
				}
				else if (IsSwitch(arg, ConsoleMessages.PasswordSwitch))
				{
					options.EncryptionPrivateKey = value;
				}
				else if (int.TryParse(value, out index) && index >= ServiceConstants.MinimumBackupSetIndex)
				{
					options.BackupSetIndex = index;
				}
				else
				{
					error = ServiceConstants.BackupSetIndexMinimumMessage;
					return null;
				}
			}
			return string.IsNullOrEmpty(options.BackupFilename) ? null : options;
		}

		private static bool IsSwitch(string arg, string name)
		{
			return string.Equals(arg, name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Prints each backup set of the archive (with its stripe files) as its headers tell it.</summary>
		private static void ListBackupSets(RestoreOptions options)
		{
			string[] files = new string[options.StripedBackupFiles.Count + 1];
			files[0] = options.BackupFilename;
			options.StripedBackupFiles.CopyTo(files, 1);
			foreach (BackupSetHeaderWithArchive set in BackupSetHelper.GetMetadata(files, true, false, null, null))
			{
				BackupSetHeader header = set.SetHeader;
				System.Console.WriteLine("Backup set {0}: {1} backup of database {2} on {3}, started {4}", header.BackupSetIndex, header.BackupType, header.Database, header.ServerInstanceName, header.StartTime);
				System.Console.WriteLine("    {0} virtual device(s) in {1} file(s), compression {2}, encryption {3}{4}", header.NumberOfVirtualDevices, set.NumberOfStripeChildren + 1,
					header.CompressionLevelUsed, header.EncryptionTypeUsed, string.IsNullOrEmpty(header.BackupSetName) ? string.Empty : ", name " + header.BackupSetName);
			}
		}

		/// <summary>Asks whether an existing file may be overwritten; true for an answer that starts with Y.</summary>
		private static bool ConfirmOverwrite(string file)
		{
			System.Console.Write(ServiceConstants.OverwriteFilePromptFormat, file);
			string answer = System.Console.ReadLine();
			return answer != null && answer.TrimStart().StartsWith("Y", StringComparison.OrdinalIgnoreCase);
		}
	}
}
