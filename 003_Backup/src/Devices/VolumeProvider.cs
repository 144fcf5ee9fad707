using System;
using System.Runtime.InteropServices;

namespace Devices
{
    internal sealed partial class VolumeProvider
    {
        /// <summary>
        /// Closes the device set. Nothing here creates the provider object; a provider is released
        /// only when one was attached.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (provider != null)
            {
                try
                {
                    provider.Cleanup();
                }
                catch (Exception)
                {
                }
                if (Marshal.IsComObject(provider))
                {
                    Marshal.ReleaseComObject(provider);
                }
                provider = null;
                extendedProvider = null;
            }
        }
    }
}
