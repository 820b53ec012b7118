using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UwbInterface;

namespace UwbControl
{
    public enum NotificationFilteringMode
    {
        AddToFilter,
        RemoveFromFilter
    }

    public unsafe partial class UwbDevice
    {
        /// ============================================================
        /// HCI Embedded inteface uwb ioctl_start (fixed part)
        /// ============================================================
        public partial class CLIENT_START_PARMS : IOCTL_COMMAND_BASE
        {
            //int Size;
            //HANDLE_PARM hClient;
            //UCHAR bReserved;
            //GUID uUniqueHostID;
            //UCHAR uClientParm1;
            //UCHAR uClientParm2;
            public static int SStructSize { get { return sizeof(int) + IntPtr.Size + 1 + 16 + 1 + 1; } }
            public int StructSize { get { return SStructSize + base.StructSize; } }
            public int offset { get { return base.StructSize + base.offset; } }

            public CLIENT_START_PARMS()
                : base(SStructSize)
            {
                this.Size = this.AllocatedSize;
            }

            public int Size
            {
                get { return Marshal.ReadInt32(this.PBuffer, this.offset); }
                set { Marshal.WriteInt32(this.PBuffer, this.offset, value); }
            }
            public IntPtr hClient
            {
                get { return Marshal.ReadIntPtr(this.PBuffer, offset + sizeof(int)); }
                set { Marshal.WriteIntPtr(this.PBuffer, offset + sizeof(int), value); }
            }
        }

        /// <summary>
        /// A DRP IE, a beacon IE whose body is the DRP control, the target or owner address, then
        /// NAllocs allocations of a zone bitmap and a MAS bitmap, 4 bytes each.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class DRP_IE : MBOA_BEACON_IE
        {
            public DRP_IE(int size) : base(size) { }
            public DRP_IE(IntPtr pBuffer) : base(pBuffer) { }
            /// <summary>
            /// A view over memory that is about to receive an IE of nAllocs allocations.
            /// </summary>
            public DRP_IE(int nAllocs, IntPtr pBuffer) : base(pBuffer) { this.bLength = (byte)(4 + 4 * nAllocs); }

            public int NAllocs { get { return (this.bLength - 4) / 4; } }
        }

        /// <summary>
        /// A beacon IE: element ID, length and that many bytes of data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class MBOA_BEACON_IE : IntBuffer
        {
            public MBOA_BEACON_IE(int size) : base(size) { }
            public MBOA_BEACON_IE(IntPtr pBuffer) : base(pBuffer) { }

            public int StructSize { get { return 2 + this.bLength; } }

            public byte bElementID
            {
                get { return Marshal.ReadByte(this.PBuffer, 0); }
                set { Marshal.WriteByte(this.PBuffer, 0, value); }
            }
            public byte bLength
            {
                get { return Marshal.ReadByte(this.PBuffer, 1); }
                set { Marshal.WriteByte(this.PBuffer, 1, value); }
            }
            public byte[] GetBytes(int length) { return GetBytes(0, length); }
        }

        /// <summary>
        /// The cable device's association request: a fixed 120-byte record of id/length/data
        /// fields like HOST_INFO, with the device's CDID at 24 and its UTF-16 friendly name at 56.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class DEVICE_INFO : IntBuffer
        {
            public DEVICE_INFO(IntPtr pBuffer) : base(pBuffer) { }

            public static int SStructSize { get { return 120; } }
            public int StructSize { get { return SStructSize; } }
            public int offset { get { return 0; } }

            public Guid CDID
            {
                get { return new Guid(GetBytes(offset + 24, 16)); }
            }
            public UInt16 deviceFriendlyNameLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 54); }
            }
            public string deviceFriendlyName
            {
                get { return Encoding.Unicode.GetString(GetBytes(offset + 56, Math.Min((int)deviceFriendlyNameLength, 64))); }
            }
        }

        /// <summary>
        /// The head of every radio control event: its type and its event code.
        /// </summary>
        public class RECEIVE_RC_EVENT_BASE : IntBuffer
        {
            public RECEIVE_RC_EVENT_BASE(IntPtr pBuffer) : base(pBuffer) { }

            public UwbCmdEvtType bEventType
            {
                get { return (UwbCmdEvtType)Marshal.ReadByte(this.PBuffer, 0); }
            }
            public ushort wEvent
            {
                get { return (ushort)Marshal.ReadInt16(this.PBuffer, 1); }
            }
        }

        /// <summary>
        /// A client message of the HWA driver about one remote device.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SECURE_CONNECT_THREAD_PARMS
        {
            public CLIENT_MSG_HDR hdr;
            public UWB_SECURE_CONNECT_REQUEST_PARMS connectParms;
        }

        internal static int DrpIeArrayLength(List<DRP_IE> drpIes)
        {
            int length = 0;
            foreach (DRP_IE ie in drpIes)
                length += ie.StructSize;
            return length;
        }
    }
}
