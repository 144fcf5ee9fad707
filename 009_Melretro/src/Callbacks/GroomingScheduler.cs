using System.Threading;

namespace Callbacks
{
    internal static class GroomingScheduler
    {
        private const int DefaultIntervalInSeconds = 5;

        private static volatile bool m_processing;
        private static Thread m_thread = null;
        private static ThreadStart startDelegate;

        private static Melretro.SQLsafe.Shared.Service.Management.GroomingSettings m_config = new Melretro.SQLsafe.Shared.Service.Management.GroomingSettings();
    }
}
