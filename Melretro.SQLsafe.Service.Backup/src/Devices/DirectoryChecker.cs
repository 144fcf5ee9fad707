using System;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Devices
{
    /// <summary>
    /// Archive locations: checks a destination before a backup writes to it, and names the
    /// archives of backups that delete their old archives (instance_database_type_timestamp.safe).
    /// </summary>
    internal static class DirectoryChecker
    {
        /// <summary>
        /// Checks an archive destination. For disk, the folder must exist when mustExist is set
        /// (DirectoryNotFoundException otherwise). Tape object names are checked by the tape
        /// server itself.
        /// </summary>
        internal static void ValidateArchiveDestination(string file, StorageDevice device, bool mustExist)
        {
            if (string.IsNullOrEmpty(file))
            {
                throw new SQLsafeException("No archive file name was given.");
            }
            if (device == StorageDevice.Tape)
            {
                return;
            }
            string directory = Path.GetDirectoryName(file);
            if (mustExist && !string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                throw new DirectoryNotFoundException(string.Format("The folder \"{0}\" does not exist.", directory));
            }
        }

        /// <summary>
        /// Name of an archive in the folder of template; with count above 0 the archive is part
        /// sequence of count (stripes), as in "(2 of 4)".
        /// </summary>
        internal static string GetArchiveFileName(string template, string server, string database, BackupType backupType, DateTime time, int sequence, int count)
        {
            string pattern = count > 0
                ? FilenameMacro.Instance + "_" + FilenameMacro.Database + "_" + FilenameMacro.BackupType + "_" + FilenameMacro.TimeStamp + " (" + FilenameMacro.Ordinal + " of " + FilenameMacro.Total + ").safe"
                : FilenameMacro.DeleteArchiveFilename;
            string name = FilenameMacro.Apply(pattern, time, sequence, count, database, server, backupType);
            string directory = template == null ? null
                : (template.EndsWith(@"\") || template.EndsWith("/") || Directory.Exists(template)) ? template : Path.GetDirectoryName(template);
            return string.IsNullOrEmpty(directory) ? name : Path.Combine(directory, name);
        }

        /// <summary>Name of a tape archive object (no folder, no stripes).</summary>
        internal static string GetArchiveFileName(string server, string database, BackupType backupType, DateTime time)
        {
            return FilenameMacro.Apply(FilenameMacro.DeleteArchiveFilename, time, 1, 1, database, server, backupType);
        }

        /// <summary>The part of an archive name before its timestamp.</summary>
        internal static string GetArchiveNamePrefix(string server, string database, BackupType backupType)
        {
            return FilenameMacro.Apply(FilenameMacro.Instance + "_" + FilenameMacro.Database + "_" + FilenameMacro.BackupType + "_", database, server, backupType);
        }
    }
}
