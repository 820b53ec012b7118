using System;
using System.Collections.Generic;
using UwbInterface;

namespace UwbControl
{
    public partial class UwbDevice
    {
        static bool s_hwaEnabled;
        static bool s_ndisEnabled;

        public static List<WUSB_DEVICE_PARAMETERS> DeviceList { get { throw new NotImplementedException(); } }
        public static bool HostDeviceHMC { get { throw new NotImplementedException(); } }

        public static Exception WusbEnable()
        {
            IntPtr hDevice;
            Exception error = Win32Methods.OpenDeviceInterface(GUID_DEVINTERFACE_UWBHWA, out hDevice);
            if (error != null)
                return error;
            throw new NotImplementedException();
        }
        public static Exception EnableHwa_AfterHostInitialized() { throw new NotImplementedException(); }
        public static Exception EnableNdis()
        {
            IntPtr hDevice;
            Exception error = Win32Methods.OpenDeviceInterface(GUID_DEVINTERFACE_UWBIP, out hDevice);
            if (error != null)
                return error;
            throw new NotImplementedException();
        }
        public static Exception EnableNdis_AfterHostInitialized() { throw new NotImplementedException(); }
        public static void DisableNdis() { throw new NotImplementedException(); }
        public static Exception UWBAssociateDevice(Guid cdid, Guid ck, string name) { throw new NotImplementedException(); }
        public static Exception UWBDisassociateDevice(Guid cdid) { throw new NotImplementedException(); }
        public static Exception UWBSetDeviceName(Guid cdid, string name) { throw new NotImplementedException(); }
        public static Exception UWBGetDeviceName(Guid cdid, out string name) { throw new NotImplementedException(); }
        public static Exception UWBDisconnectDevice(Guid cdid) { throw new NotImplementedException(); }
        public static Exception ProcessReportDeviceAddressChange(Guid cdid, ushort remoteId) { throw new NotImplementedException(); }
        public static void ProcessReportDeviceDisconnected(Guid cdid) { throw new NotImplementedException(); }
        public static bool UWBGetConnectionInfo(byte[] macAddr, ushort mboaAddr, out WiMediaConnectionInfo ci) { throw new NotImplementedException(); }
        public static Exception UWBGetVersion(UWB_CLIENT client, out UwbVersion version) { throw new NotImplementedException(); }
        public static Exception DoFourWayHandShake(ushort remoteId, IntPtr device, Guid cdid) { throw new NotImplementedException(); }
        public static int GetDeviceStatus(string device) { throw new NotImplementedException(); }
        public static void ResetDeviceStatus(string device) { throw new NotImplementedException(); }
    }
}
