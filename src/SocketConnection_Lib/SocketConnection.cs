/*
 * Opens one client socket per object to a given address and port and records whether it connected.
 * Before connecting, the object's log name is set from the address and port. A call on an object
 * that already holds a socket or a connection returns false without connecting again.
 */
namespace SocketConnection_Lib
{
    using System;
    using System.Collections.Concurrent;
    using System.Net.Sockets;
    using System.Threading;

    using MSer2Ofd;

    public class SocketConnection : LoggableObj, IDisposable
    {
        private readonly object _syncRoot = new object ();
        private Socket _socketClient = null;
        private SocketOptionLevel _socketOption;
        private Thread readingThread;
        private readonly ConcurrentQueue<byte []> _receivedDataQueueBytes = new ConcurrentQueue<byte []> ();
        public Boolean SocketIsConnected { get; private set; } = false;
        private volatile Boolean _threadRunningFlag = false;

        public Boolean TrySocketConnect (String ipAddress, Int32 port, AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            this.SetObjectNam4Log (String.Format ("{0:15}:{1:0}", ipAddress, port));
            // The lock makes the check for an existing socket and the creation of a new one a
            // single step, so two threads cannot both create a socket here.
            lock (this._syncRoot)
            {
                try
                {
                    if (SocketIsConnected || _socketClient != null)
                    {
                        return false;
                    }
                    _socketClient = new Socket (addressFamily, socketType, protocolType);
                    _socketClient.Connect (ipAddress, port);
                    // The value stored in SocketIsConnected is the same one returned to the
                    // caller.
                    return SocketIsConnected = _socketClient.Connected;
                }
                catch (SocketException)
                {
                    // A failed connect, such as a refused or unreachable endpoint, closes and drops
                    // the socket and returns false instead of throwing; any other exception is
                    // thrown again.
                    _socketClient?.Close ();
                    _socketClient = null;
                    return false;
                }
                catch (Exception ae)
                {
                    throw ae;
                }
            }
        }

        public void Dispose ()
        {
            _socketClient?.Close ();
        }
    }
}
