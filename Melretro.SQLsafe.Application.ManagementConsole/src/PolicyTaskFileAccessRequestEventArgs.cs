/*
 * Carries a file access request to whatever handles it. The request names a host, a file and
 * whether the operation is a backup or a restore. The handler answers by setting FileAccessResult
 * and, if needed, Credential, which the requester reads back after the event is raised.
 */
using System;
using System.Net;

using SQLsafe = Melretro.SQLsafe;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class PolicyTaskFileAccessRequestEventArgs : EventArgs
    {
        private string hostName;
        private string filename;
        private SQLsafe.Shared.Service.Backup.OperationType operationType;
        /// <summary>
        /// Left at the enum default until a handler sets it.
        /// </summary>
        private PolicyPromptResult fileAccessResult;
        /// <summary>
        /// Null until a handler supplies a credential.
        /// </summary>
        private NetworkCredential credential;

        public PolicyTaskFileAccessRequestEventArgs(string hostname, string filename, SQLsafe.Shared.Service.Backup.OperationType operationType)
        {
            this.hostName = hostname;
            this.filename = filename;
            this.operationType = operationType;
        }

        public string HostName
        {
            get
            {
                return hostName;
            }
        }

        public string Filename { get { return this.filename; } }

        public SQLsafe.Shared.Service.Backup.OperationType OperationType { get { return this.operationType; } }

        public PolicyPromptResult FileAccessResult
        {
            get
            {
                return this.fileAccessResult;
            }
            set
            {
                this.fileAccessResult = value;
            }
        }

        public NetworkCredential Credential
        {
            get
            {
                return this.credential;
            }
            set
            {
                this.credential = value;
            }
        }

    }
}
