/*
 * Asks the model to test whether a file on a storage device can be used for a given operation
 * type, optionally under given credentials, and returns the outcome as a
 * TestFileAccessCommandResult. Only Execute(out) is supported; the parameterless Execute and
 * ExecuteAsync throw. The properties are read at call time, so they must be set beforehand, and
 * ServerName also updates the model's server.
 */
using System;
using System.Net;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class TestFileAccessCommand : Command<TestFileAccessModel>, ICommand<TestFileAccessCommandResult>
    {
         private OperationType operationType;
         private string filename;
         private StorageDevice storageDevice;
         /// <summary>
         /// When null, the model gets a null user and password instead of credentials.
         /// </summary>
         private NetworkCredential credential;
         private string serverName;
         private int ordinal;
         private string databaseName;
         private string instanceName;

        public OperationType OperationType
        {
            get { return operationType; }
            set { operationType = value; }
        }

        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        public StorageDevice StorageDevice
        {
            get { return storageDevice; }
            set { storageDevice = value; }
        }

        public NetworkCredential Credential
        {
            get { return credential; }
            set { credential = value; }
        }

        public string ServerName
        {
            get { return serverName; }
            set { 
                serverName = value;
                model.ServerName = value;
            }
        }

        public int Ordinal
        {
            get { return ordinal; }
            set { ordinal = value; }
        }

        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        public string InstanceName
        {
            get { return instanceName; }
            set { instanceName = value; }
        }

        public TestFileAccessCommand(string serverName)
        {
            // Replaces the model the base constructor built; the ServerName property itself stays
            // null until assigned.
            model = new TestFileAccessModel(serverName);
            // Empty rather than null, so if never set they reach the model as empty strings.
            databaseName = string.Empty;
            instanceName = string.Empty;
        }


        #region ICommand<TestFileAccessCommandResult> Members

        public void Execute(out TestFileAccessCommandResult t)
        {
            UpdateState(CommandStateCategory.Executing);
            string helpDesc;
            try
            {
                if (credential != null)
                {
                    Logger.Debug("Testing file access of " + filename + " for " + credential.Domain + "\\" + credential.UserName + " for operation type " + operationType);
                    // The account goes over as one string with domain and user joined by a
                    // backslash, so domain DOM and user svc give DOM\svc; the password is passed
                    // separately.
                    t = model.TestFileAccess(operationType, filename, storageDevice, credential.Domain + "\\" + credential.UserName, credential.Password, ordinal, databaseName, instanceName, out helpDesc);
                    Logger.Debug("File access of " + filename + " for " + credential.Domain + "\\" + credential.UserName + " is " + t);
                }
                else
                {
                    Logger.Debug("Testing file access of " + filename);
                    t = model.TestFileAccess(operationType, filename, storageDevice, null, null, ordinal, databaseName, instanceName, out helpDesc);
                    Logger.Debug("Testing file access of " + filename + " is " + t);
                }
            }
            catch (Exception e)
            {
                if (credential != null)
                {
                    Logger.Debug("Testing file access of " + filename + " for " + credential.Domain + "\\" + credential.UserName + " threw an exception: " + ExceptionHelper.GetAllMessages(e));
                }
                else
                {
                    Logger.Debug("Testing file access of " + filename + " threw an exception: " + ExceptionHelper.GetAllMessages(e));
                }
                UpdateState(new CommandState(CommandStateCategory.Failed, ExceptionHelper.GetAllMessages(e)));
                // After a failure the caller gets UnknownError, and the State message holds the
                // exception text.
                t = TestFileAccessCommandResult.UnknownError;
                return;
            }

            UpdateState(CommandStateCategory.Completed);
            // helpDesc goes into the message with Completed kept, so a non-empty description
            // raises a second StateChanged right after Completed.
            UpdateState(helpDesc);
        }

        #endregion

        #region ICommand Members

        public void Execute()
        {
            throw new Exception("The method or operation is not supported.");
        }

        public void ExecuteAsync()
        {
            throw new Exception("The method or operation is not supported.");
        }

        #endregion
    }
}
