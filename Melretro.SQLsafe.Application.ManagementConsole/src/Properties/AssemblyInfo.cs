using System.Runtime.CompilerServices;

// The tests drive the console's windows and views, which are internal.
[assembly: InternalsVisibleTo("Melretro.SQLsafe.Tests")]
