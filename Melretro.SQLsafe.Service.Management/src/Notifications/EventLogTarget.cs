using System;
using System.Collections.Generic;

using Melretro.SQLsafe.Shared;

using Contracts;

namespace Notifications
{
    internal sealed class EventLogTarget : ReportSection
    {
        private readonly Logger.EventID m_eventId;

        public EventLogTarget(Logger.EventID eventId)
        {
            m_eventId = eventId;
        }

        /// <summary>The entry's type: an error, a warning or information.</summary>
        public OperationStatusLevel Level { get; set; }

        /// <summary>Writes the report to the event log under the section's event id.</summary>
        public void Publish(string subject, string body)
        {
            string text = subject + Environment.NewLine + body;
            switch (Level)
            {
                case OperationStatusLevel.Error:
                    Logger.ErrorEvent(m_eventId, text);
                    break;
                case OperationStatusLevel.Warning:
                    Logger.WarnEvent(m_eventId, text);
                    break;
                default:
                    Logger.InfoEvent(m_eventId, text);
                    break;
            }
        }
    }
}
