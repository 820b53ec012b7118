/*
 * Builds radio-control commands for the UWB host controller and sends each through SendRcCommand
 * together with the completion event key it waits on. It also handles the events the device sends
 * back. Some completion handlers store state that senders read afterwards, such as
 * s_deviceAddress, which ioctlDeviceAddressManagement copies once its command completes. Others
 * put the event bytes into UwbCtrlCmdResults under their key and set that key's auto-reset event,
 * the same key the sender passed. Device add and remove notices update the UWB IP peers, and the
 * remaining radio notices go to NotifyRadioEventsHandler tagged with an event value.
 */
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
            // The four-argument SendRcCommand hands back the completion bytes in result; only the
            // error is used here.
            byte[] result;
            // The command takes a list, so a new list holding the array's IEs is built from it.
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
            // AddToFilter becomes 1 and any other mode becomes 0, so every mode other than
            // AddToFilter takes the notification out of the filter.
            cmd.bEnableState = (byte)((mode == NotificationFilteringMode.AddToFilter) ? 1 : 0);
            return SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_SET_NOTIFICATION_FILTER, wait, out result);
        }

        /// <summary>
        /// Filled by ProcessDevAddrCmd when the device reports its address;
        /// ioctlDeviceAddressManagement copies its first 2 or 6 bytes once the address command
        /// completes. Until a report arrives it holds six zero bytes.
        /// </summary>
        static byte[] s_deviceAddress = new byte[6];

        public static Exception ioctlSetChannel(uint channel)
        {
            SEND_RC_COMMAND_CHANNEL_CHANGE cmd = new SEND_RC_COMMAND_CHANNEL_CHANGE();
            cmd.bCountdown = 0;
            // The channel is cut to a byte, so only 0 to 255 are sent as given; 256 would go out
            // as 0.
            cmd.bChannelNumber = (byte)channel;
            // s_channel is updated only when the device confirms the change, so a failed command
            // leaves the recorded channel as it was.
            Exception error = SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_CHAN_CHANGE_COMPLETE);
            if (error == null)
                s_channel = (int)channel;
            return error;
        }

        /// <summary>
        /// Reads the host's address: its MBOA device address for a length of 2, else its MAC.
        /// </summary>
        public static Exception ioctlGetDeviceAddress(int addressLength, out byte[] address)
        {
            // Any length other than 2 asks for the MAC, and on success the buffer is replaced by
            // the device's report cut to 2 or 6 bytes; asking for 4 gives back 6 bytes.
            address = new byte[addressLength];
            return ioctlDeviceAddressManagement(0, (byte)((addressLength == 2) ? 0 : 1), ref address);
        }

        /// <summary>
        /// Sets (setBit 1) or gets the host's 16-bit MBOA address (addressType 0) or its MAC
        /// (addressType 1); address holds what the device reports afterwards.
        /// </summary>
        public static Exception ioctlDeviceAddressManagement(byte setBit, byte addressType, ref byte[] address)
        {
            // An MBOA address is 2 bytes and a MAC is 6; any addressType other than 0 is treated
            // as a MAC.
            int length = (addressType == 0) ? 2 : 6;
            SEND_RC_DEV_ADDR cmd = new SEND_RC_DEV_ADDR(length);
            // Bit 0 holds the set flag and the address type sits above it: setting a MAC gives
            // (1<<1)|1 = 3, and getting the MBOA address gives 0.
            cmd.bmOperationType = (byte)((addressType << 1) | setBit);
            // Only a set sends the caller's bytes; a get leaves the command's address array as the
            // constructor made it.
            if (setBit != 0)
                cmd.baAddressArray = address;
            Exception error = SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_SETADDR_COMPLETE);
            // The answer is read from s_deviceAddress, which ProcessDevAddrCmd fills from the
            // completion; on error, address keeps what the caller passed in.
            if (error == null)
                address = new List<byte>(s_deviceAddress).GetRange(0, length).ToArray();
            return error;
        }

        /// <summary>
        /// The address the device reported with its completion.
        /// </summary>
        public static void ProcessDevAddrCmd(RECEIVE_RC_EVENT_DEV_ADDR evt)
        {
            // The event's array replaces the previous address as it is, without a copy.
            s_deviceAddress = evt.baAddressArray;
        }

        public static Exception ioctlResetDevice()
        {
            return SendRcCommand(new SEND_RC_COMMAND_RESET(), UwbCtrlCmdsEvents.UWB_CMD_RESET_COMPLETE);
        }

        public static Exception ioctlScanCmd(uint channelNumber, UWB_MW_SCAN_TYPE scanType)
        {
            SEND_RC_COMMAND_SCAN cmd = new SEND_RC_COMMAND_SCAN();
            cmd.bChannelNumber = (byte)channelNumber;
            // The scan type's numeric value is sent as the scan-state byte, with a start time of
            // 0.
            cmd.bScanState = (byte)scanType;
            cmd.usStartTime = 0;
            return SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_SCANSTATE_CHANGE_COMPLETE);
        }

        public static Exception ioctlSetBeaconFilter(byte[] beaconSlots, bool enable)
        {
            SEND_RC_COMMAND_SET_BEACON_FILTER cmd = new SEND_RC_COMMAND_SET_BEACON_FILTER();
            cmd.bBeaconSlots = beaconSlots;
            cmd.bEnableState = (byte)(enable ? 1 : 0);
            return SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_SET_BEACON_FILTER);
        }

        /// <summary>
        /// The IEs of the host's beacon, as the device answers GET_IE: a 2-byte length at 4,
        /// then the IEs.
        /// </summary>
        public static Exception GetIes(out List<BEACON_IE> ies)
        {
            ies = null;
            byte[] result;
            // ProcessGetIeCmd stores this completion under the same key, and waiting is forced so
            // that result holds those bytes.
            Exception error = SendRcCommand(new SEND_RC_COMMAND_GETIE(), UwbCtrlCmdsEvents.UWB_CMD_GETBCNIE_COMPLETE, true, out result);
            if (error != null)
                return error;
            ies = new List<BEACON_IE>();
            // Bytes 4 and 5 hold the total IE length, read with BitConverter in the machine's byte
            // order; the IEs start at 6, so a length of 10 puts end at 16.
            int end = 6 + BitConverter.ToUInt16(result, 4);
            // Each IE is an ID byte, a length byte and that many data bytes, so the step is 2 plus
            // the length. With end 16, an IE at 6 of length 3 ends at 11, the next one starts at
            // 11, and the loop stops once fewer than two bytes remain before end.
            for (int i = 6; i + 2 <= end; i += 2 + result[i + 1])
            {
                BEACON_IE ie = new BEACON_IE();
                ie.bElementID = result[i];
                ie.bLength = result[i + 1];
                // The data bytes are copied out of the result into the IE's own array.
                ie.vData = new List<byte>(result).GetRange(i + 2, ie.bLength).ToArray();
                ies.Add(ie);
            }
            return null;
        }

        public static void ProcessGetIeCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            // The completion's raw bytes go under the GETBCNIE key and that key's event is set;
            // this is the key GetIes sends with and waits on.
            UwbCtrlCmdResults[UwbCtrlCmdsEvents.UWB_CMD_GETBCNIE_COMPLETE] = hdb.Event_Bytes;
            UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_GETBCNIE_COMPLETE].Set();
        }

        public static Exception ioctlSetIes(List<MBOA_BEACON_IE> ies)
        {
            int length = 0;
            foreach (MBOA_BEACON_IE ie in ies)
                length += ie.StructSize;
            // The command is sized by the summed StructSize of all IEs; an empty list gives a
            // length of 0.
            SEND_RC_COMMAND_SET_IE cmd = new SEND_RC_COMMAND_SET_IE((ushort)length);
            cmd.vIe = ies;
            return SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_SETBCNIE_COMPLETE);
        }

        public static Exception ioctlSleep(byte duration)
        {
            SEND_RC_COMMAND_SLEEP cmd = new SEND_RC_COMMAND_SLEEP();
            // Asks for one hibernation period of the given duration, with sleeping enabled.
            cmd.bHibernationCount = 1;
            cmd.bHibernationDuration = duration;
            cmd.bEnable = 1;
            return SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_SLEEP_COMPLETE);
        }

        public static Exception ioctlStartBeaconing(int channel, ushort bpstOffset)
        {
            SEND_RC_COMMAND_START_BEACON cmd = new SEND_RC_COMMAND_START_BEACON();
            cmd.bChannelNumber = (byte)channel;
            cmd.wBPSTOffset = bpstOffset;
            Exception error = SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_START_BEACON_COMPLETE);
            // As in ioctlSetChannel, s_channel changes only when beaconing has started.
            if (error == null)
                s_channel = channel;
            return error;
        }

        public static Exception ioctlStopBeaconing()
        {
            return SendRcCommand(new SEND_RC_COMMAND_STOP_BEACON(), UwbCtrlCmdsEvents.UWB_CMD_STOP_BEACON_COMPLETE);
        }

        /// <summary>
        /// A vendor command of that type and code with data; the device completes it with
        /// UWB_CMD_VNDR.
        /// </summary>
        public static Exception ioctlVendorCommand(UwbCmdEvtType type, VendorCtrlCmdsEvents cmd, byte[] data)
        {
            SEND_RC_GENERIC_VNDR_CMD vndrCmd = new SEND_RC_GENERIC_VNDR_CMD(data);
            vndrCmd.bCommandType = (byte)type;
            vndrCmd.wCommand = (ushort)cmd;
            // Type and code are cut to a byte and a ushort; every vendor command completes under
            // the same UWB_CMD_VNDR key, whatever its code.
            return SendRcCommand(vndrCmd, UwbCtrlCmdsEvents.UWB_CMD_VNDR);
        }

        /// <summary>
        /// A vendor completion: its result code at 4, then what the device answers.
        /// </summary>
        public static void ProcessVendorCommand(UwbCmdEvtType type, VendorCtrlCmdsEvents cmd, Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            // A non-zero result code stores an empty array instead of the event bytes, so the
            // sender gets no data for a failed vendor command; type and cmd are not used here.
            UwbCtrlCmdResults[UwbCtrlCmdsEvents.UWB_CMD_VNDR] = (hdb.Event_Bytes[4] == 0) ? hdb.Event_Bytes : new byte[0];
            UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_VNDR].Set();
        }

        /// <summary>
        /// A statistics completion: its result code at 6, then the statistics.
        /// </summary>
        public static void ProcessReadStatisticsCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            // Same rule as for vendor completions, except that the result code sits at byte 6.
            UwbCtrlCmdResults[UwbCtrlCmdsEvents.UWB_CMD_READ_STATISTICS] = (hdb.Event_Bytes[6] == 0) ? hdb.Event_Bytes : new byte[0];
            UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_READ_STATISTICS].Set();
        }

        /// <summary>
        /// A device came into the radio's range: it is a UWB IP peer.
        /// </summary>
        public static void ProcessDevAddNotify(RECEIVE_RC_EVENT_DEVICE_ADD evt)
        {
            UwbNdis.AddPeer(evt.baAddressArray48, evt.wMBOAMac);
        }

        /// <summary>
        /// A device left the radio's range: it is no longer a UWB IP peer.
        /// </summary>
        public static void ProcessDevRemoveNotify(RECEIVE_RC_EVENT_DEVICE_REMOVE evt)
        {
            // Only the first six bytes of the removal event's address array are passed as the
            // peer's MAC.
            UwbNdis.RemovePeer(new List<byte>(evt.baAddressArray64).GetRange(0, 6).ToArray());
        }

        static void NotifyRadio(UWB_RADIO_NOTIFY_EVENT eventMask, Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a call on null; the handler's return value is
            // dropped.
            NotifyRadioEventsHandler handler = NotifyRadioEventsHandler;
            if (handler != null)
                _ = handler(eventMask, hdb.Event_Bytes);
        }

        /// <summary>
        /// Each of these radio notices forwards the event's raw bytes unchanged, tagged with its
        /// own UWB_RADIO_NOTIFY_EVENT value.
        /// </summary>
        public static void ProcessAsProbeIeReceiveNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.ProbeIeReceived, hdb); }
        public static void ProcessBeaconReceivedNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.BeaconReceived, hdb); }
        public static void ProcessBeaconSizeChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.BeaconSize, hdb); }
        public static void ProcessBpoieChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.BpoieChange, hdb); }
        public static void ProcessBpSlotChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.BpSlotChange, hdb); }
        public static void ProcessBpSwitchIeReceivedNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.BpSwitchIeReceived, hdb); }
        public static void ProcessDevAddrConflictNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.DeviceAddressConflict, hdb); }
        public static void ProcessDrpAvailChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.DrpAvailabilityChanged, hdb); }
        public static void ProcessDrpNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.Drp, hdb); }
        public static void ProcessBeaconListNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb) { NotifyRadio(UWB_RADIO_NOTIFY_EVENT.BeaconListReceived, hdb); }
    }
}
