using System;
using System.Collections.Generic;
using System.Threading;
using UwbInterface;

namespace UwbControl
{
    public partial class UwbDevice
    {
        /// <summary>
        /// The channels of band group 1, the ones the radio runs on.
        /// </summary>
        static readonly uint[] s_supportedChannels = { 9, 10, 11, 12, 13, 14, 15 };
        static int s_channel;
        static int s_txPower;
        static UWB_RADIO_STATE s_radioState = UWB_RADIO_STATE.DISABLED;
        static readonly AutoResetEvent s_radioStatusEvent = new AutoResetEvent(false);
        static UWB_RADIO_STATE s_radioStatusAnswer;
        static COMPUTER_STATUS s_computerStatus = COMPUTER_STATUS.RUNNING;

        public static uint[] SupportedChannels
        {
            get { return s_supportedChannels; }
        }

        public static Transports Transports
        {
            get
            {
                return (s_hwaEnabled && s_ndisEnabled) ? Transports.IP_WUSB : s_hwaEnabled ? Transports.WUSB : Transports.IP;
            }
        }

        public static COMPUTER_STATUS ComputerStatus
        {
            get { return s_computerStatus; }
            set { s_computerStatus = value; }
        }

        /// <summary>
        /// Puts the radio on the stored channel and in the stored radio state, once the host is
        /// reset.
        /// </summary>
        static Exception ApplyLocalProperties()
        {
            Exception error = UWBSetChannel(LocalProperties.Channel);
            if (error == null)
                error = UWBSetRadioStatus(LocalProperties.RadioState, false);
            return error;
        }

        /// <summary>
        /// Moves the radio to channel and stores it once the device has done so.
        /// </summary>
        public static Exception UWBSetChannel(int channel)
        {
            Exception error = ioctlSetChannel((uint)channel);
            if (error != null)
                return new Exception(string.Format("Cant set UWB channel {0}: {1}", channel, error.Message));
            if (LocalProperties.Channel != channel)
            {
                LocalProperties.Channel = channel;
                StoreSetting("LocalProperties", LocalProperties);
            }
            return null;
        }

        /// <summary>
        /// The channel the device last took, or the stored one when fromRegistry.
        /// </summary>
        public static Exception UWBGetChannel(out int channel, bool fromRegistry)
        {
            channel = fromRegistry ? LocalProperties.Channel : s_channel;
            if (!fromRegistry && (HostDeviceHandle == IntPtr.Zero))
                return new Exception("No UWB device present");
            return null;
        }

        /// <summary>
        /// Turns the radio on (beaconing on the current channel) or off; store keeps the choice
        /// for the next initialization. A device that will not beacon is on a busy channel.
        /// </summary>
        public static Exception UWBSetRadioStatus(UWB_RADIO_STATE radioStatus, bool store)
        {
            Exception error;
            if (radioStatus == UWB_RADIO_STATE.ENABLED)
            {
                error = ioctlStartBeaconing(s_channel, 0);
                if ((error != null) && error.Message.StartsWith("UWB device refused"))
                    error = new Exception(string.Format("UWB channel is busy: {0}", s_channel));
            }
            else
            {
                // Not waited for: the service turns the radio off from its control handler, which
                // holds back the device's events until it returns.
                byte[] result;
                error = SendRcCommand(new SEND_RC_COMMAND_STOP_BEACON(), UwbCtrlCmdsEvents.UWB_CMD_STOP_BEACON_COMPLETE, false, out result);
            }
            if (error != null)
                return error;
            s_radioState = radioStatus;
            if (store)
            {
                LocalProperties.RadioState = radioStatus;
                StoreSetting("LocalProperties", LocalProperties);
            }
            return null;
        }

        /// <summary>
        /// Asks the radio manager for the radio's state; it answers with UWBRM_IND_GET_RADIO_CMD.
        /// </summary>
        public static Exception UWBGetRadioStatus(out UWB_RADIO_STATE radioStatus)
        {
            radioStatus = s_radioState;
            if (HostDeviceHandle == IntPtr.Zero)
                return new Exception("No UWB device present");
            lock (s_radioStatusEvent)
            {
                SEND_RC_COMMAND_BASE cmd = new SEND_RC_COMMAND_BASE();
                cmd.bCommandType = (byte)UwbCmdEvtType.UWBCMD_EVT_RM;
                cmd.wCommand = (ushort)UwbIndEvents.UWBRM_IND_GET_RADIO_CMD;
                s_radioStatusEvent.Reset();
                Exception error = Ioctl(HostDeviceHandle, UWB_IFC_CODES.SendExecRCCommand, cmd);
                if (error != null)
                    return error;
                if (!s_radioStatusEvent.WaitOne(AdvancedSettings.WaitForFwResponseMsec))
                    return new Exception("UWB device did not report the radio status");
                radioStatus = s_radioStatusAnswer;
                return null;
            }
        }

        public static void ProcessGetRadioStatusCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            s_radioStatusAnswer = (hdb.Event_Bytes[4] == 0) ? UWB_RADIO_STATE.DISABLED : UWB_RADIO_STATE.ENABLED;
            s_radioStatusEvent.Set();
        }

        /// <summary>
        /// The radio is on: the UWB IP favourites are connected again, as
        /// AlwaysConnectFavoritesOnRadioOn says.
        /// </summary>
        public static void ProcessRadioOnNotify()
        {
            s_radioState = UWB_RADIO_STATE.ENABLED;
            if (AdvancedSettings.AlwaysConnectFavoritesOnRadioOn)
                UwbNdis.ConnectFavorites();
        }

        /// <summary>
        /// The radio is off: its UWB IP links are gone.
        /// </summary>
        public static void ProcessRadioOffNotify()
        {
            s_radioState = UWB_RADIO_STATE.DISABLED;
            _ = UwbNdis.UWBDisconnectAllWiNet(false, true, false);
        }

        public static Exception UWBSetTxPower(int power)
        {
            SEND_RC_COMMAND_SET_TX_POWER cmd = new SEND_RC_COMMAND_SET_TX_POWER();
            cmd.bPowerLevel = (byte)power;
            Exception error = SendRcCommand(cmd, UwbCtrlCmdsEvents.UWB_CMD_SET_TXPOWER_COMPLETE);
            if (error != null)
                return new Exception(string.Format("Cant set UWB tx power {0}: {1}", power, error.Message));
            s_txPower = power;
            return null;
        }

        /// <summary>
        /// The tx power level the device last took.
        /// </summary>
        public static Exception UWBGetTxPower(out int power)
        {
            power = s_txPower;
            return (HostDeviceHandle == IntPtr.Zero) ? new Exception("No UWB device present") : null;
        }

        /// <summary>
        /// Gives the device one DRP IE carrying every allocation; wait says whether to wait for
        /// the device's answer.
        /// </summary>
        public static Exception MakeDrpReservation(DRP_ALLOCATION[] drpAllocs, bool wait)
        {
            DRP_IE ie = new DRP_IE(2 + 4 + 4 * drpAllocs.Length);
            ie.bElementID = 9;
            ie.bLength = (byte)(4 + 4 * drpAllocs.Length);
            // DRP control: a hard reservation, owner, status accepted; target: broadcast.
            ie.SetBytes(2, 4, new byte[] { 0x09, 0x06, 0xFF, 0xFF });
            for (int i = 0; i < drpAllocs.Length; i++)
            {
                ie.SetBytes(6 + 4 * i, 2, BitConverter.GetBytes(drpAllocs[i].ZoneBitmap));
                ie.SetBytes(8 + 4 * i, 2, BitConverter.GetBytes(drpAllocs[i].MasBitmap));
            }
            return ioctlSetDrpIes(new DRP_IE[] { ie }, wait);
        }

        public static POWER_STATUS GetPowerStatus()
        {
            Win32Methods.SYSTEM_POWER_STATUS status;
            return (Win32Methods.GetSystemPowerStatus(out status) && (status.ACLineStatus == 0)) ? POWER_STATUS.BATTERY_POWER : POWER_STATUS.AC_POWER;
        }

        /// <summary>
        /// Before the system sleeps: the radio goes off, its stored state kept.
        /// </summary>
        public static Exception SuspendHostDevice()
        {
            ComputerStatus = COMPUTER_STATUS.SUSPENDED;
            return UWBSetRadioStatus(UWB_RADIO_STATE.DISABLED, false);
        }

        /// <summary>
        /// On mains or battery, takes the high-power or low-power DRP set of the transport in use
        /// and lets through or filters the beacon notifications, as PowerModeSwitchActions says.
        /// </summary>
        public static void ProcessPowerStatusChange()
        {
            bool battery = GetPowerStatus() == POWER_STATUS.BATTERY_POWER;
            AdvancedSettings s = AdvancedSettings;
            if (s.PowerModeSwitchActions.HasFlag(PowerModeSwitchAction.ChangeDRP))
            {
                DRP_ALLOCATION[] allocs = (Transports == Transports.IP)
                    ? (battery ? s.DrpAllocationLowPowerIp : s.DrpAllocationHighPowerIp)
                    : (battery ? s.DrpAllocationLowPowerWusb : s.DrpAllocationHighPowerWusb);
                _ = MakeDrpReservation(allocs, false);
            }
            if (s.PowerModeSwitchActions.HasFlag(PowerModeSwitchAction.FilterNotifications))
            {
                _ = SetNotificationFilter((ushort)UwbCtrlCmdsEvents.UWB_NTF_BEACON_RCVD,
                    battery ? NotificationFilteringMode.AddToFilter : NotificationFilteringMode.RemoveFromFilter, false);
            }
        }
    }
}
