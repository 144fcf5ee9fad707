/*
 * Checks how filename macros expand into backup paths and where they are found in them, then how
 * ByteSize picks a unit, converts, formats, adds and compares byte counts. The ByteSize test pins
 * the thread culture to invariant and puts it back in finally.
 */
using System;
using System.Globalization;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>Backup file name macros and byte sizes.</summary>
	public class FileNameAndSizeTests
	{
		[Fact]
		public void BackupFileNameMacrosExpand()
		{
			// Local time 05:06 on 4 March 2026: the default ad hoc name prints it as 202603040506
			// in local time, while the log-ship name below is checked against the UTC form.
			var time = new DateTime(2026, 3, 4, 5, 6, 0, DateTimeKind.Local);
			// The instance name DBHOST\SALES becomes DBHOST_SALES, and stripe 2 of 3 adds the " (2
			// of 3)" suffix.
			Assert.Equal("DBHOST_SALES_Sales_Diff_202603040506 (2 of 3).safe",
				FilenameMacro.Apply(FilenameMacro.DefaultAdhocBackupFilename, time, 2, 3, "Sales", @"DBHOST\SALES", BackupType.Differential));

			Guid policy = Guid.NewGuid();
			// With ordinal and total 0 no stripe suffix is expected, and the policy guid is
			// written as 32 hex digits without dashes (format "N").
			string logShip = FilenameMacro.Apply(@"\\share\ls\" + FilenameMacro.LogShipArchiveFilename, time, 0, 0, "Sales", "DBHOST", BackupType.Log, policy);
			Assert.Equal(@"\\share\ls\DBHOST_Sales_LS_Log_" + time.ToUniversalTime().ToString("yyyyMMddHHmm") + "_" + policy.ToString("N") + ".safe", logShip);
			// Macros match in brace or percent form whatever their case, and an ordinal and total
			// of 0 both print as 1.
			Assert.Equal("Sales_1of1_Full", FilenameMacro.Apply("{DATABASE}_%Ordinal%of{total}_%backuptype%", time, 0, 0, "Sales", "DBHOST", BackupType.Full));
		}

		[Fact]
		public void MacrosAreFoundInPaths()
		{
			const string path = @"C:\bk\{database}\x_%timestamp%.safe";
			// "C:\bk\" is six characters, so "{database}" starts at index 6.
			Assert.Equal(6, FilenameMacro.IndexOfFirstMacro(path));
			Assert.Equal(FilenameMacro.TimeStamp, FilenameMacro.FindFirstMacro(path));
			Assert.StartsWith(@"C:\bk\", FilenameMacro.GetBasePath(path));
			// A path without macros gives -1 here and null from FindFirstMacro.
			Assert.Equal(-1, FilenameMacro.IndexOfFirstMacro(@"C:\bk\plain.safe"));
			Assert.Null(FilenameMacro.FindFirstMacro(@"C:\bk\plain.safe"));
		}

		[Fact]
		public void ByteSizePicksUnitsConvertsAndPrints()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// Invariant culture makes "1,500.0" use a comma for grouping and a dot for decimals.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			try
			{
				// 3,145,728 bytes is held as 3 of the Mebibyte unit.
				var size = new ByteSize(3m * 1024 * 1024);
				Assert.Equal(ByteSizeUnit.Mebibyte, size.Unit);
				Assert.Equal(3m, size.Size);
				Assert.Equal(3072m, size.ToKibibyte().Size);
				// Exactly 1024 bytes keeps a Size of 1024 rather than 1.
				Assert.Equal(1024m, new ByteSize(1024m).Size);

				// The default suffix prints "MB" for a mebibyte, while Symbol gives "MiB" and Name
				// the plural.
				Assert.Equal("3 MB", size.ToString());
				Assert.Equal("3 MiB", size.ToString(ByteSizeStringSuffix.Symbol));
				Assert.Equal("3 mebibytes", size.ToString(ByteSizeStringSuffix.Name));
				// A unit given as KB prints as kibibyte, singular for a size of 1.
				Assert.Equal("1 kibibyte", new ByteSize(1, ByteSizeUnit.KB).ToString(ByteSizeStringSuffix.Name));
				// As the console's status list prints database sizes given in KB.
				Assert.Equal("1,500.0 megabytes", new ByteSize(1536000, ByteSizeUnit.Kibibyte).ToMebibyte().ToString("#,##0.0", ByteSizeStringSuffix.None, true));

				// 2 KiB plus 1 byte is 2048 + 1 = 2049 bytes.
				Assert.Equal(2049L, (long)(new ByteSize(2, ByteSizeUnit.Kibibyte) + new ByteSize(1, ByteSizeUnit.Byte)));
				// 1 MB is 1,000,000 bytes and 1 MiB is 1,048,576, so the megabyte compares lower.
				Assert.True(new ByteSize(1, ByteSizeUnit.Megabyte).CompareTo(new ByteSize(1, ByteSizeUnit.Mebibyte)) < 0);
				Assert.True(new ByteSize(2048, ByteSizeUnit.Byte).CompareTo(new ByteSize(1, ByteSizeUnit.Kibibyte)) > 0);
				Assert.Throws<ArgumentOutOfRangeException>(() => size.Transform(ByteSizeUnit.Unsupported));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}
	}
}
