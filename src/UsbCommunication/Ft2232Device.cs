/*
 * Holds the identity of one dual-port bridge board as enumeration builds it: flags, type, vendor
 * and product IDs, serial number, description and the location IDs of both ports. Values are read
 * through public getters and written only through internal Set_ methods, so code outside the
 * assembly cannot change the record. Tda5230Device.GetDevices fills it from the port A node and
 * adds the port B location afterwards. The device object then uses the serial number to open each
 * port.
 */
using System;

namespace Pma5110Keyfob.UsbCommunication
{
    [Serializable]
    public class Ft2232Device
    {
        /// <summary>
        /// Flags and the two location IDs are stored as UInt32 but exposed as Int64, so the widened
        /// values are never negative.
        /// </summary>
        private UInt32 flags;
        private D2xxType type;
        private Int32 vendorId;
        private Int32 productId;
        private UInt32 locationIdPortA;
        private UInt32 locationIdPortB;
        private String serialNumber;
        private String description;

        /// <summary>
        /// Internal, so instances come only from this assembly. The type starts as Unknown and both
        /// strings start empty rather than null.
        /// </summary>
        internal Ft2232Device()
        {
            this.type = D2xxType.Unknown;
            this.serialNumber = String.Empty;
            this.description = String.Empty;
        }

        public Int64 Flags
        {
            get { return this.flags; }
        }
        internal void Set_Flags(UInt32 value)
        {
            this.flags = value;
        }
        /// <summary>
        /// Gets the FT232 device type.
        /// </summary>
        public D2xxType Type
        {
            get { return this.type; }
        }
        internal void Set_Type(D2xxType value)
        {
            this.type = value;
        }
        /// <summary>
        /// Gets the vendor ID.
        /// </summary>
        public Int32 VendorId
        {
            get { return this.vendorId; }
        }
        internal void Set_VendorId(Int32 value)
        {
            this.vendorId = value;
        }
        /// <summary>
        /// Gets the product ID.
        /// </summary>
        public Int32 ProductId
        {
            get { return this.productId; }
        }
        internal void Set_ProductId(Int32 value)
        {
            this.productId = value;
        }
        /// <summary>
        /// Gets the serial number.
        /// </summary>
        public String SerialNumber
        {
            get { return this.serialNumber; }
        }
        internal void Set_SerialNumber(String value)
        {
            this.serialNumber = value;
        }
        /// <summary>
        /// Gets the description.
        /// </summary>
        public String Description
        {
            get { return this.description; }
        }
        internal void Set_Description(String value)
        {
            this.description = value;
        }
        /// <summary>
        /// Gets the location ID for port A.
        /// </summary>
        public Int64 LocationIdPortA
        {
            get { return this.locationIdPortA; }
        }
        internal void Set_LocationIdPortA(UInt32 value)
        {
            this.locationIdPortA = value;
        }
        /// <summary>
        /// Gets the location ID for port B.
        /// </summary>
        public Int64 LocationIdPortB
        {
            get { return this.locationIdPortB; }
        }
        internal void Set_LocationIdPortB(UInt32 value)
        {
            this.locationIdPortB = value;
        }
    }
}
