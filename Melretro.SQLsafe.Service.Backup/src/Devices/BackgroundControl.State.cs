/*
 * Holds the single shared instance's lock, active flag and wake event. Stop calls base.Stop before
 * setting the event, so a forwarder blocked in its wait returns at once and rechecks Stopping.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace Devices
{
    internal sealed partial class BackgroundControl : Shared.Service.ThreadControl
    {
        public static readonly BackgroundControl Instance = new BackgroundControl();
        private readonly object syncRoot = new object();
        private bool active = true;
        private Shared.ManualResetEventSlim wakeEvent = new Shared.ManualResetEventSlim();

        private BackgroundControl()
        {
        }

        public override void Stop()
        {
            base.Stop();
            this.wakeEvent.Set();
        }
    }
}
