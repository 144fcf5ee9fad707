/*
 * Wraps each backup destination type in a fixed descriptor object that supplies a display label
 * for it. Four static instances exist, one per named type, and the private constructor keeps other
 * code from making more. Equality and hashing go by the wrapped type, and Equals also accepts a
 * bare enum value, so a descriptor matches its own type. ToString turns the type into the label
 * text.
 */
using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public sealed class BackupDestinationTypeDescriptor
    {
        readonly BackupDestinationType backupDestinationType;

        public BackupDestinationType BackupDestionationType
        {
            get
            {
                return backupDestinationType;
            }
        }

        /// <summary>
        /// Private, so the static fields below are the only instances; two fields that wrap the
        /// same type would still compare equal through Equals.
        /// </summary>
        BackupDestinationTypeDescriptor(BackupDestinationType backupDestinationType)
        {
            this.backupDestinationType = backupDestinationType;
        }

        public static readonly BackupDestinationTypeDescriptor FilesystemSingle = new BackupDestinationTypeDescriptor (BackupDestinationType.FilesystemSingle);
        public static readonly BackupDestinationTypeDescriptor FilesystemStriped = new BackupDestinationTypeDescriptor (BackupDestinationType.FilesystemStriped);
        public static readonly BackupDestinationTypeDescriptor FilesystemMirrored = new BackupDestinationTypeDescriptor (BackupDestinationType.FilesystemMirrored); 
        public static readonly BackupDestinationTypeDescriptor Tsm = new BackupDestinationTypeDescriptor (BackupDestinationType.Tsm);

        /// <summary>
        /// A null argument fails both type tests and falls through to false, as does any object of
        /// another type.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is BackupDestinationTypeDescriptor)
            {
                return backupDestinationType.Equals(((BackupDestinationTypeDescriptor)obj).backupDestinationType);
            }
            else if (obj is BackupDestinationType)
            {
                return backupDestinationType.Equals((BackupDestinationType)obj);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Hashing by the wrapped type matches Equals, so equal descriptors land in the same hash
        /// bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return backupDestinationType.GetHashCode();
        }

        public override string ToString()
        {
            return ToString(backupDestinationType);
        }

        /// <summary>
        /// Static so a raw enum value can be labelled without a descriptor; any value outside the
        /// four cases, such as an integer cast to the enum, gets "Unknown".
        /// </summary>
        public static string ToString(BackupDestinationType backupDestinationType)
        {
            switch (backupDestinationType)
            {
                case BackupDestinationType.FilesystemSingle:
                    return "Single File";
                case BackupDestinationType.FilesystemStriped:
                    return "Striped Files";
                case BackupDestinationType.FilesystemMirrored:
                    return "Mirrored Files";
                case BackupDestinationType.Tsm:
                    return "Tape (Tivoli Storage Manager)";
                default:
                    return "Unknown";
            }
        }
    }
}
