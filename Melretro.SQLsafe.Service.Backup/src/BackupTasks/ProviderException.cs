/*
 * Carries a message and an inner exception as an SQLsafeException subtype that adds no members.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace BackupTasks
{
    internal sealed class ProviderException : Shared.SQLsafeException
    {
        public ProviderException(string message, Exception exception)
            : base(message, exception)
        {
        }
    }
}
