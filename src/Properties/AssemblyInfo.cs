using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("FirmUpdate")]
[assembly: AssemblyProduct("FirmUpdate")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
// log4net reads its settings from the program's config file (App.config).
[assembly: log4net.Config.XmlConfigurator(Watch = false)]
