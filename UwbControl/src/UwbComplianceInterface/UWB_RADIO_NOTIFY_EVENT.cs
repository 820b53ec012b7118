/*
 * Gives each radio notification event its own single bit in a 32-bit unsigned value, so events can
 * be OR-ed into one mask, like the eventMask a radio notify handler receives.
 */
using UwbInterface;
using UwbControl;

namespace UwbComplianceInterface
{
    public enum UWB_RADIO_NOTIFY_EVENT : uint
    {
        ProbeIeReceived = 0x00000001,
        BeaconReceived = 0x00000002,
        BeaconSize = 0x00000004,
        BpoieChange = 0x00000008,
        BpSlotChange = 0x00000010,
        BpSwitchIeReceived = 0x00000020,
        DeviceAddressConflict = 0x00000040,
        DrpAvailabilityChanged = 0x00000080,
        Drp = 0x00000100,
        BeaconListReceived = 0x00000200,
        RmInitDone = 0x00000400,
        DeviceAdded = 0x00000800,
        DeviceRemoved = 0x00001000,
        DeviceIdChanged = 0x00002000,
        ReceivedInvalidTkid = 0x00004000,
        EncriptionFailed = 0x00008000,
        ReplayFailed = 0x00010000,
        /// <summary>
        /// The highest bit used is 0x00020000, the eighteenth, so a new event would take 0x00040000
        /// to keep the bits distinct.
        /// </summary>
        DebugMsgEvent = 0x00020000
    }
}
