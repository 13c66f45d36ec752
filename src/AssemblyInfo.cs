#region Using directives

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Resources;

#endregion

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("dotsplit")]
[assembly: AssemblyDescription("Rozdělení velkých souborů na zadanou velikost pro něčemu moc dlouho vyvíjený")]
[assembly: AssemblyConfiguration("Beta")]
[assembly: AssemblyCompany("Example Company")]
[assembly: AssemblyProduct("dotsplit")]
[assembly: AssemblyCopyright("Copyright © Example Author 2007")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]
[assembly: NeutralResourcesLanguage("cs-CZ")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("1.2.0.0")]
