using Melretro.SQLsafe.Shared;

using Contracts;

namespace Contracts
{
    internal sealed class ReportGroup
    {
        private readonly string m_to;
        private readonly string m_subject;
        private readonly ReportSection[] m_sections;

        internal ReportGroup(string sendTo, string sendSubject, params ReportSection[] sendSections)
        {
            m_to = sendTo;
            m_subject = sendSubject;
            m_sections = sendSections;
        }
    }

}

namespace Notifications
{
    internal sealed class EventLogTarget : ReportSection
    {
        private readonly Logger.EventID m_eventId;

        public EventLogTarget(Logger.EventID eventId)
        {
            m_eventId = eventId;
        }
    }
}
