/*
 * Defines an 88-byte sequential struct whose size is set by StructLayout, not by its fields.
 */
#pragma warning disable 1591

#region Using directives

using System.Runtime.InteropServices;

#endregion

namespace Melretro.SQLsafe.SQLsafeIO
{
    [StructLayout(LayoutKind.Sequential, Size = 88)]
    internal struct _VR_STATE
    {
        /// <summary>
        /// This is the only named field; Size pads the rest.
        /// </summary>
        private long lf;
    }
}
