/*
 * Holds the passthrough filters' shared constant MaxTransfers.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace PassthroughFilters
{
    internal static class TransferConstants
    {
        internal const int MaxTransfers = 2;
    }
}
