/*
 * Runs WMI queries and method calls against a named Windows host to inspect and act on it:
 * directories, files, shares, system paths, environment variables, services, processes, CPU
 * architecture, cluster membership and registry values. Every instance method builds a fresh
 * ManagementScope through one of three builders. The builders pick the namespace (CimV2, MSCluster
 * or DEFAULT) and apply the credentials held in Authentication, so property changes take effect on
 * the next call. Most methods wrap a COMException from the connection or query in an
 * InvalidOperationException naming the host. The static GetSystemInfo instead reads the local
 * machine with default settings and fills a SystemInfo value.
 */
using System;
using System.Management;
using System.Management.Instrumentation;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Melretro.SQLsafe.Shared
{
    public class WmiHelper
    {
        /// <summary>
        /// Unsupported is listed first, so it is the enum's zero value and what default(CpuFamily)
        /// gives; both CPU methods also return it when nothing matches.
        /// </summary>
        public enum CpuFamily
        {
            Unsupported,
            x86,
            ia64,
            x64
        }

        /// <summary>
        /// Credentials read by every scope builder; when null, no username or password is set and
        /// the connection runs as the current process identity.
        /// </summary>
        private AuthToken _authentication;

        /// <summary>
        /// Only CreateScope2 reads this, so it affects the registry methods alone; null and false
        /// behave the same.
        /// </summary>
        private bool? _use64BitRegistry;

        /// <summary>
        /// Builds a scope for \\host\root\CimV2, so host srv1 gives \\srv1\root\CimV2. Without
        /// credentials it passes no ConnectionOptions at all; with them it impersonates and enables
        /// privileges.
        /// </summary>
        private ManagementScope CreateScope(string hostname)
        {
            string path = String.Format("\\\\{0}\\root\\CimV2", hostname);
            if (_authentication == null)
            {
                return new ManagementScope(path);
            }
            else
            {
                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.Username = _authentication.Username;
                options.Password = _authentication.Password;
                options.EnablePrivileges = true;
                return new ManagementScope(path, options);
            }
        }

        /// <summary>
        /// Builds a scope for \\host\root\MSCluster, used only by IsClustered. Unlike the CimV2
        /// builder it always passes an options object. withPacketPrivacy raises the authentication
        /// level to PacketPrivacy, which encrypts the traffic; IsClustered tries false first and
        /// true only after a failure.
        /// </summary>
        private ManagementScope CreateScope(string hostname, bool withPacketPrivacy)
        {
            string path = String.Format("\\\\{0}\\root\\MSCluster", hostname);
            ConnectionOptions options = new ConnectionOptions();
            if (withPacketPrivacy)
            {
                options.Authentication = AuthenticationLevel.PacketPrivacy;
            }
            if (_authentication == null)
            {
                return new ManagementScope(path, options);
            }
            else
            {
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.Username = _authentication.Username;
                options.Password = _authentication.Password;
                options.EnablePrivileges = true;
                return new ManagementScope(path, options);
            }
        }

        /// <summary>
        /// Builds a scope for \\host\root\DEFAULT, where the StdRegProv registry provider used by
        /// EnumRegistryKeys and GetRegistryValue lives. Credentials go into the same options object
        /// as the architecture flag.
        /// </summary>
        private ManagementScope CreateScope2(string hostname)
        {
            string path = String.Format("\\\\{0}\\root\\DEFAULT", hostname);
            ConnectionOptions options = new ConnectionOptions();
            // The __ProviderArchitecture context value asks WMI for the 64-bit provider, and so
            // for the 64-bit registry view. It is added only when Use64BitRegistry is true and
            // this process is 32-bit (IntPtr.Size == 4), so a 64-bit process never sends it.
            if (_use64BitRegistry != null && _use64BitRegistry.Value && IntPtr.Size == 4)
            {
                options.Context.Add("__ProviderArchitecture", 64);
            }
            if (_authentication != null)
            {
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.Username = _authentication.Username;
                options.Password = _authentication.Password;
                options.EnablePrivileges = true;
            }
            return new ManagementScope(path, options);
        }

        /// <summary>
        /// Returns true as soon as the query yields any CIM_Directory with exactly this name, and
        /// false when it yields none; hostname goes into the scope path as given.
        /// </summary>
        public bool DirectoryExists(string hostname, string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            try
            {
                // Doubles single quotes and backslashes so the value survives as a WQL string
                // literal: C:\it's becomes C:\\it''s. Neither replacement adds the other's
                // character, so their order does not matter.
                path = path.Replace("'", "''").Replace("\\", "\\\\");
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(String.Format("select Name from CIM_Directory where Name = '{0}'", path));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject dir in searcher.Get())
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only COMException is translated here; a ManagementException or any other failure
                // propagates unchanged, and the same holds in the methods below.
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
        }

        /// <summary>
        /// Needs two round trips. It first reads the Windows directory and, if that yields nothing,
        /// returns null without querying TEMP. Otherwise it reads the SYSTEM account's TEMP
        /// variable and replaces %SYSTEMROOT% with the Windows directory, ignoring case, so
        /// %SystemRoot%\TEMP with C:\Windows gives C:\Windows\TEMP. Other %...% variables stay
        /// unexpanded, and a missing TEMP entry yields null.
        /// </summary>
        public string GetWindowsTempDirectory(string hostname)
        {
            string windowsDirectory = GetWindowsDirectory(hostname);
            if (windowsDirectory != null)
            {
                try
                {
                    ManagementScope scope = CreateScope(hostname);
                    ObjectQuery query = new ObjectQuery(
                        "select VariableValue from Win32_Environment WHERE Name = 'TEMP' AND UserName = '<SYSTEM>'");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    foreach (ManagementObject dir in searcher.Get())
                    {
                        string temp = dir["VariableValue"].ToString();
                        return Regex.Replace(temp, "%SYSTEMROOT%", windowsDirectory, RegexOptions.IgnoreCase);
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw new InvalidOperationException(
                        String.Format("Could not connect to {0}.", hostname), ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns WindowsDirectory from the first Win32_OperatingSystem instance, or null when the
        /// query yields none.
        /// </summary>
        public string GetWindowsDirectory(string hostname)
        {
            try
            {
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery("select WindowsDirectory from Win32_OperatingSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject dir in searcher.Get())
                {
                    return dir["WindowsDirectory"].ToString();
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            return null;
        }

        /// <summary>
        /// Same pattern as GetWindowsDirectory but reads SystemDirectory; null when no operating
        /// system instance comes back.
        /// </summary>
        public string GetSystemDirectory(string hostname)
        {
            try
            {
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery("select SystemDirectory from Win32_OperatingSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject dir in searcher.Get())
                {
                    return dir["SystemDirectory"].ToString();
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the local path behind the named share, or null when no share matches or its path
        /// property is not a string. The name is escaped like a file path before going into the
        /// WQL.
        /// </summary>
        public string GetSharePath(string hostname, string shareName)
        {
            if (shareName == null)
                throw new ArgumentNullException("shareName");

            try
            {
                shareName = shareName.Replace("'", "''").Replace("\\", "\\\\");
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(String.Format("select path from Win32_Share where name = '{0}'", shareName));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject share in searcher.Get())
                    {
                        return share.GetPropertyValue("path") as string;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            return null;
        }

        /// <summary>
        /// Reads the version string of the file on the host and normalizes it into a form Version
        /// accepts. An empty string lets the loop move on to the next match, and null comes back
        /// when none qualifies.
        /// </summary>
        public Version GetFileVersion(string hostname, string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            try
            {
                path = path.Replace("'", "''").Replace("\\", "\\\\");
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(String.Format("select Version from CIM_DataFile where Name = '{0}'", path));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject file in searcher.Get())
                    {
                        string version = file["Version"].ToString();
                        // Some version strings use comma-space separators: "6, 1, 7601, 1" becomes
                        // "6.1.7601.1".
                        version = version.Replace(", ", ".");
                        if (!String.IsNullOrEmpty(version))
                        {
                            int index = version.IndexOf(' ');
                            return index == -1 ? new Version(version) : new Version(version.Substring(0, index));
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            return null;
        }

        /// <summary>
        /// Runs CIM_DataFile.Copy on the first file matching source. Destination is passed as a
        /// method argument, not embedded in WQL, so it is not escaped and is interpreted on the
        /// target host. The result is Copy's own uint, and 0 also when no file matches, so callers
        /// cannot tell that case from a 0 returned by Copy.
        /// </summary>
        public uint CopyFile(string hostname, string source, string destination)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (destination == null)
                throw new ArgumentNullException("destination");

            try
            {
                source = source.Replace("'", "''").Replace("\\", "\\\\");
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(String.Format("select * from CIM_DataFile where Name = '{0}'", source));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject file in searcher.Get())
                    {
                        return (uint)file.InvokeMethod("Copy", new object[] { destination });
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            return 0;
        }

        /// <summary>
        /// Same lookup as CopyFile, then runs Delete with no arguments on the first match; 0 is
        /// likewise returned when nothing matches.
        /// </summary>
        public uint DeleteFile(string hostname, string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            try
            {
                path = path.Replace("'", "''").Replace("\\", "\\\\");
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(String.Format("select * from CIM_DataFile where Name = '{0}'", path));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject file in searcher.Get())
                    {
                        return (uint)file.InvokeMethod("Delete", new object[] { });
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            return 0;
        }

        /// <summary>
        /// Classifies the host by the SYSTEM account's PROCESSOR_ARCHITECTURE environment variable
        /// rather than by Win32_Processor, examining only the first entry returned. Comparisons
        /// ignore case, and both AMD64 and EM64T map to x64. A null or unrecognized value gives
        /// Unsupported, the same as an absent variable.
        /// </summary>
        public CpuFamily GetWindowsCpuFamily(string hostname)
        {
            try
            {
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(
                    "select VariableValue from Win32_Environment WHERE Name = 'PROCESSOR_ARCHITECTURE' AND UserName = '<SYSTEM>'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject processor in searcher.Get())
                {
                    object cpu = processor["VariableValue"];
                    string str = cpu != null ? cpu.ToString() : String.Empty;
                    if (String.Compare(str, "x86", true) == 0)
                        return CpuFamily.x86;
                    else if (String.Compare(str, "ia64", true) == 0)
                        return CpuFamily.ia64;
                    else if (String.Compare(str, "amd64", true) == 0)
                        return CpuFamily.x64;
                    else if (String.Compare(str, "em64t", true) == 0)
                        return CpuFamily.x64;
                    return CpuFamily.Unsupported;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            return CpuFamily.Unsupported;
        }

        /// <summary>
        /// Classifies the host by the Architecture code of the first Win32_Processor instance only.
        /// 0 maps to x86, 6 to ia64 and 9 to x64; any other code, or no processor at all, gives
        /// Unsupported.
        /// </summary>
        public CpuFamily GetCpuFamily(string hostname)
        {
            try
            {
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery("select Architecture from Win32_Processor");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject processor in searcher.Get())
                {
                    switch (int.Parse(processor["Architecture"].ToString()))
                    {
                        case 0:
                            return CpuFamily.x86;
                        case 6:
                            return CpuFamily.ia64;
                        case 9:
                            return CpuFamily.x64;
                        default:
                            return CpuFamily.Unsupported;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            return CpuFamily.Unsupported;
        }

        /// <summary>
        /// Reports whether the host answers an MSCluster_Cluster query with at least one instance,
        /// and never throws: every failure becomes false. It first connects without packet privacy.
        /// If building the scope, searcher or result fails, it retries once with packet privacy.
        /// </summary>
        public bool IsClustered(string hostname)
        {
            bool bIsClustered = false;
            try
            {
                ManagementScope scope = CreateScope(hostname, false);
                ObjectQuery query = new ObjectQuery("select * from MSCluster_Cluster");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection managementObjectCollection = searcher.Get())
                {
                    try
                    {
                        // An exception from Count lands in the inner catch and sets false, so it
                        // does not trigger the retry; only failures from the scope, searcher or
                        // Get() reach the outer catch.
                        if (managementObjectCollection.Count == 0)
                            return false;
                        else
                            bIsClustered = true;
                    }
                    catch
                    {
                        bIsClustered = false;
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    // Second and last attempt, with PacketPrivacy; any failure here also ends as
                    // false.
                    ManagementScope scope = CreateScope(hostname, true);
                    ObjectQuery query = new ObjectQuery("select * from MSCluster_Cluster");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    using (ManagementObjectCollection managementObjectCollection = searcher.Get())
                    {
                        try
                        {
                            if (managementObjectCollection.Count == 0)
                                return false;
                            else
                                bIsClustered = true;
                        }
                        catch
                        {
                            bIsClustered = false;
                        }
                    }
                }
                catch (Exception)
                {
                    bIsClustered = false;
                }
            }
            return bIsClustered;
        }

        /// <summary>
        /// Finds the highest version among the subkey names of HKLM\Software\Microsoft\NET
        /// Framework Setup\NDP, read through the registry provider so Use64BitRegistry applies. A
        /// leading lowercase v is trimmed, so v2.0.50727 gives 2.0.50727. Names Version cannot
        /// parse, such as v4 (one part), CDF or V4.0, are skipped, and a null subkey array yields
        /// 0.0. An InvalidOperationException from EnumRegistryKeys is not caught here.
        /// </summary>
        public Version GetMaxDotNetVersion(string hostname)
        {
            string[] subKeys = EnumRegistryKeys(hostname, RegistryHive.LocalMachine,
                @"Software\Microsoft\NET Framework Setup\NDP");
            Version max = new Version(0, 0);
            if (subKeys != null)
            {
                foreach (string subKey in subKeys)
                {
                    try
                    {
                        Version v = subKey.StartsWith("v") ? new Version(subKey.TrimStart(new char[] { 'v' })) : new Version(subKey);
                        if (v > max)
                        {
                            max = v;
                        }
                    }
                    catch (Exception) { } //if version is not in v1.2.3 format, just ignore it
                }
            }
            return max; //0.0 if no compliant versions are found
        }

        /// <summary>
        /// Static, so it ignores Authentication and host names and reads the local machine through
        /// the default WMI path. Each section has its own catch-all, so a failure leaves that
        /// section's fields at their defaults, which the SystemInfo getters show as Unknown or 0.
        /// </summary>
        public static SystemInfo GetSystemInfo()
        {
            SystemInfo systemInfo = new SystemInfo();
            // Machine Info
            try
            {
                ManagementClass query0 = new ManagementClass("Win32_ComputerSystem");
                foreach (ManagementObject managementObject in query0.GetInstances())
                {
                    // Every property of the instance is matched by name, ignoring case.
                    // Manufacturer and Model are taken as strings, so a non-string value becomes
                    // null and shows as Unknown.
                    foreach (PropertyData updatedObject in managementObject.Properties)
                    {
                        if (updatedObject.Name.Equals("Manufacturer", StringComparison.CurrentCultureIgnoreCase))
                        {
                            systemInfo.Manufacturer = updatedObject.Value as string;
                        }

                        if (updatedObject.Name.Equals("Model", StringComparison.CurrentCultureIgnoreCase))
                        {
                            systemInfo.SetModel(updatedObject.Value as string);
                        }
                    }
                    break; // we only want the first instance returned
                }
            }
            catch (Exception)
            {
            }
            try
            {
                ManagementClass query = new ManagementClass("Win32_Processor");
                // Unlike the machine section, this loop visits every processor instance. Core and
                // logical processor counts are summed, so two sockets of 8 cores and 16 logical
                // processors each give 16 and 32. The CPU name is overwritten each time and ends
                // as the last instance's name. Convert.ToInt32 turns a null count into 0.
                foreach (ManagementObject processor in query.GetInstances())
                {
                    foreach (PropertyData result in processor.Properties)
                    {
                        if (result.Name.Equals("Name", StringComparison.CurrentCultureIgnoreCase))
                        {
                            systemInfo.SetCpu(result.Value as string);
                        }

                        if (result.Name.Equals("NumberOfCores", StringComparison.CurrentCultureIgnoreCase))
                        {
                            systemInfo.NumberOfCores += Convert.ToInt32(result.Value);
                        }

                        if (result.Name.Equals("NumberOfLogicalProcessors", StringComparison.CurrentCultureIgnoreCase))
                        {
                            systemInfo.NumberOfLogicalProcessors += Convert.ToInt32(result.Value);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemInfo;
        }

        /// <summary>
        /// Returns true when any Win32_Service has exactly this Name (the service key name, not
        /// DisplayName), and false when none does. Single quotes are doubled for the WQL literal;
        /// backslashes are not doubled here.
        /// </summary>
        public bool ServiceExists(string hostname, string serviceName)
        {
            if (serviceName == null)
                throw new ArgumentNullException("serviceName");

            try
            {
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(String.Format("select Name from Win32_Service where Name = '{0}'",
                    serviceName.Replace("'", "''")));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject service in searcher.Get())
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
        }

        /// <summary>
        /// Returns PathName of the first service with this Name, with double quotes trimmed from
        /// both ends only. A PathName of C:\Svc\run.exe wrapped in quotes comes back as
        /// C:\Svc\run.exe, and any arguments after the path stay in the result. Null means no such
        /// service or a non-string PathName.
        /// </summary>
        public string GetServiceExecutablePath(string hostname, string serviceName)
        {
            if (serviceName == null)
                throw new ArgumentNullException("serviceName");

            try
            {
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(
                    String.Format("select PathName from Win32_Service where Name = '{0}'", serviceName.Replace("'", "''")));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject service in searcher.Get())
                    {
                        string executablePathname = service.GetPropertyValue("PathName") as string;
                        return executablePathname != null ? executablePathname.Trim(new char[] { '"' }) : null;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            return null;
        }

        /// <summary>
        /// Looks up a running process by image name, for example sqlservr.exe, and returns the id
        /// of the first match in the order the query yields. When none matches, processId is set to
        /// 0 and the result is false.
        /// </summary>
        public bool TryGetProcessID(string hostname, string processName, out uint processId)
        {
            if (processName == null)
                throw new ArgumentNullException("processName");

            try
            {
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(
                    String.Format("SELECT ProcessId FROM Win32_Process WHERE Name = '{0}'", processName.Replace("'", "''")));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject service in searcher.Get())
                    {
                        processId = uint.Parse(service["ProcessId"].ToString());
                        return true;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
            processId = 0;
            return false;
        }

        /// <summary>
        /// Starts commandLine on the target host through the static Win32_Process.Create method,
        /// invoked on the class rather than on an instance. It succeeds only when Create returns 0
        /// and reports a process id; processId is 0 when none is reported.
        /// </summary>
        public bool CreateProcess(string hostname, string commandLine, out uint processId)
        {
            try
            {
                ManagementScope scope = CreateScope(hostname);
                using (ManagementClass cls = new ManagementClass(scope, new ManagementPath("Win32_Process"), null))
                using (ManagementBaseObject inParams = cls.GetMethodParameters("Create"))
                {
                    inParams["CommandLine"] = commandLine;
                    using (ManagementBaseObject outParams = cls.InvokeMethod("Create", inParams, null))
                    {
                        // returnValue arrives boxed as a uint, so the direct unboxing cast works;
                        // a differently typed box would throw InvalidCastException.
                        uint returnValue = (uint) outParams["returnValue"];
                        processId = outParams["processId"] != null ? (uint) outParams["processId"] : 0;
                        return returnValue == 0 && outParams["processId"] != null;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
        }

        /// <summary>
        /// Polls the host for a process with this id every two seconds until none exists (true) or
        /// the timeout has passed (false). Each searcher.Get() reruns the query. With a 5-second
        /// timeout, checks happen at about 0, 2, 4 and 6 seconds, so the last check can land up to
        /// one sleep after the deadline. A zero timeout checks exactly once.
        /// </summary>
        public bool WaitForProcessToComplete(string hostname, uint processId, TimeSpan timeout)
        {
            try
            {
                ManagementScope scope = CreateScope(hostname);
                ObjectQuery query = new ObjectQuery(
                    String.Format("SELECT Name FROM Win32_Process WHERE ProcessId = {0}", processId));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    // DateTime.Now follows the local clock, so a clock change during the wait
                    // lengthens or shortens it.
                    DateTime endtime = DateTime.Now.Add(timeout);
                    while (true)
                    {
                        if (searcher.Get().Count == 0)
                            return true;
                        if (DateTime.Now >= endtime)
                            return false;
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
        }

        /// <summary>
        /// Lists subkey names through StdRegProv.EnumKey over the DEFAULT-namespace scope, so
        /// Use64BitRegistry applies. InvokeMethod writes out parameters back into args, and the
        /// last slot, which starts as null, receives the names. EnumKey's own return code is
        /// discarded, so callers see only that array, which may still be null.
        /// </summary>
        public string[] EnumRegistryKeys(string hostname, RegistryHive hive, string keyPath)
        {
            try
            {
                ManagementScope scope = CreateScope2(hostname);
                using (ManagementClass reg = new ManagementClass(scope, new ManagementPath("StdRegProv"),
                    null))
                {
                    // The hive is cast to uint because EnumKey takes it as an unsigned 32-bit
                    // value; the unchecked conversion keeps the same bits.
                    object[] args = new object[] { (uint)hive, keyPath, null };
                    reg.InvokeMethod("EnumKey", args);
                    return (string[])args[args.Length - 1];
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
        }

        /// <summary>
        /// Each wrapper picks the StdRegProv method whose out value matches its return type; T must
        /// match the boxed type WMI returns, or the cast throws.
        /// </summary>
        public string GetRegistryStringValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<string>(hostname, hive, keyPath, valueName, "GetStringValue");
        }

        public string[] GetRegistryMultiStringValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<string[]>(hostname, hive, keyPath, valueName, "GetMultiStringValue");
        }

        public string GetRegistryExpandedStringValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<string>(hostname, hive, keyPath, valueName, "GetExpandedStringValue");
        }

        /// <summary>
        /// For the value-type wrappers, if the out slot comes back null, unboxing it to uint or
        /// ulong throws NullReferenceException rather than returning 0.
        /// </summary>
        public uint GetRegistryDWordValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<uint>(hostname, hive, keyPath, valueName, "GetDWORDValue");
        }

        public ulong GetRegistryQWordValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<ulong>(hostname, hive, keyPath, valueName, "GetQWORDValue");
        }

        public byte[] GetRegistryBinaryValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<byte[]>(hostname, hive, keyPath, valueName, "GetBinaryValue");
        }

        /// <summary>
        /// Read by every scope builder on each call, so a change applies to the next operation;
        /// GetSystemInfo, being static, never reads it.
        /// </summary>
        public AuthToken Authentication
        {
            set { _authentication = value; }
            get { return _authentication; }
        }

        /// <summary>
        /// CreateScope2 treats null the same as false, so only true changes behaviour.
        /// </summary>
        public bool? Use64BitRegistry
        {
            set { _use64BitRegistry = value; }
            get { return _use64BitRegistry; }
        }

        /// <summary>
        /// Shared body of the registry getters. args holds the hive, key path and value name, plus
        /// a null slot the provider fills with the value. The method's return code is dropped, so a
        /// missing key or value shows only in what the last slot holds, which is cast straight to
        /// T.
        /// </summary>
        private T GetRegistryValue<T>(string hostname, RegistryHive hive, string keyPath,
            string valueName, string methodName)
        {
            try
            {
                ManagementScope scope = CreateScope2(hostname);
                using (ManagementClass reg = new ManagementClass(scope, new ManagementPath("StdRegProv"),
                    null))
                {
                    object[] args = new object[] { (uint)hive, keyPath, valueName, null };
                    reg.InvokeMethod(methodName, args);
                    return (T) args[args.Length - 1];
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(
                    String.Format("Could not connect to {0}.", hostname), ex);
            }
        }
    }

    /// <summary>
    /// Value type returned by GetSystemInfo. The string getters substitute Unknown for null and the
    /// counters start at 0, so a failed query still yields readable values. Setters and Set methods
    /// are internal, so only this assembly fills it in.
    /// </summary>
    public struct SystemInfo
    {
        private string manufacturer;
        private string model;
        private string cpu;
        
        private int numberOfLogicalProcessors;
        private int numberOfCores;

        public string Manufacturer
        {
            get { return manufacturer ?? "Unknown"; }
            internal set { manufacturer = value; }
        }

        public string Model
        {
            get { return model ?? "Unknown"; }
        }

        internal void SetModel(string value)
        {
            model = value;
        }

        public string CPU
        {
            get { return cpu ?? "Unknown"; }
        }

        internal void SetCpu(string value)
        {
            cpu = value;
        }

        public int NumberOfLogicalProcessors
        {
            get { return numberOfLogicalProcessors; }
            internal set { numberOfLogicalProcessors = value; }
        }

        public int NumberOfCores
        {
            get { return numberOfCores; }
            internal set { numberOfCores = value; }
        }
    }
}
