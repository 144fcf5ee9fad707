/*
 * Takes a serializable snapshot of the machine, runtime and process at the moment a SystemMetrics
 * is constructed. The constructor records the entry assembly's version and folder, the machine
 * name, a UTC timestamp with its local offset and zone, and then builds a ClrMetrics, an
 * OperatingSystemMetrics and a ProcessMetrics. Each of these reads its values once in its
 * constructor and afterwards only returns them. OperatingSystemMetrics uses IsWindows to choose
 * between the Windows memory API and /proc/meminfo, and it asks for cluster node names only when
 * the cluster state is Running. SnapshotTimeZone exposes the captured TimeZoneInfo as a
 * System.TimeZone, and WindowsVersion reads the OS name, edition, version and service pack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// State of Windows Clustering on a machine.
    /// </summary>
    public enum ClusterState
    {
        NotInstalled = 0,
        NotConfigured = 1,
        NotRunning = 3,
        Running = 19
    }

    /// <summary>
    /// A snapshot of the machine, the runtime and the process, taken when the object is created.
    /// It is serializable so a service can hand it to the console. Values are read from the
    /// runtime and operating system directly (no WMI), so the snapshot works on Mono too.
    /// </summary>
    [Serializable]
    public class SystemMetrics
    {
        private readonly Version applicationVersion;
        private readonly string applicationFolder;
        private readonly string machineName;
        private readonly DateTime timeStamp;
        private readonly TimeSpan utcOffset;
        private readonly TimeZoneInfo timeZone;
        private readonly ClrMetrics clr;
        private readonly OperatingSystemMetrics operatingSystem;
        private readonly ProcessMetrics process;

        public SystemMetrics()
        {
            // Falls back to this library's own assembly when there is no managed entry assembly,
            // so the version and folder below are read from a non-null assembly.
            Assembly application = Assembly.GetEntryAssembly() ?? typeof(SystemMetrics).Assembly;
            this.applicationVersion = application.GetName().Version;
            this.applicationFolder = Path.GetDirectoryName(application.Location);
            this.machineName = Environment.MachineName;
            this.timeStamp = DateTime.UtcNow;
            // The offset is taken for the local time that matches the timestamp, so it includes
            // daylight saving in force at that instant. For example, a zone at +1 with one hour of
            // summer time gives +02:00 for a summer timestamp.
            this.utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(this.timeStamp.ToLocalTime());
            // Kept so ApplicationTimeZone can rebuild the zone on the machine that later reads the
            // snapshot.
            this.timeZone = TimeZoneInfo.Local;
            this.clr = new ClrMetrics();
            this.operatingSystem = new OperatingSystemMetrics();
            this.process = new ProcessMetrics();
        }

        /// <summary>A new snapshot of this machine.</summary>
        public static SystemMetrics Current
        {
            // Each read builds a fresh snapshot, so two reads differ in TimeStamp and memory
            // figures. Keep one instance when a consistent view is needed.
            get { return new SystemMetrics(); }
        }

        public Version ApplicationVersion
        {
            get { return applicationVersion; }
        }

        /// <summary>The folder of the program that took the snapshot.</summary>
        public string ApplicationFolder
        {
            get { return applicationFolder; }
        }

        public string MachineName
        {
            get { return machineName; }
        }

        /// <summary>When the snapshot was taken, in UTC.</summary>
        public DateTime TimeStamp
        {
            get { return timeStamp; }
        }

        /// <summary>The time zone of the machine that took the snapshot.</summary>
        public TimeZone ApplicationTimeZone
        {
            // A new wrapper is built on every read, and the reading machine's local zone is used
            // if the field is null.
            get { return new SnapshotTimeZone(timeZone ?? TimeZoneInfo.Local); }
        }

        public ClrMetrics CLR
        {
            get { return clr; }
        }

        public OperatingSystemMetrics OperatingSystem
        {
            get { return operatingSystem; }
        }

        public ProcessMetrics Process
        {
            get { return process; }
        }

        /// <summary>Local time minus UTC on that machine when the snapshot was taken.</summary>
        public TimeSpan GetUtcOffset()
        {
            return utcOffset;
        }

        #region Nested types

        [Serializable]
        public sealed class ClrMetrics
        {
            private readonly Version version;
            private readonly int pointerSize;

            internal ClrMetrics()
            {
                this.version = Environment.Version;
                // IntPtr.Size is the pointer size of this process, not of the OS. A 32-bit process
                // on 64-bit Windows therefore reports Is32Bit.
                this.pointerSize = IntPtr.Size;
            }

            public Version Version
            {
                get { return version; }
            }

            public bool Is32Bit
            {
                get { return pointerSize == 4; }
            }

            public bool Is64Bit
            {
                get { return pointerSize == 8; }
            }
        }

        [Serializable]
        public sealed class ProcessMetrics
        {
            private readonly int id;
            private readonly string userDomainName;
            private readonly string userName;

            internal ProcessMetrics()
            {
                // The Process object is disposed as soon as its Id is read, which releases the
                // handle it holds.
                using (System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess())
                {
                    this.id = current.Id;
                }
                this.userDomainName = Environment.UserDomainName;
                this.userName = Environment.UserName;
            }

            public int Id
            {
                get { return id; }
            }

            public string UserDomainName
            {
                get { return userDomainName; }
            }

            public string UserName
            {
                get { return userName; }
            }
        }

        [Serializable]
        public sealed class OperatingSystemMetrics
        {
            private readonly Version version;
            private readonly string servicePack;
            private readonly string architecture;
            private readonly ClusterState clusterState;
            private readonly string[] clusterNodes;
            private readonly ulong memPhysicalTotal;
            private readonly ulong memPhysicalAvailable;
            private readonly ulong memPageFileTotal;
            private readonly ulong memPageFileAvailable;
            private readonly ulong memVirtualTotal;
            private readonly ulong memVirtualAvailable;

            internal OperatingSystemMetrics()
            {
                this.version = WindowsVersion.Version;
                this.servicePack = WindowsVersion.ServicePack;
                this.architecture = GetArchitecture();
                this.clusterState = NativeMethods.GetNodeClusterState();
                // Node names are queried only when the state is Running. In any other state the
                // field is an empty array rather than null.
                this.clusterNodes = this.clusterState == ClusterState.Running ? GetClusterNodes() : new string[0];

                // On Windows, every memory field stays 0 if GlobalMemoryStatusEx fails, because no
                // other branch assigns them.
                if (IsWindows)
                {
                    MEMORYSTATUSEX status = new MEMORYSTATUSEX();
                    // The API requires dwLength to hold the structure's size before the call;
                    // otherwise it rejects the buffer and returns false.
                    status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                    if (GlobalMemoryStatusEx(ref status))
                    {
                        memPhysicalTotal = status.ullTotalPhys;
                        memPhysicalAvailable = status.ullAvailPhys;
                        memPageFileTotal = status.ullTotalPageFile;
                        memPageFileAvailable = status.ullAvailPageFile;
                        memVirtualTotal = status.ullTotalVirtual;
                        memVirtualAvailable = status.ullAvailVirtual;
                    }
                }
                else
                {
                    // Linux: /proc/meminfo in kB. Swap stands for the page file and the commit
                    // limit for virtual memory.
                    Dictionary<string, ulong> info = ReadProcMemInfo();
                    memPhysicalTotal = Get(info, "MemTotal");
                    // Older kernels lack MemAvailable, and MemFree is the fallback. It excludes
                    // reclaimable cache, so it reports less free memory.
                    memPhysicalAvailable = info.ContainsKey("MemAvailable") ? Get(info, "MemAvailable") : Get(info, "MemFree");
                    memPageFileTotal = Get(info, "SwapTotal");
                    memPageFileAvailable = Get(info, "SwapFree");
                    memVirtualTotal = Get(info, "CommitLimit");
                    ulong committed = Get(info, "Committed_AS");
                    // Committed_AS can exceed CommitLimit when overcommit is allowed. This check
                    // stops the unsigned subtraction from wrapping: a limit of 8 GB with 10 GB
                    // committed gives 0, not a value near ulong.MaxValue.
                    memVirtualAvailable = memVirtualTotal > committed ? memVirtualTotal - committed : 0;
                }
            }

            public Version Version
            {
                get { return version; }
            }

            public string ServicePack
            {
                get { return servicePack; }
            }

            /// <summary>Processor architecture as Windows names it: x86, AMD64, IA64, ARM64.</summary>
            public string Architecture
            {
                get { return architecture; }
            }

            public ClusterState ClusterState
            {
                get { return clusterState; }
            }

            /// <summary>Names of the cluster's nodes; empty when the machine is not clustered.</summary>
            public string[] ClusterNodes
            {
                // Returns an empty array instead of null, so callers can enumerate the result
                // without a check.
                get { return clusterNodes ?? new string[0]; }
            }

            /// <summary>
            /// All values are byte counts. Linux figures are converted from kB in ReadProcMemInfo,
            /// and every figure is 0 when its source could not be read.
            /// </summary>
            public ulong MemPhysicalTotal { get { return memPhysicalTotal; } }
            public ulong MemPhysicalAvailable { get { return memPhysicalAvailable; } }
            public ulong MemPageFileTotal { get { return memPageFileTotal; } }
            public ulong MemPageFileAvailable { get { return memPageFileAvailable; } }
            public ulong MemVirtualTotal { get { return memVirtualTotal; } }
            public ulong MemVirtualAvailable { get { return memVirtualAvailable; } }

            private static string GetArchitecture()
            {
                // PROCESSOR_ARCHITEW6432 is set for a 32-bit process on 64-bit Windows and names
                // the machine's real architecture. Checking it first makes such a process report
                // AMD64 instead of x86.
                string fromEnvironment = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")
                                         ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                // Environment values are trusted only on Windows. Other platforms take the
                // architecture from RuntimeInformation.
                if (IsWindows && !string.IsNullOrEmpty(fromEnvironment))
                {
                    return fromEnvironment;
                }
                switch (RuntimeInformation.OSArchitecture)
                {
                    case System.Runtime.InteropServices.Architecture.X64: return "AMD64";
                    case System.Runtime.InteropServices.Architecture.X86: return "x86";
                    case System.Runtime.InteropServices.Architecture.Arm: return "ARM";
                    case System.Runtime.InteropServices.Architecture.Arm64: return "ARM64";
                    // Architectures without a case of their own are reported as AMD64 or x86,
                    // depending on whether the OS is 64-bit.
                    default: return Environment.Is64BitOperatingSystem ? "AMD64" : "x86";
                }
            }

            private static string[] GetClusterNodes()
            {
                List<string> nodes = new List<string>();
                // Any failure of the WMI query is logged, and the names gathered before it are
                // returned, which may be none.
                try
                {
                    using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(
                        new System.Management.ManagementScope(@"\\.\root\MSCluster"),
                        new System.Management.ObjectQuery("select Name from MSCluster_Node")))
                    {
                        foreach (System.Management.ManagementBaseObject node in searcher.Get())
                        {
                            nodes.Add((string)node["Name"]);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug("Could not enumerate cluster nodes: " + e.Message);
                }
                return nodes.ToArray();
            }

            private static Dictionary<string, ulong> ReadProcMemInfo()
            {
                Dictionary<string, ulong> info = new Dictionary<string, ulong>(StringComparer.Ordinal);
                try
                {
                    // A line such as "MemTotal:  16384256 kB" becomes "16384256 kB" after the
                    // colon and Trim, then splits into ["16384256", "kB"] and is stored as
                    // 16384256 × 1024 bytes.
                    foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    {
                        int colon = line.IndexOf(':');
                        // Lines with no colon, or with the colon first, have no key and are
                        // skipped.
                        if (colon <= 0) continue;
                        string[] parts = line.Substring(colon + 1).Trim().Split(' ');
                        ulong value;
                        // Values that do not parse as unsigned integers are skipped. A key that
                        // appears twice keeps its last value.
                        if (ulong.TryParse(parts[0], out value))
                        {
                            // The unit is taken from the last part, so runs of spaces between
                            // number and unit, which split into empty parts, still leave "kB" at
                            // the end.
                            bool kiloBytes = parts.Length > 1 && parts[parts.Length - 1] == "kB";
                            info[line.Substring(0, colon)] = kiloBytes ? value * 1024 : value;
                        }
                    }
                }
                catch (Exception e)
                {
                    // If the file cannot be read, the dictionary stays empty, and every Linux
                    // memory figure then comes out as 0 through Get.
                    Logger.Debug("Could not read /proc/meminfo: " + e.Message);
                }
                return info;
            }

            private static ulong Get(Dictionary<string, ulong> info, string key)
            {
                ulong value;
                // A missing key yields 0 rather than an exception, so absent /proc/meminfo entries
                // read as zero.
                return info.TryGetValue(key, out value) ? value : 0;
            }

            /// <summary>
            /// Sequential layout mirrors the Win32 MEMORYSTATUSEX, so field order and types must
            /// not change. Even the unread last field is needed to make the size that dwLength
            /// reports correct.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct MEMORYSTATUSEX
            {
                public uint dwLength;
                public uint dwMemoryLoad;
                public ulong ullTotalPhys;
                public ulong ullAvailPhys;
                public ulong ullTotalPageFile;
                public ulong ullAvailPageFile;
                public ulong ullTotalVirtual;
                public ulong ullAvailVirtual;
                public ulong ullAvailExtendedVirtual;
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
        }

        /// <summary>
        /// A System.TimeZone over the captured TimeZoneInfo, so the zone travels with the
        /// snapshot.
        /// </summary>
        [Serializable]
        private sealed class SnapshotTimeZone : TimeZone
        {
            private readonly TimeZoneInfo zone;

            public SnapshotTimeZone(TimeZoneInfo zone)
            {
                this.zone = zone;
            }

            public override string StandardName
            {
                get { return zone.StandardName; }
            }

            public override string DaylightName
            {
                get { return zone.DaylightName; }
            }

            public override System.Globalization.DaylightTime GetDaylightChanges(int year)
            {
                // Uses the first adjustment rule whose year range covers the requested year, and
                // turns its start and end transitions into dates in that year.
                foreach (TimeZoneInfo.AdjustmentRule rule in zone.GetAdjustmentRules())
                {
                    if (rule.DateStart.Year <= year && rule.DateEnd.Year >= year)
                    {
                        return new System.Globalization.DaylightTime(
                            TransitionToDate(rule.DaylightTransitionStart, year),
                            TransitionToDate(rule.DaylightTransitionEnd, year),
                            rule.DaylightDelta);
                    }
                }
                // When no rule covers the year, MinValue for both dates with a zero delta
                // describes a year without daylight saving.
                return new System.Globalization.DaylightTime(DateTime.MinValue, DateTime.MinValue, TimeSpan.Zero);
            }

            public override TimeSpan GetUtcOffset(DateTime time)
            {
                // A UTC time is converted using this zone's rules directly.
                if (time.Kind == DateTimeKind.Utc)
                {
                    return zone.GetUtcOffset(time);
                }
                // A Local kind would make TimeZoneInfo convert from the reading machine's zone.
                // Marking the time Unspecified makes it count as wall-clock time in the captured
                // zone.
                return zone.GetUtcOffset(DateTime.SpecifyKind(time, DateTimeKind.Unspecified));
            }

            public override DateTime ToLocalTime(DateTime time)
            {
                // A time already marked Local is returned unchanged. Any other kind, Unspecified
                // included, is treated as UTC.
                if (time.Kind == DateTimeKind.Local)
                {
                    return time;
                }
                DateTime utc = DateTime.SpecifyKind(time, DateTimeKind.Utc);
                // The result is marked Local even though it is wall-clock time in the captured
                // zone, not the reading machine's zone.
                return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, zone), DateTimeKind.Local);
            }

            public override bool IsDaylightSavingTime(DateTime time)
            {
                // Applies the same kind handling as GetUtcOffset, so only UTC input is converted,
                // and everything else counts as captured-zone time.
                return zone.IsDaylightSavingTime(DateTime.SpecifyKind(time, time.Kind == DateTimeKind.Utc ? DateTimeKind.Utc : DateTimeKind.Unspecified));
            }

            private static DateTime TransitionToDate(TimeZoneInfo.TransitionTime transition, int year)
            {
                DateTime timeOfDay = transition.TimeOfDay;
                if (transition.IsFixedDateRule)
                {
                    // A fixed-date rule's day is clamped to the month's length, so day 31 in a
                    // 30-day month becomes the 30th. Milliseconds of the transition time are
                    // dropped here and below.
                    int day = Math.Min(transition.Day, DateTime.DaysInMonth(year, transition.Month));
                    return new DateTime(year, transition.Month, day, timeOfDay.Hour, timeOfDay.Minute, timeOfDay.Second);
                }
                DateTime first = new DateTime(year, transition.Month, 1);
                // Finds how many days after the 1st the rule's weekday first occurs. If the 1st is
                // a Wednesday and the rule names Sunday, (0 − 3 + 7) % 7 = 4, giving the 5th.
                int offset = ((int)transition.DayOfWeek - (int)first.DayOfWeek + 7) % 7;
                DateTime date = first.AddDays(offset + (transition.Week - 1) * 7);
                // Week 5 means the last such weekday. If adding four weeks spills into the next
                // month, the code steps back one week. From Sunday the 5th, 5 + 28 reaches April
                // 2, and the step back gives March 26.
                if (date.Month != transition.Month)
                {
                    date = date.AddDays(-7);
                }
                return new DateTime(year, date.Month, date.Day, timeOfDay.Hour, timeOfDay.Minute, timeOfDay.Second);
            }
        }

        internal static bool IsWindows
        {
            // Win32NT covers all Windows NT-based systems. Linux and macOS report Unix, which
            // sends every caller of IsWindows down its non-Windows branch.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        #endregion
    }

    /// <summary>
    /// The operating system this process runs on, in the terms the log header uses.
    /// </summary>
    public static class WindowsVersion
    {
        /// <summary>The product name, for example "Windows Server 2008 R2" (or the OS name elsewhere).</summary>
        public static string Name
        {
            get
            {
                if (!SystemMetrics.IsWindows)
                {
                    // Outside Windows, the runtime's OS description is used, trimmed of
                    // surrounding whitespace.
                    return RuntimeInformation.OSDescription.Trim();
                }
                string productName = ReadCurrentVersionValue("ProductName");
                if (!string.IsNullOrEmpty(productName))
                {
                    // Drops a leading "Microsoft " (10 characters), so "Microsoft Windows Server
                    // 2008 R2" becomes "Windows Server 2008 R2".
                    return productName.StartsWith("Microsoft ") ? productName.Substring(10) : productName;
                }
                // Without a product name, falls back to the major and minor version, so 6.1.7601
                // gives "Windows NT 6.1".
                return "Windows NT " + Version.ToString(2);
            }
        }

        /// <summary>The edition, for example "Enterprise"; empty when it cannot be read.</summary>
        public static string Edition
        {
            get
            {
                // A missing or unreadable EditionID gives an empty string rather than null.
                return SystemMetrics.IsWindows ? (ReadCurrentVersionValue("EditionID") ?? string.Empty) : string.Empty;
            }
        }

        public static Version Version
        {
            get { return Environment.OSVersion.Version; }
        }

        public static string ServicePack
        {
            get { return Environment.OSVersion.ServicePack ?? string.Empty; }
        }

        private static string ReadCurrentVersionValue(string name)
        {
            try
            {
                // A missing key, a value that is not a string, or any exception while reading the
                // registry yields null. Callers treat null as an absent value.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    return key == null ? null : key.GetValue(name) as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
