/*
 * Holds a set-IE command whose body is a 2-byte length followed by information-element bytes. The
 * bytes can be handled as one array through vIeData or as MBOA_BEACON_IE records through vIe, and
 * both views share the same buffer. Both setters rewrite wIeLength, which the getters then use to
 * decide how much to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_SET_IE : SEND_RC_COMMAND_BASE
        {
            #region Constructors
            protected static new int SStructSize { get { return 2; } }
            public new int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

            /// <summary>
            /// Passes 2 + ieLength to the base constructor and stores ieLength. vIeData therefore
            /// reads back ieLength bytes even before any data is written.
            /// </summary>
            public SEND_RC_COMMAND_SET_IE(UInt16 ieLength) : base (SStructSize + ieLength)
            {
                this.wIeLength = ieLength;
            }
            #endregion

            internal IntPtr IntPtr_IE
            {
                get { return new IntPtr(PBuffer.ToInt64() + offset + SStructSize); }
            }

            #region properties
            public UInt16 wIeLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset); }
                set { Marshal.WriteInt16(PBuffer, offset, (Int16)value); }
            }

            public byte[] vIeData
            {
                get { return GetBytes(offset + SStructSize, wIeLength); }
                set 
                {
                    // Clamps the stored length to the room left after the length field. For
                    // example, if Size - offset - 2 is 10, a 14-byte array stores length 10 and
                    // only its first 10 bytes are copied.
                    wIeLength = (UInt16)(Math.Min(value.Length, this.Size - this.offset - SStructSize));
                    SetBytes(offset + SStructSize, wIeLength, value); 
                }
            }

            public List<MBOA_BEACON_IE> vIe
            {
                get
                {
                    List<MBOA_BEACON_IE> retList = new List<MBOA_BEACON_IE>();
                    IntPtr p = IntPtr_IE;
                    int len = 0;
                    int max = wIeLength;
                    // Steps by each record's StructSize until the summed sizes reach wIeLength, or
                    // the next start would lie more than AllocatedSize bytes past PBuffer.
                    while (len < max)
                    {
                        MBOA_BEACON_IE _ie = new MBOA_BEACON_IE(p);
                        retList.Add(_ie);
                        len += _ie.StructSize;

                        IntPtr _p = new IntPtr(p.ToInt64() + _ie.StructSize);
                        if ((_p.ToInt64() - PBuffer.ToInt64()) > this.AllocatedSize) break;

                        p = _p;
                    }
                    return retList;
                }

                set
                {
                    IntPtr p = IntPtr_IE;
                    int len = 0;
                    foreach (MBOA_BEACON_IE b in value)
                    {
                        MBOA_BEACON_IE _ie = new MBOA_BEACON_IE(p);
                        IntPtr _p = new IntPtr(p.ToInt64() + b.StructSize);
                        if ((_p.ToInt64() - PBuffer.ToInt64()) > this.AllocatedSize) break;

                        _ie.SetBytes(0, b.StructSize, b.GetBytes(b.StructSize));
                        p = _p;
                        len += b.StructSize;
                    }
                    // Becomes the sum of the records actually copied, so a list cut short by
                    // AllocatedSize leaves a smaller wIeLength.
                    this.wIeLength = (UInt16)len;
                }
            }

            #endregion
        }
    }
}
