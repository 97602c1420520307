/*
 * Keeps one TCP client connection per object. TryConnect sets the object's log name from the
 * address and port and connects. TryReadingData starts a background thread that queues every chunk
 * received and then calls the handler set with SetEventHandlerNewTcpDataRx, with the object given
 * there; GetReceivedBytes takes the chunks in arrival order. Disconnect ends the thread and closes
 * the connection.
 */
namespace TcpConnection_Lib
{
    using System;
    using System.Collections.Concurrent;
    using System.Net.Sockets;
    using System.Threading;

    using MSer2Ofd;

    public class TcpConnection : LoggableObj
    {
        private TcpClient _tcpClient = null;
        private NetworkStream _stream = null;
        private Thread readingThread;
        private readonly ConcurrentQueue<byte []> _receivedDataQueueBytes = new ConcurrentQueue<byte []> ();
        private volatile Boolean _threadRunningFlag = false;
        private Action<object> _handlerNewTcpDataRx;
        private object _handlerSender;

        public Boolean TryConnect (String ipAddress, Int32 port)
        {
            this.SetObjectNam4Log (String.Format ("{0:15}:{1:0}", ipAddress, port));
            try
            {
                _tcpClient = new TcpClient ();
                _tcpClient.Connect (ipAddress, port);
                _stream = _tcpClient.GetStream ();
                return _tcpClient.Connected;
            }
            catch (SocketException e)
            {
                // A refused or unreachable endpoint returns false instead of throwing.
                LogError ("Connect failed : " + e.Message);
                return false;
            }
        }

        public void SetEventHandlerNewTcpDataRx (Action<object> handler, object sender)
        {
            _handlerNewTcpDataRx = handler;
            _handlerSender = sender;
        }

        public void TryReadingData ()
        {
            _threadRunningFlag = true;
            readingThread = new Thread (ReadingLoop) { IsBackground = true };
            readingThread.Start ();
        }

        private void ReadingLoop ()
        {
            byte [] buffer = new byte [17 * 1024];
            try
            {
                Int32 nbBytes;
                // A read of 0 bytes means the remote end closed the connection.
                while (_threadRunningFlag && (nbBytes = _stream.Read (buffer, 0, buffer.Length)) > 0)
                {
                    byte [] chunk = new byte [nbBytes];
                    Array.Copy (buffer, chunk, nbBytes);
                    _receivedDataQueueBytes.Enqueue (chunk);
                    _handlerNewTcpDataRx?.Invoke (_handlerSender);
                }
            }
            catch (Exception e)
            {
                if (_threadRunningFlag) LogError ("Reading failed : " + e.Message);
            }
            _threadRunningFlag = false;
        }

        public byte [] GetReceivedBytes ()
        {
            byte [] chunk;
            return _receivedDataQueueBytes.TryDequeue (out chunk) ? chunk : new byte [0];
        }

        public Boolean TrySend (byte [] bytes)
        {
            try
            {
                _stream.Write (bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception e)
            {
                LogError ("Send failed : " + e.Message);
                return false;
            }
        }

        public void Disconnect ()
        {
            _threadRunningFlag = false;
            // Closing the client also ends a read that the thread is blocked in.
            _tcpClient?.Close ();
            readingThread?.Join (1000);
        }
    }
}
