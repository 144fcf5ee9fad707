using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;

namespace Backup
{
    /// <summary>
    /// A mirror device of a backup: it receives the same bytes as the primary stream until it
    /// fails; after that it is skipped and the backup goes on without it.
    /// </summary>
    internal sealed class DeviceStack
    {
        private readonly System.IO.Stream stream;
        private readonly string name;
        private volatile bool failed;
        private Exception failure;

        internal DeviceStack(string name, System.IO.Stream stream)
        {
            this.name = name;
            this.stream = stream;
        }

        internal System.IO.Stream GetStream()
        {
            return stream;
        }

        internal bool HasFailed()
        {
            return failed;
        }

        /// <summary>Marks the mirror failed and adds a message for the operation's result.</summary>
        internal void SetFailed(Exception error, List<string> messages)
        {
            failure = error;
            failed = true;
            string message = string.Format("Mirror \"{0}\" failed and was skipped: {1}", name, error.Message);
            Logger.Warn(message);
            if (messages != null)
            {
                lock (messages)
                {
                    messages.Add(message);
                }
            }
        }
    }
}
