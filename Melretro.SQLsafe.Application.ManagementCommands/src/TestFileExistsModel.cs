/*
 * Asks the backup agent on a named server whether a file exists. The file can be on disk, checked
 * with optional Windows credentials, or a TSM object described by a configuration file, node,
 * password and object name. The proxy setup matches the file access model: it connects on first
 * use, resets when ServerName changes, and retries while no proxy has been obtained. A missing
 * agent throws; errors from the remote call are logged and reported as false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class TestFileExistsModel : AgentCommandModel
    {
        private IBackupRemotable agentApi;
        private bool isInitialized = false;
        private string serverName = string.Empty;
        private bool agentAvailable = false;

        #region Properties

        public string ServerName
        {
            set
            {
                serverName = value;
                // Forces the next check to connect to the new server.
                isInitialized = false;
            }
            get { return serverName; }
        }
        
        /// <summary>
        /// Reflects the latest connection attempt; false until a check has run.
        /// </summary>
        public bool AgentAvailable { get { return agentAvailable; } }

        #endregion

        #region Constructors

        public TestFileExistsModel()
        {
        }

        public TestFileExistsModel(string serverName)
        {
            this.serverName = serverName;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Returns the first entry of the agent's list. An empty list throws on the index and, like
        /// any remote failure, is logged and returned as false. So false does not tell a missing
        /// file apart from a failed check.
        /// </summary>
        public bool TestFileExists(string filename, string windowsUsername, string windowsPassword)
        {
            ArgumentHelper.AssertNotNullOrEmpty(serverName, "ServerName");
            ArgumentHelper.AssertNotNullOrEmpty(filename, "Filename");

            if (!isInitialized)
            {
                InitializeAgentApi();
            }

            if (!agentAvailable)
            {
                throw new ApplicationException("Backup agent not available on " + serverName);
            }

            try
            {
                List<bool> result = agentApi.TestFileExists(filename, null, windowsUsername, windowsPassword);
                return result[0];
            }
            catch (Exception ex)
            {
                LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Each TSM option is added only when its value is non-empty, so the agent receives only
        /// the settings that were given.
        /// </summary>
        public bool TestFileExistsOnTape(string objectName, string configfile, string node, string password)
        {
            ArgumentHelper.AssertNotNullOrEmpty(serverName, "ServerName");
            ArgumentHelper.AssertNotNullOrEmpty(objectName, "ObjectName");

            if (!isInitialized)
            {
                InitializeAgentApi();
            }

            if (!agentAvailable)
            {
                throw new ApplicationException("Backup agent not available on " + serverName);
            }

            Hashtable options = new Hashtable();
            if (!string.IsNullOrEmpty(configfile))
            {
                options.Add(TSMOption.Configfile, configfile);
            }
            if (!string.IsNullOrEmpty(node))
            {
                options.Add(TSMOption.Node, node);
            }
            if (!string.IsNullOrEmpty(password))
            {
                options.Add(TSMOption.Password, password);
            }
            if (!string.IsNullOrEmpty(objectName))
            {
                string tsmObjectName = string.Empty;
                string filespace = string.Empty;
                // Splits at the last backslash, so A\B\C gives filespace A\B and object C. A name
                // without a backslash keeps an empty filespace, which is still added.
                if (objectName.Contains("\\"))
                {
                    int index = objectName.LastIndexOf("\\");
                    filespace = objectName.Substring(0, index);
                    tsmObjectName = objectName.Substring(index + 1);
                }
                else
                {
                    tsmObjectName = objectName;
                }
                options.Add(TSMOption.Filespace, filespace);
                options.Add(TSMOption.ObjectName, tsmObjectName);
            }

            try
            {
                // Any failure, including a transport error, is logged and returned as false.
                return agentApi.TestFileExistsOnTape(options);
            }
            catch (Exception ex)
            {
                LogError(ex);
                return false;
            }
        }

        #endregion

        #region Internals

        /// <summary>
        /// With no server name, the agent is marked unavailable. isInitialized is set only when a
        /// proxy was obtained, so a failed attempt is retried on the next call.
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
