using Melretro.SQLsafe.Shared.Service.Backup;

namespace Notifications
{
    internal static partial class PolicyEnumerator
    {
        /// <summary>
        /// Orders statuses by seriousness, the most serious first.
        /// </summary>
        private static int CompareStatus(OperationStatusCode x, OperationStatusCode y)
        {
            return OperationStatus.RankOperationStatusCode(x).CompareTo(OperationStatus.RankOperationStatusCode(y));
        }

        private partial class XmlReportWriter
        {
            /// <summary>Closes the root element and flushes the document into the StringBuilder.</summary>
            private void CloseNode()
            {
                xml.WriteEndElement();
                xml.WriteEndDocument();
                xml.Close();
            }
        }
    }
}
