/*
 * Holds a set-notification-filter command of three parameter bytes: a 16-bit notification code
 * followed by an enable byte. Both are written in place into the base command's buffer.
 */
using System;
using System.Runtime.InteropServices;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_SET_NOTIFICATION_FILTER : SEND_RC_COMMAND_BASE
        {
            public static new int SStructSize { get { return 3; } }
            public new int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

            public SEND_RC_COMMAND_SET_NOTIFICATION_FILTER()
                : base(SStructSize)
            {
            }
            public UInt16 wNotification
            {
                // The cast between UInt16 and Int16 keeps the bit pattern, so a code such as
                // 0x8001 is read back unchanged; the enable byte follows at offset + 2.
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset); }
                set { Marshal.WriteInt16(PBuffer, offset, (Int16)value); }
            }
            public byte bEnableState
            {
                get { return Marshal.ReadByte(PBuffer, offset +2); }
                set { Marshal.WriteByte(PBuffer, offset +2, value); }
            }
        }
    }

}
