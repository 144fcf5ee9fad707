using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Security;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Services;
using System.Security;
using System.Security.Authentication;
using System.Security.Principal;

namespace Melretro.SQLsafe.Shared
{
    public static partial class RemotingHelper
    {
        /// <summary>
        /// Cache for the localized name of the Everyone group, filled on first read of
        /// EveryoneGroupName and guarded by its SyncRoot.
        /// </summary>
        private static readonly Sync<string> everyoneGroupName = new Sync<string>();

        public static string EveryoneGroupName
        {
            get
            {
                // The lock makes the check-then-fill step atomic, so concurrent first readers
                // translate the SID at most once between them.
                lock (everyoneGroupName.SyncRoot)
                {
                    if (string.IsNullOrEmpty(everyoneGroupName.Value))
                    {
                        // The World SID is the same on every system, but its account name depends
                        // on the OS language, so it is translated rather than hard-coded.
                        SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        NTAccount account = everyone.Translate(typeof (NTAccount)) as NTAccount;
                        // The English name is used only when the translation does not yield an
                        // NTAccount.
                        everyoneGroupName.Value = account != null ? account.Value : "Everyone";
                    }

                    return everyoneGroupName.Value;
                }
            }
        }

        public static void TurnOffCustomErrors()
        {
            // This is the only way to turn off Remoting's "translation" of remoting
            // exceptions that hides the actual error messages.

            Assembly mscorlib = Assembly.GetAssembly(typeof(RemotingConfiguration));
            // Looks up the internal remoting configuration type by name through reflection. If
            // that type is absent, the public CustomErrorsMode setting is used instead.
            Type handler = mscorlib.GetType("System.Runtime.Remoting.RemotingConfigHandler");
            if (handler == null) { RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off; return; }
            Type modes = mscorlib.GetType("System.Runtime.Remoting.CustomErrorsModes");

            // Writes the private static error-mode field directly, with a null target because the
            // field is static, so the setting applies to the whole process.
            FieldInfo errorMode = handler.GetField("_errorMode", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo off = modes.GetField("Off");

            errorMode.SetValue(null, off.GetValue(null));
        }

        /// <summary>
        /// Safe to call repeatedly: a second call with the same name only logs and returns, leaving
        /// the first registration in place.
        /// </summary>
        public static void RegisterClientChannel(string name)
        {
            if (ChannelServices.GetChannel(name) != null)
            {
                Logger.Debug(string.Format("Channel {0} already registered", name));
                return;
            }

            var filterChannel = new PatternChannelRouter(name, MatchMode.WildcardMatch);

            // Routes both IPC and TCP requests through one registered channel
            // (the client only knows the channel name).

            Hashtable properties = new Hashtable();
            // Adds the process id to the port name, so each client process gets its own IPC port.
            // For example, name "SQLsafe" in process 1234 gives "SQLsafe+Ipc1234".
            string ipcname = string.Format("{0}+Ipc{1}", name, Process.GetCurrentProcess().Id);
            properties["name"] = ipcname;
            properties["portName"] = ipcname;
            // Everyone needs ExclusiveAddressUse=false so the server can also listen
            // for IPC requests.
            properties["exclusiveAddressUse"] = false;
            // The localized Everyone group is allowed to use the IPC port.
            properties["authorizedGroup"] = EveryoneGroupName;

            properties["secure"] = true;
            properties["protectionLevel"] = ProtectionLevel.EncryptAndSign;
            properties["tokenImpersonationLevel"] = TokenImpersonationLevel.Impersonation;

            var ipcc = new IpcClientChannel(properties, new BinaryClientFormatterSinkProvider());
            SetSecured(ipcc);
            
            filterChannel.Add ("^ipc:\\/\\/.*$", ipcc);

            // Support connecting to the unsecured port for backwards compatibility
            Hashtable unsecureProperties = new Hashtable();

            unsecureProperties["name"] = name + "_unsecure";

            TcpClientChannel tcpUnsecured = new TcpClientChannel(unsecureProperties, new BinaryClientFormatterSinkProvider());
            filterChannel.Add ("^tcp:\\/\\/.*\\+Open$", tcpUnsecured);

            Hashtable securedProperties = new Hashtable();

            securedProperties["name"] = name;
            securedProperties["secure"] = true;
            securedProperties["protectionLevel"] = ProtectionLevel.EncryptAndSign;
            securedProperties["tokenImpersonationLevel"] = TokenImpersonationLevel.Impersonation;

            TcpClientChannel tcpSecured = new TcpClientChannel(securedProperties, new BinaryClientFormatterSinkProvider());
            SetSecured(tcpSecured);
            filterChannel.Add("^tcp:\\/\\/.*(?<!\\+Open)$", tcpSecured);

            // Only the router is registered with remoting. The three inner channels are reached
            // only through it.
            ChannelServices.RegisterChannel(filterChannel, false);
        }

        /// <summary>
        /// Does nothing if no channel with that name is registered.
        /// </summary>
        public static void UnregisterClientChannel(string channelName)
        {
            IChannel channel = ChannelServices.GetChannel(channelName);
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
            }
        }

