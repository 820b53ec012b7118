using System;
using System.Collections.Generic;
using UwbInterface;
using UwbComplianceInterface;

namespace UwbControl
{
    public partial class UwbDevice
    {
        public static Exception ioctlSetChannel(uint channel) { throw new NotImplementedException(); }
        public static Exception ioctlGetDeviceAddress(int addressType, out byte[] address) { throw new NotImplementedException(); }
        public static Exception ioctlDeviceAddressManagement(byte setBit, byte addressType, ref byte[] address) { throw new NotImplementedException(); }
        public static Exception ioctlResetDevice() { throw new NotImplementedException(); }
        public static Exception ioctlScanCmd(uint channelNumber, UWB_MW_SCAN_TYPE scanType) { throw new NotImplementedException(); }
        public static Exception ioctlSetBeaconFilter(byte[] beaconSlots, bool enable) { throw new NotImplementedException(); }
        public static Exception GetIes(out List<BEACON_IE> ies) { throw new NotImplementedException(); }
        public static Exception ioctlSetIes(List<MBOA_BEACON_IE> ies) { throw new NotImplementedException(); }
        public static Exception ioctlSetDrpIes(DRP_IE[] drpIes, bool store) { throw new NotImplementedException(); }
        public static Exception SetNotificationFilter(ushort notification, NotificationFilteringMode mode, bool store) { throw new NotImplementedException(); }
        public static Exception ioctlSleep(byte duration) { throw new NotImplementedException(); }
        public static Exception ioctlStartBeaconing(int channel, ushort bpstOffset) { throw new NotImplementedException(); }
        public static Exception ioctlStopBeaconing() { throw new NotImplementedException(); }
        public static Exception ioctlVendorCommand(UwbCmdEvtType type, VendorCtrlCmdsEvents cmd, byte[] data) { throw new NotImplementedException(); }
        public static void ProcessVendorCommand(UwbCmdEvtType type, VendorCtrlCmdsEvents cmd, Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessGetIeCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessReadStatisticsCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessDevAddrCmd(RECEIVE_RC_EVENT_DEV_ADDR evt) { throw new NotImplementedException(); }
        public static void ProcessDevRemoveNotify(RECEIVE_RC_EVENT_DEVICE_REMOVE evt) { throw new NotImplementedException(); }
        public static void ProcessAsProbeIeReceiveNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessBeaconSizeChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessBpoieChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessBpSlotChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessBpSwitchIeReceivedNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessBeaconReceivedNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessDevAddrConflictNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessDrpAvailChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessDrpNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessBeaconListNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
    }
}
