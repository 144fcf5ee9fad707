/*
 * Asks the backup agent on a named server whether a file can be accessed for a given operation and
 * storage device. It turns the agent's answer, or the exception it raises, into a
 * TestFileAccessCommandResult. The remote proxy is obtained on the first test and kept until
 * ServerName changes; a failed attempt is retried on the next call. A missing agent is reported by
 * throwing, while failures during the remote call are returned as result codes.
 */
using System;
using System.Net.Sockets;
using System.Security;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class TestFileAccessModel : AgentCommandModel
    {
        /// <summary>
        /// Remote agent proxy, set by InitializeAgentApi and reused across calls.
        /// </summary>
        private IBackupRemotable agentApi;
        /// <summary>
        /// True only after a proxy has been obtained for the current serverName.
        /// </summary>
        private bool isInitialized = false;
        private string serverName = string.Empty;
        private bool agentAvailable = false;

        #region Properties

        public string ServerName
        {
            set
            {
                // Clearing the flag makes the next test connect to the new server instead of
                // reusing the old proxy.
                serverName = value;
                isInitialized = false;
            }
            get { return serverName; }
        }

        /// <summary>
        /// Reflects the latest connection attempt; false until a test has run.
        /// </summary>
        public bool AgentAvailable { get { return agentAvailable; } }

        #endregion

        #region Constructors

        public TestFileAccessModel()
        {
        }

        public TestFileAccessModel(string serverName)
        {
            this.serverName = serverName;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Both names are checked before any remote work. An unavailable agent throws
        /// ApplicationException outside the try, so only errors from the remote call itself become
        /// result codes. The message is filled only when an unrecognised exception yields
        /// UnknownError.
        /// </summary>
        public TestFileAccessCommandResult TestFileAccess(OperationType opType, string filename, StorageDevice deviceType,
            string windowsUsername, string windowsPassword, int ordinal, string databaseName, string instanceName, out string message)
        {
            // An out parameter must be assigned on every return path, so it starts empty.
            message = String.Empty;

            ArgumentHelper.AssertNotNullOrEmpty(serverName, "ServerName");
            ArgumentHelper.AssertNotNullOrEmpty(filename, "Filename");

            if (!isInitialized)
            {
                InitializeAgentApi();
            }

            // After an earlier failure, isInitialized was left false, so this check follows a
            // fresh retry made just above.
            if (!agentAvailable)
            {
                throw new ApplicationException("Backup agent not available on " + serverName);
            }

            try
            {
                TestFileAccessResult result = agentApi.TestFileAccess(
                    opType, filename, deviceType, windowsUsername, windowsPassword, ordinal, databaseName, instanceName);

                // Agent results map one to one by name, except the last two cases.
                switch (result)
                {
                    case TestFileAccessResult.Success:
                        return TestFileAccessCommandResult.Success;
                    case TestFileAccessResult.FileNotFound:
                        return TestFileAccessCommandResult.FileNotFound;
                    case TestFileAccessResult.UnauthorizedAccess:
                        return TestFileAccessCommandResult.UnauthorizedAccess;
                    case TestFileAccessResult.SecurityError:
                        return TestFileAccessCommandResult.SecurityError;
                    case TestFileAccessResult.FileNotSpecified:
                        return TestFileAccessCommandResult.FileNotSpecified;
                    case TestFileAccessResult.UncMacrosNotSupported:
                        return TestFileAccessCommandResult.UncMacrosNotSupported;
                    case TestFileAccessResult.PathTooLong:
                        return TestFileAccessCommandResult.PathTooLong;
                    case TestFileAccessResult.FileInUse:
                        return TestFileAccessCommandResult.FileInUse;
                    // The agent's names for a folder given instead of a file, and for other failures.
                    case TestFileAccessResult.FailedIsDirectory:
                        return TestFileAccessCommandResult.FileNotSpecified;
                    case TestFileAccessResult.FailedUnknown:
                        return TestFileAccessCommandResult.UnknownError;
                }
            }
            catch (InvalidBackupArchiveDirectoryException)
            {
                return TestFileAccessCommandResult.InvalidBackupArchiveDirectory;
            }
            catch (SocketException)
            {
                return TestFileAccessCommandResult.SocketError;
            }
            catch (SecurityException)
            {
                return TestFileAccessCommandResult.SecurityError;
            }
            catch (Exception ex)
            {
                // The mapping depends on the exception's message text, so these two prefixes match
                // only messages worded exactly this way.
                if (ex.Message.StartsWith("Could not find a part of the path") ||
                    ex.Message.StartsWith("The network path was not found"))
                {
                    LogError(ex);
                    return TestFileAccessCommandResult.InvalidBackupArchiveDirectory;
                }
                else
                {
                    LogError(ex);
                    // Joins the messages of the whole inner exception chain, so the caller can
                    // show every cause.
                    message = ExceptionHelper.GetAllMessages(ex);
                    return TestFileAccessCommandResult.UnknownError;
                }
            }

            // An agent value matched by no case leaves the switch and reaches this Success return.
            return TestFileAccessCommandResult.Success;
        }

        #endregion

        #region Internals

        /// <summary>
        /// With no server name, the agent is marked unavailable and no connection is tried.
        /// Otherwise the remoting channel is set up and a proxy is requested on the configured
        /// backup TCP port. isInitialized follows agentAvailable, so a null proxy is retried on the
        /// next call.
        /// </summary>
        private void InitializeAgentApi()
        {
            if (string.IsNullOrEmpty(serverName))
            {
                agentAvailable = false;
                return;
            }
            RemotingHelper.TurnOffCustomErrors();
            BackupServiceHelper.RegisterClientRemotingChannel();
            agentApi = BackupServiceHelper.GetBackupRemotableObject(serverName, ServicePorts.Instance.BackupServerTcpPort);
            agentAvailable = (agentApi != null);
            isInitialized = agentAvailable;
        }

        #endregion
    }
}