        /// <summary>
        /// Returns a proxy for wellKnownName, trying transports in order until a call through the
        /// proxy succeeds. With nullOnFailure false, the caller still gets a proxy after failure,
        /// but it is unconnected.
        /// </summary>
        public static T GetRemotingObject<T>(string ipcname, string hostname, int port, string wellKnownName,
                                             bool nullOnFailure) where T : class
        {
            ArgumentHelper.AssertNotNullOrEmpty(hostname, "hostname");
            // "." is treated as the local machine.
            if (hostname == ".")
            {
                hostname = "localhost";
            }
            // && binds tighter than ||, so TCP is chosen when there is no IPC name, or when the
            // host is neither this machine's name nor localhost.
            bool isTcp = string.IsNullOrEmpty (ipcname) || !hostname.Equals(Environment.MachineName, StringComparison.CurrentCultureIgnoreCase) &&
                                 !hostname.Equals("localhost", StringComparison.CurrentCultureIgnoreCase);

            bool isOpen = false;
            T firstProxy = null;
            T proxy = null;
            string error = string.Empty;

            while (true)
            {
                string url = isTcp ? string.Format("tcp://{0}:{1}/{2}{3}", SqlServerHelper.ToLoopbackIfLocal(hostname), port, wellKnownName, isOpen ? "+Open" : String.Empty) : string.Format ("ipc://{0}/{1}", ipcname, wellKnownName);

                proxy = (T)Activator.GetObject(typeof(T), url);
                error = string.Empty;

                // Keeps the first proxy created, which is what gets returned on failure when
                // nullOnFailure is false.
                if (firstProxy == null)
                    firstProxy = proxy;

                try
                {
                    proxy.ToString(); // force remoting connection
                }
                catch (InvalidCredentialException ice)
                {
                    // A failed IPC attempt is retried over TCP on the same port, but only when a
                    // port was supplied.
                    if (!isTcp && port > 0)
                    {
                        isTcp = true;
                        continue;
                    }

                    // A credential failure on secured TCP gets exactly one retry, against the
                    // unsecured "+Open" endpoint on the next port up.
                    if (!isOpen)
                    {
                        isOpen = true;
                        port++;
                        continue;
                    }

                    error = ice.Message;
                    proxy = null;
                }
                catch (Exception e)
                {
                    // Other errors also allow the IPC-to-TCP switch, but never the open-port
                    // retry. A TCP failure here ends the loop.
                    if (!isTcp && port > 0)
                    {
                        isTcp = true;
                        continue;
                    }

                    error = e.Message;
                    proxy = null;
                }

                break;
            }

            // Port 0 makes the log format's zero section print nothing, so IPC logs show only the
            // host, while TCP shows for example "db1:5000".
            int displayPort = !isTcp ? 0 : port;
            if (proxy == null)
            {
                Logger.DebugFormat("SQLsafe cound not connect to {0}{1:\\:#;#;#}.  {2}", hostname, displayPort, error);
            }
            else
            {
                Logger.DebugFormat("SQLsafe connected to {0}{1:\\:#;#;#} using {2} channel.", hostname, displayPort, isTcp ? isOpen ? "TCP (non-trusted)" : "TCP (trusted)" : "IPC (trusted)");
            }

            // Returns the connected proxy when there is one. Otherwise it returns null if
            // nullOnFailure is true, or the first proxy if it is false.
            return proxy != null || nullOnFailure ? proxy : firstProxy;

        }

