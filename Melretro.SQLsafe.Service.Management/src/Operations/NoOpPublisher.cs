using System;
using System.Collections.Generic;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Management;

using Callbacks;
using Contracts;

namespace Operations
{
    internal sealed class NoOpPublisher : IOperationSink
    {
        public NoOpPublisher()
        {
        }

        /// <summary>Takes every report that no other worker takes.</summary>
        public bool Accepts(ManagementServiceConfig config)
        {
            return true;
        }

        /// <summary>Sends nothing, and logs the alert with the reason.</summary>
        public void Publish(ReportGroup report, string body)
        {
            Logger.InfoFormat("E-mail alerts are turned off in the Management Service's settings: this alert is not sent to {0}.{1}{2}{1}{3}",
                string.Join(", ", report.Recipients), Environment.NewLine, report.Subject, body);
        }
    }
}
