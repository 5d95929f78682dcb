using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("TCPServer")]
[assembly: AssemblyDescription("TCP print server for Android POS clients")]
[assembly: AssemblyProduct("TCPServer")]
[assembly: AssemblyCopyright("")]
[assembly: ComVisible(false)]
// The About box shows the first 10 characters of the version (year.month.day).
[assembly: AssemblyVersion("2026.12.13.1")]
[assembly: AssemblyFileVersion("2026.12.13.1")]
[assembly: InternalsVisibleTo("TCPServer.Tests")]
