/*
 * Compile-time constants for virtual devices: a default and a minimum version number, and a limit
 * on attempts.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace VirtualDisks
{
    internal static class DeviceConstants
    {
        internal const int DefaultVersion = 1;
        internal const int MaxAttempts = 6;
        internal const int MinVersion = 1;
    }
}
