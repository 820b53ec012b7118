/*
 * Declares parameter layouts for the IP MAS, MPI read and write, and memory read and write
 * commands. Unlike the buffer-backed commands elsewhere in UwbDevice, these hold their parameters
 * as plain fields. Their byte layout therefore comes from StructLayout Sequential with Pack = 1
 * when marshaled, not from Marshal offsets into PBuffer.
 */
using System;
using System.Runtime.InteropServices;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_SET_IP_MAS : SEND_RC_COMMAND_BASE
        {
            public UInt16 wDevAddr;
            public byte bStreamIndex;
            public byte bOwner;
            public byte bResType;
            /// <summary>
            /// ByValTStr with SizeConst 32 marshals the string as a fixed inline array of 32
            /// characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string bMAS;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_WRITE_MPI : SEND_RC_COMMAND_BASE
        {
            public UInt16 wArraySize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0)]
            public string vArray;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_READ_MPI : SEND_RC_COMMAND_BASE
        {
            public UInt16 wArraySize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0)]
            public string vArray;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_MEMORY_READ : SEND_RC_COMMAND_BASE
        {
            /// <summary>
            /// With Pack = 1 these fields lie back to back with no padding before the 4-byte
            /// address: 2 + 4 + 2 = 8 bytes.
            /// </summary>
            public UInt16 wTotalLength;
            public UInt32 iMemoryAddress;
            public UInt16 wBlockSize;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_MEMORY_WRITE : SEND_RC_COMMAND_BASE
        {
            public UInt16 wTotalLength;
            public UInt16 wMemoryAddress;
            public UInt16 wBlockSize;
            public UInt16 wPadding;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0)]
            public string vData;
        }
    }
}
