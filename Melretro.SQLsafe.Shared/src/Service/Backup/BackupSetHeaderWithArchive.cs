using System;
using System.Runtime.Serialization;

using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Represents a tuple of a backup set header and the archive file it is located in.
    /// </summary>
    /// <remarks>
    /// This class is public because it is used by the <see cref="BackupService.GetBackupSetInformation"/> and
    /// <see cref="RestoreService.ReadBackupSetHeaders(string[])"/> methods.
    /// </remarks>
    [Serializable]
    public sealed class BackupSetHeaderWithArchive
    {
        #region Private Members

        private string backupArchiveFilename;
        private string normalizedBackupArchiveFilename;
        /// <summary>
        /// 0 for a standalone archive; 1 to n for the files of a striped set.
        /// </summary>
        private readonly int stripeFileNumber;

        [OptionalField]
        private readonly Int32 numberOfStripeChildren;

        [OptionalField]
        private Version assemblyVersion;

        [OptionalField]
        private Guid stripeSet;

        private BackupSetHeader setHeader;

        #endregion

        #region Public Members

        /// <summary>
        /// Gets or sets the backup archive filename.
        /// </summary>
        public string BackupArchiveFilename
        {
            get { return backupArchiveFilename; }
            // The field is assigned before the null check, so a null value is stored and then an
            // exception is thrown.
            set
            {
                backupArchiveFilename = value;

                if (backupArchiveFilename == null)
                {
                    throw new ArgumentNullException();
                }

                // The lower-case copy is what GetHashCode and Equals use, so file names that
                // differ only in case count as equal.
                normalizedBackupArchiveFilename = backupArchiveFilename.ToLower();
            }
        }

        /// <summary>
        /// Gets or sets the backup set header.
        /// </summary>
        /// <seealso cref="BackupSetHeader"/>
        public BackupSetHeader SetHeader
        {
            get { return setHeader; }
            set { setHeader = value; }
        }

        /// <summary>
        /// 0 for standalone
        /// Not 0 for striped backups - 1-n
        /// </summary>
        public int StripeFileNumber
        {
            get { return stripeFileNumber; }
        }

        /// <summary>
        /// Only valid if StripeFileNumber is 0, this property will return the number of stripe children that it was created with.
        /// </summary>
        public Int32 NumberOfStripeChildren
        {
            get { return numberOfStripeChildren; }
        }

        /// <summary>
        /// Gets the backup set version.
        /// </summary>
        public Version AssemblyVersion
        {
            get { return assemblyVersion; }
        }

        /// <summary>
        /// Gets the stripe set unique identifier for this backup.
        /// </summary>
        public Guid StripeSet
        {
            get { return stripeSet; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for individual/standalone backup files
        /// </summary>
        /// <param name="backupArchiveFilename"></param>
        /// <param name="setHeader"></param>
        /// <param name="stripeFileNumber"></param>
        public BackupSetHeaderWithArchive(string backupArchiveFilename, BackupSetHeader setHeader, int stripeFileNumber)
        {
            if (backupArchiveFilename == null)
                throw new ArgumentNullException("backupArchiveFilename");
            if (setHeader == null)
                throw new ArgumentNullException("setHeader");

            this.backupArchiveFilename = backupArchiveFilename;
            this.normalizedBackupArchiveFilename = backupArchiveFilename.ToLower();
            this.setHeader = setHeader;
            this.stripeFileNumber = stripeFileNumber;
        }

        /// <summary>
        /// The preferred constructor since everything we need should be in the BackupArchiveHeader
        /// </summary>
        /// <param name="backupArchiveFilename"></param>
        /// <param name="setHeader"></param>
        /// <param name="archiveHeader"></param>
        public BackupSetHeaderWithArchive(string backupArchiveFilename, BackupSetHeader setHeader, BackupArchiveHeader archiveHeader)
            : this(backupArchiveFilename, setHeader, archiveHeader.StripeFileNumber)
        {
            // These fields are set only by this constructor; the other one leaves them at their
            // defaults.
            this.numberOfStripeChildren = archiveHeader.NumberOfStripeChildren;
            this.assemblyVersion = archiveHeader.AssemblyVersion;
            this.stripeSet = archiveHeader.StripeSet;
        }

        #endregion

        #region Public Methods

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is BackupSetHeaderWithArchive))
                return false;

            return GetHashCode() == obj.GetHashCode();
        }

        public override int GetHashCode()
        {
            // Equal hashes mean equal objects here, so two entries match when their set GUID and
            // lower-cased file name agree.
            return ArgumentHelper.GetHashCode(setHeader, normalizedBackupArchiveFilename);
        }

        public static implicit operator BackupSetHeader(BackupSetHeaderWithArchive value)
        {
            // A null value throws NullReferenceException instead of converting to null.
            return value.setHeader;
        }

        #endregion
    }
}
