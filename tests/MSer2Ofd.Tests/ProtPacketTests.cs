/*
 * Checks the frame parser on its own: RxMachine takes bytes in pieces and reports true only once a
 * whole frame with a right checksum is in. The GetParam readers fail when the payload holds fewer
 * bytes than a field needs.
 */
namespace MSer2Ofd.Tests
{
    using System;
    using System.Linq;
    using Xunit;

    public class ProtPacketTests
    {
        [Fact]
        public void RxMachine_TakesOnlyWholeFramesWithRightChecksum ()
        {
            ProtPacket packet = new ProtPacket ();
            // The byte before the checksum is not 0, as in the replies the service frames.
            byte [] frame = Device.Frame (1, 2, 0x61, 2, 0, 0xAB, 0xCD);
            // The first 6 bytes are not a whole frame; the rest completes it.
            Assert.False (packet.RxMachine (frame, 0, 6));
            Assert.True (packet.RxMachine (frame, 6, frame.Length - 6));
            byte [] field;
            Assert.True (packet.GetParamBuffer (out field));
            Assert.Equal (new byte [] { 0xAB, 0xCD }, field);

            byte [] bad = Device.Frame (1, 2, 0x61, 0x12);
            bad [bad.Length - 1] ^= 1;
            // Declares a length of 8, below the 9 bytes of an empty frame.
            byte [] tooShort = { 0x88, 0x88, 0x89, 8, 0 };
            foreach (byte [] dropped in new [] { bad, tooShort })
            {
                packet = new ProtPacket ();
                // After a dropped input the same packet must still take a good frame.
                Assert.False (packet.RxMachine (dropped, 0, dropped.Length));
                Assert.True (packet.RxMachine (frame, 0, frame.Length));
            }
        }

        [Fact]
        public void GetParam_FailsWhenPayloadTooShortForField ()
        {
            ProtPacket packet = new ProtPacket ();
            byte [] frame = Device.Frame (1, 2, 0xFF, 5, 0, 0x41, 0x42, 0x43);
            Assert.True (packet.RxMachine (frame, 0, frame.Length));
            // The field claims 5 bytes but only 3 follow; GetParamStart rewinds, so GetParamBuffer
            // tries the same field and fails too.
            Assert.False (packet.GetParamStr (out string text));
            packet.GetParamStart ();
            Assert.False (packet.GetParamBuffer (out byte [] field));

            packet = new ProtPacket ();
            frame = Device.Frame (1, 2, 0x62, 1);
            Assert.True (packet.RxMachine (frame, 0, frame.Length));
            // A single payload byte is too few for a 16-bit value.
            Assert.False (packet.GetParamInt16 (out int value));
        }
    }
}
