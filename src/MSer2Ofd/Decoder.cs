/*
 * Queues byte buffers for a consumer. Producers call AddAndDecodeBuffer: the base version does
 * nothing, and DecoderFlat appends the buffer unchanged. A consumer takes buffers in arrival order
 * with WaitDecodedBuffer. A manual-reset event is signalled while the list holds buffers, and a
 * private lock guards the list and the event together.
 */
namespace MSer2Ofd
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    public class DecoderBase
    {
        protected List<byte []> bufferDecodedList;
        protected ManualResetEvent evtBuffAdded = new ManualResetEvent (false);
        protected byte [] bufferTemp;
        private readonly Object lockObj = new Object ();

        public DecoderBase ()
        {
            bufferDecodedList = new List<byte []> ();
            bufferTemp = new byte [0];
        }

        public virtual void AddAndDecodeBuffer (byte [] bufftoadd)
        {
        }
        protected void AddBuffToList (byte [] bufftoadd)
        {
            lock (this.lockObj)
            {
                this.bufferDecodedList.Add (bufftoadd);
                this.evtBuffAdded.Set ();
            }
        }

        public bool WaitDecodedBuffer (out byte [] databuff, int msTimeout = 0)
        {
            databuff = new byte [0];
            // Waits up to msTimeout milliseconds, and the default 0 only polls. The wait result is
            // ignored and the list is checked under the lock, so a timeout returns false with an
            // empty buffer.
            this.evtBuffAdded.WaitOne (msTimeout);
            lock (this.lockObj)
            {
                if (this.bufferDecodedList.Count > 0)
                {
                    databuff = this.bufferDecodedList.First ();
                    this.bufferDecodedList.Remove (databuff);
                    // The event is cleared only when the last buffer is taken, so it stays
                    // signalled while buffers remain.
                    if (this.bufferDecodedList.Count == 0)
                    {
                        this.evtBuffAdded.Reset ();
                    }
                    return true;
                }
            }
            return false;
        }
    }

    public class DecoderFlat : DecoderBase
    {
        public override void AddAndDecodeBuffer (byte [] bufftoadd)
        {
            AddBuffToList (bufftoadd);
        }
    }
}
