/*
 * Finds and checks the native TSM API library, prepares its environment options file, and opens
 * and closes sessions; a parser for text options files sits alongside. StartSession's full path
 * first runs the version check through ShutdownLibrary, which calls InitializeLibrary with
 * logging, then creates the options file once. It then builds a SessionInfo from the caller's
 * Hashtable, calls InitEx and retries once with the Unicode setting flipped, and finally queries
 * session details into a TsmSessionHandle. Process-wide state lives in static fields: two
 * readiness flags guarded by stateLock, the accepted library version, and optionsFileLock, which
 * serializes file setup. Failing native calls become exceptions that carry the library's message
 * text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Interop.NodeStructures;
using Interop.ObjectStructures;
using Interop.SessionStructures;
using Interop.UnionStructures;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    public sealed class NativeUtilities
    {
        /// <summary>
        /// Set once the options file exists and SetUp has succeeded; it is written under stateLock
        /// but read without the lock, except in IsSessionReady.
        /// </summary>
        private static bool optionsFileCreated;
        /// <summary>
        /// Set only after InitializeLibrary accepts the library version.
        /// </summary>
        private static bool libraryInitialized;
        /// <summary>
        /// Handed to InitEx as the client API version; InitializeLibrary overwrites it with the
        /// version the library reports once that version passes the check.
        /// </summary>
        internal static ApiVersion clientVersionInfo;

        private static bool OptionsFileCreated
        {
            get
            {
                return optionsFileCreated;
            }
            set
            {
                lock (stateLock)
                {
                    optionsFileCreated = value;
                }
            }
        }

        private static bool LibraryInitialized
        {
            get
            {
                return libraryInitialized;
            }
            set
            {
                lock (stateLock)
                {
                    libraryInitialized = value;
                }
            }
        }

        internal static bool IsSessionReady
        {
            get
            {
                // Both flags are read under one lock so that they are seen as a pair; the result
                // is true only after both InitializeLibrary and CreateOptionsEnvFile have
                // succeeded.
                lock (stateLock)
                {
                    return LibraryInitialized && OptionsFileCreated;
                }
            }
        }

        internal static ApiVersion ClientVersion
        {
            get
            {
                return clientVersionInfo;
            }
        }

        private NativeUtilities()
        {
            clientVersionInfo.StructVersion = 4;
            clientVersionInfo.Version = 5;
            clientVersionInfo.Release = 2;
            clientVersionInfo.Level = 2;
            clientVersionInfo.SubLevel = 0;
            clientVersionInfo.Unicode = 1;
        }

        /// <summary>
        /// Any exception from the silent check gives false, such as the library failing to load or
        /// ProviderVersionException for a version that is too old. Because readiness also needs the
        /// options file, each call reruns the check until CreateOptionsEnvFile has succeeded.
        /// </summary>
        public static bool IsTsmApiAvailable()
        {
            try
            {
                if (!IsSessionReady)
                {
                    InitializeLibrary(true);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs InitializeLibrary with logging on; StartSession calls it before opening a full
        /// session.
        /// </summary>
        internal static void ShutdownLibrary()
        {
            InitializeLibrary(false);
        }

        private static void InitializeLibrary(bool silent)
        {
            ApiVersion version = default(ApiVersion);
            TsmApi.QueryApiVersionEx(ref version);
            int minimumVersion = 52200;
            int actualVersion = 10000 * version.Version + 1000 * version.Release + 100 * version.Level + version.SubLevel;
            if (!silent)
            {
                Logger.DebugFormat("TSM Library Version {0}, Release {1}, Level {2}.{3} (Unicode: {4})",
                    version.Version, version.Release, version.Level, version.SubLevel, version.Unicode == 1 ? "Yes" : "No");
            }
            // The exception leaves clientVersionInfo and LibraryInitialized unchanged.
            if (actualVersion < minimumVersion)
            {
                throw new ProviderVersionException("TSM library tsmapi.dll version is incompatible.");
            }
            clientVersionInfo = version;
            // Unicode is forced to 1 whatever the library reported.
            clientVersionInfo.Unicode = 1;
            LibraryInitialized = true;
        }

        internal static void CreateOptionsEnvFile()
        {
            // The lock plus the flag check make setup run once; later callers, including any that
            // waited on the lock, see the flag and skip setup.
            lock (optionsFileLock)
            {
                if (!OptionsFileCreated)
                {
                    LargeStringRecord setup = default(LargeStringRecord);
                    setup.Length = 4;
                    // Opens or creates dsm_env.opt beside the executing assembly. OpenOrCreate
                    // keeps an existing file's contents and otherwise creates an empty file. The
                    // stream is closed before SetUp, so the file is not held open during the
                    // native call.
                    string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "dsm_env.opt");
                    FileStream stream = File.Open(path, FileMode.OpenOrCreate);
                    setup.SecondText = path;
                    stream.Close();
                    // Passes session handle 0 because no session exists yet. If SetUp fails,
                    // TsmEnvironmentSetupException is thrown before the flag is set, so the next
                    // call tries again.
                    Check(TsmApi.SetUp(1, ref setup), 0, m => new TsmEnvironmentSetupException(m));
                    OptionsFileCreated = true;
                }
            }
        }

        internal static string GetMessage(short returnCode, uint sessionHandle)
        {
            // The native call fills this 256-character buffer; its return code is not checked.
            StringBuilder message = new StringBuilder(256);
            TsmApi.RcMessage(sessionHandle, returnCode, message);
            return message.ToString();
        }

        internal static string GetMessageAndTerminate(short returnCode, uint sessionHandle)
        {
            // The message is fetched while the handle still names the open session, and the
            // session is then ended, so callers can throw at once without further cleanup.
            StringBuilder message = new StringBuilder(256);
            TsmApi.RcMessage(sessionHandle, returnCode, message);
            TsmApi.Terminate(sessionHandle);
            return message.ToString();
        }

        public static TsmSessionHandle StartSession(Hashtable options)
        {
            return StartSession(options, false);
        }

        /// <summary>
        /// Setting getSessionHandleOnly skips the library check, the null check and the options
        /// file setup; on that path options must still be non-null because it is indexed below.
        /// </summary>
        public static TsmSessionHandle StartSession(Hashtable options, bool getSessionHandleOnly)
        {
            if (!getSessionHandleOnly)
            {
                ShutdownLibrary();
                if (options == null)
                {
                    throw new SQLsafeException("Null object was passed to method.");
                }
                CreateOptionsEnvFile();
            }

            uint handle = 0u;
            SessionInfo sessionInfo = default(SessionInfo);
            NodeInfo nodeInfo = default(NodeInfo);
            ApiVersion version = ClientVersion;
            // Pins a boxed copy of the version so that its address can be stored in sessionInfo.
            // It stays pinned through both InitEx attempts and is freed in finally.
            GCHandle pinnedVersion = GCHandle.Alloc(version, GCHandleType.Pinned);
            try
            {
                sessionInfo.Version = 4;
                sessionInfo.ClientApiVersion = pinnedVersion.AddrOfPinnedObject();
                sessionInfo.ApplicationType = "SQLsafe";
                sessionInfo.UseUnicode = RegistrySettings.BackupService.TsmUseUnicode;
                sessionInfo.Length = 0;
                sessionInfo.SessionMode = 0;
                // Node name and password are copied only when both are present; a missing key
                // reads as null from the Hashtable, and a non-string value becomes null through
                // as.
                if (options[TSMOption.ClientNode] != null && options[TSMOption.ClientOwnerPassword] != null)
                {
                    sessionInfo.ClientNodeName = options[TSMOption.ClientNode] as string;
                    sessionInfo.ClientNodePassword = options[TSMOption.ClientOwnerPassword] as string;
                }
                // Each option is appended with a trailing space. With node N1, address srv and
                // port 1500 the result is "-passwordaccess=prompt -tcpserveraddress=srv
                // -tcpport=1500 ". Without a node, Options starts null, which Format renders as
                // empty, giving "-tcpserveraddress=srv -tcpport=1500 ".
                if (!string.IsNullOrEmpty(sessionInfo.ClientNodeName))
                {
                    sessionInfo.Options = "-passwordaccess=prompt ";
                }
                if (options[TSMOption.TcpServerAddress] != null)
                {
                    sessionInfo.Options = string.Format("{0}-tcpserveraddress={1} ", sessionInfo.Options, options[TSMOption.TcpServerAddress]);
                }
                if (options[TSMOption.TcpPort] != null)
                {
                    sessionInfo.Options = string.Format("{0}-tcpport={1} ", sessionInfo.Options, options[TSMOption.TcpPort]);
                }
                if (options[TSMOption.ConfigFile] != null)
                {
                    sessionInfo.OptionsFile = options[TSMOption.ConfigFile] as string;
                }

                try
                {
                    InitEx(ref handle, ref sessionInfo, ref nodeInfo);
                }
                catch (TsmSessionInitException ex)
                {
                    if (ex.Message.Contains("RC137"))
                    {
                        throw;
                    }
                    // Any other init failure is retried once with UseUnicode flipped: 0 becomes 1
                    // and any non-zero value becomes 0. The first attempt has already terminated
                    // its session inside InitEx.
                    int useUnicode = RegistrySettings.BackupService.TsmUseUnicode;
                    if (useUnicode == 0)
                    {
                        useUnicode = 1;
                    }
                    else
                    {
                        useUnicode = 0;
                    }
                    Logger.Debug("NativeUtilities.StartSession: Caught TsmSessionInitException. Retrying as with TsmUseUnicode = " + useUnicode + ".  Exception message: " + ex.Message);
                    sessionInfo.UseUnicode = useUnicode;
                    InitEx(ref handle, ref sessionInfo, ref nodeInfo);
                    // The flipped value is saved only after the retry succeeds; if the retry
                    // fails, its exception propagates and the registry keeps the old value.
                    RegistrySettings.BackupService.TsmUseUnicode = useUnicode;
                }
            }
            finally
            {
                pinnedVersion.Free();
            }

            TsmSessionInfo info = default(TsmSessionInfo);
            // Set as input before the query. A non-zero result ends the session and throws, so a
            // caller never receives a handle whose session details could not be read.
            info.SessionVersion = 3;
            short queryResult = TsmApi.QuerySessInfo(handle, ref info);
            if (queryResult != 0)
            {
                throw new TsmQuerySessionException(GetMessageAndTerminate(queryResult, handle));
            }
            Logger.DebugFormat("Opened TSM session #{0} on TSM Server \"{8}\" Version {1}, Release {2}, Level {3}.{4} on {5}:{6} ({7}) as node \"{9}\" with TSM Client Version {10}, Release {11}, Level {12}.{13}.",
                handle, info.MaxVersion, info.MinVersion, info.ProtocolVersion, info.ProtocolLevel, info.ServerName,
                info.ServerPlatform, info.ServerLevel, info.ServerAddress, info.NodeName,
                clientVersionInfo.Version, clientVersionInfo.Release, clientVersionInfo.Level, clientVersionInfo.SubLevel);
            // The handle carries both the session number and the queried details that EndSession
            // later logs.
            return new TsmSessionHandle(handle, info);
        }

        /// <summary>
        /// Starts the session; a refused start ends the session it opened and throws the API's
        /// message (such as "RC137" for a refused password).
        /// </summary>
        private static void InitEx(ref uint handle, ref SessionInfo sessionInfo, ref NodeInfo nodeInfo)
        {
            short rc = TsmApi.InitEx(ref handle, ref sessionInfo, ref nodeInfo);
            if (rc != 0)
            {
                throw new TsmSessionInitException(GetMessageAndTerminate(rc, handle));
            }
        }

        /// <summary>
        /// Throws the exception that create makes of the API's message for returnCode, unless
        /// the call succeeded (0) or returned one of the expected codes; returns returnCode.
        /// </summary>
        internal static short Check(short returnCode, uint sessionHandle, Func<string, Exception> create, params short[] expected)
        {
            // With no expected codes IndexOf returns -1, so only 0 passes. For example, with
            // TsmApi.ResultMoreData as the expected code, a result of 2200 is returned as 2200, 0
            // is returned as 0, and 121 throws.
            if (returnCode != 0 && Array.IndexOf(expected, returnCode) < 0)
            {
                throw create(GetMessage(returnCode, sessionHandle));
            }
            return returnCode;
        }

        public static void EndSession(TsmSessionHandle sessionHandle)
        {
            // Logs the details captured when the session started, then disposes the handle.
            TsmSessionInfo info = sessionHandle.Info;
            Logger.DebugFormat("Closed TSM session #{0} on TSM Server \"{8}\" Version {1}, Release {2}, Level {3}.{4} on {5}:{6} ({7}).",
                sessionHandle, info.MaxVersion, info.MinVersion, info.ProtocolVersion, info.ProtocolLevel,
                info.ServerName, info.ServerPlatform, info.ServerLevel, info.ServerAddress);
            sessionHandle.Dispose();
        }

        public static DateTime ConvertTsmDate(TsmDate tsmDate)
        {
            // The DateTime constructor throws ArgumentOutOfRangeException for out-of-range fields
            // such as month 0, and the result has DateTimeKind.Unspecified.
            return new DateTime(tsmDate.year, tsmDate.month, tsmDate.day, tsmDate.hour, tsmDate.minute, tsmDate.second);
        }

        /// <summary>
        /// optionsFileLock serializes options file setup and stateLock guards the two readiness
        /// flags. CreateOptionsEnvFile takes them in that order, and nothing in this class takes
        /// them in reverse.
        /// </summary>
        private static readonly object optionsFileLock = new object();
        private static readonly object stateLock = new object();
    }

    /// <summary>
    /// Maps each option name to its values in file order, with names compared case-insensitively,
    /// so TCPPort and tcpport share one list.
    /// </summary>
    public sealed class OptionsFile
    {
        /// <summary>
        /// A shared empty result for GetAll on an absent option, so no new array is made each time.
        /// </summary>
        private static readonly string[] EmptyValues = new string[0];
        private readonly Dictionary<string, List<string>> options = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private OptionsFile() { }

        public bool Contains(string option)
        {
            return options.ContainsKey(option);
        }

        /// <summary>
        /// An absent option gives string.Empty; Contains tells an absent option apart from a
        /// present one.
        /// </summary>
        public string GetFirst(string option)
        {
            if (options.ContainsKey(option))
            {
                var values = options[option];
                if (values.Count > 0)
                {
                    return values[0];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// For options given more than once the last value wins; for example, two NODENAME lines
        /// return the second.
        /// </summary>
        public string GetLast(string option)
        {
            if (options.ContainsKey(option))
            {
                var values = options[option];
                if (values.Count > 0)
                {
                    return values[values.Count - 1];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns a new array copied from the list, so changes to it do not touch the stored
        /// values.
        /// </summary>
        public string[] GetAll(string option)
        {
            return options.ContainsKey(option) ? options[option].ToArray() : EmptyValues;
        }

        /// <summary>
        /// Yields one pair per value, so an option listed three times appears three times; keys
        /// come in the dictionary's enumeration order.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Options
        {
            get
            {
                foreach (var pair in options)
                {
                    foreach (string value in pair.Value)
                    {
                        yield return new KeyValuePair<string, string>(pair.Key, value);
                    }
                }
            }
        }

        /// <summary>
        /// Reads in an options file
        /// </summary>
        /// <param name="filename">The filename of the options file to use</param>
        /// <returns>An OptionFile instance with the options in the options file.</returns>
        public static OptionsFile Read(string filename)
        {
            ArgumentHelper.AssertNotNullOrEmpty(filename, "filename");

            OptionsFile result = new OptionsFile();
            // The true argument tells StreamReader to detect the encoding from a byte order mark.
            using (StreamReader reader = new StreamReader(filename, true))
            {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    line = line.Trim();
                    // Splits at the first space or tab. After Trim a line cannot end in
                    // whitespace, so a separator that is found is never the last character and
                    // always leaves a non-empty value. Lines without whitespace, including blank
                    // ones, are skipped. For example, "TCPPORT   1500" gives option TCPPORT and
                    // value 1500 once the value is trimmed.
                    int separatorIndex = line.IndexOfAny(new[] { ' ', '\t' });

                    if ((separatorIndex > -1) 
                        && (separatorIndex < (line.Length - 1)))
                    {
                        string option = line.Substring(0, separatorIndex);
                        string value = line.Substring(separatorIndex + 1, line.Length - separatorIndex - 1).Trim();

                        // Repeated options are appended in file order rather than replacing
                        // earlier values.
                        if (result.options.ContainsKey(option))
                        {
                            result.options[option].Add(value);
                        }
                        else
                        {
                            result.options[option] = new List<string>(1);
                            result.options[option].Add(value);
                        }
                    }
                }
            }
            return result;
        }
    }
}
