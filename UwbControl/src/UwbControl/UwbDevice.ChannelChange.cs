/*
 * Keeps the two parameter bytes of a channel-change command in the base command's unmanaged
 * buffer: a countdown byte, then the channel number. Both are read and written in place through
 * Marshal.
 */
using System.Runtime.InteropServices;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_CHANNEL_CHANGE : SEND_RC_COMMAND_BASE
        {
            public static new int SStructSize { get { return 2; } }
            /// <summary>
            /// Skips the base header, so bCountdown sits on the first parameter byte and
            /// bChannelNumber on the second.
            /// </summary>
            public new int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

            public SEND_RC_COMMAND_CHANNEL_CHANGE()
                : base(SStructSize)
            {
            }
            public byte bCountdown
            {
                get { return Marshal.ReadByte(PBuffer, offset); }
                set { Marshal.WriteByte(PBuffer, offset, value); }
            }
            public byte bChannelNumber
            {
                get { return Marshal.ReadByte(PBuffer, offset+ 1); }
                set { Marshal.WriteByte(PBuffer, offset+ 1, value); }
            }
        }
    }

}
