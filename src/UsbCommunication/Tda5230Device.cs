/*
 * Reads and writes the registers and FIFO of a chip behind a dual-port USB bridge and reports its
 * interrupts as an event. GetDevices turns the driver's port nodes into device objects. Open opens
 * and configures both ports and starts a background thread that waits for bytes on port B; Close
 * or Dispose stop it. On the direct board, commands clock byte sequences out of port A and read
 * replies from it, and any byte on port B makes the thread read the interrupt register and FIFO
 * itself. On the other board, each command is a short frame on port B: the thread parses the reply
 * into a shared slot and signals the caller, which holds SyncRoot for the whole exchange.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using Pma5110Keyfob.Properties;

namespace Pma5110Keyfob.UsbCommunication
{
    public class Tda5230Device : IDisposable
    {
        /// <summary>
        /// Identity record from enumeration; its SerialNumber is the base name to which the port
        /// letter is added when opening.
        /// </summary>
        private Ft2232Device ft2232Device;

        /// <summary>
        /// IntPtr.Zero means the port is closed; IsPortAOpen, IsPortBOpen and the CheckPort methods
        /// test only this value.
        /// </summary>
        private IntPtr handlePortA;
        private IntPtr handlePortB;

        /// <summary>
        /// Last rate sent to the bridge; it is 0 until the first DataRate set that differs from it.
        /// </summary>
        private Int32 dataRate;

        /// <summary>
        /// Held for each whole command and reply, so commands from a user thread never interleave
        /// on the wire with the interrupt thread's register and FIFO reads. Monitor locks are
        /// re-entrant, so WriteRegisters and the interrupt thread can call the single-register
        /// methods while already holding it.
        /// </summary>
        private Object syncRoot = new Object();
        private Boolean isOpen;
        private Boolean disposed;

        #region Interrupt handling

        /// <summary>
        /// Cleared by Close; the running thread compares itself to this field on each pass and
        /// exits once they differ.
        /// </summary>
        private Thread interruptThread;
        /// <summary>
        /// Registered with the driver in Open, so characters received on port B wake the interrupt
        /// thread.
        /// </summary>
        private AutoResetEvent dataAvailableEvent;

        /// <summary>
        /// Volatile, so the loop in InterruptThreadProc sees a false written by Close or Dispose on
        /// another thread.
        /// </summary>
        private volatile Boolean isRunning;
        /// <summary>
        /// Set by HandleCommand once a reply is stored in response; command methods wait up to 2000
        /// ms on it. As an auto-reset event it releases one wait per Set, and a Set that nobody
        /// waited for stays pending for the next wait, which is why each waiter also checks the
        /// reply type.
        /// </summary>
        private AutoResetEvent responseAvailable = new AutoResetEvent(false);
        /// <summary>
        /// Chosen once in the constructor. It picks between the framed port B protocol (true) and
        /// the direct port A sequences (false) in every command method and in the interrupt thread.
        /// </summary>
        private Boolean isUwLinkBoard;

        private EventHandler<TdaInterruptEventArgs> tdaInterruptReceived;
        #endregion

        /// <summary>
        /// Single reply slot, written by the interrupt thread and read by the waiting command
        /// method after responseAvailable fires; each new reply overwrites the last.
        /// </summary>
        private CommandResponse response;


        /// <summary>
        /// Tags which kind of reply response holds, so a waiter can reject a reply meant for
        /// another command.
        /// </summary>
        private enum CommandType
        {
            Reset,
            ReadRegister,
            WriteRegister,
            WriteMultipleRegisters,
            ReadFifo
        }


        #region Public properties

        /// <summary>
        /// Synchronized accessors lock on the instance, so concurrent add and remove calls do not
        /// lose each other's delegate.
        /// </summary>
        public event EventHandler<TdaInterruptEventArgs> TdaInterruptReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.tdaInterruptReceived += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.tdaInterruptReceived -= value; }
        }

        #endregion

        #region Constructor Destructor
        /// <summary>
        /// Internal; devices come from GetDevices. The description tested here already has the port
        /// letter removed. Only an exact match of the first case selects the framed protocol; any
        /// other text, including the second case, selects the direct one.
        /// </summary>
        internal Tda5230Device(Ft2232Device ft2232Device)
        {
            this.ft2232Device = ft2232Device;

            this.handlePortA = IntPtr.Zero;
            this.handlePortB = IntPtr.Zero;

            switch (ft2232Device.Description)
            {
                case "DAS JTAG over USB Uwlink":
                    {
                        this.isUwLinkBoard = true;
                        break;
                    }
                case "TDA5230 USB Module":
                default:
                    {
                        this.isUwLinkBoard = false;
                        break;
                    }
            }
        }
        #endregion

        #region Enumeration
        /// <summary>
        /// Returns a device for each attached dual-port bridge. The driver lists each port as a
        /// node of its own, with the port letter after the board's serial number and, after a
        /// space, after its description. The board data is taken from the port A node, and the
        /// location ID of port B from the port B node.
        /// </summary>
        public static IList<Tda5230Device> GetDevices()
        {
            FTD2XXNative.FT_STATUS status;
            UInt32 count;

            // Builds the driver's node list and returns its length; the loop below then reads
            // nodes 0 to count-1 by index.
            status = FTD2XXNative.FT_CreateDeviceInfoList(out count);
            CheckStatus("FT_CreateDeviceInfoList", status);

            List<Ft2232Device> boards = new List<Ft2232Device>();
            Dictionary<String, UInt32> locationIdsPortB = new Dictionary<String, UInt32>();

            for (UInt32 i = 0; i < count; i++)
            {
                UInt32 flags;
                UInt32 type;
                UInt32 id;
                UInt32 locationId;
                IntPtr handle;
                // Fixed-size buffers that the driver fills with zero-terminated text; GetString
                // cuts each at the first zero.
                Byte[] serialNumber = new Byte[16];
                Byte[] description = new Byte[64];

                status = FTD2XXNative.FT_GetDeviceInfoDetail(i, out flags, out type, out id, out locationId, serialNumber, description, out handle);
                CheckStatus("FT_GetDeviceInfoDetail", status);

                String serial = GetString(serialNumber);
                String text = GetString(description);

                // A B node only records its location, keyed by the serial without its letter; if
                // the same base serial appears twice, the later node wins. Nodes whose serial ends
                // in neither letter are ignored.
                if (serial.EndsWith("B"))
                {
                    locationIdsPortB[serial.Substring(0, serial.Length - 1)] = locationId;
                }
                else if (serial.EndsWith("A"))
                {
                    Ft2232Device board = new Ft2232Device();
                    board.Set_Flags(flags);
                    board.Set_Type((D2xxType)type);
                    // The ID holds the vendor in its high 16 bits and the product in its low 16:
                    // 0x12345678 gives vendor 0x1234 and product 0x5678.
                    board.Set_VendorId((Int32)(id >> 16));
                    board.Set_ProductId((Int32)(id & 0xffff));
                    board.Set_LocationIdPortA(locationId);
                    board.Set_SerialNumber(serial.Substring(0, serial.Length - 1));
                    // Drops the trailing port letter and then the space before it, so "Board A"
                    // becomes "Board " and then "Board". Math.Max keeps an empty description empty
                    // instead of throwing.
                    board.Set_Description(text.Substring(0, Math.Max(text.Length - 1, 0)).TrimEnd());
                    boards.Add(board);
                }
            }

            // Only a board with both port nodes is a dual-port bridge.
            List<Tda5230Device> devices = new List<Tda5230Device>();
            // A board whose port A node has no matching B node gets no device; a B node with no A
            // node is dropped as well.
            foreach (Ft2232Device board in boards)
            {
                UInt32 locationIdPortB;
                if (locationIdsPortB.TryGetValue(board.SerialNumber, out locationIdPortB))
                {
                    board.Set_LocationIdPortB(locationIdPortB);
                    devices.Add(new Tda5230Device(board));
                }
            }
            return devices;
        }
        #endregion

        #region Device Information

        public Int64 Flags
        {
            get { return this.ft2232Device.Flags; }
        }
        /// <summary>
        /// Gets the FT232 device type.
        /// </summary>
        public D2xxType BoardType
        {
            get { return this.ft2232Device.Type; }
        }
        /// <summary>
        /// Gets the vendor ID.
        /// </summary>
        public Int32 VendorId
        {
            get { return this.ft2232Device.VendorId; }
        }
        /// <summary>
        /// Gets the product ID.
        /// </summary>
        public Int32 ProductId
        {
            get { return this.ft2232Device.ProductId; }
        }
        /// <summary>
        /// Gets the serial number.
        /// </summary>
        public String SerialNumber
        {
            get { return this.ft2232Device.SerialNumber; }
        }
        /// <summary>
        /// Gets the description.
        /// </summary>
        public String Description
        {
            get { return this.ft2232Device.Description; }
        }
        /// <summary>
        /// Gets the location ID for port A.
        /// </summary>
        public Int64 LocationIdPortA
        {
            get { return this.ft2232Device.LocationIdPortA; }
        }
        /// <summary>
        /// Gets the location ID for port B.
        /// </summary>
        public Int64 LocationIdPortB
        {
            get { return this.ft2232Device.LocationIdPortB; }
        }
        /// <summary>
        /// Gets the native handle for port A.
        /// </summary>
        public IntPtr HandlePortA
        {
            get { return this.handlePortA; }
        }
        /// <summary>
        /// Gets the native handle for port B.
        /// </summary>
        public IntPtr HandlePortB
        {
            get { return this.handlePortB; }
        }
        /// <summary>
        /// Gets a value used for synchronization.
        /// </summary>
        public Object SyncRoot
        {
            get { return this.syncRoot; }
        }
        #endregion

        #region Open / Close
        /// <summary>
        /// Initializes the device.
        /// </summary>
        public void Open()
        {
            // A second Open while already open does nothing. isOpen is set only after every step
            // succeeds, so if one step throws the object stays not open. Any port already opened
            // stays open, and OpenPortA or OpenPortB reuses it on the next attempt.
            if (!this.isOpen)
            {
                // Open ports
                OpenPortA();
                OpenPortB();

                // Both paths reset and purge each port and switch port A from reset mode to MPSSE.
                // Only the framed board also sets up port B as a serial line.
                if (this.isUwLinkBoard)
                {
                    FTD2XXNative.FT_STATUS status;

                    // Reset port A
                    status = FTD2XXNative.FT_ResetDevice(this.handlePortA);
                    CheckStatus("FT_ResetDevice", status);

                    // Purge port A
                    status = FTD2XXNative.FT_Purge(this.handlePortA, FTD2XXNative.FT_PurgeFlags.All);
                    CheckStatus("FT_Purge", status);


                    // Port A is put back into reset mode before it is switched to MPSSE.
                    status = FTD2XXNative.FT_SetBitMode(this.handlePortA, 0xff, FTD2XXNative.BitModes.ResetBitMode);
                    CheckStatus("FT_SetBitMode", status);

                    status = FTD2XXNative.FT_SetBitMode(this.handlePortA, 0xff, FTD2XXNative.BitModes.MPSSE);
                    CheckStatus("FT_SetBitMode", status);

                    // Reset port A
                    status = FTD2XXNative.FT_ResetDevice(this.handlePortA);
                    CheckStatus("FT_ResetDevice", status);


                    // Purge port A
                    status = FTD2XXNative.FT_Purge(this.handlePortA, FTD2XXNative.FT_PurgeFlags.All);
                    CheckStatus("FT_Purge", status);

                    // Sent only after the second reset and purge, so it reaches port A in MPSSE
                    // mode with nothing queued ahead of it.
                    Write(this.handlePortA, new Byte[] {0x82, 0x02, 0x02});

                    // Reset port B
                    status = FTD2XXNative.FT_ResetDevice(this.handlePortB);
                    CheckStatus("FT_ResetDevice", status);

                    // Purge port B
                    status = FTD2XXNative.FT_Purge(this.handlePortB, FTD2XXNative.FT_PurgeFlags.All);
                    CheckStatus("FT_Purge", status);

                    // Port B runs as a serial line at 19200 baud with 8 data bits, 2 stop bits, no
                    // parity and no flow control.
                    status = FTD2XXNative.FT_SetBaudRate(this.handlePortB, 19200);
                    CheckStatus("FT_SetBaudRate", status);

                    status = FTD2XXNative.FT_SetDataCharacteristics(this.handlePortB, FTD2XXNative.WordLength.FT_BITS_8, FTD2XXNative.StopBits.FT_STOP_BITS_2, FTD2XXNative.Parity.FT_PARITY_NONE);
                    CheckStatus("FT_SetDataCharacteristics", status);

                    status = FTD2XXNative.FT_SetFlowControl(this.handlePortB, FTD2XXNative.FlowControl.FT_FLOW_NONE, 0, 0);
                    CheckStatus("FT_SetFlowControl", status);

                    // Set latency timer
                    status = FTD2XXNative.FT_SetLatencyTimer(this.handlePortB, 2);
                    // A 2 ms latency timer makes the driver pass short reply frames up quickly
                    // instead of holding them back.
                    CheckStatus("FT_SetLatencyTimer", status);

                    // Set timeouts
                    status = FTD2XXNative.FT_SetTimeouts(this.handlePortB, 500, 500);
                    // Read and write timeouts of 500 ms each bound every FT_Read and FT_Write on
                    // port B.
                    CheckStatus("FT_SetTimeouts", status);
                }
                else
                {
                    FTD2XXNative.FT_STATUS status;

                    // Reset port A
                    status = FTD2XXNative.FT_ResetDevice(this.handlePortA);
                    CheckStatus("FT_ResetDevice", status);

                    // Purge port A
                    status = FTD2XXNative.FT_Purge(this.handlePortA, FTD2XXNative.FT_PurgeFlags.All);
                    CheckStatus("FT_Purge", status);


                    status = FTD2XXNative.FT_SetBitMode(this.handlePortA, 0xff, FTD2XXNative.BitModes.ResetBitMode);
                    CheckStatus("FT_SetBitMode", status);

                    status = FTD2XXNative.FT_SetBitMode(this.handlePortA, 0xff, FTD2XXNative.BitModes.MPSSE);
                    CheckStatus("FT_SetBitMode", status);

                    // Set timeouts
                    status = FTD2XXNative.FT_SetTimeouts(this.handlePortA, 1000, 1000);
                    // On the direct board, replies come back on port A, so this 1000 ms read
                    // timeout bounds how long Read waits for them.
                    CheckStatus("FT_SetTimeouts", status);

                    // Reset port B
                    status = FTD2XXNative.FT_ResetDevice(this.handlePortB);
                    CheckStatus("FT_ResetDevice", status);

                    // Purge port B
                    status = FTD2XXNative.FT_Purge(this.handlePortB, FTD2XXNative.FT_PurgeFlags.All);
                    CheckStatus("FT_Purge", status);

                    // Set timeouts
                    status = FTD2XXNative.FT_SetTimeouts(this.handlePortB, 500, 500);
                    CheckStatus("FT_SetTimeouts", status);

                }

                // Create Data Available Event
                this.dataAvailableEvent = new AutoResetEvent(false);

                // Register Data Available Event for port B
                var notificationStatus = FTD2XXNative.FT_SetEventNotification(this.handlePortB, FTD2XXNative.FT_EventFlags.FT_EVENT_RXCHAR, this.dataAvailableEvent.SafeWaitHandle);
                // The event is created anew on each Open, and only received characters on port B
                // signal it; the interrupt thread is the only reader of port B.
                CheckStatus("FT_SetEventNotification", notificationStatus);


                // Start thread for receiving interrupts
                this.isRunning = true;
                this.interruptThread = new Thread(this.InterruptThreadProc);
                this.interruptThread.IsBackground = true;
                this.interruptThread.Name = "TDA5230 Interrupt Thread";
                this.interruptThread.Start();

                // Initializing succeeded
                this.isOpen = true;
            }
        }

        /// <summary>
        /// The interrupt thread is not joined. It sees isRunning false, or that it is no longer
        /// interruptThread, at its next loop check, at most about one second later, since its wait
        /// times out after 1000 ms. So an Open within that second does not keep it running. Any
        /// exception while closing is swallowed.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.isOpen)
                {
                    // Terminate interrupt thread
                    this.isRunning = false;
                    this.interruptThread = null;

                    // Close ports
                    ClosePortA();
                    ClosePortB();

                    this.isOpen = false;
                }
            }
            catch { }
        }

        public Boolean IsOpen
        {
            get { return this.isOpen; }
        }
        #endregion

        #region Port Handling

        protected void OpenPortA()
        {
            if (!this.IsPortAOpen)
            {
                IntPtr handle;

                // Opens by serial number plus 'A', the same name GetDevices split apart; a non-OK
                // status throws an ApplicationException that carries the status.
                FTD2XXNative.FT_STATUS status = FTD2XXNative.FT_OpenEx(this.SerialNumber + 'A', FTD2XXNative.FT_OpenExFlags.FT_OPEN_BY_SERIAL_NUMBER, out handle);
                if (status != FTD2XXNative.FT_STATUS.FT_OK)
                {
                    String msg = String.Format("Unable to open port A; return code: {0}.", status);
                    throw new ApplicationException(msg);
                }
                else
                {
                    this.handlePortA = handle;
                }
            }
        }
        protected void ClosePortA()
        {
            // The close status is not checked, and the handle is zeroed either way, so the port
            // counts as closed afterwards.
            if (this.IsPortAOpen)
            {
                FTD2XXNative.FT_Close(this.handlePortA);
                this.handlePortA = IntPtr.Zero;
            }
        }
        public Boolean IsPortAOpen
        {
            get { return this.handlePortA != IntPtr.Zero; }
        }

        protected void OpenPortB()
        {
            if (!this.IsPortBOpen)
            {
                IntPtr handle;

                // Same as port A, using the serial number plus 'B'.
                FTD2XXNative.FT_STATUS status = FTD2XXNative.FT_OpenEx(this.SerialNumber + 'B', FTD2XXNative.FT_OpenExFlags.FT_OPEN_BY_SERIAL_NUMBER, out handle);
                if (status != FTD2XXNative.FT_STATUS.FT_OK)
                {
                    String msg = String.Format("Unable to open port B; return code: {0}.", status);
                    throw new ApplicationException(msg);
                }
                else
                {
                    this.handlePortB = handle;
                }
            }
        }
        protected void ClosePortB()
        {
            if (this.IsPortBOpen)
            {
                FTD2XXNative.FT_Close(this.handlePortB);
                this.handlePortB = IntPtr.Zero;
            }
        }
        public Boolean IsPortBOpen
        {
            get { return this.handlePortB != IntPtr.Zero; }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Explicit implementation, so it is reachable only through an IDisposable reference, such
        /// as a using statement. Finalization is suppressed because Dispose(true) has already
        /// closed the ports.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing and finalizer paths do the same work: stop the thread's loop, close both
        /// ports and mark the object disposed, so later commands throw ObjectDisposedException.
        /// isOpen is not changed here.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            {
                // Stops the interrupt thread as Close does.
                this.isRunning = false;
                ClosePortA();
                ClosePortB();

                // Do not call Close here because it might
                // lead to problems when the GC runs.

                this.disposed = true;
            }
        }
        /// <summary>
        /// Closes any native handles still open through the same Dispose path.
        /// </summary>
        ~Tda5230Device()
        {
            Dispose(false);
        }

        /// <summary>
        /// The disposed check comes first, so a disposed object reports ObjectDisposedException
        /// rather than the not-open error.
        /// </summary>
        private void CheckPortAOpen()
        {
            if (this.disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (this.handlePortA == IntPtr.Zero)
                throw new InvalidOperationException("Open port A first.");
        }
        private void CheckPortBOpen()
        {
            if (this.disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (this.handlePortB == IntPtr.Zero)
                throw new InvalidOperationException("Open port B first.");
        }
        #endregion

        #region Data Rate

        /// <summary>
        /// dataRate starts at 0, so the first non-zero value is always sent, and setting the
        /// current value again sends nothing.
        /// </summary>
        public Int32 DataRate
        {
            get { return this.dataRate; }
            set
            {
                CheckPortAOpen();

                if (value != this.dataRate)
                {
                    // Divisor from the requested rate: 1000 gives 12 / (1.0 * 2) - 1 = 5, and 500
                    // gives 12 / 1.0 - 1 = 11. The cast drops any fraction, so 700 gives 7.57 and
                    // then 7.
                    Int32 divisor = (Int32)(12.0 / ((value / 1000.0) * 2) - 1);

                    Byte[] buffer = new Byte[3];
                    buffer[0] = 0x86;
                    // The divisor is sent low byte first, so 300 goes out as 0x2C and then 0x01.
                    buffer[1] = (Byte)(divisor & 0xff);
                    buffer[2] = (Byte)((divisor >> 8) & 0xff);

                    Write(this.handlePortA, buffer);
                    // Stored only after the write succeeds, so a failed write keeps the old value
                    // and the same rate is sent again on the next set.
                    this.dataRate = value;
                }
            }
        }
        # endregion

        #region Reset Device
        public void ResetTda5230()
        {
            lock (this.SyncRoot)
            {
                // Holds SyncRoot so the reset cannot interleave with another command or with the
                // interrupt thread's reads.
                if (!this.isUwLinkBoard)
                {
                    Byte[] buffer = new Byte[3];
                    CheckPortAOpen();
                    buffer[0] = 0x80;      //"Set Data Bits Low Byte" command
                    buffer[1] = 0x00;      //set data bits low to 0x00
                    buffer[2] = 0x1b;      //set pin directions low to 0x1b

                    Write(this.handlePortA, buffer);
                    Thread.Sleep(50);      //sleep for 50 milliseconds

                    buffer[0] = 0x80;      //"Set Data Bits Low Byte" command
                    buffer[1] = 0x10;      //set data bits low to 0x10
                    buffer[2] = 0x1b;      //set pin directions low to 0x1b

                    Write(this.handlePortA, buffer);
                }
                else
                {
                    CheckPortBOpen();
                    // A single command byte. The reply arrives on the interrupt thread, which
                    // stores it in response without taking SyncRoot, so it can answer while this
                    // method still holds the lock.
                    Write(this.handlePortB, new Byte[] { 0xD3 });

                    // A timeout, a reply of the wrong kind and a reply with a non-zero status all
                    // throw the same message.
                    if (!this.responseAvailable.WaitOne(2000, false))
                    {
                        throw new Exception("Reset failed.");
                    }

                    if (this.response.Type != CommandType.Reset || !this.response.Succeeded)
                    {
                        throw new Exception("Reset failed.");
                    }
                }
            }
        }
        #endregion

        #region WriteRegister
        public void WriteRegister(Int32 address, Int32 value)
        {
            lock (this.SyncRoot)
            {
                if (!this.isUwLinkBoard)
                {
                    Byte[] buffer;

                    CheckPortAOpen();
                    // Fixed sequence with the register at index 13 and the value at index 14. The
                    // Byte casts keep only the low 8 bits, so address 0x1A5 is sent as 0xA5.
                    buffer = new Byte[]
                {
                    0x80, 0x1F, 0x1B,
                    0x80, 0x17, 0x1B,
                    0x80, 0x16, 0x0B,
                    0x11, 0x02, 0x00, 0x02, 0x00, 0x00,
                    0x80, 0x11, 0x1b,
                    0x80, 0x19, 0x1b,
                    0x80, 0x1F, 0x1B,
                };

                    // Register
                    buffer[13] = (Byte)address;
                    // Value
                    buffer[14] = (Byte)value;

                    // No reply is read on this path, so the method returns once the driver accepts
                    // the bytes.
                    Write(this.handlePortA, buffer);
                }
                else
                {
                    CheckPortBOpen();
                    // The frame is the command byte, then the register and the value, each cut to
                    // 8 bits. HandleCommand marks the reply successful when its third byte is 0.
                    Write(this.handlePortB, new Byte[] { 0xD2, (Byte)address, (Byte)value });

                    if (!this.responseAvailable.WaitOne(2000, false))
                    {
                        throw new Exception("Write Register failed.");
                    }

                    if (this.response.Type != CommandType.WriteRegister || !this.response.Succeeded)
                    {
                        throw new Exception("Write Register failed.");
                    }
                }
            }
        }

        public void WriteRegisters(IList<RegisterItem> values)
        {
            // Checked before the lock is taken, so a null list throws without touching the device.
            if (values == null)
                throw new ArgumentNullException("values");

            lock (this.SyncRoot)
            {
                if (!this.isUwLinkBoard)
                {
                    // The direct board gets a separate WriteRegister call for each item, with
                    // SyncRoot held across the whole list; an empty list sends nothing.
                    foreach (RegisterItem item in values)
                    {
                        WriteRegister(item.Address, item.Value);
                    }
                }
                else
                {
                    // A frame of 2 + 2n bytes: the command byte, the count, then an address and a
                    // value for each item, so 3 items give 8 bytes. The count goes out as one
                    // byte, so only its low 8 bits are sent. An empty list still sends the
                    // two-byte header and waits for a reply.
                    Byte[] buffer = new Byte[2 + (values.Count * 2)];
                    CheckPortBOpen();
                    buffer[0] = 0xD6;
                    buffer[1] = (Byte)values.Count;

                    for (Int32 i = 0; i < values.Count; i++)
                    {
                        buffer[2 + i * 2] = (Byte)values[i].Address;
                        buffer[3 + i * 2] = (Byte)values[i].Value;
                    }

                    Write(this.handlePortB, buffer);

                    if (!this.responseAvailable.WaitOne(2000, false))
                    {
                        throw new Exception("Write Register failed.");
                    }

                    if (this.response.Type != CommandType.WriteMultipleRegisters || !this.response.Succeeded)
                    {
                        throw new Exception("Write Register failed.");
                    }
                }
            }
        }
        #endregion

        #region ReadRegister

        public Int32 ReadRegister(Int32 address)
        {
            Int32 answer;
            lock (this.SyncRoot)
            {
                if (!this.isUwLinkBoard)
                {
                    Byte[] buffer;

                    CheckPortAOpen();
                    // The register is written into index 13, and the reply is read back from port
                    // A as exactly one byte.
                    buffer = new Byte[]
                    {
                        0x80, 0x1F, 0x1B,
                        0x80, 0x17, 0x1B, 
                        0x80, 0x16, 0x0B,
                        0x11, 0x01, 0x00, 0x03, 0x00, 0x20, 0x00, 0x00,
                        0x80, 0x11, 0x1b,
                        0x80, 0x19, 0x1b,
                        0x80, 0x1F, 0x1B,
                    };

                    // Register
                    buffer[13] = (Byte)address;

                    Write(this.handlePortA, buffer);
                    // Read waits for one byte within port A's read timeout and throws if none
                    // arrives, so the result is 0 to 255.
                    answer = Read(this.handlePortA, 1)[0];
                }
                else
                {
                    CheckPortBOpen();
                    // Two-byte frame. The reply is the command byte, 0x01, then the value, which
                    // HandleCommand stores in RegisterValue.
                    Write(this.handlePortB, new Byte[] { 0xD1, (Byte)address });


                    if (!this.responseAvailable.WaitOne(2000, false))
                    {
                        throw new Exception("Read Register failed.");
                    }

                    if (this.response.Type != CommandType.ReadRegister || !this.response.Succeeded)
                    {
                        throw new Exception("Read Register failed.");
                    }

                    answer = this.response.RegisterValue;
                }
            }

            return answer;

        }
        #endregion

        #region FIFO
        /// <summary>
        /// Copies the four FIFO data bytes into buffer at offset and returns the status byte. The
        /// buffer must hold at least offset + 4 bytes, or Buffer.BlockCopy throws.
        /// </summary>
        public Int32 ReadFifo(Byte[] buffer, Int32 offset)
        {
            Int32 answer;

            lock (this.SyncRoot)
            {
                if (!this.isUwLinkBoard)
                {
                    CheckPortAOpen();

                    Byte[] outBuffer = new Byte[]
                    {
                        0x80, 0x1F, 0x1B,
                        0x80, 0x17, 0x1B, 
                        0x80, 0x16, 0x0B,
                        0x11, 0x00, 0x00, 0x04, 0x20, 0x04, 0x00,
                        0x80, 0x11, 0x1b,
                        0x80, 0x19, 0x1b,
                        0x80, 0x1F, 0x1B,
                    };

                    Write(this.handlePortA, outBuffer);
                    // The reply is five bytes: four data bytes, then the status.
                    Byte[] reply = Read(this.handlePortA, 5);

                    // First 4 bytes with data
                    Buffer.BlockCopy(reply, 0, buffer, offset, 4);

                    // Last byte with FIFO status
                    answer = reply[4];
                }
                else
                {
                    CheckPortBOpen();
                    // The reply frame is seven bytes: the command byte, length 5, four data bytes
                    // and the status, which HandleCommand parses into FifoData and FifoStatus.
                    Write(this.handlePortB, new Byte[] { 0xD4 });

                    if (!this.responseAvailable.WaitOne(2000, false))
                    {
                        throw new Exception("Read Register failed.");
                    }

                    if (this.response.Type != CommandType.ReadFifo || !this.response.Succeeded)
                    {
                        throw new Exception("Read Register failed.");
                    }

                    // First 4 bytes with data
                    Buffer.BlockCopy(this.response.FifoData, 0, buffer, offset, 4);

                    // Last byte with FIFO status
                    answer = this.response.FifoStatus;
                }
            }
            return answer;
        }
        #endregion

        #region ThreadProc

        /// <summary>
        /// Runs until isRunning is false or Close has let go of this thread. Each pass waits up to
        /// 1 s for data on port B, so a stop request is seen within about a second.
        /// </summary>
        private void InterruptThreadProc()
        {
            FTD2XXNative.FT_STATUS status;
            Int32 rxBytes;
            Int32 txBytes;
            Int32 eventStatus;
            Byte[] ftdiBuffer;
            Int32 bytesRead;

            // Discards anything already queued on port B before the loop starts.
            FTD2XXNative.FT_Purge(this.handlePortB, FTD2XXNative.FT_PurgeFlags.All);

            ftdiBuffer = new Byte[256];

            while (this.isRunning && this.interruptThread == Thread.CurrentThread)
            {
                try
                {
                    // Wait for data
                    if (this.dataAvailableEvent.WaitOne(1000, false))
                    {
                        // Query status
                        status = FTD2XXNative.FT_GetStatus(this.handlePortB, out rxBytes, out txBytes, out eventStatus);

                        // Only a positive rxBytes leads to a read. The buffer grows to the largest
                        // queued count seen, is reused afterwards and never shrinks.
                        if (rxBytes > 0)
                        {
                            // Allocate new buffer
                            if (ftdiBuffer.Length < rxBytes)
                                ftdiBuffer = new Byte[rxBytes];

                            // Read data
                            status = FTD2XXNative.FT_Read(this.handlePortB, ftdiBuffer, rxBytes, out bytesRead);

                            // A failed read or a read of zero bytes is ignored, and the loop waits
                            // again.
                            if (status == FTD2XXNative.FT_STATUS.FT_OK)
                            {
                                if (bytesRead > 0)
                                {
                                    PrintDebugInfo(ftdiBuffer, bytesRead);

                                    if (this.isUwLinkBoard)
                                    {
                                        // On the framed board, the received bytes are parsed as
                                        // reply and interrupt frames.
                                        HandleCommand(ftdiBuffer, bytesRead);
                                    }
                                    else
                                    {
                                        // On the direct board, the received bytes only signal an
                                        // interrupt and their content is not used. The thread then
                                        // reads register 0x04 and four 4-byte FIFO chunks into
                                        // offsets 0, 4, 8 and 12.
                                        Int32 interruptStatus;
                                        Int32 fifoStatus;
                                        Byte[] fifoData;

                                        // One lock over all five reads keeps a user command from
                                        // slipping in between them; ReadRegister and ReadFifo
                                        // re-enter it.
                                        lock (this.SyncRoot)
                                        {
                                            interruptStatus = this.ReadRegister(0x04);
                                            fifoStatus = 0;
                                            fifoData = new Byte[16];
                                            for (Int32 i = 0; i < 4; i++)
                                            {
                                                // fifoStatus is the sum of the four status bytes, so
                                                // statuses 1, 1, 0 and 2 give 4.
                                                fifoStatus += ReadFifo(fifoData, i * 4);
                                            }

                                        }

                                        // Raised after the lock is released; the handlers run on
                                        // the thread pool.
                                        this.OnTdaInterruptReceived(new TdaInterruptEventArgs(interruptStatus, fifoStatus, fifoData));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // Rethrown, so an interrupt of this thread ends the loop instead of being
                    // shown as bad data.
                    throw;
                }
                catch (Exception err)
                {
                    // Any other exception, such as an invalid frame or a short register read, is
                    // shown in a modal box on this thread. The loop pauses until the box is
                    // dismissed, then carries on.
                    MessageBox.Show(err.Message, "Invalid data received from TDA device.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// Calls are kept only in builds that define DEBUG, and the body is empty.
        /// </summary>
        [Conditional("DEBUG")]
        private static void PrintDebugInfo(Byte[] ftdiBuffer, Int32 bytesRead)
        {
        }

        #endregion

        #region HandleCommands

        /// <summary>
        /// This function handles the data received by the module,
        /// which can either be command reponses or interrupts.
        /// </summary>
        private void HandleCommand(Byte[] buffer, Int32 length)
        {
            // Walks the chunk frame by frame. Each frame starts with a command byte and a length
            // byte, and pos moves past the whole frame. Each chunk is parsed on its own, with no
            // state kept between calls.
            Int32 pos = 0;

            while (pos < length)
            {
                switch (buffer[pos])
                {
                    case 0xd1: // Read command.
                        // A length byte other than the expected one throws, which drops the rest
                        // of this chunk.
                        if (buffer[pos + 1] != 0x01)
                        {
                            throw new Exception("Invalid Response.");
                        }

                        // The fields are filled before Set, so the waiter reads a complete reply
                        // once its wait returns.
                        this.response.Type = CommandType.ReadRegister;
                        this.response.Succeeded = true;
                        // Frame d1 01 v; for example, d1 01 2A stores 42 as RegisterValue.
                        this.response.RegisterValue = buffer[pos + 2];

                        this.responseAvailable.Set();
                        pos += 3;
                        break;

                    case 0xd2: // Write command.
                        if (buffer[pos + 1] != 0x01)
                        {
                            throw new Exception("Invalid Response.");
                        }

                        this.response.Type = CommandType.WriteRegister;
                        // A status byte of 0 means success: d2 01 00 succeeds, while d2 01 03
                        // fails.
                        this.response.Succeeded = buffer[pos + 2] == 0;
                        this.responseAvailable.Set();
                        pos += 3;
                        break;

                    case 0xd3: // Reset command.
                        if (buffer[pos + 1] != 0x01)
                        {
                            throw new Exception("Invalid Response.");
                        }

                        this.response.Type = CommandType.Reset;
                        this.response.Succeeded = buffer[pos + 2] == 0;
                        this.responseAvailable.Set();
                        pos += 3;
                        break;

                    case 0xd4: // FIFO command.
                        // Length 5 covers four data bytes and the status, so d4 05 a b c d s is 7
                        // bytes in all.
                        if (buffer[pos + 1] != 5)
                        {
                            throw new Exception("Invalid Response.");
                        }

                        this.response.Type = CommandType.ReadFifo;
                        this.response.Succeeded = true;
                        this.response.FifoData = new Byte[4];
                        Buffer.BlockCopy(buffer, pos + 2, this.response.FifoData, 0, 4);
                        this.response.FifoStatus = buffer[pos + 6];

                        this.responseAvailable.Set();
                        pos += 7;
                        break;

                    // Interrupt.
                    case 0xd5:

                        // Length
                        if (buffer[pos + 1] != 18)
                        {
                            throw new Exception("Invalid Response.");
                        }

                        // Interrupt frame: d5, length 18, the interrupt status, the FIFO status,
                        // then 16 FIFO bytes, 20 bytes in all. It does not touch response or
                        // responseAvailable, so an interrupt arriving during a command does not
                        // end that command's wait.
                        Int32 status = buffer[pos + 2];
                        Int32 fifoStatus = buffer[pos + 3];
                        Byte[] fifoData = new Byte[16];
                        Buffer.BlockCopy(buffer, pos + 4, fifoData, 0, 16);

                        pos += 20;
                        OnTdaInterruptReceived(new TdaInterruptEventArgs(status, fifoStatus, fifoData));

                        break;

                    // Write Module Command
                    case 0xd6:
                        if (buffer[pos + 1] != 0x01)
                        {
                            throw new Exception("Invalid Response.");
                        }

                        this.response.Type = CommandType.WriteMultipleRegisters;
                        this.response.Succeeded = buffer[pos + 2] == 0;
                        this.responseAvailable.Set();
                        pos += 3;
                        break;

                    default:
                        // A byte that starts no known frame is skipped on its own until a known
                        // command byte appears.
                        pos++;
                        break;
                }
            }
        }

        private void OnTdaInterruptReceived(TdaInterruptEventArgs args)
        {
            // Copied to a local, so a handler removed on another thread after the null check
            // cannot leave the field null for the calls below.
            EventHandler<TdaInterruptEventArgs> handler = this.tdaInterruptReceived;
            if (handler != null)
            {
                // BeginInvoke runs each handler on a thread-pool thread, so the interrupt thread
                // does not wait for them. It takes a single target, hence one call per handler.
                // EndInvoke in the callback completes the call.
                foreach (EventHandler<TdaInterruptEventArgs> target in handler.GetInvocationList())
                {
                    // Every handler receives the same args instance, and the handlers may run at
                    // the same time on different pool threads.
                    target.BeginInvoke(this, args, result => target.EndInvoke(result), null);
                }
            }
        }

        #endregion

        #region Low Level I/O

        /// <summary>
        /// Runs FT_Purge and throws through CheckStatus on a non-OK status.
        /// </summary>
        private static void Purge(IntPtr handle, FTD2XXNative.FT_PurgeFlags flags)
        {
            FTD2XXNative.FT_STATUS status = FTD2XXNative.FT_Purge(handle, flags);
            CheckStatus("FT_Purge", status);
        }

        private static void Write(IntPtr handle, Byte[] buffer)
        {
            FTD2XXNative.FT_STATUS status;
            Int32 bytesWritten;

            // A non-OK status throws through CheckStatus.
            status = FTD2XXNative.FT_Write(handle, buffer, buffer.Length, out bytesWritten);
            CheckStatus("FT_Write", status);
        }

        /// <summary>
        /// Returns whatever is queued, without waiting: an empty array when rxBytes is 0, otherwise
        /// exactly that many bytes through Read(handle, count).
        /// </summary>
        private Byte[] Read(IntPtr handle)
        {
            FTD2XXNative.FT_STATUS status;
            Int32 rxBytes;
            Int32 txBytes;
            Int32 eventStatus;

            status = FTD2XXNative.FT_GetStatus(handle, out rxBytes, out txBytes, out eventStatus);
            CheckStatus("FT_GetStatus", status);

            if (rxBytes > 0)
            {
                return Read(handle, rxBytes);
            }
            else
            {
                return new Byte[0];
            }
        }

        /// <summary>
        /// FT_Read waits up to the port's read timeout set in Open. Receiving fewer bytes than
        /// asked for, including none after a timeout, throws.
        /// </summary>
        private Byte[] Read(IntPtr handle, Int32 byteCount)
        {
            FTD2XXNative.FT_STATUS status;
            Int32 bytesRead;
            Byte[] buffer = new Byte[byteCount];

            status = FTD2XXNative.FT_Read(handle, buffer, byteCount, out bytesRead);
            CheckStatus("FT_Read", status);

            if (bytesRead != byteCount)
            {
                throw new Exception("FT_Read returned less bytes than expected.");
            }

            return buffer;
        }
        #endregion

        #region Helpers

        private static void CheckStatus(String name, FTD2XXNative.FT_STATUS status)
        {
            // Any non-OK status becomes a plain Exception whose message names the call followed by
            // "returned" and the status value.
            if (status != FTD2XXNative.FT_STATUS.FT_OK)
            {
                throw new Exception(String.Format("{0} returned {1}.", name, status));
            }
        }

        /// <summary>
        /// The driver fills fixed-size buffers with zero-terminated ASCII strings.
        /// </summary>
        private static String GetString(Byte[] buffer)
        {
            // Cuts at the first zero, so {0x41, 0x42, 0} gives "AB". With no zero byte, the whole
            // buffer becomes the string.
            Int32 length = Array.IndexOf(buffer, (Byte)0);
            return System.Text.Encoding.ASCII.GetString(buffer, 0, length < 0 ? buffer.Length : length);
        }

        #endregion

        /// <summary>
        /// Holds the last reply HandleCommand parsed. Which fields matter depends on Type:
        /// RegisterValue for ReadRegister, FifoData and FifoStatus for ReadFifo, and Succeeded for
        /// every kind.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CommandResponse
        {
            public CommandType Type;
            public Boolean Succeeded;
            public Int32 RegisterValue;
            public Byte[] FifoData;
            public Int32 FifoStatus;
        }
    }
}
