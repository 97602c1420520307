/*
 * Test helpers: a socat pty pair, one end for the bridge to open as its serial port and the other
 * written by the test as the OFD device, which frames commands with a checksum over every byte
 * before it; and a listener on 127.0.0.1 that plays the server.
 */
[assembly: Xunit.CollectionBehavior (DisableTestParallelization = true)]

namespace MSer2Ofd.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// Reply frame as decoded by ReadReply: Error is the 16-bit little-endian value after the
    /// command byte, and Payload the bytes between it and the checksum.
    /// </summary>
    class Reply
    {
        public byte Counter, Context, Command;
        public int Error;
        public byte [] Payload;
    }

    /// <summary>
    /// Device end of the pty pair; the other end, PortName, is what the bridge or the service opens
    /// as its serial port.
    /// </summary>
    sealed class Device : IDisposable
    {
        public readonly string PortName;
        private readonly Process socat;
        private readonly FileStream stream;
        private readonly BlockingCollection<byte> received = new BlockingCollection<byte> ();

        public Device ()
        {
            // Each device gets its own temporary directory, so its link names never clash with
            // another instance's.
            string dir = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"));
            Directory.CreateDirectory (dir);
            PortName = Path.Combine (dir, "ofd");
            string devicePath = Path.Combine (dir, "device");
            // socat links two raw ptys with echo off, so bytes written to one end come out
            // unchanged at the other and are not echoed back.
            socat = Process.Start (new ProcessStartInfo ("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={devicePath}") { UseShellExecute = false });
            // The links appear asynchronously; this waits up to 50 × 100 ms = 5 s for both before
            // opening the device end.
            for (int i = 0; i < 50 && !(File.Exists (PortName) && File.Exists (devicePath)); i++) Thread.Sleep (100);
            stream = new FileStream (devicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            // A reader thread moves every byte into received, so ReadReply can wait for each byte
            // with a timeout instead of blocking on the pty.
            new Thread (() =>
            {
                byte [] buffer = new byte [4096];
                int count;
                try
                {
                    while ((count = stream.Read (buffer, 0, buffer.Length)) > 0)
                        for (int i = 0; i < count; i++) received.Add (buffer [i]);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start ();
        }

        public static byte [] Frame (byte counter, byte context, byte command, params byte [] payload)
        {
            // The length counts the whole frame: 3 start bytes, 2 length bytes, counter, context,
            // command and checksum make the 9 added to the payload.
            int length = payload.Length + 9;
            List<byte> frame = new List<byte> { 0x88, 0x88, 0x89, (byte)length, (byte)(length >> 8), counter, context, command };
            frame.AddRange (payload);
            int sum = frame.Sum (b => b);
            // XOR of the sum's high part into it, low byte kept: for Frame (1, 2, 0x61) the sum is
            // 518 = 0x206, and 0x206 ^ 0x02 gives 0x04.
            frame.Add ((byte)((sum >> 8) ^ sum));
            return frame.ToArray ();
        }

        /// <summary>
        /// 16-bit little-endian length, then ASCII text: "hello" gives 5, 0 and the five letters.
        /// </summary>
        public static byte [] Str (string s) => new [] { (byte)s.Length, (byte)(s.Length >> 8) }.Concat (Encoding.ASCII.GetBytes (s)).ToArray ();

        public void Send (byte [] frame)
        {
            stream.Write (frame, 0, frame.Length);
            stream.Flush ();
        }

        public Reply Command (byte counter, byte context, byte command, params byte [] payload)
        {
            Send (Frame (counter, context, command, payload));
            return ReadReply ();
        }

        public Reply ReadReply ()
        {
            List<byte> frame = new List<byte> ();
            // The first 5 bytes are read before the length field is looked at; reading then goes
            // on up to the total length those bytes declare.
            for (int i = 0; i < 5 || i < frame [3] + frame [4] * 256; i++)
            {
                byte b;
                // Each byte may take up to 10 s, so a silent bridge fails the test instead of
                // hanging it.
                Assert.True (received.TryTake (out b, 10000), "no reply from the bridge");
                frame.Add (b);
            }
            Assert.Equal (new byte [] { 0x88, 0x88, 0x89 }, frame.Take (3));
            int sum = frame.Take (frame.Count - 1).Sum (b => b);
            Assert.Equal ((byte)((sum >> 8) ^ sum), frame.Last ());
            // Bytes 8 and 9 are the error, little-endian; the payload is what lies between them
            // and the checksum.
            return new Reply { Counter = frame [5], Context = frame [6], Command = frame [7], Error = frame [8] + frame [9] * 256, Payload = frame.Skip (10).Take (frame.Count - 11).ToArray () };
        }

        public void Dispose ()
        {
            stream.Dispose ();
            // Killing socat ends the pty pair.
            socat.Kill ();
        }
    }

    sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port; Port reads the one chosen once Start
        /// has run.
        /// </summary>
        public readonly TcpListener Listener = new TcpListener (IPAddress.Loopback, 0);
        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

        public Server ()
        {
            Listener.Start ();
        }

        /// <summary>
        /// Starts and stops a listener and returns its port, which then has no listener, so a
        /// connection there is refused.
        /// </summary>
        public static int ClosedPort ()
        {
            using (Server server = new Server ()) return server.Port;
        }

        public NetworkStream Accept ()
        {
            Task<TcpClient> accept = Listener.AcceptTcpClientAsync ();
            // Waits up to 10 s for a connection; the 10 s receive timeout keeps later reads from
            // hanging.
            Assert.True (accept.Wait (10000), "no connection reached the server");
            accept.Result.ReceiveTimeout = 10000;
            return accept.Result.GetStream ();
        }

        /// <summary>
        /// Loops because one Read may return fewer bytes than asked; it stops early at end of
        /// stream and returns only what arrived.
        /// </summary>
        public static byte [] Read (NetworkStream stream, int count)
        {
            byte [] buffer = new byte [count];
            int done = 0, n;
            while (done < count && (n = stream.Read (buffer, done, count - done)) > 0) done += n;
            return buffer.Take (done).ToArray ();
        }

        public void Dispose ()
        {
            Listener.Stop ();
        }
    }
}
