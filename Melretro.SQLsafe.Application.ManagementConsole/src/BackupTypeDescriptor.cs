/*
 * Gives each of four BackupType values a single shared descriptor with a display name. The private
 * constructor lets no other instances be created. Equality and hashing follow the wrapped enum
 * value.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole {
    using System;
    using System.IO;
    using Melretro.SQLsafe.Application.ManagementConsole.Models;
    using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
    using Melretro.SQLsafe.Shared.Service.Backup;
    using Melretro.SQLsafe.Shared.Application.Policy;
    using System.Security;
    using Melretro.SQLsafe.Shared.Licensing;
    using System.Windows.Forms;

    public sealed class BackupTypeDescriptor {
        private readonly BackupType type;

        public static readonly BackupTypeDescriptor Full = new BackupTypeDescriptor(BackupType.Full);
        public static readonly BackupTypeDescriptor Differential = new BackupTypeDescriptor(BackupType.Differential);
        public static readonly BackupTypeDescriptor Log = new BackupTypeDescriptor(BackupType.Log);
        public static readonly BackupTypeDescriptor File = new BackupTypeDescriptor(BackupType.File);

        private BackupTypeDescriptor(BackupType type) {
            this.type = type;
        }

        public BackupType BackupType {
            get { return this.type; }
        }

        /// <summary>
        /// Returns the enum's own hash code, so two descriptors that compare equal also hash alike.
        /// </summary>
        public override int GetHashCode() {
            return this.type.GetHashCode();
        }

        /// <summary>
        /// Also equals a boxed BackupType of the same value, so Full.Equals(BackupType.Full)
        /// returns true.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is BackupTypeDescriptor) {
                return this.type.Equals(((BackupTypeDescriptor)obj).type);
            }

            return obj is BackupType ? this.type.Equals((BackupType)obj) : false;
        }

        public override string ToString() {
            return BackupTypeDescriptor.ToString(this.type);
        }

        /// <summary>
        /// Log is displayed as "Transaction Log", and any value other than the four listed gives
        /// "Unknown".
        /// </summary>
        public static string ToString(BackupType type) {
            switch (type) {
                case BackupType.Full: return "Full";
                case BackupType.Differential: return "Differential";
                case BackupType.Log: return "Transaction Log";
                case BackupType.File: return "File";
                default: return "Unknown";
            }
        }
    }
}
