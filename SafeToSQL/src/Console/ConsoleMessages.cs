using System;
using System.Collections.Generic;

namespace Console
{
	/// <summary>
	/// Switch constants are compared with command-line arguments; the usage text shows mixed case,
	/// such as -Output for "-output", so matching must ignore case for the help to hold.
	/// </summary>
	internal static class ConsoleMessages
	{
		/// <summary>
		/// Copyright message.
		/// </summary>
		internal const string BannerFormat = "\nSQLsafe SafeToSQL Version {0} ({1})\nCopyright (c) 2004-2012 Melretro, Inc., All Rights Reserved.\n<http://www.melretro.example/> \n";

		/// <summary>
		/// Command line parameter(s) to display usage.
		/// </summary>
		internal const string HelpSwitch = "/?";

		/// <summary>
		/// Command line parameter to specify the output directory.
		/// </summary>
		internal const string OutputSwitch = "-output";

		/// <summary>
		/// Command line parameter to set list.
		/// </summary>
		internal const string ListSwitch = "-list";

		/// <summary>
		/// Command line parameter to name an additional (stripe) archive file.
		/// </summary>
		internal const string BackupFileSwitch = "-backupfile";

		/// <summary>
		/// Command line parameter to choose the backup set.
		/// </summary>
		internal const string BackupSetSwitch = "-backupset";

		/// <summary>
		/// Command line parameter to give the encryption password.
		/// </summary>
		internal const string PasswordSwitch = "-password";

        /// <summary>
        /// Message when value for parameter is missing.
        /// </summary>
        internal const string MissingValueFormat = "{0} is missing a required value.";

        /// <summary>
        /// Message when an value for a parameter is invalid.
        /// </summary>
        internal const string InvalidParameterFormat = "{0} is an invalid parameter.";

		/// <summary>
		/// Inline help information.
		/// </summary>
		internal static readonly String UsageText =
			"\r\n" +
			"  Convert SQLsafe backup files to SQL Server native backup files.\r\n" +
			"\r\n" +
			"Usage:\r\n" +
			"\r\n" +
			"  SafeToSQL <backup_archive> [options]\r\n" +
			"\r\n" +
			"  <backup_archive>           Path to the backup archive.\r\n" +
			"\r\n" +
			"Options:\r\n" +
			"\r\n" +
			"  -Output <path>             The name of the directory in which the converted \r\n" +
			"                             backup file or files will be saved. The default \r\n" +
			"                             directory is the directory containing the \r\n" +
			"                             specified SQLsafe backup archive.\r\n" +
			"  -BackupFile <filename>     The name of an additional archive file associated \r\n" +
			"                             with the primary archive file. Each additional \r\n" +
			"                             file associated with the primary archive file in \r\n" +
			"                             a multi-file archive must be specified.\r\n" +
			"  -BackupSet <index>         The backup set to restore (1-based).  Default = 1.\r\n" +
			"  -Password <pwd>            The password for decrypting an encrypted backup.  \r\n" +
			"                             This must be the same password that was used to \r\n" +
			"                             encrypt the archive.\r\n" +
			"  -List                      List the contents of the source SQLsafe backup \r\n" +
			"                             archive file.\r\n";
	}
}
