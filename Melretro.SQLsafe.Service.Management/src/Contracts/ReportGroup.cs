/*
 * Holds one outgoing report: a semicolon-separated recipient string, a subject and an ordered set
 * of sections. Readers such as the text serializer take the pieces back out.
 */
using System;
using System.Collections.Generic;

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
            // The params array is stored as given. Sections keeps the order in which they were
            // passed.
            m_sections = sendSections;
        }

        /// <summary>The recipients' addresses (separated by semicolons in sendTo).</summary>
        internal IEnumerable<string> Recipients
        {
            get
            {
                // A null string yields no recipients. Each entry is trimmed, and blank entries are
                // skipped. For example "one; ;two;" yields "one" and "two".
                foreach (string address in (m_to ?? string.Empty).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (address.Trim().Length > 0)
                        yield return address.Trim();
                }
            }
        }

        internal string Subject
        {
            get { return m_subject; }
        }

        internal ReportSection[] Sections
        {
            get { return m_sections; }
        }
    }
}
