using System;

namespace Pma5110Keyfob.UsbCommunication
{
    /// <summary>
    /// The device type codes (FT_DEVICE_...) that the D2XX driver reports for each device node.
    /// </summary>
    public enum D2xxType
    {
        BM = 0,
        AM = 1,
        Device100AX = 2,
        Unknown = 3,
        FT2232C = 4,
        FT232R = 5,
        FT2232H = 6,
        FT4232H = 7,
        FT232H = 8
    }
}
