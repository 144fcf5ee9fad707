/*
 * Declares one method through which a caller pulls its next device command.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace Devices
{
    internal interface IRequestSource
    {
        VirtualDisks.DeviceCommand GetRequest();
    }
}
