using System;
using System.Collections.Generic;
using UwbInterface;
using UwbComplianceInterface;

namespace UwbControl
{
    public partial class UwbDevice
    {
        /// <summary>
        /// Gives the device these DRP IEs; wait says whether to wait for its answer.
        /// </summary>
        public static Exception ioctlSetDrpIes(DRP_IE[] drpIes, bool wait)
        {
            byte[] result;
            SEND_RC_COMMAND_SET_DRP_IE cmd = new SEND_RC_COMMAND_SET_DRP_IE(new List<DRP_IE>(drpIes));
            return SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_SET_DRPIE_COMPLETE, wait, out result);
        }

        /// <summary>
        /// Adds a notification to the device's filter (it is no longer sent) or takes it out;
        /// wait says whether to wait for the device's answer.
        /// </summary>
        public static Exception SetNotificationFilter(ushort notification, NotificationFilteringMode mode, bool wait)
        {
            byte[] result;
            SEND_RC_COMMAND_SET_NOTIFICATION_FILTER cmd = new SEND_RC_COMMAND_SET_NOTIFICATION_FILTER();
            cmd.wNotification = notification;
            cmd.bEnableState = (byte)((mode == NotificationFilteringMode.AddToFilter) ? 1 : 0);
            return SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_SET_NOTIFICATION_FILTER, wait, out result);
        }

        public static Exception ioctlSetChannel(uint channel) { throw new NotImplementedException(); }
        public static Exception ioctlGetDeviceAddress(int addressType, out byte[] address) { throw new NotImplementedException(); }
        public static Exception ioctlDeviceAddressManagement(byte setBit, byte addressType, ref byte[] address) { throw new NotImplementedException(); }
        public static Exception ioctlResetDevice() { throw new NotImplementedException(); }
        public static Exception ioctlScanCmd(uint channelNumber, UWB_MW_SCAN_TYPE scanType) { throw new NotImplementedException(); }
        public static Exception ioctlSetBeaconFilter(byte[] beaconSlots, bool enable) { throw new NotImplementedException(); }
        public static Exception GetIes(out List<BEACON_IE> ies) { throw new NotImplementedException(); }
        public static Exception ioctlSetIes(List<MBOA_BEACON_IE> ies) { throw new NotImplementedException(); }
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
