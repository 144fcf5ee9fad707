/*
 * Declares no members beyond a private constructor, so no code outside the class can create an
 * instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Interop.NodeStructures;
using Interop.QueryStructures;
using Interop.SessionStructures;
using Interop.UnionStructures;

namespace Interop.UnionStructures
{
    internal sealed class TsmApiHelper
    {
        private TsmApiHelper()
        {
        }
    }
}
