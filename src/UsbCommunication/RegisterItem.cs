/*
 * Pairs a register address with a value for Tda5230Device.WriteRegisters, which sends only the low
 * 8 bits of each field.
 */
using System;

namespace Pma5110Keyfob.UsbCommunication
{
    public struct RegisterItem
    {
        private Int32 address;
        private Int32 value;

        public RegisterItem(Int32 address, Int32 value)
        {
            this.address = address;
            this.value = value;
        }

        public Int32 Address
        {
            get { return this.address; }
            set { this.address = value; }
        }
        public Int32 Value
        {
            get { return this.value; }
            set { this.value = value; }
        }
    }
}
