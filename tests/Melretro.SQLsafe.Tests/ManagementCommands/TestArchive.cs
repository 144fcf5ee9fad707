using System;
using System.IO;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Tests.ManagementCommands
{
	/// <summary>
	/// Writes a backup archive holding one backup set header, as the backup engine lays it out
	/// (archive header, backup set header through BackupArchiveScribe), with the SQL Server
	/// configuration block that names the server, database and start time. It holds no backup data.
	/// </summary>
	internal static class TestArchive
	{
		private const uint ConfigInfoType = 0x4E494353;
		private const int SetPosition = 0x8000;
		private const int ConfigFixedBytes = 240;

		public static void Write(string path, string serverInstance, string database, BackupType type, Guid backupSetGuid,
			string name, DateTime localStart, sbyte utcOffsetQuarterHours)
		{
			BackupArchiveHeader archive = new BackupArchiveHeader(new Version(7, 0));
			archive.BackupArchiveTypeUsed = BackupArchiveHeader.BackupArchiveType.SingleFileOldFormat;
			archive.StripeSet = Guid.NewGuid();
			archive.BackupSetPositions.Add((long) SetPosition);

			BackupSetHeader set = new BackupSetHeader();
			set.BackupType = type;
			set.BackupSetGuid = backupSetGuid;
			set.BackupSetName = name;
			set.BackupSetIndex = 1;
			set.BytesPerSector = 0x1000;
			set.UtcOffset = utcOffsetQuarterHours;
			set.Username = "backup";

			using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
			{
				BackupArchiveScribe.WriteArchiveHeader(file, archive, 0x1000);
				file.SetLength(SetPosition);
				file.Position = SetPosition;
				BackupArchiveScribe.WriteBackupSetHeader(file, true, set, ConfigInfo(serverInstance, database, type, localStart), null);
			}
		}

		/// <summary>SQL Server's configuration block (SQL_CONFIG_INFO) with the names at its end.</summary>
		private static byte[] ConfigInfo(string serverInstance, string database, BackupType type, DateTime start)
		{
			byte[] databaseName = Encoding.Unicode.GetBytes(database);
			byte[] serverName = Encoding.Unicode.GetBytes(serverInstance);
			using (MemoryStream stream = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(stream))
			{
				writer.Write(ConfigInfoType);
				writer.Write((uint) (ConfigFixedBytes + databaseName.Length + serverName.Length));
				writer.Write(new byte[24]);               // flags, file counts, version, processor
				writer.Write(new byte[40]);               // first, last, checkpoint and database backup LSNs
				writer.Write(new byte[5]);                // database creation date
				writer.Write(PackedDate(start));          // backup start
				writer.Write(PackedDate(start));          // backup finish
				writer.Write((byte) (type == BackupType.Log ? 'L' : type == BackupType.Differential ? 'I' : 'D'));
				writer.Write(new byte[8]);                // filler, level, versions
				writer.Write((ulong) 0);                  // database space
				writer.Write((ushort) databaseName.Length);
				writer.Write((ushort) ConfigFixedBytes);
				writer.Write((ushort) serverName.Length);
				writer.Write((ushort) (ConfigFixedBytes + databaseName.Length));
				writer.Write(new byte[ConfigFixedBytes - (int) stream.Position]);
				writer.Write(databaseName);
				writer.Write(serverName);
				return stream.ToArray();
			}
		}

		/// <summary>Year 14 bits, month 4, day 5, hour 5, minute 6, second 6, most significant first.</summary>
		private static byte[] PackedDate(DateTime t)
		{
			long bits = ((long) t.Year << 26) | ((long) t.Month << 22) | ((long) t.Day << 17) | ((long) t.Hour << 12) | ((long) t.Minute << 6) | (long) t.Second;
			return new[] { (byte) (bits >> 32), (byte) (bits >> 24), (byte) (bits >> 16), (byte) (bits >> 8), (byte) bits };
		}
	}
}