        private enum MatchMode
        {
            Exact,
            WildcardMatch
        }
        /// <summary>
        ///     Client channel that hands message sink creation to the
        ///     registered channels whose pattern matches the URL.
        /// </summary>
        private partial class PatternChannelRouter : IChannelSender, ITrackingHandler
        {
            /// <summary>
            /// Stored in the constructor. Neither matching mode alters how the map is created.
            /// </summary>
            private readonly MatchMode mode;
            private readonly Dictionary<string, IChannel> channelMap;

            /// <summary>
            /// Reflects the proxy's private identity field, which has one of two names depending on
            /// the runtime.
            /// </summary>
            private static FieldInfo identityField =
                typeof(RealProxy).GetField(
                    "_identity", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? typeof(RealProxy).GetField("_objectIdentity", BindingFlags.NonPublic | BindingFlags.Instance);

            private static Type identityType =
                Type.GetType("System.Runtime.Remoting.Identity", false, true);

            /// <summary>
            /// The identity's channel sink field, overwritten in UnmarshaledObject to reroute an
            /// existing proxy.
            /// </summary>
            private static FieldInfo channelSinkField =
                identityType.GetField(
                    "_channelSink", BindingFlags.NonPublic | BindingFlags.Instance);
            private readonly string channelName;

            public PatternChannelRouter(string name)
                : this(name, MatchMode.Exact)
            {
            }

            public PatternChannelRouter(string name, MatchMode mode)
            {
                this.channelName = name;
                this.mode = mode;
                // Any value outside the two defined modes is rejected with an ArgumentException.
                switch (mode)
                {
                    case MatchMode.Exact:
                    case MatchMode.WildcardMatch:
                        this.channelMap = new Dictionary<string, IChannel>();
                        break;

                    default:
                        throw new ArgumentException("mode");
                }

                channelMap = new Dictionary<string, IChannel>();
                // Registers as a tracking handler, so remoting calls UnmarshaledObject for every
                // object unmarshaled in this application domain, not only those coming through
                // this channel.
                TrackingServices.RegisterTrackingHandler(this);
            }

            public void DisconnectedObject(object obj)
            {
            }

            public void MarshaledObject(
                object obj, System.Runtime.Remoting.ObjRef or)
            {
            }

            /// <summary>
            /// For client-activated proxies, builds a sink from the type's application URL. It then
            /// swaps that sink into the proxy's identity, so later calls on the proxy go through
            /// this router.
            /// </summary>
            public void UnmarshaledObject(
                object obj, System.Runtime.Remoting.ObjRef or)
            {
                Console.WriteLine("Unmarshalled object " + obj);
                if (RemotingServices.IsTransparentProxy(obj))
                {
                    Console.WriteLine("IS transparent Proxy");
                    ActivatedClientTypeEntry entry =
                        RemotingConfiguration.IsRemotelyActivatedClientType(
                            obj.GetType());
                    if (entry != null)
                    {
                        // If the activation was client-activated, the URL returned will
                        // be the application URL.  Get the object URI too.
                        string objectURI;
                        IMessageSink sink =
                            DoCreateMessageSink(entry.ApplicationUrl, null,
                                                out objectURI);
                        if (sink != null)
                        {
                            // The sink is replaced only when DoCreateMessageSink returned one, so
                            // an unmatched URL leaves the proxy unchanged.
                            RealProxy rp = RemotingServices.GetRealProxy(obj);
                            object identity = identityField.GetValue(rp);
                            channelSinkField.SetValue(identity, sink);
                        }
                    }
                }
            }

            public IMessageSink CreateMessageSink(
                string url, Object remoteChannelData, out String objectURI)
            {
                objectURI = null;
                // With no URL but with channel data, the router returns null so remoting can offer
                // the request to another channel.
                if ((url == null) && (remoteChannelData != null))
                    return null;


                return DoCreateMessageSink(url, remoteChannelData, out objectURI);
            }

            public String ChannelName
            {
                get { return channelName; }
            }

            /// <summary>
            /// A fixed priority, used by remoting to order this channel among the registered
            /// channels.
            /// </summary>
            public int ChannelPriority
            {
                get { return 25; }
            }

            /// <summary>
            /// Returns null for every URL and sets no object URI, so URL matching happens only
            /// during sink creation.
            /// </summary>
            public String Parse(String url, out String objectURI)
            {
                objectURI = null; // Not used
                return null;
            }
        }
    }
}
