/*
 * Tests SQLsafeCmd command lines. Split breaks a line into arguments, the parsers from CliParsers
 * check them, and operation configs generate CLI and T-SQL scripts. ParseBack performs the round
 * trip: it splits a generated script, picks the parser named by the first token, and asserts that
 * the parse succeeds. The log-shipping test parses a generated job step the way the wizard model
 * reads it and recovers the policy Guid and the database name.
 */
using System;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>SQLsafeCmd command lines: split, parse, and the scripts generated from operation configs.</summary>
	public class CommandLineTests
	{
		static BackupOperationConfig NewBackup()
		{
			return new BackupOperationConfig { BackupServer = "DBHOST", SqlServerInstanceName = "SALES", DatabaseName = "Sales db",
				BackupFilename = @"C:\bk\sales.safe", BackupType = BackupType.Full, CompressionLevel = CompressionLevel.LEVEL2 };
		}

		/// <summary>
		/// The parse messages, joined, become the failure text if parsing fails.
		/// </summary>
		static CommandLineArgumentCollection ParseBack(string script)
		{
			string[] args = CommandLineParser.Split(script);
			CommandLineParser parser;
			Assert.True(CliParsers.TryGetParser(args[0], out parser), args[0]);
			CommandLineArgumentCollection arguments;
			string[] messages;
			Assert.True(parser.Parse(args, out arguments, out messages), string.Join("; ", messages));
			return arguments;
		}

		[Fact]
		public void ExistingLogShipJobStepIsScrapedAsLogShippingWizardModelDoes()
		{
			// A job step command, read back as LogShippingWizardModel.ScrapeForJobId reads it.
			BackupOperationConfig config = NewBackup();
			config.IsLogShippingOperation = true;
			config.BackupType = BackupType.Log;
			config.PolicyGuid = Guid.NewGuid();
			var generator = new CliScriptGenerator { Executable = @"D:\SQLsafe\SQLsafeCmd.exe" };
			generator.ManditoryArguments.Add(CliOption.NoPrompt);
			string command = generator.GetScript(config, (string[])null, null);

			// The case-insensitive search skips "D:\SQLsafe\", because there "SQLsafe" is followed
			// by a backslash and not "Cmd". Parsing therefore starts at the executable's file
			// name.
			int pos = command.IndexOf("sqlsafecmd", StringComparison.CurrentCultureIgnoreCase);
			string[] args = CommandLineParser.Split(command.Substring(pos));
			// Parses with a copy of the shared LogShipBackup parser, not the instance itself.
			CommandLineParser parser = ArgumentHelper.CloneSerializableObject(CliParsers.LogShipBackup);
			CommandLineArgumentCollection arguments;
			string[] messages;
			Assert.True(parser.Parse(args, out arguments, out messages), string.Join("; ", messages));
			string pguid = null, databaseName = null;
			arguments.ProcessFirst(CliOption.Policy, arg => pguid = arg.Value);
			arguments.ProcessFirst(CliOption.DatabaseName, arg => databaseName = arg.Value);
			Assert.Equal(config.PolicyGuid.ToString(), pguid);
			Assert.Equal("Sales db", databaseName);
		}

		[Fact]
		public void SplitFollowsQuotingAndBackslashRules()
		{
			// "\"C:\\dir\\\\\"" is a quoted C:\dir followed by two backslashes; before the closing
			// quote they become one, giving C:\dir\. In a\"b the backslash escapes the quote,
			// giving a"b. In x\\y the backslashes are not before a quote and stay as they are.
			// Runs of spaces separate arguments.
			Assert.Equal(new[] { "Backup", "my db", @"C:\dir\", "a\"b", @"x\\y" },
				CommandLineParser.Split("  Backup \"my db\"   \"C:\\dir\\\\\" a\\\"b x\\\\y"));
			Assert.Empty(CommandLineParser.Split(null));
		}

		[Fact]
		public void ParserReportsUnknownOptionsMissingValuesAndDroppedActions()
		{
			CommandLineArgumentCollection arguments;
			string[] messages;
			// One parse reports every problem: the unknown -bogus, and -RecoveryMode at the end
			// without its value.
			Assert.False(CliParsers.Restore.Parse("restore Sales c:\\a.safe -bogus -RecoveryMode", out arguments, out messages));
			Assert.Contains("Invalid argument: -bogus", messages);
			Assert.Contains("-RecoveryMode is missing 1 required value.", messages);
			// Without the action token, Restore itself is reported as missing.
			Assert.False(CliParsers.Restore.Parse("-Replace", out arguments, out messages));
			Assert.Contains("Missing required argument: Restore", messages);

			CommandLineParser parser;
			// The action name matches regardless of case and returns the shared parser instance;
			// ObjectRestore and unknown names have no parser.
			Assert.True(CliParsers.TryGetParser("LOGSHIPRESTORE", out parser));
			Assert.Same(CliParsers.LogShipRestore, parser);
			Assert.False(CliParsers.TryGetParser("ObjectRestore", out parser));
			Assert.False(CliParsers.TryGetParser("NoSuchAction", out parser));
		}

		[Fact]
		public void OperationConfigsBecomeCliScriptsThatParseBack()
		{
			CommandLineArgumentCollection backup = ParseBack(NewBackup().GetScript());
			Assert.Equal(new[] { "Sales db", @"C:\bk\sales.safe" }, backup.GetFirst(CliOption.BackupAction).Values);
			Assert.Equal("Full", backup.GetFirst(CliOption.BackupType).Value);
			Assert.Equal("2", backup.GetFirst(CliOption.CompressionLevel).Value);
			// The parsed script gives the compression level as "2" and the instance name SALES as
			// lower-case "sales".
			Assert.Equal("sales", backup.GetFirst(CliOption.InstanceName).Value);

			var restore = new RestoreOperationConfig { BackupServer = "DBHOST", DatabaseName = "Sales", BackupFilename = @"C:\bk\sales.safe",
				RecoveryMode = RecoveryMode.NoRecovery };
			// A restore config makes a script whose action values are the database and the file,
			// and NoRecovery comes back as its option.
			CommandLineArgumentCollection restored = ParseBack(restore.GetScript());
			Assert.Equal(new[] { "Sales", @"C:\bk\sales.safe" }, restored.GetFirst(CliOption.RestoreAction).Values);
			Assert.Equal("NoRecovery", restored.GetFirst(CliOption.RecoveryMode).Value);

			var verify = new VerifyOperationConfig { BackupServer = "DBHOST", DatabaseName = "Sales", BackupFilename = @"C:\bk\sales.safe" };
			Assert.Equal(new[] { "Sales", @"C:\bk\sales.safe" }, ParseBack(verify.GetScript()).GetFirst(CliOption.VerifyAction).Values);
		}

		[Fact]
		public void OperationConfigsBecomeTsqlScripts()
		{
			BackupOperationConfig backup = NewBackup();
			// The apostrophe tests quoting: in the script the name must appear as N'O''Brien',
			// with the quote doubled.
			backup.DatabaseName = "O'Brien";
			var verify = new VerifyOperationConfig { BackupServer = "DBHOST", DatabaseName = "Sales", BackupFilename = @"C:\bk\sales.safe" };
			var generator = new TsqlScriptGenerator();
			string backupScript = generator.GetScript(backup);
			string verifyScript = generator.GetScript(verify);

			// The backup script declares @ResultCode, runs xp_ss_backup into it, and raises a
			// severity-16 error when an operation fails.
			Assert.StartsWith("DECLARE @ResultCode\tINT", backupScript);
			Assert.Contains("EXEC @ResultCode = [master].[dbo].[xp_ss_backup]", backupScript);
			Assert.Contains("@database = N'O''Brien'", backupScript);
			Assert.Contains("@backuptype = N'Full'", backupScript);
			Assert.Contains("RAISERROR('One or more operations failed to complete.', 16, 1);", backupScript);
			Assert.Contains("EXEC @ResultCode = [master].[dbo].[xp_ss_verify]", verifyScript);
			Assert.Contains(@"@filename = N'C:\bk\sales.safe'", verifyScript);
		}
	}
}
