/*
 * Event arguments pairing a command's ID with the progress value it had when ProgressChanged was
 * raised; read-only once built.
 */
using System;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class CommandProgressChangedEventArgs : CommandEventArgs
    {
        private readonly int progress;

        public int Progress
        {
            get { return progress; }
        }
        public CommandProgressChangedEventArgs(int id, int progress):base(id)
        {
            this.progress = progress;
        }
    }
}
