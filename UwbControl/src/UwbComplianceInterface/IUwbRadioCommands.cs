using System;
using System.Collections.Generic;
using UwbInterface;

namespace UwbComplianceInterface
{
    /// <summary>
    /// The radio driven command by command, open only in compliance-test run mode.
    /// </summary>
    public interface IUwbRadioCommands
    {
        bool IOCTL_SetChannel(uint channel);
        bool IOCTL_GetHostDeviceMacAddress(out byte[] macAddress);
        bool IOCTL_DeviceAddressManagement(byte setBit, byte addressType, ref byte[] address);
        bool IOCTL_ResetHostDevice();
        bool IOCTL_Scan(uint channelNumber, UWB_MW_SCAN_TYPE scanType);
        bool IOCTL_SetBeaconFilter(byte[] bBeaconSlots, bool bEnableState);
        bool IOCTL_GetIes(out List<BEACON_IE> ies);
        bool IOCTL_SetIes(List<BEACON_IE> ies);
        bool IOCTL_SetDrpIes(List<BEACON_IE> ies);
        bool IOCTL_SetNotificationFilter(ushort wNotification, bool bEnableState);
        bool IOCTL_SetTxPower(int powerLevel);
        bool IOCTL_GetTxPower(out int powerLevel);
        bool IOCTL_Sleep(byte duration);
        bool IOCTL_StartBeaconing(int channel, ushort wBPST);
        bool IOCTL_StopBeaconing();
        bool IOCTL_VendorCommand(UwbCmdEvtType vndrType, VendorCtrlCmdsEvents vndrCmd, byte[] data);
    }

    public interface IUwbRadioEvents
    {
        bool SubscribeEvents(Guid clientId, ulong eventsMask, EventSubscriptionMode mode);
        bool UnsubscribeEvents(Guid clientId, ulong eventsMask);
        bool UnsubscribeAllEvents(Guid clientId);
    }

    /// <summary>
    /// Implemented beside IUwbClientSink by a client that takes the radio notifications.
    /// </summary>
    public interface IUwbRadioEventsSink
    {
        object OnRadioEventCallBack(UWB_RADIO_NOTIFY_EVENT eventMask, object obj);
    }

    /// <summary>
    /// A beacon information element: its ID, its length and that many bytes of data.
    /// </summary>
    [Serializable]
    public class BEACON_IE
    {
        public byte bElementID;
        public byte bLength;
        public byte[] vData;
    }

    /// <summary>
    /// bScanState of the scan command; ScanDisabled is UwbDevice.UwbScanModes.ScanDisable.
    /// </summary>
    public enum UWB_MW_SCAN_TYPE : byte
    {
        ScanOnly = 0,
        ScanOutsideBP = 1,
        ScanWhileInactive = 2,
        ScanDisabled = 3
    }
}
