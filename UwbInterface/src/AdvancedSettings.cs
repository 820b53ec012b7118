/*
 * Holds a set of tunable UWB service settings, each field with a default value and no behaviour of
 * its own. The class is serializable and uses a sequential, one-byte-packed layout, so when
 * marshaled its fields follow declaration order with no padding.
 */
using System;
using System.Runtime.InteropServices;

namespace UwbInterface
{
    /// <summary>
    /// Pack = 1 with sequential layout means field order and types define the marshaled byte
    /// layout, so reordering or retyping a field changes that layout.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class AdvancedSettings
    {
        /// <summary>
        /// The power-mode enum is marshaled as a 4-byte unsigned value.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public UWB_POWER_MODE PowerManagementSettings = UWB_POWER_MODE.UWB_POWER_MODE_MAX_PERFORMANCE;

        /// <summary>
        /// Marshaled as a single byte.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte PcaAvailabilityIeInterpretationMask = 0;
        public bool AutoReconnect = false;
        public bool AutoConnect = false;
        public bool AlwaysConnectFavoritesOnRadioOn = true;
        public byte RssiChangeThresholdPct = 10;
        public byte LqiChangeThresholdPct = 10;
        public int WaitForHostInitializedMsec = 300000; // Specifies length of time to intialize the host stack
        public int WaitBeforeDeviceDisconnectMsec = 2000;
        public int WaitBeforeDeviceDisconnectNSF = 3;
        public int WaitForFwResponseMsec = 15000;
        public int WaitForBeaconsMsec = 650;
        public int WaitForPhyInitializationMsec = 0;
        public int HostInitializationTimeoutMsec = 5500;
        public int RssiWusbMin = 8;
        public int RssiWusbMax = 20;
        /// <summary>
        /// The span default equals Max minus Min, 20 - 8 = 12; the IP span below matches 177 - 165
        /// = 12 in the same way.
        /// </summary>
        public int RssiWusbSpan = 12;
        public int RssiIpMin = 165;
        public int RssiIpMax = 177;
        public int RssiIpSpan = 12;
        /// <summary>
        /// The session minimum starts at 255 and the maximum at 0, the reverse of a valid range.
        /// </summary>
        public int RssiWusbSessionMin = 255;
        public int RssiWusbSessionMax = 0;
        public int RssiIpSessionMin = 255;
        public int RssiIpSessionMax = 0;
        public bool UseRssiStat = false;
        public int RssiMinMaxRefreshMsec = 0;
        public ushort ClusterId = 250;
        public string UwbApplicationName = "";
        public string UwbApplicationArgs = "";
        public int CableAssociationTimeoutMsec = 5000;
        /// <summary>
        /// Each list is ordered by priority; only the IP list includes IpChannel, which it puts
        /// first.
        /// </summary>
        public AutoChannelMode[] FindEligibleChannelPrioritiesIp = new AutoChannelMode[]
        {
            AutoChannelMode.IpChannel,
            AutoChannelMode.FreeChannel,
            AutoChannelMode.ChannelWithEnoughFreeDrp,
            AutoChannelMode.ChannelWithEnoughUnsafeDrp
        };
        public AutoChannelMode[] FindEligibleChannelPrioritiesWusb = new AutoChannelMode[]
        {
            AutoChannelMode.FreeChannel,
            AutoChannelMode.ChannelWithEnoughFreeDrp,
            AutoChannelMode.ChannelWithEnoughUnsafeDrp
        };
        /// <summary>
        /// The IP allocation lists default to empty arrays rather than null.
        /// </summary>
        public DRP_ALLOCATION[] DrpAllocationHighPowerIp = new DRP_ALLOCATION[0];
        public DRP_ALLOCATION[] DrpAllocationLowPowerIp = new DRP_ALLOCATION[0];        
        public DRP_ALLOCATION[] DrpAllocationHighPowerWusb = new DRP_ALLOCATION[]
        { 
            new DRP_ALLOCATION(65534, 65024),
            new DRP_ALLOCATION(65534, 511),
            new DRP_ALLOCATION(1, 65520)
        };
        public DRP_ALLOCATION[] DrpAllocationLowPowerWusb = new DRP_ALLOCATION[]
        { 
            new DRP_ALLOCATION(32768, 65535)
        };

        /// <summary>
        /// Has no initializer, so it holds the enum's zero value by default.
        /// </summary>
        public UwbServiceRunModes UwbServiceRunMode;

        public int MaxSfToWaitBeforeNewDrpReservation = 0;

        public PowerModeSwitchAction PowerModeSwitchActions = PowerModeSwitchAction.FilterNotificationsAndChangeDRP;
    }
}
