/*
 * Builds restore file lists and renames the target files of a restore. ModelHelper turns a
 * database node's data and log files into RestorableDatabaseFileInfo entries, and turns entries
 * whose restore path differs into DatabaseFile move entries. DatabaseFilenameTransformer rewrites
 * target file names to the database name plus a _data or _log suffix, numbering repeats and
 * keeping each file's folder. It remembers the names it has issued across calls until Reset, so
 * one instance should handle every backupset of one restore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Service.Backup;
using System.IO;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	public static class ModelHelper
	{
		#region Restore DatabaseFile Renaming

		/// <summary>
		/// This is a lazy iterator. A file is yielded when its restore-as name differs from the
		/// original, compared case-insensitively, or when the restore type is LeaveNoRecovery, in
		/// which case every file is yielded. The inner test matches the outer one, so restoreAs is
		/// always PhysicalFilenameRestoreAs for a yielded file, and an empty filegroup name is
		/// passed as null.
		/// </summary>
		public static IEnumerable<DatabaseFile> GetMovedDatabaseFiles(IEnumerable<RestorableDatabaseFileInfo> files, RestoreType restoreType) {
			foreach (RestorableDatabaseFileInfo file in files) {
				string originalFilename = file.PhysicalFilename;
				string restoreAsFilename = file.PhysicalFilenameRestoreAs;
				if (String.Compare(originalFilename, restoreAsFilename, true) != 0 || restoreType == RestoreType.LeaveNoRecovery) {
					string restoreAs = null;
					if (String.Compare(originalFilename, restoreAsFilename, true) != 0 || restoreType == RestoreType.LeaveNoRecovery) {
						restoreAs = file.PhysicalFilenameRestoreAs;
					}
				    yield return new DatabaseFile(
				        (String.IsNullOrEmpty(file.FileGroupName) ? null : file.FileGroupName),
				        file.LogicalFilename,
				        file.PhysicalFilename,
				        restoreAs,
				        file.FileType
				    );
				}
			}
		}
		/// <summary>
		/// Yields all data files first, then all log files; the node's collections are read only
		/// when the result is enumerated.
		/// </summary>
		public static IEnumerable<RestorableDatabaseFileInfo> GetRestorableDatabaseFileInfo([SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")] DatabaseNode database) {
			foreach (DatabaseFileNode dbfile in database.DataFiles) {
				yield return new RestorableDatabaseFileInfo(
					dbfile.Filegroup.Name,
					dbfile.Name,
					dbfile.PhysicalName,
                    dbfile.Type
                );
			}
			foreach (DatabaseFileNode dbfile in database.LogFiles) {
				yield return new RestorableDatabaseFileInfo(
					dbfile.Filegroup.Name, 
					dbfile.Name,
					dbfile.PhysicalName,
                    dbfile.Type
				);
			}
		}
		#endregion
	}

	/// <summary>
	/// Helper class for transforming restored target filenames within backupsets.
	/// This ensures that changes we do not overwrite things on up on the restore
	/// 'wizard,' but it does not ensure that the filenames do not clash with the
	/// post-restore database files.  Remove proper functionality would provide
	/// for that, but it is left out due to the potential IO expense (network mapping).
	/// </summary>
	public sealed class DatabaseFilenameTransformer {
		private readonly string databaseName;
		/// <summary>
		/// Counts how often each generated name has been issued. Keys compare case-insensitively
		/// under the current culture, so "Sales_data.mdf" and "SALES_DATA.MDF" count as the same
		/// name.
		/// </summary>
		private readonly Dictionary<string, int> usedNames = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
		/// <summary>
		/// Holds logical names already renamed by the RestorableDatabaseFileInfo overload; a name
		/// found here is not renamed again.
		/// </summary>
		private readonly Dictionary<string, int> usedLogicalNames = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
		public DatabaseFilenameTransformer(string databaseName) {
			ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");
			// Characters invalid in file names become spaces; for example, "Sales:2" becomes
			// "Sales 2" on Windows.
			foreach (char c in Path.GetInvalidFileNameChars()) {
				databaseName = databaseName.Replace(c, ' ');
			}
			this.databaseName = databaseName;
		}
		public string DatabaseName {
			get {
				return databaseName;
			}
		}
		public void Transform(IEnumerable<RestorableDatabaseBackupsetInfo> backupsets) {
			foreach (RestorableDatabaseBackupsetInfo bs in backupsets) {
				Transform(bs);
			}
		}
		public void Transform(RestorableDatabaseBackupsetInfo backupset) {
			Transform(backupset.Files);
		}
		/// <summary>
		/// This overload does not consult usedLogicalNames, so every eligible file is renamed on
		/// every call, and repeated names are numbered.
		/// </summary>
		public void Transform(IEnumerable<DatabaseFile> databaseFiles) {
			foreach (DatabaseFile file in databaseFiles) {
				// Files whose logical name matches the data or log move macro keep their paths.
				if (!ArgumentHelper.AnyMatch(file.LogicalFilename, new[]{ CliOption.Move_DataMacro[0], CliOption.Move_LogMacro[0] })) {
					string fileExtension = Path.GetExtension(file.MovePhysicalFilename);
					StringBuilder fileNameBuilder = new StringBuilder(databaseName);
					int fileNameRootEndIndex = fileNameBuilder.Length;
					// The file type or the extension chooses the suffix, and the extension test is
					// case-sensitive. A file that is neither data nor log gets no suffix; for
					// example, "x.abc" becomes "Sales.abc".
					if (file.Type == DatabaseFileType.Data || fileExtension.EndsWith(".mdf") || fileExtension.EndsWith(".ndf")) {
						fileNameBuilder.Append("_data");
					} else if (file.Type == DatabaseFileType.Log || fileExtension.EndsWith(".ldf")) {
						fileNameBuilder.Append("_log");
					}
					fileNameBuilder.Append(fileExtension);
					string candidateName = fileNameBuilder.ToString();
					if (usedNames.ContainsKey(candidateName)) {
						// For example, the first "Sales_data.mdf" is stored with count 1, the
						// second raises it to 2 and becomes "Sales_2_data.mdf", and the third
						// becomes "Sales_3_data.mdf". Numbered names are not added to usedNames
						// themselves.
						fileNameBuilder.Insert(fileNameRootEndIndex, usedNames[candidateName] = usedNames[candidateName] + 1);
						fileNameBuilder.Insert(fileNameRootEndIndex, '_');
					}
					else {
						usedNames.Add(candidateName, 1);
					}
					// Only the file name changes; the file keeps its existing folder.
					file.MovePhysicalFilename = Path.Combine(Path.GetDirectoryName(file.MovePhysicalFilename), fileNameBuilder.ToString());
				}
			}
		}
		public void Transform(IEnumerable<RestorableDatabaseFileInfo> databaseFiles) {
			foreach (RestorableDatabaseFileInfo file in databaseFiles) {
				// Each logical name is renamed once per transformer, so the same file met again in
				// a later backupset keeps the name it already has.
				if (!ArgumentHelper.AnyMatch(file.LogicalFilename, new[] { CliOption.Move_DataMacro[0], CliOption.Move_LogMacro[0] }) &&
					!usedLogicalNames.ContainsKey(file.LogicalFilename)) {
					string fileExtension = Path.GetExtension(file.PhysicalFilenameRestoreAs);
					StringBuilder fileNameBuilder = new StringBuilder(databaseName);
					int fileNameRootEndIndex = fileNameBuilder.Length;
					if (file.FileType == DatabaseFileType.Data || fileExtension.EndsWith(".mdf") || fileExtension.EndsWith(".ndf")) {
						fileNameBuilder.Append("_data");
					}
					else if (file.FileType == DatabaseFileType.Log || fileExtension.EndsWith(".ldf")) {
						fileNameBuilder.Append("_log");
					}
					fileNameBuilder.Append(fileExtension);
					string candidateName = fileNameBuilder.ToString();
					if (usedNames.ContainsKey(candidateName)) {
						fileNameBuilder.Insert(fileNameRootEndIndex, usedNames[candidateName] = usedNames[candidateName] + 1);
						fileNameBuilder.Insert(fileNameRootEndIndex, '_');
					} else {
						usedNames.Add(candidateName, 1);
					}
					file.PhysicalFilenameRestoreAs = Path.Combine(Path.GetDirectoryName(file.PhysicalFilenameRestoreAs), fileNameBuilder.ToString());
					usedLogicalNames.Add(file.LogicalFilename, 1);
				}
			}
		}
		/// <summary>
		/// Clears both maps so the next restore starts numbering again from 1.
		/// </summary>
		public void Reset() {
			usedNames.Clear();
			usedLogicalNames.Clear();
		}
	}
}
