using System.Reflection;

// The banner and the product version string show this version, the product's (SQLsafeVersion.Current).
[assembly: AssemblyTitle("SQLsafe SafeToSQL")]
[assembly: AssemblyProduct("SQLsafe")]
[assembly: AssemblyVersion("7.0.0.0")]
[assembly: AssemblyFileVersion("7.0.0.0")]
