using System.IO;

namespace Contracts
{
    /// <summary>
    /// A part of an alert report (a list of names, an event log entry); the text serializer keys
    /// its substitutions by the section's type.
    /// </summary>
    internal abstract class ReportSection
    {
        /// <summary>Writes the section's text into the body of the report; a section without text writes nothing.</summary>
        public virtual void Write(TextWriter writer)
        {
        }
    }
}
