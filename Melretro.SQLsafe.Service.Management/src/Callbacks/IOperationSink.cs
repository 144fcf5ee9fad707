using Melretro.SQLsafe.Shared.Service.Management;

using Contracts;

namespace Callbacks
{
    /// <summary>
    /// A destination of alert reports (SMTP or none), one per worker of the message server.
    /// </summary>
    internal interface IOperationSink
    {
        /// <summary>True when the configuration selects this destination.</summary>
        bool Accepts(ManagementServiceConfig config);

        /// <summary>Hands on the report, whose text is <paramref name="body"/>, to its recipients.</summary>
        void Publish(ReportGroup report, string body);
    }
}
