using System.Reflection;
using System.Runtime.CompilerServices;

// The agent reports this version to clients (GetVersion); they enable features by it
// (SQLsafeVersion), so it is the product version, SQLsafeVersion.Current.
[assembly: AssemblyTitle("SQLsafe Backup Service")]
[assembly: AssemblyProduct("SQLsafe")]
[assembly: AssemblyVersion("7.0.0.0")]
[assembly: AssemblyFileVersion("7.0.0.0")]
// The virtual device interface stand-in (stubs/Vdi) implements the device interfaces; the tests
// run operations from behind the licence check (RunOperation).
[assembly: InternalsVisibleTo("VdiStandIn")]
[assembly: InternalsVisibleTo("Melretro.SQLsafe.Tests")]
