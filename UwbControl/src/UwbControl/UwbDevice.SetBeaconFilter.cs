/*
 * Holds a set-beacon-filter command of seven parameter bytes: a six-byte beacon slot array
 * followed by an enable byte. Both are accessed in place in the base command's buffer.
 */
using System.Runtime.InteropServices;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_SET_BEACON_FILTER : SEND_RC_COMMAND_BASE
        {
            public static new int SStructSize { get { return 7; } }
            public new int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

            public SEND_RC_COMMAND_SET_BEACON_FILTER()
                : base(SStructSize)
            {
            }
            /// <summary>
            /// Six bytes from offset; bEnableState follows at offset + 6, so this length and that
            /// position must stay in step.
            /// </summary>
            public byte[] bBeaconSlots
            {
                get { return GetBytes(offset, 6); }
                set { SetBytes(offset, 6, value); }
            }
            public byte bEnableState
            {
                get { return Marshal.ReadByte(PBuffer, offset + 6); }
                set { Marshal.WriteByte(PBuffer, offset + 6, value); }
            }
        }
    }

}
