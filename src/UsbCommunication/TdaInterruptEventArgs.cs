using System;

namespace Pma5110Keyfob.UsbCommunication
{
    /// <summary>
    /// Data of one interrupt from the radio chip: its interrupt status, the FIFO status and the
    /// 16 FIFO bytes read with it.
    /// </summary>
    public class TdaInterruptEventArgs : EventArgs
    {
        private Int32 status;
        private Int32 fifoStatus;
        private Byte[] fifoData;

        public TdaInterruptEventArgs(Int32 status, Int32 fifoStatus, Byte[] fifoData)
        {
            this.status = status;
            this.fifoStatus = fifoStatus;
            this.fifoData = fifoData;
        }

        /// <summary>
        /// Gets the interrupt status (register 0x04).
        /// </summary>
        public Int32 Status
        {
            get { return this.status; }
        }
        /// <summary>
        /// Gets the FIFO status.
        /// </summary>
        public Int32 FifoStatus
        {
            get { return this.fifoStatus; }
        }
        /// <summary>
        /// Gets the FIFO data.
        /// </summary>
        public Byte[] FifoData
        {
            get { return this.fifoData; }
        }
    }
}
