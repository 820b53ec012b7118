/*
 * Lays out the seven parameter bytes of a read-statistics command inside the base command's
 * unmanaged buffer. Each field is a property that reads or writes PBuffer directly. Setting a
 * property changes the outgoing bytes at once, and no copy is kept on the managed side.
 */
using System;
using System.Runtime.InteropServices;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_READ_STATISTICS : SEND_RC_COMMAND_BASE
        {
            #region Constructors

            /// <summary>
            /// Seven parameter bytes: type, device count, a 2-byte reserved word, a reserved byte
            /// and the 2-byte device ID.
            /// </summary>
            public static new int SStructSize { get { return 7; } }
            /// <summary>
            /// Hides the base offset, so every accessor below counts from the first parameter byte,
            /// past the base header.
            /// </summary>
            public new int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }
            public SEND_RC_COMMAND_READ_STATISTICS()
                : base(SStructSize)
            {
            }
            #endregion

            #region properties
            public  byte  bStatType	
            {
                get { return Marshal.ReadByte(PBuffer, offset); }
                set { Marshal.WriteByte(PBuffer, offset, value); }
            }

	        public  byte  bNumDevices	
            {
                get { return Marshal.ReadByte(PBuffer, offset + 1); }
                set { Marshal.WriteByte(PBuffer, offset + 1, value); }
            }

            /// <summary>
            /// These are reserved bytes within the fixed 7-byte body.
            /// </summary>
            public UInt16 wResvd
            {
                // The UInt16 is cast to Int16 for Marshal and back, which keeps the bit pattern;
                // 0xFFFF is written and read back as 0xFFFF.
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 2, (Int16)value); }
            }
            public byte bResvd
            {
                get { return Marshal.ReadByte(PBuffer, offset + 4); }
                set { Marshal.WriteByte(PBuffer, offset + 4, value); }
            }

            public UInt16 wDevID
            {
                // The device ID starts at byte 5, right after the reserved byte at 4, so it is not
                // 2-byte aligned. Marshal.ReadInt16 and WriteInt16 accept unaligned offsets and
                // use the machine's native byte order.
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 5); }
                set { Marshal.WriteInt16(PBuffer, offset + 5, (Int16)value); }
            }


            #endregion
        }
    }
}
