/*
 * Holds a set-DRP-IE command whose body is a 2-byte byte count followed by DRP_IE records packed
 * back to back. The constructor sizes the buffer from the records, then copies them in through the
 * vDrpIe setter, which also writes vDrpIeLength. The getter walks the same run back, stepping by
 * each record's StructSize.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_SET_DRP_IE : SEND_RC_COMMAND_BASE
        {
            protected static new int SStructSize { get { return 2; } }
            /// <summary>
            /// Sums the 2 length bytes, the base size and the count last stored in vDrpIeLength, so
            /// it follows what the setter wrote.
            /// </summary>
            public new int StructSize { get { return SStructSize + base.StructSize + vDrpIeLength; } }
            public new int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

            #region Constructors
            public SEND_RC_COMMAND_SET_DRP_IE(List<DRP_IE> drpIes) : base(SStructSize + DrpIeArrayLength(drpIes))
            {
                vDrpIe = drpIes;
            }
            #endregion

            internal IntPtr IntPtrDRP_IE
            {
                // Points at the first record, right after the 2-byte length field.
                get { return new IntPtr(PBuffer.ToInt64() + offset + SStructSize); }
            }

            #region properties
            public UInt16 vDrpIeLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset); }
                set { Marshal.WriteInt16(PBuffer, offset, (Int16)value); }
            }

            public List<DRP_IE> vDrpIe
            {
                get
                {
                    List<DRP_IE> retList = new List<DRP_IE>();
                    IntPtr p = IntPtrDRP_IE;
                    int len = 0;
                    int max = vDrpIeLength;
                    // Ends when the summed StructSize values reach vDrpIeLength, or when the next
                    // record would start more than AllocatedSize bytes past PBuffer.
                    while (len < max)
                    {
                        DRP_IE _drpIe = new DRP_IE(p);
                        retList.Add(_drpIe);
                        len += _drpIe.StructSize;

                        IntPtr _p = new IntPtr(p.ToInt64() + _drpIe.StructSize);
                        if ((_p.ToInt64() - PBuffer.ToInt64()) > this.AllocatedSize) break;

                        p = _p;
                    }
                    return retList;
                }

                set
                {
                    IntPtr p = IntPtrDRP_IE;
                    int len = 0;
                    foreach (DRP_IE d in value)
                    {
                        // Each record gets a view at p and its bytes are copied there. The loop
                        // stops at the first record whose end would pass AllocatedSize, and only
                        // copied records count toward the stored length.
                        DRP_IE _drpIe = new DRP_IE(d.NAllocs,p);
                        IntPtr _p = new IntPtr(p.ToInt64() + d.StructSize);
                        if ((_p.ToInt64() - PBuffer.ToInt64()) > this.AllocatedSize) break;

                        _drpIe.SetBytes(0, d.StructSize, d.GetBytes(d.StructSize));
                        p = _p;
                        len += d.StructSize;
                    }
                    this.vDrpIeLength = (UInt16)len;
                }
            }

            #endregion
        }
    }
}
