using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Pma5110Keyfob.UsbCommunication
{
    /// <summary>
    /// P/Invoke declarations of the D2XX driver calls that Tda5230Device makes. The library name
    /// is lower case, so that Mono resolves it to libftd2xx.so on Linux.
    /// </summary>
    internal static class FTD2XXNative
    {
        private const String DllName = "ftd2xx.dll";

        #region Enums

        public enum FT_STATUS : UInt32
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_NOT_SUPPORTED,
            FT_OTHER_ERROR,
            FT_DEVICE_LIST_NOT_READY
        }

        /// <summary>
        /// All is FT_PURGE_RX (1) and FT_PURGE_TX (2) together.
        /// </summary>
        [Flags]
        public enum FT_PurgeFlags : UInt32
        {
            All = 3
        }

        public enum BitModes : Byte
        {
            ResetBitMode = 0x00,
            MPSSE = 0x02
        }

        public enum WordLength : Byte
        {
            FT_BITS_8 = 8
        }

        public enum StopBits : Byte
        {
            FT_STOP_BITS_2 = 2
        }

        public enum Parity : Byte
        {
            FT_PARITY_NONE = 0
        }

        public enum FlowControl : UInt16
        {
            FT_FLOW_NONE = 0x0000
        }

        [Flags]
        public enum FT_EventFlags : UInt32
        {
            FT_EVENT_RXCHAR = 1
        }

        public enum FT_OpenExFlags : UInt32
        {
            FT_OPEN_BY_SERIAL_NUMBER = 1
        }

        #endregion

        #region Device list

        [DllImport(DllName)]
        public static extern FT_STATUS FT_CreateDeviceInfoList(out UInt32 numDevs);

        /// <summary>
        /// serialNumber takes 16 bytes and description 64, each a zero-terminated ASCII string.
        /// </summary>
        [DllImport(DllName)]
        public static extern FT_STATUS FT_GetDeviceInfoDetail(UInt32 index, out UInt32 flags, out UInt32 type, out UInt32 id, out UInt32 locId, [Out] Byte[] serialNumber, [Out] Byte[] description, out IntPtr handle);

        #endregion

        #region Open / Close

        [DllImport(DllName)]
        public static extern FT_STATUS FT_OpenEx([MarshalAs(UnmanagedType.LPStr)] String arg, FT_OpenExFlags flags, out IntPtr handle);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_Close(IntPtr handle);

        #endregion

        #region Settings

        [DllImport(DllName)]
        public static extern FT_STATUS FT_ResetDevice(IntPtr handle);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_Purge(IntPtr handle, FT_PurgeFlags mask);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_SetBitMode(IntPtr handle, Byte mask, BitModes mode);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_SetBaudRate(IntPtr handle, UInt32 baudRate);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_SetDataCharacteristics(IntPtr handle, WordLength wordLength, StopBits stopBits, Parity parity);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_SetFlowControl(IntPtr handle, FlowControl flowControl, Byte xon, Byte xoff);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_SetLatencyTimer(IntPtr handle, Byte latency);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_SetTimeouts(IntPtr handle, UInt32 readTimeout, UInt32 writeTimeout);

        /// <summary>
        /// The driver sets the event whenever one of the given events occurs on the port.
        /// </summary>
        [DllImport(DllName)]
        public static extern FT_STATUS FT_SetEventNotification(IntPtr handle, FT_EventFlags mask, SafeWaitHandle eventHandle);

        #endregion

        #region Data

        [DllImport(DllName)]
        public static extern FT_STATUS FT_GetStatus(IntPtr handle, out Int32 rxBytes, out Int32 txBytes, out Int32 eventStatus);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_Read(IntPtr handle, [Out] Byte[] buffer, Int32 bytesToRead, out Int32 bytesReturned);

        [DllImport(DllName)]
        public static extern FT_STATUS FT_Write(IntPtr handle, Byte[] buffer, Int32 bytesToWrite, out Int32 bytesWritten);

        #endregion
    }
}
