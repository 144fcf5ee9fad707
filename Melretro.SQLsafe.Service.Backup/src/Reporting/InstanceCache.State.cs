/*
 * Keeps the cache's state: for each management server name, matched case-insensitively under the
 * current culture, whether the last immediate status send worked.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace Reporting
{
    internal static partial class InstanceCache
    {
        /// <summary>
        /// Wrapped in Sync; each lookup or store locks its SyncRoot, because Dictionary is not
        /// thread-safe.
        /// </summary>
        private static readonly Shared.Sync<System.Collections.Generic.Dictionary<string, CacheEntry>> cache = new Shared.Sync<System.Collections.Generic.Dictionary<string, CacheEntry>>(new System.Collections.Generic.Dictionary<string, CacheEntry>(System.StringComparer.CurrentCultureIgnoreCase));

        private sealed class CacheEntry
        {
            internal readonly bool Enabled;
            internal readonly string Key;

            internal CacheEntry(string key, bool enabled)
            {
                this.Key = key;
                this.Enabled = enabled;
            }
        }
    }
}
