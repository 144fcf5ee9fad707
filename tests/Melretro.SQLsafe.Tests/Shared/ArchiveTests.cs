/*
 * Tests the archive format. WriteArchive builds a file with an archive header, one backup set
 * header and two compressed block headers through BackupArchiveScribe. The first test reads the
 * set back with BackupSetHelper.GetMetadata and the blocks with ReadCompressedBlockHeader, and
 * checks that each written value survives. The second test shows that a file of zeros is refused,
 * and that two stripe masters from different stripe sets are refused or listed depending on one
 * argument of GetMetadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>Archive, backup-set and block headers written by BackupArchiveScribe and read back by BackupSetHelper.</summary>
	public class ArchiveTests : IDisposable
	{
		/// <summary>
		/// 4096 bytes. It serves as the alignment passed to the header writer and as the set's
		/// BytesPerSector, and the test requires the data start to be a multiple of it.
		/// </summary>
		const int Sector = 0x1000;
		readonly string folder = Path.Combine(Path.GetTempPath(), "sqlsafe-archive-" + Guid.NewGuid().ToString("N"));

		public ArchiveTests() { Directory.CreateDirectory(folder); }

		public void Dispose() { Directory.Delete(folder, true); }

		string WriteArchive(BackupArchiveHeader.BackupArchiveType type, BackupSetHeader set)
		{
			string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".safe");
			var archive = new BackupArchiveHeader(new Version(7, 0)) { BackupArchiveTypeUsed = type, StripeSet = Guid.NewGuid() };
			// Called first without a stream, and its return value is stored as the first set's
			// position. The header is then written for real, so the written header carries that
			// position.
			archive.BackupSetPositions.Add(BackupArchiveScribe.WriteArchiveHeader(null, archive, Sector));
			using (FileStream stream = File.Create(path))
			{
				BackupArchiveScribe.WriteArchiveHeader(stream, archive, Sector);
				var metadata = new Dictionary<MetadataType, MetadataLocations>();
				BackupArchiveScribe.WriteBackupSetHeader(stream, true, set, new byte[0], metadata);
				// The first block is not the last: device 1, 65536 bytes uncompressed, 1000
				// compressed, block 7. The second block is the last one and is block 8. The test
				// reads both back in this order.
				BackupArchiveScribe.WriteCompressedBlockHeader(stream, false, 1, CompressionLevel.LEVEL2, EncryptionType.None, 65536, 1000, 7);
				BackupArchiveScribe.WriteCompressedBlockHeader(stream, true, 1, CompressionLevel.LEVEL2, EncryptionType.None, 4096, 100, 8);
			}
			return path;
		}

		static BackupSetHeader NewSet()
		{
			var set = new BackupSetHeader { BackupType = BackupType.Differential, CompressionLevelUsed = CompressionLevel.LEVEL2,
				EncryptionTypeUsed = EncryptionType.None, BytesPerSector = Sector, NumberOfVirtualDevices = 2, VdiMaxTransferSize = 1048576,
				BackupSetGuid = Guid.NewGuid(), BackupSetName = "Nightly diff", BackupSetDescription = "Sales, nightly", Username = @"CORP\dba",
				DatabaseSizeKB = 123456 };
			// A single stripe file is listed; the test checks it comes back unchanged.
			set.StripedBackupFiles.Add(@"D:\bk\sales-2.safe");
			return set;
		}

		[Fact]
		public void WrittenArchiveReadsBack()
		{
			BackupSetHeader written = NewSet();
			string path = WriteArchive(BackupArchiveHeader.BackupArchiveType.SingleFileOldFormat, written);

			IList<BackupSetHeader> sets = BackupSetHelper.GetMetadata(path, false, null, null);
			BackupSetHeader read = Assert.Single(sets);
			Assert.Equal(BackupType.Differential, read.BackupType);
			Assert.Equal(CompressionLevel.LEVEL2, read.CompressionLevelUsed);
			Assert.Equal(written.BackupSetGuid, read.BackupSetGuid);
			Assert.Equal("Nightly diff", read.BackupSetName);
			Assert.Equal("Sales, nightly", read.BackupSetDescription);
			Assert.Equal(@"CORP\dba", read.Username);
			Assert.Equal(123456, read.DatabaseSizeKB);
			Assert.Equal(2, read.NumberOfVirtualDevices);
			Assert.Equal(new object[] { @"D:\bk\sales-2.safe" }, read.StripedBackupFiles.ToArray());
			Assert.NotEqual("", read.EngineVersionString);
			// The set's data must start on a sector boundary.
			Assert.Equal(0, read.DataStartPosition % Sector);
			// Version 7.0 as written is read back as the four-part version 7.0.0.0.
			Assert.Equal(new Version(7, 0, 0, 0), BackupSetHelper.GetArchiveVersion(path));

			using (FileStream stream = File.OpenRead(path))
			{
				// The first block header begins at the set's data start.
				stream.Seek(read.DataStartPosition, SeekOrigin.Begin);
				bool last; int device, uncompressed, compressed, encrypted, block; CompressionLevel level;
				BackupArchiveScribe.ReadCompressedBlockHeader(stream, new Version(7, 0), read.VdiMaxTransferSize, out last, out device, out level, out uncompressed, out compressed, out encrypted, out block);
				// The encrypted output is read but not compared.
				Assert.Equal(new object[] { false, 1, CompressionLevel.LEVEL2, 65536, 1000, 7 }, new object[] { last, device, level, uncompressed, compressed, block });
				BackupArchiveScribe.ReadCompressedBlockHeader(stream, new Version(7, 0), read.VdiMaxTransferSize, out last, out device, out level, out uncompressed, out compressed, out encrypted, out block);
				Assert.True(last);
				Assert.Equal(8, block);
			}
		}

		[Fact]
		public void UnreadableOrMismatchedArchivesAreRefused()
		{
			string junk = Path.Combine(folder, "junk.safe");
			File.WriteAllBytes(junk, new byte[100]);
			// A file of 100 zero bytes is refused with SQLsafeException.
			Assert.Throws<SQLsafeException>(() => BackupSetHelper.GetMetadata(junk, false, null, null));

			string master1 = WriteArchive(BackupArchiveHeader.BackupArchiveType.StripeMaster, NewSet());
			string master2 = WriteArchive(BackupArchiveHeader.BackupArchiveType.StripeMaster, NewSet());
			// Each archive has its own StripeSet Guid. The call whose second argument is true
			// refuses the pair; with false it returns one set from each file.
			Assert.Throws<SQLsafeException>(() => BackupSetHelper.GetMetadata(new[] { master1, master2 }, true, false, null, null));
			Assert.Equal(2, BackupSetHelper.GetMetadata(new[] { master1, master2 }, false, false, null, null).Count);
		}
	}
}
