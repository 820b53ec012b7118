using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UwbInterface
{
    /// <summary>
    /// The contract UwbClientManager publishes to desktop clients over remoting. Every call but
    /// GetLastErrorMessage and ShowUi answers whether it succeeded; GetLastErrorMessage then says
    /// why not.
    /// </summary>
    public interface IUWBClientMW
    {
        bool UWB_RegisterClient(object client);
        bool UWB_UnRegisterClient(Guid clientId);
        bool UWB_GetHostState(out UWB_HOST_STATE hostState);
        bool UWB_SubscribeEvents(Guid clientId, ulong eventsMask, EventSubscriptionMode mode);
        bool UWB_UnsubscribeEvents(Guid clientId, ulong eventsMask);
        bool UWB_UnsubscribeAllEvents(Guid clientId);
        bool UWB_SetChannel(int channel);
        bool UWB_GetChannel(out int channel, bool fromRegistry);
        bool UWB_SetRadioStatus(UWB_RADIO_STATE radioStatus);
        bool UWB_GetRadioStatus(out UWB_RADIO_STATE radioStatus);
        bool UWB_SetTxPower(int power);
        bool UWB_GetTxPower(out int power);
        bool UWB_SetDeviceName(Guid deviceCDID, string deviceName);
        bool UWB_GetDeviceName(Guid deviceCDID, out string deviceName);
        bool UWB_GetAdvancedSettings(out AdvancedSettings advancedSettings);
        bool UWB_SetAdvancedSettings(AdvancedSettings advancedSettings);
        bool UWB_GetLocalDeviceParameters(out LocalDeviceParameters localDeviceParameters);
        bool UWB_SetLocalDeviceParameters(LocalDeviceParameters localDeviceParameters);
        bool UWB_GetLocalProperties(out LocalProperties localProperties);
        bool UWB_SetLocalProperties(LocalProperties localProperties);
        bool UWB_GetConnectionInfo(byte[] macAddr, ushort mboaAddr, out WiMediaConnectionInfo ci);
        bool UWB_GetTransportMode(out Transports transport);
        bool UWB_GetDeviceList(out List<WUSB_DEVICE_PARAMETERS> deviceList);
        bool UWB_AssociateDevice(Guid deviceCDID, Guid deviceCK, string deviceName);
        bool UWB_DisassociateDevice(Guid deviceCDID);
        bool UWB_DisconnectDevice(Guid deviceCDID);
        bool UWB_GetVersion(UWB_CLIENT client, out UwbVersion version);
        string GetLastErrorMessage();
        void ShowUi(int page);
        bool UWB_GetDeviceListWiNet(out List<WINET_DEVICE_PARAMETERS> deviceList);
        bool UWB_ConnectDeviceWiNet(byte[] macAddr);
        bool UWB_DisconnectDeviceWiNet(byte[] macAddr);
        bool UWB_DisconnectAllWiNet();
        bool UWB_SetDeviceFavoriteWiNet(byte[] macAddr, bool favorite);
        bool UWB_MakeDrpReservation(DRP_ALLOCATION[] drpAllocs);
        bool UWB_GetSupportedChannels(out uint[] channels);
        bool UWB_GetPowerStatus(out POWER_STATUS powerStatus);
        bool UWB_GetComputerStatus(out COMPUTER_STATUS computerStatus);
    }

    /// <summary>
    /// Implemented by a client (a MarshalByRefObject on its side) and handed to
    /// UWB_RegisterClient; notifications come back through OnEventCallBack.
    /// </summary>
    public interface IUwbClientSink
    {
        Guid ClientId { get; }
        object OnEventCallBack(UWB_CLIENT_NOTIFY_EVENT eventMask, object obj);
    }

    /// <summary>
    /// Each member is one bit, matched against the ulong mask a client subscribes.
    /// </summary>
    public enum UWB_CLIENT_NOTIFY_EVENT : ulong
    {
        UWB_CLIENT_NOTIFY_NODE_MODIFIED = 0x00000001,
        UWB_CLIENT_NOTIFY_NODE_OFFLINE = 0x00000002,
        UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY = 0x00000004,
        UWB_CLIENT_NOTIFY_SHOW_UI = 0x00000008,
        UWB_NOTIFY_SERVICE_STOPPED = 0x00000010,
        UWB_NOTIFY_INITIALIZE_SUCCEED = 0x00000020,
        UWB_NOTIFY_INITIALIZE_FAILED = 0x00000040,
        UWB_NOTIFY_CONTROLLER_REMOVED = 0x00000080,
        UWB_NOTIFY_WUSBHWA_PRESENT = 0x00000100,
        UWB_NOTIFY_WUSBHWA_REMOVED = 0x00000200,
        UWB_NOTIFY_UWBIP_PRESENT = 0x00000400,
        UWB_NOTIFY_UWBIP_REMOVED = 0x00000800,
        UWB_NOTIFY_CABLEDEVICE_PRESENT = 0x00001000,
        UWB_NOTIFY_CABLEASSOCIATE_DEVICE = 0x00002000,
        UWB_NOTIFY_CABLEASSOCIATION_COMPLETE = 0x00004000,
        UWB_NOTIFY_CABLEASSOCIATIONFAILED = 0x00008000,
        UWB_NOTIFY_CABLEDEVICE_REMOVED = 0x00010000
    }

    public enum UWB_HOST_STATE
    {
        UWB_HOST_STATE_NOT_READY,
        UWB_HOST_STATE_READY,
        UWB_HOST_STATE_INITIALIZED
    }

    public enum EventSubscriptionMode
    {
        UWB_ESM_UNION,
        UWB_ESM_REPLACE
    }

    public enum UWB_RADIO_STATE
    {
        DISABLED,
        ENABLED
    }

    public enum COMPUTER_STATUS
    {
        RUNNING,
        SUSPENDED,
        WOKEN
    }

    public enum POWER_STATUS
    {
        AC_POWER,
        BATTERY_POWER
    }

    public enum UWB_POWER_MODE : uint
    {
        UWB_POWER_MODE_MAX_PERFORMANCE,
        UWB_POWER_MODE_POWER_SAVING
    }

    public enum AutoChannelMode
    {
        IpChannel,
        FreeChannel,
        ChannelWithEnoughFreeDrp,
        ChannelWithEnoughUnsafeDrp
    }

    [Flags]
    public enum PowerModeSwitchAction
    {
        None = 0,
        FilterNotifications = 1,
        ChangeDRP = 2,
        FilterNotificationsAndChangeDRP = FilterNotifications | ChangeDRP
    }

    /// <summary>
    /// RunServiceInComplianceTestMode opens IUwbRadioCommands and IUwbRadioEvents;
    /// RunServiceAttachAll hands every radio notification to the clients' radio sinks.
    /// </summary>
    [Flags]
    public enum UwbServiceRunModes
    {
        None = 0,
        RunServiceInComplianceTestMode = 1,
        RunServiceAttachAll = 2
    }

    /// <summary>
    /// The same as UwbDevice.UWB_CURRENT_SERVICES.
    /// </summary>
    public enum Transports : uint
    {
        IP = 0,
        WUSB,
        IP_WUSB
    }

    /// <summary>
    /// The same bits as UwbDevice.UWB_DRIVERS; HOST asks for the host controller itself.
    /// </summary>
    public enum UWB_CLIENT : uint
    {
        HOST = 0,
        WUSB = 1,
        NDIS = 2
    }

    /// <summary>
    /// bEventType of a radio control event.
    /// </summary>
    public enum UwbCmdEvtType : byte
    {
        UWBCMD_EVT_CHIP = 0,
        UWBCMD_EVT_RM = 1
    }

    /// <summary>
    /// wEvent of the radio control commands' completions and of the radio notifications.
    /// </summary>
    public enum UwbCtrlCmdsEvents : ushort
    {
        UWB_CMD_BEACON_RX = 0x0000,
        UWB_NTF_BEACON_RCVD = 0x0001,
        UWB_CMD_BST_SIZE_CHG = 0x0002,
        UWB_CMD_BPOIE_CHANGE = 0x0003,
        UWB_CMD_BP_SLOT_CHG = 0x0004,
        UWB_CMD_BP_SWITCH_IE = 0x0005,
        UWB_NTF_DEVADDR_CONFLICT = 0x0006,
        UWB_NTF_DRP_CHG = 0x0007,
        UWB_NTF_DRP = 0x0008,
        UWB_CMD_CHAN_CHANGE_COMPLETE = 0x0010,
        UWB_CMD_SETADDR_COMPLETE = 0x0011,
        UWB_CMD_GETBCNIE_COMPLETE = 0x0012,
        UWB_CMD_RESET_COMPLETE = 0x0013,
        UWB_CMD_SCANSTATE_CHANGE_COMPLETE = 0x0014,
        UWB_CMD_SET_BEACON_FILTER = 0x0015,
        UWB_CMD_SET_DRPIE_COMPLETE = 0x0016,
        UWB_CMD_SETBCNIE_COMPLETE = 0x0017,
        UWB_CMD_SET_NOTIFICATION_FILTER = 0x0018,
        UWB_CMD_SET_TXPOWER_COMPLETE = 0x0019,
        UWB_CMD_SLEEP_COMPLETE = 0x001A,
        UWB_CMD_START_BEACON_COMPLETE = 0x001B,
        UWB_CMD_STOP_BEACON_COMPLETE = 0x001C,
        UWB_CMD_READ_STATISTICS = 0x0100,
        UWB_CMD_VNDR = 0x0101
    }

    /// <summary>
    /// wEvent of a vendor command and its completion.
    /// </summary>
    public enum VendorCtrlCmdsEvents : ushort
    {
        UWB_VNDR_CMD = UwbCtrlCmdsEvents.UWB_CMD_VNDR
    }

    /// <summary>
    /// wEvent of the radio manager's indications (bEventType UWBCMD_EVT_RM).
    /// </summary>
    public enum UwbIndEvents : ushort
    {
        UWBRM_IND_INIT_DONE = 1,
        UWBRM_IND_GET_RADIO_CMD,
        UWBRM_IND_RADIO_ON,
        UWBRM_IND_RADIO_OFF,
        UWBRM_IND_DEV_ADD,
        UWBRM_IND_DEV_REMOVE,
        UWBRM_IND_DEV_ADDR_CHANGE,
        UWBRM_IND_BEACON_LIST,
        UWBRM_IND_RCVD_INV_TKID,
        UWBRM_IND_ENC_FAILED,
        UWBRM_IND_REPLAY_FAILED,
        UWBRM_IND_DEBUG_MSG
    }

    public static class UWB_CALLBACK_STRINGS
    {
        public const string CableDeviceUnpluggedBeforeAssociationCompleted = "Cable device unplugged before association completed";
    }

    /// <summary>
    /// One allocation of a DRP IE: the zone bitmap and the MAS bitmap within those zones.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DRP_ALLOCATION
    {
        public ushort ZoneBitmap;
        public ushort MasBitmap;

        public DRP_ALLOCATION(ushort zoneBitmap, ushort masBitmap)
        {
            ZoneBitmap = zoneBitmap;
            MasBitmap = masBitmap;
        }
    }

    /// <summary>
    /// The host's identity as it is given to the devices it associates.
    /// </summary>
    [Serializable]
    public class LocalDeviceParameters
    {
        public Guid CHID = Guid.Empty;
        public string DeviceName = Environment.MachineName;
    }

    /// <summary>
    /// The radio's stored choices, applied when the host is initialized.
    /// </summary>
    [Serializable]
    public class LocalProperties
    {
        public int Channel = 9;
        public UWB_RADIO_STATE RadioState = UWB_RADIO_STATE.ENABLED;
    }

    [Serializable]
    public class WiMediaConnectionInfo
    {
        public byte[] MacAddress;
        public ushort MboaAddress;
        public int Rssi;
        public int Lqi;
    }

    [Serializable]
    public class UwbVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    [Serializable]
    public class WUSB_DEVICE_PARAMETERS
    {
        public Guid CDID;
        public Guid CK;
        public string DeviceName;
        public ushort DeviceAddress;
        public bool Connected;
    }

    [Serializable]
    public class WINET_DEVICE_PARAMETERS
    {
        public byte[] MacAddress;
        public ushort MboaAddress;
        public bool Connected;
        public bool Favorite;
    }
}
