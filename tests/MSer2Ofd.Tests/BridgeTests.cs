/*
 * Drives the serial-to-network bridge end to end: each test writes command frames into a pty as
 * the device, reads the bridge's reply frames, and checks what a loopback server sees. xUnit
 * builds a new instance per test, so every test gets its own pty pair, listener and bridge, and
 * Dispose tears them down. Commands 0x60 to 0x63 act on the connection of the frame's context
 * byte, 0x70 to 0x77 form a second command set tested on context 5, and 0xFF answers with the
 * program's name and version.
 */
namespace MSer2Ofd.Tests
{
    using System;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Xunit;

    public class BridgeTests : IDisposable
    {
        private readonly Device device = new Device ();
        private readonly Server server = new Server ();
        private readonly ruSingleSer2Network bridge = new ruSingleSer2Network ();

        public BridgeTests ()
        {
            // The bridge opens the PortName end of the pty pair as its serial port, and its
            // replies come back on the device's end.
            bridge.StartSerialChannel (device.PortName);
        }

        public void Dispose ()
        {
            // The bridge is stopped first, while its port still exists.
            bridge.StopSerialChannel ();
            device.Dispose ();
            server.Dispose ();
        }

        /// <summary>
        /// Two-byte little-endian port as the 0x60 payload takes it: 50000 (0xC350) gives { 0x50,
        /// 0xC3 }.
        /// </summary>
        private static byte [] Port (int port) => new [] { (byte)port, (byte)(port >> 8) };

        /// <summary>
        /// Connects the given context to the listener with command 0x60 and returns the server side
        /// of the new connection, so later commands on that context have a peer to check.
        /// </summary>
        private NetworkStream Connect (byte context)
        {
            Reply reply = device.Command (1, context, 0x60, Device.Str ("127.0.0.1").Concat (Port (server.Port)).ToArray ());
            Assert.Equal (0, reply.Error);
            return server.Accept ();
        }

        [Fact]
        public void Info_AnswersNameAndInformationalVersion ()
        {
            // The reply must echo counter 7, context 3 and command 0xFF with error 0, and carry
            // the name and the assembly's informational version as two length-prefixed strings.
            Reply reply = device.Command (7, 3, 0xFF, Device.Str ("hello").Concat (Device.Str ("fw1")).ToArray ());
            string version = typeof (ruSingleSer2Network).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute> ().InformationalVersion;
            Assert.Equal (new object [] { (byte)7, (byte)3, (byte)0xFF, 0 }, new object [] { reply.Counter, reply.Context, reply.Command, reply.Error });
            Assert.Equal (Device.Str ("MSer2Ofd").Concat (Device.Str (version)), reply.Payload);
        }

        [Fact]
        public void Connect_AnswersAddressOrRefusal ()
        {
            // A reached server gives error 0 and the address string echoed as the payload; the
            // accept takes the pending connection.
            Reply reply = device.Command (1, 1, 0x60, Device.Str ("127.0.0.1").Concat (Port (server.Port)).ToArray ());
            Assert.Equal (0, reply.Error);
            Assert.Equal (Device.Str ("127.0.0.1"), reply.Payload);
            server.Accept ();

            // A port with no listener answers error 2097 in a normal reply frame.
            Assert.Equal (2097, device.Command (2, 2, 0x60, Device.Str ("127.0.0.1").Concat (Port (Server.ClosedPort ())).ToArray ()).Error);
        }

        [Fact]
        public void Send_ReachesServerOnlyOnConnectedContext ()
        {
            NetworkStream peer = Connect (1);
            // The 0x61 payload is a 16-bit little-endian length (3) and the bytes; the reply
            // echoes the count sent.
            Reply reply = device.Command (2, 1, 0x61, 3, 0, 0x10, 0x20, 0x30);
            Assert.Equal (0, reply.Error);
            Assert.Equal (new byte [] { 3, 0 }, reply.Payload);
            Assert.Equal (new byte [] { 0x10, 0x20, 0x30 }, Server.Read (peer, 3));

            // Context 2 has no connection, so the send is refused with error 1.
            Assert.Equal (1, device.Command (3, 2, 0x61, 1, 0, 0x40).Error);
        }

        [Fact]
        public void Read_ReturnsServerBytesOrEmptyAfterTimeout ()
        {
            NetworkStream peer = Connect (1);
            // Command 0x62 takes two 16-bit fields, 1024 and 200 here; with nothing sent by the
            // server the reply is a zero length and no data.
            Reply empty = device.Command (2, 1, 0x62, 0, 4, 200, 0);
            Assert.Equal (0, empty.Error);
            Assert.Equal (new byte [] { 0, 0 }, empty.Payload);

            peer.Write (new byte [] { 1, 2, 3, 4 }, 0, 4);
            // The second field 0x03E8 is 1000; the four bytes the server wrote come back after
            // their 16-bit length.
            Reply reply = device.Command (3, 1, 0x62, 0, 4, 0xE8, 3);
            Assert.Equal (0, reply.Error);
            Assert.Equal (new byte [] { 4, 0, 1, 2, 3, 4 }, reply.Payload);
        }

        [Fact]
        public void Disconnect_ClosesServerConnection ()
        {
            NetworkStream peer = Connect (1);
            Assert.Equal (0, device.Command (2, 1, 0x63).Error);
            // A read of 0 bytes on the server side shows the bridge closed the connection.
            Assert.Equal (0, peer.Read (new byte [1], 0, 1));
        }

