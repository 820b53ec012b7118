using System;
using UwbInterface;

namespace UwbControl
{
    public partial class UwbDevice
    {
        public static uint[] SupportedChannels { get { throw new NotImplementedException(); } }
        public static Transports Transports { get { throw new NotImplementedException(); } }
        public static COMPUTER_STATUS ComputerStatus { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public static Exception UWBSetChannel(int channel) { throw new NotImplementedException(); }
        public static Exception UWBGetChannel(out int channel, bool fromRegistry) { throw new NotImplementedException(); }
        public static Exception UWBSetRadioStatus(UWB_RADIO_STATE radioStatus, bool store) { throw new NotImplementedException(); }
        public static Exception UWBGetRadioStatus(out UWB_RADIO_STATE radioStatus) { throw new NotImplementedException(); }
        public static Exception UWBSetTxPower(int power) { throw new NotImplementedException(); }
        public static Exception UWBGetTxPower(out int power) { throw new NotImplementedException(); }
        public static Exception MakeDrpReservation(DRP_ALLOCATION[] drpAllocs, bool store) { throw new NotImplementedException(); }
        public static POWER_STATUS GetPowerStatus() { throw new NotImplementedException(); }
        public static Exception SuspendHostDevice() { throw new NotImplementedException(); }
        public static void ProcessPowerStatusChange() { throw new NotImplementedException(); }
        public static void ProcessGetRadioStatusCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb) { throw new NotImplementedException(); }
        public static void ProcessRadioOnNotify() { throw new NotImplementedException(); }
        public static void ProcessRadioOffNotify() { throw new NotImplementedException(); }
    }
}
