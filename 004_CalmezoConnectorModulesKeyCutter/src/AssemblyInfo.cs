using System.Reflection;
using System.Runtime.InteropServices;
using Calmezo;

[assembly: AssemblyProduct("Connector Module")]
[assembly: AssemblyCompany("Calmezo")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCopyright("Copyright © 2016-$(AppVersionYear) Calmezo")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: ComVisible(false)]

[assembly: AssemblyVersion(AssemblyVersionConstants.ManualVersion)]
[assembly: AssemblyFileVersion(AssemblyVersionConstants.FullVersion)]
