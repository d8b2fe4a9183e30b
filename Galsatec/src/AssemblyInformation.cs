using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Markup;

[assembly: AssemblyVersion("4.21.0.0")]
[assembly: AssemblyFileVersion("4.0.1072.0")]
[assembly: AssemblyInformationalVersion("v4.0.1072, rev 5222ca38")]

// Common info

[assembly: AssemblyCopyright("© Contoso Software Ltd")]
[assembly: AssemblyTitle("Galsatec")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyProduct("Galsatec")]
[assembly: AssemblyCompany("")]
[assembly: ComVisible(false)]
[assembly: InternalsVisibleTo("Galsatec.Tests")]

[assembly: Guid("0AE429FC-A068-457B-A306-1EB2C57C815B")]

[assembly: TargetFramework(".NETCoreApp,Version=v8.0", FrameworkDisplayName = ".NET Core 8")]