        [Fact]
        public void RepeatedFrameGetsStoredReplyAndBadChecksumNone ()
        {
            NetworkStream peer = Connect (1);
            // The same frame is sent twice with counter 2: the second reply must match the first,
            // and 0x55 must reach the server only once.
            byte [] send = Device.Frame (2, 1, 0x61, 1, 0, 0x55);
            device.Send (send);
            Reply first = device.ReadReply ();
            device.Send (send);
            Reply again = device.ReadReply ();
            Assert.Equal (new object [] { first.Counter, first.Error, first.Payload }, new object [] { again.Counter, again.Error, again.Payload });

            byte [] bad = Device.Frame (3, 1, 0x61, 1, 0, 0x77);
            // With a wrong checksum the frame gets no reply, so the next reply read belongs to
            // counter 4, and 0x77 never reaches the server.
            bad [bad.Length - 1] ^= 0xFF;
            device.Send (bad);
            Assert.Equal (4, device.Command (4, 1, 0x61, 1, 0, 0x66).Counter);
            Assert.Equal (new byte [] { 0x55, 0x66 }, Server.Read (peer, 2));
        }

        [Fact]
        public void CuSet_RunsSocketCommandsAgainstServer ()
        {
            // 0x70 answers a 32-bit value, 1 here, which the later commands pass back as their
            // first field.
            Assert.Equal (new byte [] { 1, 0, 0, 0 }, device.Command (1, 5, 0x70).Payload);

            Reply host = device.Command (2, 5, 0x71, Device.Str ("localhost"));
            Assert.Equal (0, host.Error);
            // Bytes 14 to 17 of the answer hold the resolved IPv4 address; an empty payload gives
            // error 1, and a name that does not resolve or an IPv6 literal gives 2097.
            Assert.Equal (new byte [] { 127, 0, 0, 1 }, host.Payload.Skip (14).Take (4));
            Assert.Equal (1, device.Command (2, 5, 0x71).Error);
            Assert.Equal (2097, device.Command (2, 5, 0x71, Device.Str ("no-such-host.invalid")).Error);
            Assert.Equal (2097, device.Command (2, 5, 0x71, Device.Str ("::1")).Error);

            Func<int, byte []> connect = port => BitConverter.GetBytes (1).Concat (BitConverter.GetBytes ((short)16)).Concat (new [] { (byte)(port >> 8), (byte)port, (byte)127, (byte)0, (byte)0, (byte)1 })
                .Concat (BitConverter.GetBytes (100L)).Concat (BitConverter.GetBytes (1000)).ToArray ();
            Assert.Equal (2097, device.Command (3, 5, 0x72, connect (Server.ClosedPort ())).Error);
            Assert.Equal (0, device.Command (3, 5, 0x72, connect (server.Port)).Error);
            NetworkStream first = server.Accept ();

            // Set-option payload of 32-bit fields, with a 16-bit length 4 before the 32-bit option
            // value; a two-byte payload is refused with error 1.
            byte [] keepAlive = BitConverter.GetBytes (1).Concat (BitConverter.GetBytes (0xFFFF)).Concat (BitConverter.GetBytes ((int)SocketOptionName.KeepAlive))
                .Concat (BitConverter.GetBytes ((short)4)).Concat (BitConverter.GetBytes (1)).ToArray ();
            Assert.Equal (0, device.Command (4, 5, 0x73, keepAlive).Error);
            Assert.Equal (1, device.Command (4, 5, 0x73, 1, 0).Error);

            // The send arrives on a second accepted connection, so it is read from peer rather
            // than from first; the reply is the 32-bit count 2.
            Reply sent = device.Command (5, 5, 0x74, BitConverter.GetBytes (1).Concat (new byte [] { 2, 0, 0x41, 0x42 }).ToArray ());
            Assert.Equal (new byte [] { 2, 0, 0, 0 }, sent.Payload);
            NetworkStream peer = server.Accept ();
            Assert.Equal (Encoding.ASCII.GetBytes ("AB"), Server.Read (peer, 2));

            peer.Write (new byte [] { 7, 8, 9 }, 0, 3);
            // The pause lets the bytes reach the bridge before 0x75 asks for up to 16 of them.
            Thread.Sleep (300);
            Assert.Equal (new byte [] { 3, 0, 7, 8, 9 }, device.Command (6, 5, 0x75, 1, 0, 16, 0, 0, 0).Payload);

            // 0x76 closes both connections, seen as a 0-byte read on each; 0x77 still answers 0
            // afterwards.
            Assert.Equal (0, device.Command (7, 5, 0x76).Error);
            Assert.Equal (0, peer.Read (new byte [1], 0, 1));
            Assert.Equal (0, first.Read (new byte [1], 0, 1));
            Assert.Equal (0, device.Command (8, 5, 0x77).Error);
        }

        [Fact]
        public void CuCommandsBeforeSocket_AnswerWithError ()
        {
            // Without an earlier 0x70, send, receive and close answer errors 2098, 2099 and 2100.
            Assert.Equal (2098, device.Command (1, 5, 0x74, 1, 0, 0, 0, 1, 0, 0x41).Error);
            Assert.Equal (2099, device.Command (2, 5, 0x75, 1, 0, 16, 0, 0, 0).Error);
            Assert.Equal (2100, device.Command (3, 5, 0x76).Error);
        }
    }
}
