using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Marshal")]
[assembly: AssemblyDescription("The Marshal engine: models, export, import and code generators")]
[assembly: AssemblyProduct("Marshal")]
[assembly: ComVisible(false)]

// A saved model records this version (MarshalLibrary), and Globals compares models against it.
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
