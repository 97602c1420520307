/*
 * Runs the service under the Windows service controller or, when started from a console
 * (Environment.UserInteractive), by hand. In console mode RunInteractive prints the informational
 * version and calls each service's protected OnStart through reflection. It then waits for a key
 * press and calls OnStop the same way. This takes the service through start and stop without
 * installing it.
 */
namespace MSer2Ofd
{
    using System;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Threading;

    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main (string [] args)
        {
            ServiceBase [] ServicesToRun = new ServiceBase []
            {
                new ServiceMSer2Ofd ()
            };
            if (Environment.UserInteractive)
            {
                RunInteractive (ServicesToRun);
            }
            else
            {
                ServiceBase.Run (ServicesToRun);
            }
        }

        static void RunInteractive (ServiceBase [] servicesToRun)
        {
            Console.WriteLine ("Services running in interactive mode.");
            Console.WriteLine ();

            // OnStart is protected in ServiceBase, so reflection needs NonPublic. Invoking the
            // base MethodInfo still runs the service's override.
            MethodInfo onStartMethod = typeof (ServiceBase).GetMethod ("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);

            // The value printed as the version is the assembly's informational version attribute.
            var attribute = Assembly.GetExecutingAssembly ().GetCustomAttribute<AssemblyInformationalVersionAttribute> ();
            string version = attribute.InformationalVersion;
            foreach (ServiceBase service in servicesToRun)
            {
                Console.WriteLine ("Starting {0}... V {1}", service.ServiceName, version);
                // OnStart receives an empty argument array, which means no start parameters.
                onStartMethod.Invoke (service, new object [] { new string [] { } });
                Console.WriteLine ("Started");
            }

            Console.WriteLine ();
            Console.WriteLine ();
            Console.WriteLine ("Press any key to stop the services and end the process...");
            Console.ReadKey ();
            Console.WriteLine ();

            MethodInfo onStopMethod = typeof (ServiceBase).GetMethod ("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write ("Stopping {0}...", service.ServiceName);
                // OnStop takes no parameters, so null is passed as its argument list.
                onStopMethod.Invoke (service, null);
                Console.WriteLine ("Stopped");
            }

            Console.WriteLine ("All services stopped.");
            // Pauses one second before returning from Main.
            Thread.Sleep (1000);
        }
    }
}
