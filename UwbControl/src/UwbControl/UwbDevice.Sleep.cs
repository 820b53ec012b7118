/*
 * Holds a sleep command with three parameter bytes in this order: hibernation count, hibernation
 * duration and an enable byte. They are read and written in place through Marshal.
 */
using System.Runtime.InteropServices;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_SLEEP : SEND_RC_COMMAND_BASE
        {
            public static new int SStructSize { get { return 3; } }
            /// <summary>
            /// Positions count from here: count at +0, duration at +1, enable at +2, which matches
            /// the SStructSize of 3.
            /// </summary>
            public new int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

            public SEND_RC_COMMAND_SLEEP()
                : base(SStructSize)
            {
            }
            public byte bHibernationCount
            {
                get { return Marshal.ReadByte(PBuffer, offset); }
                set { Marshal.WriteByte(PBuffer, offset, value); }
            }
            public byte bHibernationDuration
            {
                get { return Marshal.ReadByte(PBuffer, offset + 1); }
                set { Marshal.WriteByte(PBuffer, offset + 1, value); }
            }
            public byte bEnable
            {
                get { return Marshal.ReadByte(PBuffer, offset + 2); }
                set { Marshal.WriteByte(PBuffer, offset + 2, value); }
            }
        }
    }

}
