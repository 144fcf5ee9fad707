/*
 * Copies a log-shipping sync marker from the original transaction-log backup folder to the
 * secondary's current backup folder, as one step of a policy run. ExecutePrimaryTask impersonates
 * the credential for the original folder and reads the first line of a .sync file named from the
 * instance, database and policy GUID. If that line is non-empty, it switches impersonation when
 * the new folder's credential differs, then writes the same text to the same-named file in the new
 * folder. The syncFileWritten flag carries the outcome to IsPostConditionTrue, which
 * PolicyTask.Execute checks before and after the primary task.
 */
using System;
using System.Net;
using System.Threading;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using System.Security.Principal;
using System.IO;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class CopySyncFileTask : PolicyTask
    {
        LogShippingWizardModel.SecondaryDatabaseModel secondaryModel;
        /// <summary>
        /// Reset at the start of every run and set only after a successful write. Because
        /// PolicyTask.Execute checks the post-condition first, a task object that already wrote the
        /// file reports success again without rewriting it.
        /// </summary>
        bool syncFileWritten;
        public CopySyncFileTask(LogShippingWizardModel.SecondaryDatabaseModel secondaryModel)
            : base(null,String.Empty)
        {
            Name = String.Format("Copy sync file for {0} on {1}", secondaryModel.Connection.DatabaseName, secondaryModel.Connection.InstanceName);
            // The base gets no model and an empty server name, so a per-server authorization
            // lookup cannot apply; alwaysAuthorized makes IsTaskAuthorized pass whatever the
            // settings hold.
            this.alwaysAuthorized = true;
            this.secondaryModel = secondaryModel;
        }

        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings)
        {
            syncFileWritten = false;
            WindowsImpersonationContext contex = null;
            String syncCounter = String.Empty;
            try
            {
                // The original folder's credential is preferred, with the model's local credential
                // as fallback; when both are null the file is read as the current user, without
                // impersonation.
                NetworkCredential repCred = secondaryModel.TLogBackupLocationCredentialOrig ?? secondaryModel.Model.TLogBackupLocationCredentialLocal;
                if(repCred != null)
                    contex = AuthenticationHelper.ImpersonateRemoteUser(((AuthToken)repCred).Username, repCred.Password,true);

                // The template uses only the instance, database and policy GUID tokens. The write
                // path below uses the same template, so the copy keeps the source file's name.
                String origSyncFilePath = Path.Combine(secondaryModel.TLogBackupLocationOrig, FilenameMacro.Apply("%instance%_%database%_LS_mark_%policyguid%.sync", DateTime.Now, 1, 1, secondaryModel.Connection.DatabaseName, secondaryModel.Connection.InstanceName, BackupType.TransactionLog, secondaryModel.Model.PolicyGuid));
                try
                {
                    // Only the first line is read. An IOException here is recorded and logged, and
                    // it leaves syncCounter empty, so no write is attempted.
                    using (FileStream fs = new FileStream(origSyncFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (StreamReader reader = new StreamReader(fs))
                        syncCounter = reader.ReadLine();
                }
                catch (IOException ex)
                {
                    settings.lastErrorMessage = ex.Message;
                    Logger.Debug("CopySyncFileTask: Sync file could not be read. Message: " + ex.Message);
                }

                // A missing file, an empty file or an empty first line skips the copy, and
                // syncFileWritten stays false, so the task ends as Failed.
                if (!String.IsNullOrEmpty(syncCounter))
                {
                    // Null credentials become empty NetworkCredential objects so the AuthToken
                    // comparison always has two values. When the credentials are equal, the
                    // impersonation used for the read is kept for the write.
                    NetworkCredential credOrig = secondaryModel.TLogBackupLocationCredentialOrig ?? new NetworkCredential();
                    NetworkCredential credNew = secondaryModel.TLogBackupLocationCredential ?? new NetworkCredential();

                    //Different dirs require seperate impersonations don't optimize further.
                    if (!((AuthToken)credNew).Equals((AuthToken)credOrig))
                    {
                        AuthenticationHelper.UndoImpersonation(ref contex);
                        // This uses the same fallback as the read, but starts from the new
                        // folder's credential.
                        repCred = secondaryModel.TLogBackupLocationCredential ?? secondaryModel.Model.TLogBackupLocationCredentialLocal;
                        if (repCred != null)
                            contex = AuthenticationHelper.ImpersonateRemoteUser(((AuthToken)repCred).Username, repCred.Password, true);
                    }

                    origSyncFilePath = Path.Combine(secondaryModel.TLogBackupLocation, FilenameMacro.Apply("%instance%_%database%_LS_mark_%policyguid%.sync", DateTime.Now, 1, 1, secondaryModel.Connection.DatabaseName, secondaryModel.Connection.InstanceName, BackupType.TransactionLog, secondaryModel.Model.PolicyGuid));
                    Exception lastException = null;
                    //Lots of compets for sync file. Try multiple times.
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            File.WriteAllText(origSyncFilePath, syncCounter);
                            Logger.DebugFormat("CopySyncFileTask: Successfully updated sync file {0}", origSyncFilePath);
                            syncFileWritten = true;
                            break;
                        }
                        catch (IOException ex)
                        {
                            lastException = ex;
                            Thread.Sleep(1000);
                        }
                    }
                    // Only the message from the final failed attempt is recorded.
                    if (!syncFileWritten && lastException != null)
                    {
                        settings.lastErrorMessage = lastException.Message;
                        Logger.Debug("CopySyncFileTask: Sync file could not be written. Message: " + lastException.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                settings.lastErrorMessage = ex.Message;
                Logger.Debug("CopySyncFileTask Exception:", ex);
            }
            finally
            {
                // Impersonation is undone on every path, including after a failed read, a failed
                // write or an exception.
                AuthenticationHelper.UndoImpersonation(ref contex);
            }
        }

        /// <summary>
        /// Reports only the flag from the last run; the file on disk is not checked.
        /// </summary>
        protected override bool IsPostConditionTrue(PolicyTaskSettings settings)
        {
            return syncFileWritten;
        }

    }
}
