/*
 * Bridges a serial-attached device to TCP networking. Bytes from the serial port are assembled
 * into protocol packets, queued, and each one is handed to a worker thread that dispatches on the
 * packet's command byte. Commands 96–99 manage context-keyed TCP connections, each with its own
 * decoder fed by receive events, while commands 112–119 drive a single shared Socket and one
 * recorded endpoint. Every handler answers through respSend, which serializes serial writes under
 * a static mutex and caches the last response per context so that a repeated command with the same
 * digest is answered from the cache. StartSerialChannel must run before packets can arrive, and
 * StopSerialChannel detaches the port and drops every TCP connection.
 */
namespace MSer2Ofd
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Linq;
    using System.Net.Sockets;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Collections;


    /// <summary>
    /// Owns one serial port and all network state reached through it; every command handler runs on
    /// its own worker thread, so the shared lists and sockets can be touched by several threads at
    /// once.
    /// </summary>
    class ruSingleSer2Network : LoggableObj
    {
        /// <summary>
        /// Holds "?" until StartSerialChannel records the real port name.
        /// </summary>
        private string serportname;
        private SerialPort serport = null;
        /// <summary>
        /// Live TCP connections, at most one per context: cmdConnect drops an existing entry with
        /// the same context before adding a new one.
        /// </summary>
        private List<ruConnStruct> ruTcpConnList = new List<ruConnStruct>();
        public delegate void EventNotifierTcpConnectionChange(bool connect);
        /// <summary>
        /// Holds a single handler, because the setter assigns rather than adds; it is raised with
        /// true after each successful connect and with false for each connection removed.
        /// </summary>
        protected event EventNotifierTcpConnectionChange EvtOnConnectionChange;


        /// <summary>
        /// Packet still being assembled across successive DataReceived events; it is swapped for a
        /// fresh instance as soon as it completes.
        /// </summary>
        protected ProtPacket packetRx;
        /// <summary>
        /// FIFO queue between the serial receive event and the worker threads; every access is
        /// under lock(listRx).
        /// </summary>
        protected List<ProtPacket> listRx;
        /// <summary>
        /// Filled only by respSend and read only by HandlerNewPacketRx, with one entry per context
        /// that the newest response overwrites.
        /// </summary>
        Hashtable LastPacketsHashtable = new Hashtable(); //!< context->last response+cmd

        List<ruSocketStruct> ruSocketList = new List<ruSocketStruct>();
        /// <summary>
        /// Single endpoint record shared by the socket-style commands: cmdCuConnect writes the
        /// address and port here, and cmdCuSend later connects s_Socket to them.
        /// </summary>
        ruSocketStruct socketStruct = new ruSocketStruct();

        /// <summary>
        /// Static, so serial writes are serialized across every instance of this class and not only
        /// within one.
        /// </summary>
        private static Mutex mutexSendSerial = new Mutex();

        private delegate void EventHandler();
        public byte[] socketResponce;
        public byte[] newBytes;

        /// <summary>
        /// The only socket used by commands 112–119; cmdCuSocket replaces it, and send, receive,
        /// option and close all act on it.
        /// </summary>
        Socket s_Socket;
        IPEndPoint remoteEP;
        
        public ruSingleSer2Network()
        {
            serportname = "?";
            packetRx = new ProtPacket();
            listRx = new List<ProtPacket>();
        }

        /**
         * @fn  public void SetEventHandlerTcpConnectionChange(EventNotifierTcpConnectionChange evtMethod)
         * @brief   Sets event handler tcpEventConnectionChange
         * @param   evtMethod   The method type.
         */

        public void SetEventHandlerTcpConnectionChange(EventNotifierTcpConnectionChange evtMethod)
        {
            EvtOnConnectionChange = evtMethod;
        }

        /**
         * @fn  public List<ruConnStruct> GetConnectionsInfo
         * @brief   Gets a connections info
         * @return  The connections info.
         */

        public List<ruConnStruct> GetConnectionsInfo
        {
            get { return ruTcpConnList; }
        }

        /// <summary>
        /// Matches the ParameterizedThreadStart signature; the argument is ignored because the
        /// handler pulls its packet from listRx.
        /// </summary>
        private void threadHandlerNewPacketRx(object o)
        {
            HandlerNewPacketRx();
        }

        /// <summary>
        /// Opens the port and subscribes to its receive event, returning 0 whether or not this
        /// succeeded; a failure shows only in the log, and serport stays null if the constructor
        /// threw.
        /// </summary>
        public int StartSerialChannel(string serialportname)
        {
            SetObjectNam4Log(serialportname);
            serportname = serialportname;
       
            LogInfo("StartSerialChannel on " + serialportname);
            try
            {
                LogInfo("Creating serial obejct");
                // 38400 baud, no parity, 8 data bits, one stop bit; the device on the other end
                // must use the same framing.
                serport = new SerialPort(serialportname, 38400, Parity.None, 8, StopBits.One);
                serport.Open();
                // Waits half a second after opening and then discards whatever arrived, so stale
                // or startup bytes never reach the packet state machine.
                Thread.Sleep(500);
                serport.DiscardInBuffer();
                // Subscribing only after the discard means the first bytes parsed are the ones
                // that arrive after the buffer was cleared.
                serport.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
                LogInfo("Serial opened");
            }
            catch (Exception e)
            {
                LogInfo("StartSerial fail : " + e.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Tears down in a fixed order: unsubscribe and close the serial port first, then
        /// disconnect every TCP connection; each stage has its own catch so that a serial failure
        /// does not skip the network teardown.
        /// </summary>
        public void StopSerialChannel()
        {
            LogInfo("StopSerialChannel");
            try
            {
                // Removing a freshly built delegate works because delegate equality compares
                // target and method, so this matches the instance added in StartSerialChannel.
                serport.DataReceived -= new SerialDataReceivedEventHandler(port_DataReceived);
                LogInfo("Closing Serial");
                serport.Close();
            }
            catch (Exception e)
            {
                LogInfo("Exception " + e.ToString());
            }
            finally
            {
                LogInfo("Serial Closed");
            }
            try
            {
                LogInfo("Closing Network");
               
                // The default context of -1 makes NetDisconnect close and remove every connection
                // in the list.
                NetDisconnect();
            }
            catch (Exception e)
            {
                LogInfo("Exception " + e.ToString());
            
            }
            finally
            {
                LogInfo("Network Closed");
            }
        }

        /// <summary>
        /// Runs on the SerialPort event thread: it reads whatever is available, feeds it to the
        /// packet state machine, and when a packet completes it queues that packet and starts a
        /// worker thread, so slow command handlers never block serial reception.
        /// </summary>
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            LogInfo("port_DataReceived entering");
            byte[] rxbuff = new Byte[17*1024];
            int nbBytes;
            try
            {
                // Read returns only the bytes already available, up to 17 KB, so a packet can span
                // several events; packetRx keeps its partial state between them.
                nbBytes = serport.Read(rxbuff, 0, rxbuff.Count());
                LogInfo(String.Format("port_DataReceived {0:0} bytes",nbBytes));
                // RxMachine returns true only when the bytes fed so far complete a packet.
                if (packetRx.RxMachine(rxbuff, 0, nbBytes))
                {
                    lock (listRx)
                    {
                        listRx.Add(packetRx);// message queuing to avoid electrical noises problems
                    }
                    // A new instance is needed so that the queued packet is not modified by later
                    // bytes.
                    packetRx=new ProtPacket();
                    Thread workerThread = new Thread(new ParameterizedThreadStart(threadHandlerNewPacketRx));
                    workerThread.Start();     // process paquet in a seperate thread
                }
            }
            catch 
            {
                // Read or parse exceptions are logged and the event returns; packetRx is not reset
                // here.
                LogError("Fatal error reading from serial port");
            }
        
        }

        /// <summary>
        /// Takes the oldest queued packet and either replays the cached response for its context or
        /// runs the matching command handler.
        /// </summary>
        private void HandlerNewPacketRx()
        {
            ProtPacket rxPacket;
            lock (listRx)
            {
                // Each worker removes the head of the queue, which is not necessarily the packet
                // that started it, so packets are handled in arrival order as far as threads
                // allow.
                rxPacket=listRx[0];
                listRx.RemoveAt(0);
            }

            LogInfo(String.Format("Checking last response on ctx {0:X2}", rxPacket.context));
            lastResponse lastresp = LastPacketsHashtable[rxPacket.context] as lastResponse;
            // A command whose digest equals the one recorded for the context's last response
            // counts as a repeat: the stored bytes are sent again and the command is not executed
            // a second time.
            if ((lastresp != null) && (lastresp.md5Command == rxPacket.md5))
            {
                LogError(String.Format("Resend last response on ctx {0:X2}", rxPacket.context));
                LogPacketResp(lastresp.buffResponse);
                // The same static mutex as respSend, so a replayed answer cannot interleave with a
                // fresh one on the wire.
                mutexSendSerial.WaitOne();
                serport.Write(lastresp.buffResponse, 0, lastresp.buffResponse.Length);
                mutexSendSerial.ReleaseMutex();
            }
            else
            {
                // 96–99 and 255 are the context-keyed TCP commands and the info request, 112–119
                // are the socket-style commands, and any other code is dropped without a reply.
                switch (rxPacket.command)
                {
                    case 96:
                        cmdConnect(rxPacket);
                        break;

                    case 97:
                        cmdSendTcp(rxPacket);
                        break;

                    case 98:
                        cmdReadTcp(rxPacket);
                        break;

                    case 99:
                        cmdDisconnect(rxPacket);
                        break;

                    case 255:
                        cmdInfo(rxPacket);
                        break;

                    case 112:
                        cmdCuSocket(rxPacket);
                        break;

                    case 113:
                        cmdCuGetHostByName(rxPacket);
                        break;

                    case 114:
                        cmdCuConnect(rxPacket);
                        break;

                    case 115:
                        cmdCuSetSockOpt(rxPacket);
                        break;

                    case 116:
                        cmdCuSend(rxPacket);
                        break;

                    case 117:
                        cmdCuRecv(rxPacket);
                        break;

                    case 118:
                        cmdCuCloseSocket(rxPacket);
                        break;
                    case 119:
                        cmdCuInterfaceIsReady(rxPacket);
                        break;
					
                    	default:
                    		break;
                }
            }
        }

        /// <summary>
        /// Writes one log line per entry in ruTcpConnList, showing address, port and context.
        /// </summary>
        void LogConnections()
        {
            foreach (ruConnStruct cs in ruTcpConnList)
            {
                LogInfo(String.Format("*ACTIVECONN* {0,16}:{1} | CTX:{2:0}", cs.ipAddress, cs.ipPort, cs.context));
            }
        }

        /// <summary>
        /// Reads header fields at fixed offsets of a serialized response: byte 5 counter, 6
        /// context, 7 command, and 8–9 the error code low byte first (for example 0x31, 0x08 gives
        /// 0x0831 = 2097), followed by a full hex dump.
        /// </summary>
        protected void LogPacketResp(byte[] buff)
        {
            LogInfo(String.Format("TX ANSWER CMD {0:X2}h, context {1:X2}h, errorcode {2:0}, counter {3:X2}h", buff[7], buff[6], buff[8] + (buff[9] << 8), buff[5]));
            string debugString = "Sending buff : ";

            for (int i = 0; i < buff.Length; i++)
            {
                debugString += string.Format("{0:X2} ", buff[i]);
            }
            LogInfo(debugString);

        }
        
        /// <summary>
        /// Every handler replies through here; it serializes the response, records it as the
        /// context's last response together with the command digest, and writes it to the serial
        /// port, all under the send mutex.
        /// </summary>
        protected void respSend(ProtPacket packetResp)
        {
            
            try
            {
                mutexSendSerial.WaitOne();
                byte[] responseBuff = packetResp.SerializeResponse();
                LogPacketResp(responseBuff);
                // Save last response to avoid multiple cmds issues on same context
                lastResponse lastResp = new lastResponse();

                lastResp.buffResponse = responseBuff;
                lastResp.md5Command = packetResp.md5Command;

                // The Remove is needed because Hashtable.Add throws when the key already exists.
                LastPacketsHashtable.Remove(packetResp.context);
                LastPacketsHashtable.Add(packetResp.context, lastResp);
                
                serport.Write(responseBuff, 0, responseBuff.Length);
            }
            catch (Exception e)
            {
                // Serialization or write exceptions are logged only, so the device gets no answer
                // for that command.
                LogError(e.ToString());
            }
            finally
            {
                mutexSendSerial.ReleaseMutex();
            }
        }

        /// <summary>
        /// Opens a TCP connection for the packet's context. Parameters are read in order as a host
        /// string and then a 16-bit port. The reply carries 0 plus the resolved IP string on
        /// success, or 2097 on failure.
        /// </summary>
        protected void cmdConnect(ProtPacket packetCmd)
        {
            LogInfo("cmdConnect");
            int errorCode = 1;
            ProtPacket packetResp = new ProtPacket();
            ushort port;
            string ipaddressstr = String.Empty;
            string hostname;
            ruConnStruct ruTcpConn = new ruConnStruct();
            LogConnections();
            // Iterates over a snapshot, because NetDisconnect removes entries from ruTcpConnList.
            foreach (ruConnStruct cs in ruTcpConnList.ToList())
            {
                if (cs.context == packetCmd.context)
                {
                    LogError("Found context with same id, disconnect previous connection");
                    NetDisconnect(cs.context);
                }
            }

            try
            {
                LogInfo("Trying to get parameters");
                // A missing parameter throws into the outer catch, which reports 2097.
                if (!packetCmd.GetParamStr(out hostname)) throw new ArgumentException("No host name");
                if (!packetCmd.GetParamUshort16(out port)) throw new ArgumentException("No port");
                LogInfo("Connecting to : " + hostname + ":" + port);
                try
                {
                    // Uses the first address DNS returns, whatever its family.
                    ipaddressstr = Dns.GetHostEntry(hostname).AddressList[0].ToString();
                    LogInfo(">>IP " + ipaddressstr + ":" + port);
                }
                catch
                {
                    // If resolution fails, the host string is passed to TryConnect as given, which
                    // covers a literal IP address.
                    ipaddressstr = hostname;
                    LogInfo(">>IP " + ipaddressstr + ":" + port);
                }

                LogInfo("Try to connect");
                ruTcpConn.tcpconn = new TcpConnection_Lib.TcpConnection();
                
                ruTcpConn.ipAddress = ipaddressstr;
                ruTcpConn.ipPort = port;


				if (ruTcpConn.tcpconn.TryConnect(ipaddressstr,port))
                {
                    LogInfo(ipaddressstr + ":" + port + " Connected");
                    ruTcpConn.threadTcp = null;
                    ruTcpConn.context = packetCmd.context;
                    ruTcpConn.incomingDataDecoder = new DecoderFlat();
                    // The connection struct is registered as the event state, so
                    // EventHandlerNewTcpDataRx receives it as sender and knows which decoder to
                    // feed.
                    ruTcpConn.tcpconn.SetEventHandlerNewTcpDataRx(EventHandlerNewTcpDataRx, ruTcpConn);
                    // Starts the asynchronous reads only after the handler is set, so no received
                    // data arrives without a decoder.
                    ruTcpConn.tcpconn.TryReadingData();
                    // The connection enters the list only after a successful connect, so a failed
                    // attempt leaves no entry behind.
                    ruTcpConnList.Add(ruTcpConn);
                    if (EvtOnConnectionChange != null) EvtOnConnectionChange(true);
                    errorCode = 0;
                }
                else
                {
                    errorCode = 2097;
                }
            }
            catch (Exception ex)
            {
                errorCode = 2097;
                Console.WriteLine(ex.ToString());
            }
            packetResp.PrepareResponse(packetCmd, errorCode);

            if (errorCode == 0)
            {
                packetResp.SetParamString(ipaddressstr);
            }

            respSend(packetResp);
            // Pauses 200 ms after replying, which delays this worker thread and not the other
            // workers.
            Thread.Sleep(200);
        }

        /// <summary>
        /// Disconnects and removes the connections whose context matches, or all of them when
        /// context is -1. The result is the code from the last connection handled (0, or 2100 if
        /// its Disconnect threw), and it is 0 when nothing matched.
        /// </summary>
        protected int NetDisconnect(int context=-1)
        {
            LogInfo("NetDisconnect");
            int errorCode=0;
            for (int contextidx = 0; contextidx < ruTcpConnList.Count();contextidx++)
            {
                ruConnStruct ruTcpConn = ruTcpConnList[contextidx];
                if ((ruTcpConn.context == context)||(context==-1))
                {
                    try
                    {
                        LogInfo("Disconnecting");
                        ruTcpConn.tcpconn.Disconnect();
                        LogInfo( "... done");
                        errorCode = 0;
                    }
                    catch (Exception ex)
                    {
                        LogError("Error while disconnecting: " + ex.ToString());
                        errorCode=2100;
                    }
                    finally
                    {
                        LogInfo(String.Format("Removing connection from list ({0:0} connection now)",ruTcpConnList.Count()));
                        // Removal happens in finally, so an entry leaves the list even if
                        // Disconnect threw; the index is stepped back so the element that shifted
                        // into this slot is not skipped.
                        ruTcpConnList.RemoveAt(contextidx);
                        contextidx--;
                        // Raised once per removed connection, so closing all of them fires it once
                        // for each.
                        if (EvtOnConnectionChange != null) EvtOnConnectionChange(false);
                    }
                }
            }
            return errorCode;
        }

        /// <summary>
        /// Closes the packet's context connection and replies with NetDisconnect's code, logging
        /// how long the whole operation took.
        /// </summary>
        protected void cmdDisconnect(ProtPacket packetCmd)
        {
            LogInfo("cmdDisconnect");
            int errorCode=0;
            Stopwatch tm = new Stopwatch();
            tm.Start();
            ProtPacket packetResp = new ProtPacket();
            errorCode=NetDisconnect(packetCmd.context);
            LogInfo("Sending response code " + errorCode);
            
            packetResp.PrepareResponse(packetCmd, errorCode);
            respSend(packetResp);
            tm.Stop();
            LogInfo(String.Format("cmdDisconnect TIME : {0:0}ms", tm.ElapsedMilliseconds));
        }

        /// <summary>
        /// Return informational version of application.
        /// </summary>
        /// <returns>informational version</returns>
        private static string GetAssemblyInformationalVersion()
        {
            // Reads the attribute from the assembly that contains Program, so the version reported
            // is the application's own.
            AssemblyInformationalVersionAttribute objAssemblyInformationalVersionAttribute = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(typeof(Program).Assembly, typeof(AssemblyInformationalVersionAttribute));
            return objAssemblyInformationalVersionAttribute.InformationalVersion;
        }

        /// <summary>
        /// Handshake: logs the device's two strings and replies with code 0, the name "MSer2Ofd"
        /// and the informational version, as two string parameters.
        /// </summary>
        protected void cmdInfo(ProtPacket packetCmd)
        {
            LogInfo("cmdInfo");
            int errorCode = 0;
            string helloStr,fwRel;
            // The device's strings are read as a greeting first and a firmware release second; if
            // either is missing, the call's result is ignored and only the log shows it.
            packetCmd.GetParamStr(out helloStr);
            packetCmd.GetParamStr(out fwRel);
            LogInfo(String.Format("Device connected: {0} - FWREL:{1}",helloStr,fwRel));
                
            ProtPacket packetResp = new ProtPacket();
            LogInfo("Sending response code " + errorCode);
            packetResp.PrepareResponse(packetCmd, errorCode);
            packetResp.SetParamString("MSer2Ofd");
            packetResp.SetParamString(GetAssemblyInformationalVersion());
            respSend(packetResp);
            LogInfo(String.Format("My info : {0} - FWREL:{1}", "MSer2Ofd", GetAssemblyInformationalVersion()));
        }

        /// <summary>
        /// Sends the packet's buffer parameter over the context's TCP connection. The reply code is
        /// 0 with the sent length on success, 2098 if the send failed, or 1 if no connection
        /// matches or the packet has no buffer.
        /// </summary>
        protected void cmdSendTcp(ProtPacket packetCmd)
        {
            int errorCode = 1;
            LogInfo("cmdSendTcp");
            ProtPacket packetResp = new ProtPacket();
            // The response is prepared up front with code 1, and SetErrorCode overwrites that code
            // once the outcome is known.
            packetResp.PrepareResponse(packetCmd, errorCode);

            foreach (ruConnStruct ruTcpConn in ruTcpConnList)
            {
                if (ruTcpConn.context == packetCmd.context)
                {
                    try
                    {
                        LogInfo("Reading data from cmd");
                        byte[] DataField;
                        if (packetCmd.GetParamBuffer(out DataField))
                        {
                            // Set before sending, so an exception thrown by TrySend, which the
                            // empty catch swallows, still reports 2098.
                            errorCode = 2098;
                            LogInfo(String.Format("Sending {0:0} bytes",DataField.Length));
                            if (ruTcpConn.tcpconn.TrySend(DataField))
                            {
                                LogInfo("Sent");
                                errorCode = 0;
                                // The length parameter is added only on success, so failure
                                // replies carry no length.
                                packetResp.SetParamInt16(DataField.Length);
                            }
                            else
                            {
                                LogError("Failure sending data");
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            LogInfo("Sending response code " + errorCode);
            packetResp.SetErrorCode(errorCode);
            respSend(packetResp);
        }

        /// <summary>
        /// Waits up to the requested timeout for decoded data on the context's connection. The
        /// reply is 0 with the buffer if data came, 0 with a 16-bit zero on timeout, 1 with that
        /// zero if no connection matches, or 2099 if the wait threw.
        /// </summary>
        protected void cmdReadTcp(ProtPacket packetCmd)
        {
            int errorCode = 1;
            LogInfo("cmdReadTcp");
            ProtPacket packetResp = new ProtPacket();
            try
            {
                foreach (ruConnStruct ruTcpConn in ruTcpConnList)
                {
                    if (ruTcpConn.context == packetCmd.context)
                    {
                        try
                        {
                            errorCode = 0;
                            int blockSize;
                            int timeoutms;
                            // Parameters are read in order: a block size, then the timeout in
                            // milliseconds.
                            packetCmd.GetParamInt16(out blockSize);
                            packetCmd.GetParamInt16(out timeoutms);
                            LogInfo("Try to get incoming tcp data with timeout "+timeoutms.ToString());
                            byte[] decodeddata;
                            // The decoder is fed by EventHandlerNewTcpDataRx on the TCP library's
                            // thread; this call blocks this worker thread until a buffer is ready
                            // or the timeout expires.
                            if (ruTcpConn.incomingDataDecoder.WaitDecodedBuffer(out decodeddata, timeoutms))
                            {
                                LogInfo(String.Format("Tcp decoded buffer: {0:0} bytes",decodeddata.Length));
                                LogInfo("Sending response code " + errorCode);
                                packetResp.PrepareResponse(packetCmd, errorCode);
                                packetResp.SetParamBuffer(decodeddata);
                                respSend(packetResp);
                                // Returns early because the data reply has already gone out; the
                                // shared reply at the end handles only the no-data and error
                                // cases.
                                return;
                            }
                            else
                            {
                                LogInfo("No data received");
                                // On timeout the loop stops with errorCode still 0, so the device
                                // gets success with an empty length.
                                break;
                            }
                        }
                        catch
                        {
                            errorCode = 2099;
                        }
                    }
                }
            }
            catch
            {
            }
            LogInfo("Sending response code " + errorCode);
            packetResp.PrepareResponse(packetCmd, errorCode);
            packetResp.SetParamInt16(0);
            respSend(packetResp);
        } 

        /// <summary>
        /// Records the target endpoint in socketStruct and opens a SocketConnection to it, replying
        /// 0 or 2097. cmdCuSend later connects s_Socket to the same recorded address and port.
        /// </summary>
        protected ruSocketStruct cmdCuConnect(ProtPacket packetCmd)
        {
            LogInfo("cmdCuConnect");
            int errorCode = 0;
            ProtPacket packetResp = new ProtPacket();
            string ipaddressstr = String.Empty;
            LogConnections();

            try
            {
                LogInfo("Trying to get parameters");

                // The data field has a fixed layout read in host byte order: bytes 0–3 handle, 4–5
                // size, 6–7 port, 8–11 IPv4 octets, 12–19 receive size, 20–23 timeout.
                int socketHandle = BitConverter.ToInt32(packetCmd.datafield.Take(4).ToArray(), 0);
                long size = BitConverter.ToInt16(packetCmd.datafield.Skip(4).Take(2).ToArray(), 0);
                
                // The port is big-endian on the wire, and reversing the two bytes makes it work
                // with BitConverter: for example 0x01,0xBB reversed is 0xBB,0x01, which reads as
                // 0x01BB = 443 on a little-endian host.
                ushort portU = BitConverter.ToUInt16(packetCmd.datafield.Skip(6).Take(2).Reverse().ToArray(), 0);
                
                ipaddressstr = string.Format("{0}.{1}.{2}.{3}", packetCmd.datafield[8], packetCmd.datafield[9], packetCmd.datafield[10], packetCmd.datafield[11]);

                // ToInt32 uses only the first 4 of the 8 bytes taken.
                int recvSize = BitConverter.ToInt32(packetCmd.datafield.Skip(12).Take(8).ToArray(), 0);
                
                uint timeout = BitConverter.ToUInt32(packetCmd.datafield.Skip(20).Take(4).ToArray(), 0);

                   LogInfo("Connecting to : " + ipaddressstr + ":" + portU);
                   // Disposes any earlier connection first, because socketStruct holds only one.
                   socketStruct.s?.Dispose();
                   socketStruct.s = new SocketConnection_Lib.SocketConnection();
                    
                   
                    socketStruct.ipAddress = ipaddressstr;
                    socketStruct.ipPort = portU;

                    // A data field shorter than 24 bytes makes the conversions or the indexing
                    // throw, which the catch turns into 2097.
                    if (socketStruct.s.TrySocketConnect(ipaddressstr, portU, AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP))
                    {

                        LogInfo(socketStruct.ipAddress + ":" + portU + " Connected");
                        
                        if (EvtOnConnectionChange != null) EvtOnConnectionChange(true);

                        errorCode = 0;
                    }
                    else
                    {
                        errorCode = 2097;
                    }
                }
                catch (Exception ex)
                {
                    errorCode = 2097;
                    Console.WriteLine(ex.ToString());
                }
          
            packetResp.PrepareResponse(packetCmd, errorCode);

            respSend(packetResp);

            // Returns the shared struct itself, so callers see later changes to it.
            return socketStruct;
        }

        /// <summary>
        /// Replies 0 with no parameters and checks nothing.
        /// </summary>
        protected void cmdCuInterfaceIsReady(ProtPacket packetCmd)
        {
            LogInfo("cmdCuInterfaceIsReady");
            int errorCode = 0;
            ProtPacket packetResp = new ProtPacket();
            packetResp.PrepareResponse(packetCmd, errorCode);
            LogInfo("Interface is Ready");
            respSend(packetResp);
        }

        /// <summary>
        /// Resolves the host name requested by the device and answers with its first IPv4 address,
        /// or with an error.
        /// </summary>
        protected IPHostEntry cmdCuGetHostByName(ProtPacket packetCmd)
        {
            LogInfo("cmdCuGetHostByName");
            int errorCode = 1;
            ProtPacket packetResp = new ProtPacket();
            string ipAddrStr = String.Empty;
            string hostname;

            IPHostEntry ipHostEntry = Dns.GetHostEntry(ipAddrStr);
            
            try
            {
                LogInfo("Trying to get parameters");
                // A missing host-name parameter gets a reply with code 1.
                if (!packetCmd.GetParamStr(out hostname))
                {
                    packetResp.PrepareResponse(packetCmd, errorCode);
                    respSend(packetResp);
                    return ipHostEntry;
                }
                
                    ipHostEntry = Dns.GetHostEntry(hostname);

                try
                {
                    ipAddrStr = Dns.GetHostEntry(hostname).AddressList[0].ToString();
                    LogInfo(">> IP: " + ipAddrStr +
                        "\r\n>> HostName: " + ipHostEntry.HostName +
                        "\r\n>> HostName Len: " + ipHostEntry.HostName.Length.ToString() +
                        "\r\n>> Alias[0]: " + ipHostEntry.Aliases +
                        "\r\n>> Type: " + ipHostEntry.AddressList[0].AddressFamily +
                        "\r\n>> List[0]: " + ipHostEntry.AddressList[0]);

                    if (ipAddrStr != null)
                    {
                        errorCode = 0;
                    }

                    packetResp.PrepareResponse(packetCmd, errorCode);

                    if (errorCode == 0)
                    {
                        packetResp.SetParamInt16(0);
                        byte[] hostByByte;
                        // Picks the first IPv4 address; if there is none, First throws and the
                        // inner catch replies 2097.
                        IPAddress ipAddress = ipHostEntry.AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);
                        hostByByte = ipAddress.GetAddressBytes();
                        
                        // After the code, the success reply is written in this order: a 16-bit 0,
                        // another 16-bit 0, 32-bit 2, 32-bit 4, the 4 address bytes as a buffer,
                        // and a final 16-bit 0.
                        packetResp.SetParamInt16(0);
                        packetResp.SetParamInt32(2);
                        packetResp.SetParamInt32(4);
                        packetResp.SetParamBuffer(hostByByte);
                        packetResp.SetParamInt16(0);
                        
                    }
                    respSend(packetResp);
                    return ipHostEntry;
                }
                catch
                {
                    // Resolution or formatting failures land here and reply 2097 with no
                    // parameters.
                    ipAddrStr = hostname;
                    LogInfo(">>IP " + ipAddrStr);
                    errorCode = 2097;
                    packetResp.PrepareResponse(packetCmd, errorCode);
                    respSend(packetResp);
                }
                return ipHostEntry;
            }
            catch (Exception ex)
            {
                // Reached when the host-name resolution outside the inner try throws; the reply is
                // again 2097.
                errorCode = 2097;
                Console.WriteLine(ex.ToString());
                packetResp.PrepareResponse(packetCmd, errorCode);
                respSend(packetResp);
                return ipHostEntry;
            }
        }

        /// <summary>
        /// Replaces the shared socket with a new IPv4 stream socket, closing the previous one, and
        /// replies 0 with handle 1. Since only one socket exists, every call returns that same
        /// handle value.
        /// </summary>
        protected Socket cmdCuSocket(ProtPacket packetCmd)
        {
            LogInfo("cmdCuSocket");
            int errorCode = 0;
            ProtPacket packetResp = new ProtPacket();
            
            s_Socket?.Close();
            s_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            packetResp.PrepareResponse(packetCmd, errorCode);
            
            LogInfo(String.Format("Socket: {0} Created", 1));
            packetResp.SetParamInt32(1);

            respSend(packetResp);

            return s_Socket;
        }

        /// <summary>
        /// Sends the packet's payload on s_Socket and replies with a code and the 32-bit count of
        /// payload bytes taken from the packet, which is 0 on failure. The return value is always
        /// null.
        /// </summary>
        protected byte[] cmdCuSend(ProtPacket packetCmd)
        {
            LogInfo("74H -- cmdCuSend");
            int errorCode = 0;
            ProtPacket packetResp = new ProtPacket();

            byte[] socketDataToSend = null;
            

            try
            {
                // The endpoint comes from socketStruct, so cmdCuConnect must have recorded an
                // address and port first, or building it throws and the reply is 2098.
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(socketStruct.ipAddress), socketStruct.ipPort);

                // Connects lazily: the socket made by cmdCuSocket is first connected here, on the
                // first send.
                if (!s_Socket.Connected)
                {
                    s_Socket.Connect(remoteEP);
                }
                if (s_Socket.Connected)
                {
                    try
                    {
                        // Bytes 4–5 hold the payload length in host byte order: for example
                        // 0x10,0x00 gives 16 on a little-endian host, so bytes 6–21 are sent.
                        int dataLength = BitConverter.ToInt16(packetCmd.datafield.Skip(4).Take(2).ToArray(), 0);
                        LogInfo(String.Format("======= LENGTH to send =======: " + dataLength + "======= LENGTH to send ======="));

                        // Take stops at the end of the data field, so a length larger than the
                        // bytes present sends only what is there, and the reply reports that
                        // smaller count.
                        socketDataToSend = packetCmd.datafield.Skip(6).Take(dataLength).ToArray();

                        LogInfo("Reading data from cmd");
                        LogInfo(String.Format("Sending {0:0} bytes", socketDataToSend.Length));
                        string hexStringSend = BitConverter.ToString(socketDataToSend);
                        LogInfo(String.Format("======= Data to send =======\r\n" + hexStringSend + "\r\n======= Data to send =======", dataLength));

                        errorCode = 0;

                        int bytesSentSocket = s_Socket.Send(socketDataToSend);

                        LogInfo(String.Format("======= Data hexSended =======\r\n" + "total: " + bytesSentSocket + "\r\n" + ToHexString(socketDataToSend) + "\r\n======= Data hexSended =======", dataLength));
                        // The worker holds this thread for one second after every send before
                        // replying.
                        Thread.Sleep(1000);

                    }
                    catch (Exception ex)
                    {
                        LogInfo(String.Format("======= exception =======" + " /// " + " /// " + "======= exception ======="));
                        LogInfo(String.Format("exception: {0}", ex.ToString()));
                        errorCode = 2098;
                        socketDataToSend = null;
                    }
                }
                else
                {
                    errorCode = 2098;
                }
            }
            catch (Exception ex)
            {
                errorCode = 2098;
                Console.WriteLine(ex.ToString());
            }

            packetResp.PrepareResponse(packetCmd, errorCode);

            int socketLength = 0;
            if (socketDataToSend != null)
            {
                socketLength = socketDataToSend.Length;
            }

            // Reports the length taken from the packet, not the count Send returned.
            packetResp.SetParamInt32(socketLength);

            // After the parameter is written, any byte at index 2 or 3 of the response data field
            // that equals 2 or 3 is rewritten to 0 before sending.
            if (packetResp.datafield[2] == 2)
            {
                packetResp.datafield[2] = 0;
            }
            if (packetResp.datafield[3] == 2)
            {
                packetResp.datafield[3] = 0;
            }

            if (packetResp.datafield[2] == 3)
            {
                packetResp.datafield[2] = 0;
            }
            if (packetResp.datafield[3] == 3)
            {
                packetResp.datafield[3] = 0;
            }

            LogInfo(String.Format("Packet RespToItt32: {0}", packetResp));
            LogInfo(String.Format("Packet Length: {0}", socketLength));

            string hexStringResp = socketDataToSend != null ? BitConverter.ToString(socketDataToSend) : String.Empty;
            LogInfo(String.Format("====== Cu Send END ======\r\n Data: {0:0} \r\n====== Cu Send END ======", hexStringResp));

            respSend(packetResp);

            return null;
        }
       
        /// <summary>
        /// Disposes the SocketConnection from cmdCuConnect and closes s_Socket, replying 2100 if
        /// closing throws; this includes the case where no socket was created yet.
        /// </summary>
        protected void cmdCuCloseSocket(ProtPacket packetCmd)
        {
            LogInfo("cmdCuCloseSocket");
            int errorCode = 0;
            ProtPacket packetResp = new ProtPacket();

            socketStruct.s?.Dispose();
            try
            {
                s_Socket.Close();

                if (!s_Socket.Connected)
                {
                    LogInfo("Socket Closed!");
                }
            }
            catch (Exception ex)
            {
                errorCode = 2100;
                LogError(ex.ToString());
            }

            packetResp.PrepareResponse(packetCmd, errorCode);
            respSend(packetResp);
        }

        /// <summary>
        /// Performs a non-blocking receive on s_Socket and replies with the bytes read, which can
        /// be empty. If the handle, length or flags parameter is missing, or flags is negative, it
        /// returns without sending any reply.
        /// </summary>
        protected void cmdCuRecv(ProtPacket packetCmd)
        {
            LogInfo("cmdCuRecv");
            int errorCode = 0;
            ProtPacket packetResp = new ProtPacket();

            Int32 socketHandle;
            if (!packetCmd.GetParamInt16(out socketHandle))
            {
                return;
            }

            Int32 bufferDataLength;
            int  flags;

            if (!packetCmd.GetParamInt16(out bufferDataLength))
            {
                return;
            }

            if (!packetCmd.GetParamInt16(out flags) || flags < 0)
            {
                return;
            }

            // A negative length makes this allocation throw outside any try, which ends the worker
            // thread without a reply.
            byte[] serverData = new byte[bufferDataLength];
            int received = 0;

            List<byte> bufferList = new List<byte>();

            try
            {
                // Reads only when bytes are already buffered, so the call never waits; with
                // nothing available the reply carries an empty buffer and code 0.
                if (s_Socket.Available > 0)
                {
                    received = s_Socket.Receive(serverData, bufferDataLength, SocketFlags.None);
                }
            }
            catch (Exception ex)
            {
                errorCode = 2099;
                LogError(ex.ToString());
            }
            // Trims the buffer to the count actually received, so the reply carries no unused
            // tail.
            Array.Resize(ref serverData, received);
            newBytes = bufferList.ToArray();

            string hexStringRead = BitConverter.ToString(newBytes);

            LogInfo(String.Format("======= Data hexRecieved =======\r\n" + "total: " + hexStringRead.Length + "\r\n" + hexStringRead + "\r\n======= Data hexRecieved =======", packetCmd));

            packetResp.PrepareResponse(packetCmd, errorCode);
            packetResp.SetParamBuffer(serverData);
            
            LogInfo(String.Format("data Length: {0}", serverData.Length));
            LogInfo(String.Format("data: {0}",ToHexString(serverData)));
            respSend(packetResp);
            Thread.Sleep(50);
        }

        /// <summary>
        /// Applies one socket option to s_Socket from a fixed-layout data field: bytes 0–3 handle,
        /// 4–7 level, 8–11 option name, 12–13 value size, then the value bytes from 14 on. The
        /// reply is 0, or 1 on any exception.
        /// </summary>
        protected void cmdCuSetSockOpt(ProtPacket packetCmd)
        {
            LogInfo("cmdCuSetSockOpt");
            int errorCode = 0;
            ProtPacket packetResp = new ProtPacket();
            byte[] DataField = null;
            
            try
            {
                Int32 socketHandle = BitConverter.ToInt32(packetCmd.datafield.Take(4).ToArray(), 0);
                Int32 level = BitConverter.ToInt32(packetCmd.datafield.Skip(4).Take(4).ToArray(), 0);
            
                SocketOptionLevel option_level = (SocketOptionLevel)level;
            
                // A negative level is replaced by SocketOptionLevel.Socket; any other value is
                // cast to the enum unchecked and passed to the socket as is.
                if (level < 0)
                {
                    option_level = SocketOptionLevel.Socket;
                }

                Int32 option_nameNumber = BitConverter.ToInt32(packetCmd.datafield.Skip(8).Take(4).ToArray(), 0);
                SocketOptionName option_name = (SocketOptionName)option_nameNumber;
            
                Int16 option_value_size = BitConverter.ToInt16(packetCmd.datafield.Skip(12).Take(2).ToArray(), 0);

                // Take clips the value to the bytes actually present, so a declared size larger
                // than the rest of the field yields a shorter value.
                DataField = packetCmd.datafield.Skip(14).Take(option_value_size).ToArray();

            
                s_Socket.SetSocketOption(option_level, option_name, DataField);

                // Reads back the Linger option for logging only, whatever option was set.
                var option_value = s_Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger);

                LogInfo(String.Format("cmdCuSetSockOpt Linger: {0}",option_value));

                LogInfo(String.Format("cmdCuSetSockOpt Data: {0}",ToHexString(DataField)));
            }
            catch (Exception ex)
            {
                errorCode = 1;
                LogError(ex.ToString());
            }

            packetResp.PrepareResponse(packetCmd, errorCode);
            respSend(packetResp);
        }
      
        public void WorkerThreadConnectionIP(object myConnObj)
        {
            var c = (TcpConnection_Lib.TcpConnection)myConnObj;
        }

        /// <summary>
        /// Invoked by the TCP library with the ruConnStruct registered in cmdConnect; it moves
        /// newly received bytes into that connection's decoder, where cmdReadTcp waits for them.
        /// Failures are only logged.
        /// </summary>
        private void EventHandlerNewTcpDataRx(object sender)
        {
            try
            {
                ruConnStruct ruTcpConn = (ruConnStruct)sender;
                LogInfo("EventHandlerNewTcpDataRx");
                byte[] nbytes = ruTcpConn.tcpconn.GetReceivedBytes();
                LogInfo(String.Format("Adding {0:0} tcp bytes for decoding",nbytes.Length));
                ruTcpConn.incomingDataDecoder.AddAndDecodeBuffer(nbytes);
                LogInfo("...done");
            }
            catch (Exception e)
            {
                LogError("EventHandlerNewTcpDataRx exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Returns a new array one element longer and leaves the input unchanged: [1,2] with 3
        /// gives [1,2,3].
        /// </summary>
        public byte[] AddByteToArray(byte[] bArray, byte newByte)
        {
            byte[] newArray = new byte[bArray.Length + 1];
            bArray.CopyTo(newArray, 0);
            newArray[bArray.Length] = newByte;
            return newArray;
        }

        /// <summary>
        /// Null gives null and an empty array gives an empty string; otherwise each byte becomes
        /// two lowercase hex digits followed by the byte formatted with a one-space format string,
        /// which acts as a separator.
        /// </summary>
        public string ToHexString(byte[] hex)
        {
            if (hex == null) return null;
            if (hex.Length == 0) return string.Empty;

            StringBuilder s = new StringBuilder();
            foreach (byte b in hex)
            {
                s.Append(b.ToString("x2"));
                s.Append(b.ToString(" "));
            }
            return s.ToString();
        }
    }
}
