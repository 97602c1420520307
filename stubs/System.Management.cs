/*
 * Stand-in for WMI (System.Management), which Mono does not implement; built only off Windows.
 * It holds only the members that ServiceMSer2Ofd and UsbSerialPort call. Its devices are the lines
 * of the plain text file named by the environment variable WMI_DEVICES_FILE, one PnP entity Name a
 * line, such as "Fiscal OFD (/dev/pts/3)"; no variable or no file means no devices. A searcher
 * yields one object a line, whatever its query. An event watcher, once started, reads its file
 * again every WithinInterval and raises EventArrived, for __InstanceCreationEvent when a line has
 * appeared and for __InstanceDeletionEvent when one has gone.
 */
namespace System.Management
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope (string path)
        {
        }

        public ConnectionOptions Options { get; } = new ConnectionOptions ();
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class ManagementBaseObject
    {
        private readonly string name;

        internal ManagementBaseObject (string name)
        {
            this.name = name;
        }

        public object this [string propertyName] => propertyName == "Name" ? name : null;

        internal static List<string> ReadDevices (string file)
        {
            return File.Exists (file) ? File.ReadAllLines (file).Where (l => l.Trim ().Length > 0).ToList () : new List<string> ();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher (string scope, string queryString)
        {
        }

        public List<ManagementBaseObject> Get ()
        {
            string file = Environment.GetEnvironmentVariable ("WMI_DEVICES_FILE");
            return ManagementBaseObject.ReadDevices (file).Select (l => new ManagementBaseObject (l)).ToList ();
        }

        public void Dispose ()
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler (object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery query;
        private volatile bool running;

        public ManagementEventWatcher (ManagementScope scope, WqlEventQuery query)
        {
            this.query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start ()
        {
            // The file is the one named when the watcher starts.
            string file = Environment.GetEnvironmentVariable ("WMI_DEVICES_FILE");
            List<string> known = ManagementBaseObject.ReadDevices (file);
            running = true;
            new Thread (() =>
            {
                while (running)
                {
                    Thread.Sleep (query.WithinInterval);
                    List<string> now = ManagementBaseObject.ReadDevices (file);
                    bool changed = query.EventClassName == "__InstanceCreationEvent" ? now.Except (known).Any () : known.Except (now).Any ();
                    known = now;
                    if (running && changed)
                    {
                        EventArrived?.Invoke (this, new EventArrivedEventArgs ());
                    }
                }
            }) { IsBackground = true }.Start ();
        }

        public void Stop ()
        {
            running = false;
        }
    }
}
