using System.Reflection;
using System.Runtime.InteropServices;

// Versioning
[assembly: AssemblyCompany("Example Software")]
[assembly: AssemblyProduct("Peldenor")]
[assembly: AssemblyVersion("1.0.0.30915")]
[assembly: AssemblyFileVersion("1.0.0.30915")]
[assembly: ComVisible(false)]
