using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// This class is a helper object that can be used by clients of this assembly to acess the metadata
    /// of a SQLsafe backup archive as well as retrieve the metadata that is found on tape, in the case of
    /// SQL Server tape device backup.
    /// </summary>
    public static class BackupSetHelper
    {
        // Methods
        /// <summary>
        /// This method is a wrapper around the BackupSetHeader.GetBackupSetMetadata method.  This method has all of the
        /// same semantics as the BackupSetHeader.GetBackupSetMetadata method.
        /// </summary>
        /// <param name="backupArchiveFilename">The name of the backup file to read from</param>
        /// <param name="impersonateUser">Should this operation be performed under the context of a particular user?</param>
        /// <param name="windowsUsername">Username to impersonate</param>
        /// <param name="windowsPassword">Password for user account</param>
        /// <returns>The backup set headers</returns>
        public static IList<BackupSetHeader> GetMetadata(string backupArchiveFilename, bool impersonateUser, string windowsUsername, string windowsPassword)
        {
        	// The overload below is always called with strict set to true, so a single file must
        	// be a valid archive of one backup set.
        	List<BackupSetHeader> headersWithoutArchives = new List<BackupSetHeader>();
            // Iterate over the list because we know that all products we currently ship return a list with just one item.
            // In the future, this may change, but for now, we'll continue to return just one item.
	        foreach (BackupSetHeaderWithArchive headerWithArchive in BackupSetHelper.GetMetadata(new string[]{backupArchiveFilename}, true, impersonateUser, windowsUsername, windowsPassword))
	        {
	            // The implicit reference conversion keeps only the BackupSetHeader part; the
	            // archive object is not copied into the result.
	            BackupSetHeader header = headerWithArchive;
                headersWithoutArchives.Add(header);
	        }
	        // A read-only wrapper is returned so callers cannot add or remove headers from the
	        // list built here.
	        return headersWithoutArchives.AsReadOnly();
        }

        /// <summary>
        /// This method is a wrapper around the BackupSetHeader.GetBackupSetMetadata method.  This method has all of the
        /// same semantics as the BackupSetHeader.GetBackupSetMetadata method.
        /// </summary>
        /// <param name="backupArchiveFilenames">The names of the backup files to read from</param>
        /// <param name="strict">Ensure that all archives are valid SQLsafe archives and are part of the same backup set?</param>
        /// <param name="impersonateUser">Should this operation be performed under the context of a particular user?</param>
        /// <param name="windowsUsername">Username to impersonate</param>
        /// <param name="windowsPassword">Password for user account</param>
        /// <returns>The backup set headers along with their archives</returns>
        public static IList<BackupSetHeaderWithArchive> GetMetadata(IList<string> backupArchiveFilenames, bool strict, bool impersonateUser, string windowsUsername, string windowsPassword)
        {
            // Stays null unless impersonation succeeded, which the finally block relies on before
            // calling Undo.
            WindowsImpersonationContext context = null;
	        try
	        {
                // The inner try/finally reverts impersonation before the outer catch logs, so
                // logging and the rethrow run under the caller's own identity.
                try
                {
                    if (impersonateUser)
                    {
                        // Give it a shot at impersonating the user.  If we fail to do so, we'll throw an exception
                        // alerting the caller to take action.  Otherwise, set the context so that we know that we
                        // have impersonated the user.
                        WindowsIdentity identity = AuthenticationHelper.GetCurrentIdentity(windowsUsername, windowsPassword);
                        // Failure to authenticate in GetCurrentIdentity is not wrapped here; only
                        // a failure of Impersonate itself is turned into a SQLsafeException.
                        try
                        {
                            context = identity.Impersonate();
                        }
                        catch (Exception exception)
                        {
                            // The message keeps the {0} placeholder as written; no user name is
                            // formatted into it.
                            throw new SQLsafeException("Could not impersonate user {0}; confirm that the user account running the SQLsafe Backup Agent has the 'Impersonate a client after authentication' privilege and the 'Act as part of the operating system' privilege (if on Windows 2000 or earlier).", exception);
                        }
                    }

                    // Now retrieve the metadata headers!
                    return BackupSetHeader.GetBackupSetMetadata(backupArchiveFilenames, strict);
                }
                finally
                {
                    // Undo must come before Dispose so the thread returns to its original identity
                    // even when metadata reading threw.
                    if (impersonateUser && context != null)
                    {
                        context.Undo();
                        context.Dispose();
                    }
                }
	        }
	        catch (Exception x)
	        {
		        // For now, we'll assume ToString works on the exception and we can log it.  Not a perfect solution, but
		        // a first iteration of it.
                Logger.Debug(x);
		        // A bare throw keeps the original stack trace; every failure is logged at Debug
		        // level and still reaches the caller.
		        throw;
	        }
        }

        /// <summary>
        /// This method is a wrapper around the BackupSetHeader.GetBackupSetMetadataFromTape method.  This method has all of the
        /// same semantics as the BackupSetHeader.GetBackupSetMetadataFromTape method.
        /// </summary>
        /// <param name="operationConfig">The set of parameters for this tape backup operation.</param>
        /// <returns>The backup set header</returns>
        public static BackupSetHeader GetMetadataFromTape(OperationConfig operationConfig)
        {
            BackupArchiveHeader header;
            // The archive header is discarded; use the other overload when the last archive header
            // on the tape is needed.
            return BackupSetHeader.GetBackupSetMetadataFromTape(operationConfig, out header);
        }

        /// <summary>
        /// This method is a wrapper around the BackupSetHeader.GetBackupSetMetadataFromTape method.  This method has all of the
        /// same semantics as the BackupSetHeader.GetBackupSetMetadataFromTape method.
        /// </summary>
        /// <param name="operationConfig">The set of parameters for this tape backup operation.</param>
        /// <param name="archiveHeader">Out: The most recent archive header at the end of the tape.</param>
        /// <returns>The backup set header</returns>
        public static BackupSetHeader GetMetadataFromTape(OperationConfig operationConfig, out BackupArchiveHeader archiveHeader)
        {
            // The out value is whatever GetBackupSetMetadataFromTape assigns; this wrapper adds no
            // checks.
            return BackupSetHeader.GetBackupSetMetadataFromTape(operationConfig, out archiveHeader);
        }

        /// <summary>
        /// Determines the version of the backup archive.
        /// </summary>
        /// <param name="archiveFilename">Filename of the archive.</param>
        /// <returns>The version of the backup archive.</returns>
        public static Version GetArchiveVersion(string archiveFilename)
        {
            // Pure pass-through; failures reading the file surface from BackupSetHeader unchanged.
            return BackupSetHeader.GetBackupArchiveVersion(archiveFilename);
        }
    }
}
