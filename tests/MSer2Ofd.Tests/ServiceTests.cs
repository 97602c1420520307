/*
 * Runs the service against a device list file and checks which serial ports it attaches, how it
 * follows plugging and unplugging, and what it writes to the shared mapped file; the last test
 * drives TcpConnection on its own. DevicesFile sets WMI_DEVICES_FILE for the whole process and the
 * mapped file has a fixed name, so these tests rely on the assembly-wide setting in Device.cs that
 * runs tests one at a time.
 */
namespace MSer2Ofd.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using TcpConnection_Lib;
    using Xunit;

    public class ServiceTests
    {
        /// <summary>
        /// Exposes the protected start and stop, and reads the private port dictionary by
        /// reflection; its keys are the attached port names.
        /// </summary>
        private sealed class TestedService : ServiceMSer2Ofd
        {
            public void Start () => OnStart (new string [0]);
            public void Stop () => OnStop ();

            public string [] Ports => ((Dictionary<string, ruSingleSer2Network>)typeof (ServiceMSer2Ofd)
                .GetField ("ruSerialPortList", BindingFlags.Instance | BindingFlags.NonPublic).GetValue (this)).Keys.ToArray ();
        }

        private static string DevicesFile (params string [] names)
        {
            // Each call writes a new temp file and points the variable at it; the watcher keeps
            // whichever file was named when it started.
            string file = Path.GetTempFileName ();
            File.WriteAllLines (file, names);
            Environment.SetEnvironmentVariable ("WMI_DEVICES_FILE", file);
            return file;
        }

        private static void WaitFor (Func<bool> condition)
        {
            // Polls up to 100 × 100 ms = 10 s, then asserts once more, so a timeout fails the
            // test.
            for (int i = 0; i < 100 && !condition (); i++) Thread.Sleep (100);
            Assert.True (condition ());
        }

        [Fact]
        public void Start_AttachesOnlyOfdPorts ()
        {
            // Only the name with OFD in it is attached, under the path in its parentheses, and
            // stopping detaches every port.
            DevicesFile ("Fiscal OFD (/tmp/ofd-a)", "USB Serial Port (/tmp/other-b)");
            TestedService service = new TestedService ();
            service.Start ();
            Assert.Equal (new [] { "/tmp/ofd-a" }, service.Ports);
            service.Stop ();
            Assert.Empty (service.Ports);
        }

        [Fact]
        public void PlugAndUnplug_AttachAndDetachPorts ()
        {
            string file = DevicesFile ("Fiscal OFD (/tmp/ofd-a)");
            TestedService service = new TestedService ();
            service.Start ();
            // Appending a line is seen as a plug, and rewriting the file without ofd-a as an
            // unplug.
            File.AppendAllLines (file, new [] { "Fiscal OFD (/tmp/ofd-c)" });
            WaitFor (() => service.Ports.Contains ("/tmp/ofd-c"));
            File.WriteAllLines (file, new [] { "Fiscal OFD (/tmp/ofd-c)" });
            WaitFor (() => !service.Ports.Contains ("/tmp/ofd-a"));
            service.Stop ();
        }

        [Fact]
        public void MappedFile_ListsOpenConnections ()
        {
            using (Device device = new Device ())
            using (Server server = new Server ())
            {
                DevicesFile ("Fiscal OFD (" + device.PortName + ")");
                TestedService service = new TestedService ();
                service.Start ();
                // Each open connection adds one port|address:port entry ending in a comma.
                string entry = device.PortName + "|127.0.0.1:" + server.Port + ",";
                byte [] connect = Device.Str ("127.0.0.1").Concat (new [] { (byte)server.Port, (byte)(server.Port >> 8) }).ToArray ();
                Func<string> read = () =>
                {
                    MappedFileIPC ipc = new MappedFileIPC ();
                    ipc.MappedFileOpenForRead ("MSer2Ofd_mappedfile");
                    ipc.MappedFileReadString (out string message);
                    return message;
                };

                Assert.Equal (0, device.Command (1, 1, 0x60, connect).Error);
                Assert.Equal (entry, read ());
                // Context 2 opens a second connection on the same port, so the entry appears
                // twice; closing both contexts empties the text.
                Assert.Equal (0, device.Command (2, 2, 0x60, connect).Error);
                Assert.Equal (entry + entry, read ());
                device.Command (3, 1, 0x63);
                device.Command (4, 2, 0x63);
                Assert.Equal (string.Empty, read ());
                service.Stop ();
            }
        }

        [Fact]
        public void TcpConnection_ConnectsSendsReceivesAndDisconnects ()
        {
            using (Server server = new Server ())
            {
                TcpConnection connection = new TcpConnection ();
                Assert.True (connection.TryConnect ("127.0.0.1", server.Port));
                NetworkStream peer = server.Accept ();
                object handedTo = null;
                ManualResetEvent arrived = new ManualResetEvent (false);
                // The handler gets the object passed here, the server, not the connection.
                connection.SetEventHandlerNewTcpDataRx (o => { handedTo = o; arrived.Set (); }, server);
                connection.TryReadingData ();

                Assert.True (connection.TrySend (new byte [] { 1, 2 }));
                Assert.Equal (new byte [] { 1, 2 }, Server.Read (peer, 2));
                peer.Write (new byte [] { 3, 4, 5 }, 0, 3);
                Assert.True (arrived.WaitOne (10000));
                Assert.Same (server, handedTo);
                Assert.Equal (new byte [] { 3, 4, 5 }, connection.GetReceivedBytes ());
                // The one chunk is taken; an empty queue then gives an empty array, not null.
                Assert.Empty (connection.GetReceivedBytes ());

                connection.Disconnect ();
                // Disconnect closes the socket, so the server reads end of stream; a port with no
                // listener makes TryConnect return false.
                Assert.Equal (0, peer.Read (new byte [1], 0, 1));
                Assert.False (new TcpConnection ().TryConnect ("127.0.0.1", Server.ClosedPort ()));
            }
        }
    }
}
