/*
 * Reads and writes the binary packets of a request and response protocol. Incoming bytes are fed
 * into RxMachine, a state machine that finds the 88 88 89 header and reads a two-byte
 * little-endian total length, then counter, context, command, payload and a one-byte checksum. A
 * packet whose checksum matches sets packetReceived and stores an MD5 of its bytes. The caller
 * then reads payload fields in order with the GetParam methods, which share one cursor. A reply is
 * built with PrepareResponse, SetParam calls and SerializeResponse, which frames it with an
 * error code and a checksum.
 */
namespace MSer2Ofd
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;

    public class lastResponse
    {
        public byte [] buffResponse;
        public String md5Command;
    }
    public class ruConnStruct
    {
        public TcpConnection_Lib.TcpConnection tcpconn;
        public System.Threading.Thread threadTcp;
        public byte context;
        public DecoderBase incomingDataDecoder;
        public String ipAddress;
        public UInt16 ipPort;
    }

    public class ruSocketStruct
    {
        public SocketConnection_Lib.SocketConnection s;
        public String ipAddress;
        public UInt16 ipPort;
        public byte context;
    }

    public class ruCmd
    {
        public System.Net.IPHostEntry hostInfo;
    }

    class ProtPacket
    {
        /// <summary>
        /// While receiving, this first holds the raw total length from the header and then, after
        /// the subtraction in state 4, the payload length alone.
        /// </summary>
        public Int32 length;
        public byte context;
        public byte counter;
        public byte command;
        /// <summary>
        /// After a packet arrives this holds exactly the received payload; PrepareResponse replaces
        /// it with a 17 * 1024 byte buffer for building a reply.
        /// </summary>
        public byte [] datafield;
        /// <summary>
        /// Count of payload bytes written so far, both while receiving and while appending reply
        /// fields; SerializeResponse sends exactly this many.
        /// </summary>
        public Int32 datafiller;
        public byte crc;
        public String md5;
        public Int32 errorcode;

        public Boolean packetReceived;
        public String md5Command;

        /// <summary>
        /// Read cursor into datafield shared by all GetParam methods; each read moves it past the
        /// bytes it used.
        /// </summary>
        private Int32 dataIdxReadParam;

        /// <summary>
        /// Receive state: 0 to 2 match the three header bytes, 3 and 4 the length, 5 to 7 counter,
        /// context and command, 8 the payload and 9 the checksum.
        /// </summary>
        private Int32 state;

        /// <summary>
        /// Raw bytes fed since the last completed or length-rejected packet; the MD5 and the hex
        /// dump in the log are taken from them.
        /// </summary>
        private byte [] buff4debug;
        private Int32 index4debug;

        public ProtPacket ()
        {
            this.buff4debug = new Byte [17 * 1024];
            this.index4debug = 0;
            this.state = 0;
            this.packetReceived = false;
        }

        public Boolean RxMachine (byte [] buff, Int32 start, Int32 count)
        {
            // Feeding stops as soon as a packet completes, so later bytes in the range are left
            // unread, and the number consumed is not reported. packetReceived stays true until a
            // byte is fed in state 0, so the caller must clear it before the next call; otherwise
            // this loop feeds nothing and returns true again.
            for (Int32 i = 0; !this.packetReceived && i < count; ++i)
            {
                RxMachine (buff [start + i]);
            }
            return this.packetReceived;
        }

        public Boolean RxMachine (byte c)
        {
            try
            {
                // Once the 17 * 1024 byte record is full, the store throws and recording restarts
                // at index 0, and this byte is dropped.
                this.buff4debug [this.index4debug++] = c;
            }
            catch
            {
                this.index4debug = 0;
            }

            switch (this.state)
            {
            case 0:
                // Cleared only here, while looking for a new header, so a completed packet stays
                // flagged until the next byte is fed.
                this.packetReceived = false;
                // A byte that does not start or continue a header is dropped from the record, so
                // the record, its checksum and its MD5 begin at the header.
                if (c == 0x88)
                {
                    this.state = 1;
                }
                else
                {
                    this.state = 0;
                    this.index4debug = 0;
                }
                break;
            case 1:
                if (c == 0x88)
                {
                    this.state = 2;
                }
                else
                {
                    this.state = 0;
                    this.index4debug = 0;
                }
                break;
            case 2:
                // A third 0x88 may start the header, so the first one is dropped from the record
                // and 88 88 88 89 matches.
                if (c == 0x89)
                {
                    this.state = 3;
                }
                else if (c == 0x88)
                {
                    this.index4debug = 2;
                }
                else
                {
                    this.state = 0;
                    this.index4debug = 0;
                }
                break;
            case 3:
                this.length = c;
                this.state = 4;
                break;
            case 4:
                // The length is little-endian and counts the whole packet, including the nine
                // bytes of header, length, counter, context, command and checksum; for example,
                // 0x0C 0x00 gives 12 - 9 = 3 payload bytes.
                this.length += c * 256;
                this.length -= 9;
                // A total below 9 cannot hold the fixed fields, so the packet is dropped and
                // recording restarts.
                if (this.length < 0)
                {
                    Logger.logger.Info ("RxMachine - packet length ERROR");
                    this.state = 0;
                    this.index4debug = 0;
                    break;
                }
                this.datafield = new Byte [this.length];
                this.datafiller = 0;

                this.state = 5;
                break;
            case 5:
                this.counter = c;
                this.state = 6;
                break;
            case 6:
                this.context = c;
                this.state = 7;
                break;
            case 7:
                this.command = c;
                this.state = 8;
                // With no payload, state 8 is skipped and the next byte is taken as the checksum.
                if (this.length == 0)
                {
                    this.state = 9;
                }
                break;
            case 8:
                // datafield was sized to length in state 4, so datafiller stays within bounds
                // here.
                this.datafield [this.datafiller++] = c;
                if (this.datafiller >= this.length)
                {
                    this.state = 9;
                }
                break;
            case 9:
                this.crc = c;
                // After the checksum byte the machine always returns to state 0, whether or not
                // the checksum matched.
                this.state = 0;

                if (calcCRC (this.buff4debug, this.index4debug - 1) != this.crc)
                {
                    // On a mismatch packetReceived stays false and the packet is discarded.
                    Logger.logger.Info ("RxMachine - packetReceived with CRC ERROR");
                }
                else
                {
                    Logger.logger.Info ("RxMachine - packetReceived");
                    this.packetReceived = true;
                    // The MD5 covers every recorded byte except the checksum.
                    this.md5 = GetMD5 (this.buff4debug, this.index4debug - 1);
                }
                // datasize is printed both in hex and in decimal from the same argument.
                Logger.logger.Info (String.Format ("RX CMD {0:X2}h, context {1:X2}h, counter {2:X2}h, datasize {3:X2}h ({3:0})", this.command, this.context, this.counter, this.datafiller));
                String s = "Received buff : ";
                for (Int32 i = 0; i < this.index4debug; ++i)
                {
                    s += String.Format ("{0:X2} ", this.buff4debug [i]);
                }
                Logger.logger.Info (s);
                // Resetting the cursor lets the caller read the new payload from its first byte.
                this.dataIdxReadParam = 0;
                this.index4debug = 0;
                break;
            }
            return this.packetReceived;
        }

        /// <summary>
        /// Returns the MD5 of the first len bytes as 32 uppercase hex characters.
        /// </summary>
        private String GetMD5 (byte [] inputBytes, Int32 len)
        {
            using (MD5 md5 = MD5.Create ())
            {
                byte [] hash = md5.ComputeHash (inputBytes, 0, len);

                // Convert byte array to a hexadecimal string
                StringBuilder stringBuilder = new StringBuilder ();
                for (int i = 0; i < hash.Length; i++)
                {
                    stringBuilder.Append (hash [i].ToString ("X2")); // X2 format for uppercase hexadecimal
                }

                return stringBuilder.ToString ();
            }
        }

        public void GetParamStart ()
        {
            // Rewinds the cursor so the payload can be read again from its start.
            this.dataIdxReadParam = 0;
        }

        public Boolean GetParamStr (out String strValue)
        {
            Int32 strLen;
            strValue = String.Empty;

            try
            {
                // A string is stored as a two-byte little-endian length followed by that many
                // bytes. If those bytes run past the payload, false is returned and the cursor
                // stays just after the length field. Encoding.ASCII turns bytes above 0x7F into
                // '?'.
                GetParamInt16 (out strLen);
                strValue = Encoding.ASCII.GetString (this.datafield, this.dataIdxReadParam, strLen);
                this.dataIdxReadParam += strLen;
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Boolean GetParamInt16 (out Int32 nValue)
        {
            nValue = 0;
            try
            {
                // Little-endian: bytes 0x34 0x12 give 0x1234 = 4660, so the value is always in the
                // range 0 to 65535. Each index is advanced before the array is read, so on a short
                // payload the cursor still moves past the end, and false is returned.
                nValue = this.datafield [this.dataIdxReadParam++];
                nValue += this.datafield [this.dataIdxReadParam++] * 256;
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Boolean GetParamUshort16 (out UInt16 nValue)
        {
            nValue = 0;
            try
            {
                // Same layout as GetParamInt16, returned as an unsigned 16-bit value.
                nValue = this.datafield [this.dataIdxReadParam++];
                nValue += (UInt16)(this.datafield [this.dataIdxReadParam++] * 256);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Boolean GetParamBuffer (out byte [] buffValue)
        {
            buffValue = new byte [0];
            try
            {
                Int32 strLen;
                // A length that runs past the payload makes Array.Copy throw, and false is
                // returned.
                if (this.GetParamInt16 (out strLen))
                {
                    buffValue = new Byte [strLen];
                    Array.Copy (this.datafield, this.dataIdxReadParam, buffValue, 0, strLen);
                    this.dataIdxReadParam += strLen;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the same length-prefixed layout as GetParamBuffer and advances the same cursor.
        /// </summary>
        public Boolean GetCuSendBuffer (out byte [] buffValue)
        {
            buffValue = new byte [0];
            try
            {
                Int32 strLen;
                if (this.GetParamInt16 (out strLen))
                {
                    buffValue = new Byte [strLen];
                    Array.Copy (this.datafield, this.dataIdxReadParam, buffValue, 0, strLen);
                    this.dataIdxReadParam += strLen;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public void PrepareResponse (ProtPacket packetCmd, Int32 err)
        {
            this.datafiller = 0;
            // A fresh buffer is needed because a received datafield is only as large as its
            // payload; SetParam calls made before this would write into that smaller array.
            this.datafield = new Byte [17 * 1024];
            this.context = packetCmd.context;
            this.command = packetCmd.command;
            this.counter = packetCmd.counter;
            // Counter, context and command are copied from the command so the reply matches it,
            // and the command's MD5 is kept with the reply.
            this.md5Command = packetCmd.md5;
            SetErrorCode (err);
        }

        public void SetErrorCode (Int32 err)
        {
            // SerializeResponse sends only the low 16 bits, little-endian.
            this.errorcode = err;
        }

        public byte [] SerializeResponse ()
        {
            // A reply frame is 3 header bytes, 2 length bytes, counter, context, command, 2
            // error-code bytes, the payload and 1 checksum byte, which is 11 bytes plus the
            // payload; with 4 payload bytes the length field is 0x0F 0x00.
            byte [] buffToRx = new Byte [this.datafiller + 11];
            Int32 i = 0;

            buffToRx [i++] = 0x88;
            buffToRx [i++] = 0x88;
            buffToRx [i++] = 0x89;
            buffToRx [i++] = (Byte)((this.datafiller + 11) & 0xff);
            buffToRx [i++] = (Byte)((this.datafiller + 11) >> 8);
            buffToRx [i++] = this.counter;
            buffToRx [i++] = this.context;
            buffToRx [i++] = this.command;
            buffToRx [i++] = (Byte)(this.errorcode & 0xff);
            buffToRx [i++] = (Byte)(this.errorcode >> 8);
            Array.Copy (this.datafield, 0, buffToRx, i, this.datafiller);
            i += this.datafiller;

            // The checksum covers every frame byte except itself.
            Byte crc = calcCRC (buffToRx, buffToRx.Length - 1);
            buffToRx [i++] = crc;

            return buffToRx;
        }

        public Boolean SetParamInt16 (Int32 nValue)
        {
            try
            {
                // Writes the low 16 bits little-endian, so 0x1234 becomes 0x34 0x12. If the buffer
                // is full, false is returned, but datafiller has already moved and any bytes
                // already written stay.
                this.datafield [this.datafiller++] = (byte)(nValue & 0xff);
                this.datafield [this.datafiller++] = (byte)(nValue >> 8);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Boolean SetParamInt32 (Int32 nValue)
        {
            try
            {
                // Little-endian: 0x01020304 is written as 04 03 02 01.
                this.datafield [this.datafiller++] = (byte)(nValue & 0xff);
                this.datafield [this.datafiller++] = (byte)(nValue >> 8);
                this.datafield [this.datafiller++] = (byte)(nValue >> 16);
                this.datafield [this.datafiller++] = (byte)(nValue >> 24);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Boolean SetParamReverseInt32 (Int32 nValue)
        {
            try
            {
                // Big-endian, the reverse of SetParamInt32: 0x01020304 is written as 01 02 03 04.
                this.datafield [this.datafiller++] = (byte)(nValue >> 24);
                this.datafield [this.datafiller++] = (byte)(nValue >> 16);
                this.datafield [this.datafiller++] = (byte)(nValue >> 8);
                this.datafield [this.datafiller++] = (byte)(nValue & 0xff);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Boolean SetParamString (String strValue)
        {
            try
            {
                // Writes the layout GetParamStr reads: a two-byte character count, then one byte
                // per character that keeps only its low 8 bits. A null string throws inside the
                // try, and false is returned.
                SetParamInt16 (strValue.Length);
                foreach (char c in strValue)
                {
                    this.datafield [this.datafiller++] = (Byte)c;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Boolean SetParamBuffer (Byte [] buffValue)
        {
            try
            {
                // Length-prefixed like SetParamString, which matches what GetParamBuffer reads.
                SetParamInt16 (buffValue.Length);
                foreach (Byte b in buffValue)
                {
                    this.datafield [this.datafiller++] = b;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        private static Byte calcCRC (Byte [] src, int len)
        {
            int sum = 0;
            for (int i = 0; i < len; i++)
            {
                // The bytes are summed in an int, then the high and low bytes of the sum's low 16
                // bits are XORed; a sum of 0x1234 gives 0x12 ^ 0x34 = 0x26. Sum bits above bit 15
                // do not affect the result.
                sum += src [i];
            }
            Byte high = (byte)((sum & 0xFF00) >> 8);
            Byte low = (byte)(sum & 0xFF);
            return (Byte)(high ^ low);
        }
    }
}
