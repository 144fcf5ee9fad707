using System.Reflection;
using System.Runtime.InteropServices;

// The service reports this version to its clients (IManagementServiceManager.GetVersion), which
// enable features by it: the product version, SQLsafeVersion.Current.
[assembly: AssemblyTitle("SQLsafe Management Service")]
[assembly: AssemblyProduct("SQLsafe")]
[assembly: AssemblyVersion("7.0.0.0")]
[assembly: AssemblyFileVersion("7.0.0.0")]
[assembly: ComVisible(false)]
