using System;
using UwbInterface;

namespace UwbControl
{
    /// <summary>
    /// A Wireless USB device plugged by cable, reached through the cable-association driver.
    /// </summary>
    public class UwbCableDevice
    {
        public UwbCableDevice(Guid interfaceGuid) { throw new NotImplementedException(); }

        public WUSB_DEVICE_PARAMETERS DeviceParemeters { get { throw new NotImplementedException(); } }

        public Exception OpenDevice(IntPtr serviceHandle) { throw new NotImplementedException(); }
        public Exception DoCableAssociationRequestDevice(out Guid cdid, out Guid baddr) { throw new NotImplementedException(); }
        public Exception DoCableAssociationUpdateDevice(Guid cdid, Guid baddr) { throw new NotImplementedException(); }
        public Exception CloseDevice() { throw new NotImplementedException(); }
    }
}
