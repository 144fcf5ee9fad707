/*
 * Describes one database file inside a backup set: its filegroup, logical and physical names, the
 * path to restore it to, and its type. Each instance takes a unique id from a static counter.
 * Equality and hashing use a cached code built from type, filegroup and logical name, and the
 * setters of those three refresh it. When no type was recorded, FileType guesses one from the
 * physical file extension or a full-text logical name. CompareTo uses that guessed type to order
 * files: unknown types first, then data, log and full-text.
 */
using System;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    [Serializable]
    public class RestorableDatabaseFileInfo : IComparable<RestorableDatabaseFileInfo>
    {
        private readonly int id;
        private string fileGroupName;
        private string logicalFilename;
        private string physicalFilename;
        private string physicalFilenameRestoreAs;
        private Shared.Service.Backup.DatabaseFileType fileType;
        /// <summary>
        /// Cached result of UpdateHashCode. Equals and GetHashCode read only this field, so it must
        /// be refreshed whenever fileType, fileGroupName or logicalFilename changes.
        /// </summary>
        private int hashCode;

        /// <summary>
        /// Shared by all instances. Interlocked.Increment gives each new instance a distinct,
        /// increasing id, even when instances are created on several threads.
        /// </summary>
        private static int fileCounter;

        /// <summary>
        /// Names start empty rather than null, the restore-as path stays null, and fileType keeps
        /// its enum default.
        /// </summary>
        public RestorableDatabaseFileInfo()
        {
            this.fileGroupName = String.Empty;
            this.logicalFilename = String.Empty;
            this.physicalFilename = String.Empty;
            this.id = System.Threading.Interlocked.Increment(ref fileCounter);

            this.UpdateHashCode();
        }

        public RestorableDatabaseFileInfo(string fileGroupName, string logicalFilename, string physicalFilename, Shared.Service.Backup.DatabaseFileType fileType)
        {
            this.fileGroupName = fileGroupName;
            this.logicalFilename = logicalFilename;
            this.physicalFilename = physicalFilename;
            // The restore target defaults to the original physical path until a caller moves the
            // file.
            this.physicalFilenameRestoreAs = physicalFilename;
            this.fileType = fileType;
            this.id = System.Threading.Interlocked.Increment(ref fileCounter);

            this.UpdateHashCode();
        }

        public int ID
        {
            get { return this.id; }
        }

        public string FileGroupName
        {
            get { return fileGroupName; }
            set
            {
                fileGroupName = value;
                this.UpdateHashCode();
            }
        }

        public string LogicalFilename
        {
            get { return logicalFilename; }
            set
            {
                logicalFilename = value;
                this.UpdateHashCode();
            }
        }

        /// <summary>
        /// Not part of the hash code, so changing the physical path leaves equality unchanged,
        /// though it can change the type FileType infers.
        /// </summary>
        public string PhysicalFilename
        {
            get { return physicalFilename; }
            set { physicalFilename = value; }
        }

        public string PhysicalFilenameRestoreAs
        {
            get { return physicalFilenameRestoreAs; }
            set { physicalFilenameRestoreAs = value; }
        }

        public Shared.Service.Backup.DatabaseFileType FileType
        {
            get
            {
                // Inference runs only when the stored type is Unknown and both names are non-null;
                // a recorded type is returned unchanged. The guess is not stored, so it is
                // recomputed on every read.
                if (fileType == Shared.Service.Backup.DatabaseFileType.Unknown && logicalFilename != null && physicalFilename != null)
                {
                    // Without a recorded file type, look at the physical filename
                    // to determine what file type it most likely is.
                    try
                    {
                        // The comparison ignores case: "D:\SQL\Sales_log.LDF" gives ".ldf" and
                        // therefore Log. A path without an extension gives an empty string and
                        // falls to the default branch.
                        switch (System.IO.Path.GetExtension(physicalFilename).ToLower())
                        {
                            case ".mdf":
                            case ".ndf":
                            case ".mxf":    // this is the MIRROR data file
                            case ".nxf":    // this is the MIRROR data file
                                return Shared.Service.Backup.DatabaseFileType.Data;

                            case ".ldf":
                            case ".lxf":    // this is the MIRROR log file
                                return Shared.Service.Backup.DatabaseFileType.Log;

                            default:
                                // Full-text files are recognized by a logical file name
                                // starting with the prefix SYSFT_.
                                if (!string.IsNullOrEmpty(logicalFilename) && logicalFilename.ToLower().StartsWith("sysft_"))
                                {
                                    return Shared.Service.Backup.DatabaseFileType.FullText;
                                }

                                break;
                        }

                        return Shared.Service.Backup.DatabaseFileType.Unknown;
                    }
                    catch (Exception)
                    {
                        // most likely the physical filename is malformed or invalid
                        return Shared.Service.Backup.DatabaseFileType.Unknown;
                    }
                }
                else
                {
                    return fileType;
                }
            }
            set
            {
                fileType = value;
                this.UpdateHashCode();
            }
        }

        /// <summary>
        /// Orders by the ordinal of the derived FileType, then by logical filename. For a Log file
        /// "A" and a Data file "B" the difference is 2 - 1 = 1, so the data file sorts first. The
        /// SortedList in RestorableDatabaseInfo.GetFiles relies on this ordering to spot
        /// duplicates, which is a different test from Equals.
        /// </summary>
        public int CompareTo(RestorableDatabaseFileInfo other)
        {
            int i = GetFileTypeOrdinal(this.FileType) - GetFileTypeOrdinal(other.FileType);
            if (i == 0)
            {
                return this.logicalFilename.CompareTo(other.LogicalFilename);
            }
            return i;
        }

        /// <summary>
        /// Convenience routine mainly for correct sorting of non-recognized file types.
        /// </summary>
        /// <param name="type">The file type</param>
        /// <returns>Integer for sorting</returns>
        private int GetFileTypeOrdinal(Shared.Service.Backup.DatabaseFileType type)
        {
            switch (type)
            {
                case Shared.Service.Backup.DatabaseFileType.Unknown:
                    return 0;
                case Shared.Service.Backup.DatabaseFileType.Data:
                    return 1;
                case Shared.Service.Backup.DatabaseFileType.Log:
                    return 2;
                case Shared.Service.Backup.DatabaseFileType.FullText:
                    return 3;
                case Shared.Service.Backup.DatabaseFileType.Filestream:
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Compares only the cached codes, which are built from the stored type and the lower-cased
        /// filegroup and logical names. Physical path, restore-as path and id play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            RestorableDatabaseFileInfo dbFileInfo = obj as RestorableDatabaseFileInfo;
            if (dbFileInfo == null)
            {
                return false;
            }

            return dbFileInfo.hashCode == this.hashCode;
        }

        public override int GetHashCode()
        {
            return this.hashCode;
        }

        /// <summary>
        /// Null names count as empty and both names are lower-cased, so "Primary"/"Sales" and
        /// "PRIMARY"/"sales" give the same code. The stored fileType is used here, not the type
        /// FileType would infer.
        /// </summary>
        private void UpdateHashCode()
        {
            this.hashCode = ArgumentHelper.GetHashCode(this.fileType,
                (this.fileGroupName ?? string.Empty).ToLower(),
                (this.logicalFilename ?? string.Empty).ToLower());
        }
    }
}
