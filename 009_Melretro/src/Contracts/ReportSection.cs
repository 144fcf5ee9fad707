namespace Contracts
{
    /// <summary>
    /// A part of an alert report (a list of names, an event log entry); the text serializer keys
    /// its substitutions by the section's type.
    /// </summary>
    internal abstract class ReportSection
    {
    }
}
