/*
 * Holds the setup and result of a single file test in plain get/set properties: the group and
 * server, the file paths and their details, the storage device, credentials, client node login and
 * an optional operation type. Each instance takes a process-wide sequence number when it is built,
 * and GroupKey is formed from that number.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    internal class FileTestItem
    {
        private string groupName;
        private string serverName;
        private bool passed;
        private List<string> filepaths;
        private List<FileDetail> filePathItems;
        private StorageDevice storageDevice;
        private NetworkCredential credential;
        private bool overwrite;

        /// <summary>
        /// Shared by every instance and changed only through Interlocked.Increment, so objects
        /// built concurrently on different threads still get distinct ids.
        /// </summary>
        private static int idCounter;
        /// <summary>
        /// Assigned once in the constructor: the first instance gets 1, the second gets 2, and so
        /// on.
        /// </summary>
        private readonly int id;
        private object tag;
        private string configFile;
        private string clientNode;
	    private string clientNodePassword;
        private OperationType? operationType = null;

        /// <summary>
        /// Both lists start empty rather than null, so paths and details can be appended straight
        /// away unless a setter later swaps in another list. The credential starts as null and the
        /// device as Disk.
        /// </summary>
        public FileTestItem()
        {
            filepaths = new List<string>();
            filePathItems = new List<FileDetail>();
            credential = null;
            storageDevice = StorageDevice.Disk;

            id = Interlocked.Increment(ref idCounter);
        }

        public string GroupName
        {
            get { return groupName; }
            set { groupName = value; }
        }

        public string ServerName
        {
            get { return serverName; }
            set { serverName = value; }
        }

        public bool Passed
        {
            get { return passed; }
            set { passed = value; }
        }

        public List<string> FilePaths
        {
            get { return filepaths; }
            // The caller's list is stored by reference, not copied.
            set { filepaths = value; }
        }

        public List<FileDetail> FileDetails
        {
            get { return filePathItems; }
            set { filePathItems = value; }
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

        public bool OverwriteRequested
        {
            get { return overwrite; }
            set { overwrite = value; }
        }

        public string GroupKey
        {
            // For example, the third item created returns "fileItem3", and the key stays the same
            // for the object's lifetime.
            get { return "fileItem" + id; }
        }

        public object Tag
        {
            get { return tag; }
            set { tag = value; }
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

        /// <summary>
        /// Null means no operation type has been chosen, which is the starting state.
        /// </summary>
        public OperationType? OperationType
        {
            get { return operationType; }
            set { operationType = value; }
        }
    }
}
