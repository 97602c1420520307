using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle ("MSer2Ofd")]
[assembly: AssemblyProduct ("MSer2Ofd")]
[assembly: AssemblyVersion ("1.0.0.0")]
[assembly: AssemblyInformationalVersion ("1.0.0")]
[assembly: InternalsVisibleTo ("MSer2Ofd.Tests")]

[assembly: ComVisible (false)]
[assembly: CLSCompliant (false)]
