/*
 * Stand-in for System.IO.Ports.SerialPort, built into the exe only off Windows, where it wins over
 * System.dll's (warning CS0436): Mono's own never raises DataReceived on Linux and cannot open a
 * pty. It holds only the members that ruSingleSer2Network calls. Open opens the port name as a
 * path, such as one end of a socat pty pair; the line settings are left to that device. A reading
 * thread keeps the bytes that arrive and raises DataReceived each time.
 */
namespace System.IO.Ports
{
    using System.Collections.Generic;
    using System.Threading;

    public class SerialPort
    {
        private readonly string portName;
        private readonly List<byte> received = new List<byte> ();
        private FileStream stream;
        private volatile bool open;

        public SerialPort (string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            this.portName = portName;
        }

        public event SerialDataReceivedEventHandler DataReceived;

        public void Open ()
        {
            stream = new FileStream (portName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            open = true;
            new Thread (ReadingLoop) { IsBackground = true }.Start ();
        }

        private void ReadingLoop ()
        {
            byte [] buffer = new byte [4096];
            try
            {
                int count;
                while (open && (count = stream.Read (buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                    {
                        for (int i = 0; i < count; i++) received.Add (buffer [i]);
                        Monitor.PulseAll (received);
                    }
                    // The real event arguments cannot be built outside System.dll; the handler
                    // does not read them.
                    if (open) DataReceived?.Invoke (this, null);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void DiscardInBuffer ()
        {
            lock (received) received.Clear ();
        }

        public int Read (byte [] buffer, int offset, int count)
        {
            lock (received)
            {
                while (received.Count == 0) Monitor.Wait (received);
                int taken = Math.Min (count, received.Count);
                received.CopyTo (0, buffer, offset, taken);
                received.RemoveRange (0, taken);
                return taken;
            }
        }

        public void Write (byte [] buffer, int offset, int count)
        {
            stream.Write (buffer, offset, count);
            stream.Flush ();
        }

        public void Close ()
        {
            open = false;
            stream?.Dispose ();
        }
    }
}
