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

[assembly: ThemeInfo(
    ResourceDictionaryLocation.None, //where theme specific resource dictionaries are located
                                     //(used if a resource is not found in the page,
                                     // or application resource dictionaries)
    ResourceDictionaryLocation.SourceAssembly //where the generic resource dictionary is located
                                              //(used if a resource is not found in the page,
                                              // app, or any theme specific resource dictionaries)
)]
