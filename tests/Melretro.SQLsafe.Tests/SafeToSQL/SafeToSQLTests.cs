/*
 * Tests SafeToSQL, which turns the agent's .safe archives into native backup files. The
 * ConversionArchives fixture is built once for the test class: its constructor writes three
 * archives of one source database through BackupOperationTests.Run, and Dispose removes them. Each
 * test gets a fresh output folder, runs SafeToSQL.exe under mono through Start, and collects the
 * text it printed. AssertIsTheDump then checks the produced bytes in two ways. Their length must
 * equal the backup_size that msdb recorded for the archive, and pg_restore must read them as the
 * dump, down to the last inserted row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Tests.BackupAgent;
using Xunit;

namespace Melretro.SQLsafe.Tests.SafeToSQL
{
	/// <summary>
	/// Archives that the agent's backup wrote (from behind its licence check) of a database on the
	/// SQL Server stand-in: one device in one file, four devices striped over two files, and two
	/// devices compressed and encrypted in one file.
	/// </summary>
	public sealed class ConversionArchives : IDisposable
	{
		/// <summary>
		/// Owns the folder the archives are written into; it is disposed only in Dispose, after
		/// every test of the class has run.
		/// </summary>
		public readonly SourceDatabase Database = new SourceDatabase();
		public readonly BackupOperationConfig Single, Striped, Secure;

		public ConversionArchives()
		{
			Single = Database.BackupConfig(BackupType.Full, "single.safe");
			Single.NumberOfVirtualDevices = 1;
			Striped = Database.BackupConfig(BackupType.Full, "striped-1.safe");
			// The second stripe file splits this archive over two files, so a conversion must be
			// given both (the striped test expects "Files needed: 2").
			Striped.StripedBackupFiles.Add(Path.Combine(Database.Folder, "striped-2.safe"));
			Striped.NumberOfVirtualDevices = 4;
			Striped.CompressionLevel = CompressionLevel.None;
			Secure = Database.BackupConfig(BackupType.Full, "secure.safe");
			Secure.NumberOfVirtualDevices = 2;
			Secure.CompressionLevel = CompressionLevel.Vendor_2_9;
			Secure.EncryptionType = EncryptionType.AES_256_CAPI;
			// The secure test passes this same text as -Password; "wrong horse" must be refused.
			Secure.EncryptionPrivateKey = "correct horse";
			// The backups run in the constructor, so the archives exist before any test of the
			// class reads them.
			foreach (BackupOperationConfig config in new[] { Single, Striped, Secure })
				BackupOperationTests.Run(config);
		}

		/// <summary>Size of the dump the stand-in sent for the backup into file (msdb's history).</summary>
		public static long DumpSize(string file)
		{
			// Looks up the backup whose media family has the archive as its physical device name.
			// backup_size comes back as a boxed decimal, and an unboxing cast must name the exact
			// type, so the value is unboxed to decimal first and then converted to long.
			return (long)(decimal)RestoreOperationTests.Query("master", "SELECT bs.backup_size FROM msdb.dbo.backupset bs JOIN msdb.dbo.backupmediafamily f ON f.media_set_id = bs.media_set_id WHERE f.physical_device_name = @p", file);
		}

		public void Dispose()
		{
			Database.Dispose();
		}
	}

	/// <summary>SafeToSQL run as its users run it (mono SafeToSQL.exe ...) on the agent's archives.</summary>
	public sealed class SafeToSQLTests : IClassFixture<ConversionArchives>, IDisposable
	{
		private readonly ConversionArchives archives;
		/// <summary>
		/// xunit builds a new instance for each test, so every test gets its own empty folder;
		/// Convert relies on this because it returns every file in the folder.
		/// </summary>
		private readonly string output = Path.Combine(Path.GetTempPath(), "sqlsafe-safetosql-" + Guid.NewGuid().ToString("N"));

		public SafeToSQLTests(ConversionArchives archives)
		{
			this.archives = archives;
			Directory.CreateDirectory(output);
		}

		public void Dispose()
		{
			// The delete is recursive, so converted files and leftover check files go with the
			// folder.
			Directory.Delete(output, true);
		}

		/// <summary>Runs a program with the arguments and input; its exit code, output and errors.</summary>
		private static int Start(string program, string input, out string text, params string[] args)
		{
			// Each argument is wrapped in double quotes, so a path containing spaces reaches the
			// program as one argument.
			ProcessStartInfo start = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\"")))
			{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			using (Process process = Process.Start(start))
			{
				// Both output streams are read asynchronously before the input is written and the
				// wait begins, so a child that fills one pipe cannot stall while this thread waits
				// on the other.
				Task<string> errors = process.StandardError.ReadToEndAsync();
				Task<string> outputText = process.StandardOutput.ReadToEndAsync();
				process.StandardInput.Write(input);
				// Closing standard input gives the child an end of input, so an overwrite prompt
				// reads the supplied answer, or nothing, instead of waiting.
				process.StandardInput.Close();
				Assert.True(process.WaitForExit(300000), program + " did not end in five minutes.");
				// Standard output and standard error are joined, so the assertions find a message
				// whichever stream it went to.
				text = outputText.Result + errors.Result;
				return process.ExitCode;
			}
		}

		private static int SafeToSql(string input, out string text, params string[] args)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SafeToSQL.exe");
			// mono gets the SafeToSQL.exe from the test's base directory as its first argument,
			// followed by the caller's arguments.
			return Start("mono", input, out text, new[] { exe }.Concat(args).ToArray());
		}

		private string[] Convert(params string[] args)
		{
			string text;
			// With empty input, any prompt sees end of input. The exit code must be 0, and the
			// program's text becomes the failure message. The files are sorted by name, so
			// striped-1_1 to striped-1_4 come back in device order.
			Assert.True(SafeToSql("", out text, args.Concat(new[] { "-Output", output }).ToArray()) == 0, text);
			return Directory.GetFiles(output).OrderBy(f => f).ToArray();
		}

		/// <summary>
		/// The stand-in sent the dump in chunks of a megabyte (the largest transfer), chunk k to
		/// device k mod the device count: the device files, read back that way, are the dump.
		/// </summary>
		private static byte[] Reassemble(string[] deviceFiles)
		{
			// The file at index d is read as device d, so deviceFiles must be in device order.
			Stream[] devices = deviceFiles.Select(f => (Stream)File.OpenRead(f)).ToArray();
			try
			{
				MemoryStream dump = new MemoryStream();
				byte[] chunk = new byte[1048576];
				for (int k = 0; ; k++)
				{
					// With 2 devices, chunk 0 comes from device 0, chunk 1 from device 1, chunk 2
					// from device 0 again, and so on. The first device in this rotation that has
					// nothing left to read ends the dump.
					int read = devices[k % devices.Length].Read(chunk, 0, chunk.Length);
					if (read == 0)
						return dump.ToArray();
					dump.Write(chunk, 0, read);
				}
			}
			finally
			{
				// Every file is closed, also when a read throws.
				Array.ForEach(devices, d => d.Dispose());
			}
		}

		/// <summary>The bytes are the dump of the test database that the backup of archive sent: pg_restore reads them to the last row.</summary>
		private void AssertIsTheDump(byte[] dump, string archive)
		{
			// The length must match msdb's backup_size for the archive before the content is
			// checked.
			Assert.Equal(ConversionArchives.DumpSize(archive), dump.Length);
			string file = Path.Combine(output, "dump.check");
			File.WriteAllBytes(file, dump);
			string text;
			// --list prints the dump's table of contents, which must include the data of the
			// orders table.
			Assert.True(Start("pg_restore", "", out text, "--list", file) == 0, text);
			Assert.Contains("TABLE DATA public orders", text);
			// "-f -" sends the restored data to standard output. The row is matched with a newline
			// on both sides and an ordinal comparison, so it must appear as a whole line.
			Assert.True(Start("pg_restore", "", out text, "--data-only", "-f", "-", file) == 0, text);
			Assert.Contains("\n200000\tcustomer 0\torder 200000 of the month, shipped and paid\n", text, StringComparison.Ordinal);
			// The check file is removed so it does not count among the output files in a later
			// assertion.
			File.Delete(file);
		}

		[Fact]
		public void ConvertsAnArchiveToOneNativeBackupFileThatIsTheDump()
		{
			// A one-device archive gives exactly one file, named after the archive with a .bak
			// extension.
			string bak = Assert.Single(Convert(archives.Single.BackupFilename));
			Assert.Equal(Path.Combine(output, "single.bak"), bak);
			AssertIsTheDump(File.ReadAllBytes(bak), archives.Single.BackupFilename);
		}

		[Fact]
		public void ConvertsAStripedArchiveToOneFilePerDeviceAndNeedsAllItsFiles()
		{
			// The archive is the first argument; -BackupFile supplies its second stripe file.
			string[] baks = Convert(archives.Striped.BackupFilename, "-BackupFile", archives.Striped.StripedBackupFiles[0]);
			// Output follows the device count, not the archive file count: four devices give four
			// files, with suffixes _1 to _4.
			Assert.Equal(Enumerable.Range(1, 4).Select(d => Path.Combine(output, "striped-1_" + d + ".bak")), baks);
			AssertIsTheDump(Reassemble(baks), archives.Striped.BackupFilename);

			string text;
			// The same archive without its second file exits with 1.
			Assert.Equal(1, SafeToSql("", out text, archives.Striped.BackupFilename, "-Output", output));
			Assert.Contains("An incorrect number of files were specified for this backup set.  Files needed: 2, files specified: 1.", text);
		}

		[Fact]
		public void ConvertsACompressedEncryptedArchiveWithItsPasswordOnly()
		{
			string archive = archives.Secure.BackupFilename;
			string text;
			// Both a wrong password and a missing password exit with 1, and neither leaves a file
			// in the output folder.
			Assert.Equal(1, SafeToSql("", out text, archive, "-Password", "wrong horse", "-Output", output));
			Assert.Contains(Streams.ServiceConstants.IncorrectPasswordMessage, text);
			Assert.Equal(1, SafeToSql("", out text, archive, "-Output", output));
			Assert.Contains(Streams.ServiceConstants.EncryptedBackupSetMessage, text);
			Assert.Empty(Directory.GetFiles(output));

			string[] baks = Convert(archive, "-Password", "correct horse");
			// Two devices give two files, which are then interleaved back into the dump.
			Assert.Equal(2, baks.Length);
			AssertIsTheDump(Reassemble(baks), archive);
		}

		[Fact]
		public void ListPrintsTheBackupSetsAndBackupSetChoosesOne()
		{
			// Writes its own archive: a full backup, then 10000 more rows (200001 to 210000), then
			// a differential backup with Vendor_4_9 compression written to the same file, which
			// becomes backup set 2.
			BackupOperationConfig full = archives.Database.BackupConfig(BackupType.Full, "two-sets.safe");
			full.NumberOfVirtualDevices = 1;
			BackupOperationTests.Run(full);
			SourceDatabase.Execute(archives.Database.Name, "INSERT INTO orders SELECT g, 'customer', 'late order' FROM generate_series(200001, 210000) g");
			BackupOperationConfig differential = archives.Database.BackupConfig(BackupType.Differential, "two-sets.safe");
			differential.NumberOfVirtualDevices = 1;
			differential.CompressionLevel = CompressionLevel.Vendor_4_9;
			BackupOperationTests.Run(differential);

			string text;
			Assert.True(SafeToSql("", out text, full.BackupFilename, "-LIST") == 0, text);
			Assert.Contains("Backup set 1: Full backup of database " + archives.Database.Name, text);
			Assert.Contains("Backup set 2: Differential backup of database " + archives.Database.Name, text);
			// The listing shows the compression level of the second set.
			Assert.Contains("compression Vendor_4_9", text);

			string bak = Assert.Single(Convert(full.BackupFilename, "-BackupSet", "2"));
			byte[] dump = File.ReadAllBytes(bak);
			// The test expects set 2's dump to be larger than the full dump of the fixture's
			// single archive.
			Assert.True(dump.Length > ConversionArchives.DumpSize(archives.Single.BackupFilename));
			File.Delete(bak);
			// The dump is moved out of the .bak name into late.check, which pg_restore then reads.
			File.WriteAllBytes(Path.Combine(output, "late.check"), dump);
			Assert.True(Start("pg_restore", "", out text, "--data-only", "-f", "-", Path.Combine(output, "late.check")) == 0, text);
			// The last inserted row must be in set 2's data.
			Assert.Contains("\n210000\tcustomer\tlate order\n", text, StringComparison.Ordinal);
			// Index 3 is past the two sets, so the run exits with 1 and a message formatted with
			// the archive path.
			Assert.Equal(1, SafeToSql("", out text, full.BackupFilename, "-BackupSet", "3"));
			Assert.Contains(string.Format(Streams.ServiceConstants.BackupSetNotFoundMessage, full.BackupFilename), text);
		}

		[Fact]
		public void HelpSwitchPrintsTheUsageAndBadSwitchesTheirError()
		{
			string text;
			Assert.Equal(0, SafeToSql("", out text, "/?"));
			Assert.Contains("SQLsafe SafeToSQL Version 7.0.0.0", text);
			Assert.Contains("  SafeToSQL <backup_archive> [options]", text);
			Assert.Contains("  -BackupSet <index>         The backup set to restore (1-based).  Default = 1.", text);
			// Each switch error exits with 1; archive.safe here is never written by the tests.
			Assert.Equal(1, SafeToSql("", out text, "archive.safe", "-Output"));
			Assert.Contains("-Output is missing a required value.", text);
			Assert.Equal(1, SafeToSql("", out text, "archive.safe", "-Bogus", "x"));
			Assert.Contains("-Bogus is an invalid parameter.", text);
			Assert.Equal(1, SafeToSql("", out text, "archive.safe", "-BackupSet", "0"));
			// -BackupSet is 1-based, so 0 is below the allowed range.
			Assert.Contains("The backup set index must be equal to or greater than 1.", text);
		}

		[Fact]
		public void ExistingOutputFileIsKeptUnlessTheOverwriteQuestionIsAnsweredYes()
		{
			string bak = Path.Combine(output, "single.bak");
			// The existing file has content unlike any dump, so the test can tell whether it was
			// replaced.
			File.WriteAllText(bak, "keep me");
			string text;
			// Answering "n" cancels with exit code 1 and leaves the file's text untouched.
			Assert.Equal(1, SafeToSql("n\n", out text, archives.Single.BackupFilename, "-Output", output));
			Assert.Contains("A file already exists with the name " + bak + ".  Overwrite this file (Y/N)?", text);
			Assert.Contains("Conversion cancelled.", text);
			Assert.Equal("keep me", File.ReadAllText(bak));

			// Answering "Y" overwrites the file with the converted dump.
			Assert.True(SafeToSql("Y\n", out text, archives.Single.BackupFilename, "-Output", output) == 0, text);
			AssertIsTheDump(File.ReadAllBytes(bak), archives.Single.BackupFilename);
		}
	}
}
