using System;
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle ("MSer2Ofd")]
[assembly: AssemblyProduct ("MSer2Ofd")]

[assembly: ComVisible (false)]
[assembly: CLSCompliant (false)]
