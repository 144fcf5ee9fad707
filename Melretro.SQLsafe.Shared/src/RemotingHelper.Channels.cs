using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Text.RegularExpressions;

namespace Melretro.SQLsafe.Shared
{
    public static partial class RemotingHelper
    {
        /// <summary>
        /// False on Mono, whose remoting cannot secure channels: registering a server channel with
        /// ensureSecurity throws there, and its client channels have no IsSecured setter.
        /// </summary>
        internal static bool ChannelSecuritySupported
        {
            get { return Type.GetType("Mono.Runtime") == null; }
        }

        /// <summary>
        /// False on Mono, whose IPC server channel is a Unix socket under a fixed name in /tmp: it
        /// ignores exclusiveAddressUse, so a second server of the same name on the machine could not
        /// start. Without it, local clients reach the server over TCP (GetRemotingObject falls back).
        /// </summary>
        internal static bool IpcServerChannelShared
        {
            get { return Type.GetType("Mono.Runtime") == null; }
        }

        /// <summary>
        /// Marks a client channel as secured where the runtime supports it (.NET's IsSecured setter).
        /// </summary>
        private static void SetSecured(IChannel channel)
        {
            PropertyInfo isSecured = channel.GetType().GetProperty("IsSecured", typeof(bool));
            if (isSecured != null && isSecured.CanWrite)
                isSecured.SetValue(channel, true, null);
        }

        private partial class PatternChannelRouter
        {
            /// <summary>
            /// Routes URLs that match <paramref name="pattern"/> (a regular expression, or with
            /// <see cref="MatchMode.Exact"/> the URL itself, ignoring case) to <paramref name="channel"/>.
            /// Patterns are tried in the order they were added.
            /// </summary>
            public void Add(string pattern, IChannel channel)
            {
                ArgumentHelper.AssertNotNullOrEmpty(pattern, "pattern");
                ArgumentHelper.AssertNotNull(channel, "channel");
                if (!(channel is IChannelSender))
                    throw new ArgumentException("The channel must be able to send messages.", "channel");

                lock (channelMap)
                {
                    channelMap[pattern] = channel;
                }
            }

            /// <summary>
            /// Asks the channel of the first pattern that matches <paramref name="url"/> for a message sink.
            /// Returns null (and no object URI) when no channel matches or no matching channel serves the URL.
            /// </summary>
            private IMessageSink DoCreateMessageSink(string url, object remoteChannelData, out string objectURI)
            {
                objectURI = null;
                if (url == null)
                    return null;

                List<KeyValuePair<string, IChannel>> routes;
                lock (channelMap)
                {
                    routes = new List<KeyValuePair<string, IChannel>>(channelMap);
                }

                foreach (KeyValuePair<string, IChannel> route in routes)
                {
                    bool matches = mode == MatchMode.Exact
                        ? string.Equals(route.Key, url, StringComparison.OrdinalIgnoreCase)
                        : Regex.IsMatch(url, route.Key, RegexOptions.IgnoreCase);
                    if (!matches)
                        continue;

                    IMessageSink sink = ((IChannelSender)route.Value).CreateMessageSink(url, remoteChannelData, out objectURI);
                    if (sink != null)
                        return sink;
                }

                objectURI = null;
                return null;
            }
        }
    }
}
