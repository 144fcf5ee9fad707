/*
 * Checks whether a backup file exists and returns the answer from Execute(out), either on disk,
 * optionally under given credentials, or on another storage device through a config file and a
 * client node login. The parameterless Execute and ExecuteAsync throw, and ServerName also updates
 * the model's server.
 */
using System;
using System.Net;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class TestFileExistsCommand : Command<TestFileExistsModel>,ICommand<bool>
    {
        private string filename;
        private string configFile;
        private string clientNode;
        private string clientNodePassword;
        private StorageDevice storageDevice;
        private NetworkCredential credential;
        private string serverName;

        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        public string ConfigFile
        {
            get { return configFile; }
            set { configFile = value; }
        }

        public string ClientNode
        {
            get { return clientNode; }
            set { clientNode = value; }
        }

        public string ClientNodePassword
        {
            get { return clientNodePassword; }
            set { clientNodePassword = value; }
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
            set { serverName = value;
                model.ServerName = value;
            }
        }

        public TestFileExistsCommand()
        {
            // Replaces the model the base constructor built.
            model = new TestFileExistsModel();
        }

        public TestFileExistsCommand(string serverName)
        {
            // Only the model gets the server here; the ServerName property stays null until
            // assigned.
            model = new TestFileExistsModel(serverName);
        }

        #region ICommand<bool> Members

        public void Execute(out bool t)
        {
            UpdateState(CommandStateCategory.Executing);
            try
            {
                // Disk is the only device that uses Credential; every other device goes through
                // TestFileExistsOnTape.
                if(storageDevice == StorageDevice.Disk)
                {
                    if (credential != null)
                    {
					    Logger.Debug("Testing file existence of " + filename + " for " + credential.Domain + "\\" + credential.UserName);
                        // The account is passed as domain and user joined by a backslash, with the
                        // password separate.
                        t = model.TestFileExists(filename, credential.Domain + "\\" + credential.UserName, credential.Password);
					    Logger.Debug("File existence of " + filename + " for " + credential.Domain + "\\" + credential.UserName + " is " + t);
				    }
				    else
				    {
					    Logger.Debug("Testing file existence of " + filename);
					    t = model.TestFileExists(filename, null, null);
					    Logger.Debug("File existence of " + filename + " is " + t);
				    }
                }
                else
                {
                    Logger.Debug("Testing file existence of " + filename);
                    // ConfigFile, ClientNode and ClientNodePassword are used only on this path;
                    // Credential plays no part in the check here, though the failure log still
                    // reads it.
                    t = model.TestFileExistsOnTape(filename, configFile, clientNode, clientNodePassword);
                    Logger.Debug("File existence of " + filename + " is " + t);
                }
            }
            catch (Exception e)
            {
            	if (credential != null)
				{
					Logger.Debug("Testing file existence of " + filename + " for " + credential.Domain + "\\" + credential.UserName 
						+ " threw an exception:" + ExceptionHelper.GetAllMessages(e));
				}
				else
				{
					Logger.Debug("Testing file existence of " + filename 
						+ " threw an exception:" + ExceptionHelper.GetAllMessages(e));
				}
				UpdateState(new CommandState(CommandStateCategory.Failed, ExceptionHelper.GetAllMessages(e)));
                // false here also means the check failed, so callers have to look at State to tell
                // a missing file from an error.
                t = false;
                return;
            }

            // Unlike TestFileAccessCommand, no message is added to the state on success.
            UpdateState(CommandStateCategory.Completed);
        }

        #endregion

        #region ICommand Members

        public void Execute()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void ExecuteAsync()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
