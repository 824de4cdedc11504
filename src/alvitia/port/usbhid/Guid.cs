/*
 * Declares managed layouts for Windows SetupAPI and HID structures, plus the DIGCF flags used when
 * enumerating device interfaces through P/Invoke.
 */
using System;

namespace alvitia.port.usbhid
{
    public struct DEV_BROADCAST_HDR
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
    }
    /// <summary>
    /// Each value is a distinct bit, so flags can be OR-ed together; for example, DIGCF_PRESENT |
    /// DIGCF_DEVICEINTERFACE gives 0x12.
    /// </summary>
    public enum DIGCF
    {
        DIGCF_DEFAULT = 0x00000001,  // only valid with DIGCF_DEVICEINTERFACE
        DIGCF_PRESENT = 0x00000002,
        DIGCF_ALLCLASSES = 0x00000004,
        DIGCF_PROFILE = 0x00000008,
        DIGCF_DEVICEINTERFACE = 0x00000010
    }
    public struct HIDD_ATTRIBUTES
    {
        public int Size;
        public UInt16 VendorID;
        public UInt16 ProductID;
        public UInt16 VersionNumber;
    }
    public struct SP_DEVICE_INTERFACE_DATA
    {
        public int cbSize;
        public System.Guid interfaceClassGuid;
        public int flags;
        public int reserved;
    }

    /// <summary>
    /// Pack = 2 places devicePath straight after the 4-byte cbSize. devicePath holds only the first
    /// character of the path text that follows in the buffer.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
     struct SP_DEVICE_INTERFACE_DETAIL_DATA
    {
        internal int cbSize;
        internal short devicePath;
    }



}
