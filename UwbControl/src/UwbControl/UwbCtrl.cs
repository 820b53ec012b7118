/*
 * Holds the interop definitions for talking to a UWB device driver: numbered control, callback and
 * result codes, and byte-packed structs whose field order and sizes must match what unmanaged code
 * expects when they are marshaled. Enum values are implicit running numbers, so inserting or
 * reordering a member renumbers every member after it. Conversions supplies the byte-level helpers
 * used around those structs: hex formatting, byte-array comparison and packing, and reading or
 * writing raw unmanaged memory through IntPtr offsets.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace UwbControl
{
    public partial class UwbDevice
    {
        #region Definitions
        #region APIs

        #region Device Driver Interface APIs
        /// <summary>
        /// Starts at 1 and each later member adds one, so Deprecated1 is 7 and Deprecated2 is 8;
        /// they must stay in place, or GetNextCommandContext and every code after it would shift
        /// down by one.
        /// </summary>
        public enum UWB_IFC_CODES
        {
            GetWaUSBPipeHandles = 1,
            GetNetworkUSBPipeHandles,
            GetNetworkPciConfig,
            GetWhciPciConfig,
            RegisterForEvents,
            UnregisterForEvents,
            Deprecated1,                  // Do not use GetRingStateBit,
            Deprecated2,                  // Do not use SignalUnplugPluggedEvents,
            GetNextCommandContext,
            SendExecRCCommand,
            SendVendorExecRCCommand,
            GetKeyIndex,
            GetDeviceLocalAddressParams,
            GetDeviceRemoteAddressParams,
            GetMaxMulticastList,
            AddMulticastAddress,
            DeleteMulticastAddress,
            GetMulticastAddressList,
            ReserveWUSBBandwidth,
            FWWrite,
            FWRead,
            GetDeviceConfigDescriptor,
            RegisterClientFunction,
            RequestClientSecureConnection,
            SendHandshake,
            SetClientData,
            EnumerateClients,
            UnEnumerateClients,
            SendPTKKey,
            SendGTKKey,
            Associate,
            NetworkAssociate,
            DeviceDisconnected,
            StartClient,
            ReadConfig,
            WriteConfig,
            SetClientTimeSlots,
            DisconnectDevice,
            UWBGetVersion,
            DeviceAddressChange
        }

        /// <summary>
        /// Pack = 1 removes padding, so fields sit back to back: Size at offset 0, Version at 2,
        /// UwbHciType at 4, BusContext at 8, then the function pointer. If unmanaged code keeps the
        /// UWBCP_Interface pointer, the delegate behind it must stay reachable on the managed side,
        /// or the pointer can outlive it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UWB_CONTROL_INTERFACE_IRP_STRUCT
        {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 Size;

            [MarshalAs(UnmanagedType.U2)]
            public UInt16 Version;

            [MarshalAs(UnmanagedType.I4)]
            public UWB_HCI_TYPE UwbHciType;

            public IntPtr BusContext;

            /* This is a pointer to the IOCTL function within userspace */
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public PUWBCP_FN UWBCP_Interface;
        }
        #endregion // Device Driver Interface APIs
        #region Client Callback APIs
        /// <summary>
        /// Messages delivered to the client callback, numbered 1 to 4.
        /// </summary>
        public enum UWB_CLIENT_MSGS : uint
        {
            RequestInitiateSecureConnection = 1,
            RequestRespondHandshake,
            ReportDeviceDisconnected,
            ReportDeviceAddressChange
        }
        /* enum UWB_CURRENT_SERVICES is shared with 3ch */
        public enum UWB_CURRENT_SERVICES : uint
        {
            IP = 0,
            WUSB,
            IP_WUSB
        }

        /// <summary>
        /// Byte-backed, so each code fits one octet; values run from SendHandshake1 = 1 to
        /// GetClientVersion = 17.
        /// </summary>
        public enum UWB_CLIENT_CODES : byte
        {
            SendHandshake1 = 1,
            SendHandshake2,
            SendHandshake3,
            SendHandshake4,
            GetSecurityData,
            SetSecurityData,
            SetPTKKey,
            SetGTKKey,
            SendAssociationPacket,
            ConnectComplete,
            WriteControlFrame,
            ReadControlFrame,
            AddDevice,
            RemoveDevice,
            StartWorking,
            SetTimeSlots,
            GetClientVersion
        }

        /// <summary>
        /// Pairs a callback pointer with an opaque context pointer; pContext is handed around
        /// unchanged and is never dereferenced here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct UWB_REGISTER_CLIENT_CALLBACK
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public PUWBCLIENT_FN fn;
            public IntPtr pContext;
        }

        /* enum UWB_DRIVERS is shared with 3ch for sending hanshake messages */
        public enum UWB_DRIVERS : uint //bitmasks
        {
            /// <summary>
            /// Members are bit flags: WUSB is bit 0 and NDIS is bit 1, so WUSB_AND_NDIS is 3, and a
            /// single driver is tested with a bitwise AND rather than equality.
            /// </summary>
            NONE = 0,
            WUSB = 1,
            NDIS = 2,
            WUSB_AND_NDIS = (WUSB + NDIS)
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UWB_SECURE_CONNECT_REQUEST_PARMS
        {
            /// <summary>
            /// Fixed 16-byte inline array; the array assigned here must hold at least 16 bytes, or
            /// marshaling to unmanaged memory fails.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            public byte[] uUniqueRemoteAddr;

            /* indicates where the host controllers have stored the WDI security information */
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usLocalID;

            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usRemoteID;

            /// <summary>
            /// UnmanagedType.Bool marshals as a 4-byte integer, not one byte, which is what places
            /// status 24 bytes from the start of the struct.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bLocalIsConnectInitiator;

            /* returned status of operation */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 status;

            /* Two bytes reserved for alignment/3CH struct size:
                * One byte for zero termination, the other for alignment */
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
            public string strRemoteDevice;

        }

        // This one is to match the input type of UWBCLIENT_FN callback
        // The last section is uReserved2[32] in 3ch
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UWB_SECURE_CONNECT_REQUEST_PARMS1
        {
            /// <summary>
            /// Same fields as UWB_SECURE_CONNECT_REQUEST_PARMS, but these 8 leading bytes push
            /// every later field 8 bytes further in, so uUniqueRemoteAddr starts at offset 8.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] uReserved1;   //8 reserved
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            public byte[] uUniqueRemoteAddr;

            /* indicates where the host controllers have stored the WDI security information */
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usLocalID;

            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usRemoteID;

            [MarshalAs(UnmanagedType.Bool)]
            public bool bLocalIsConnectInitiator;

            /* returned status of operation */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 status;

            /* Two bytes reserved for alignment/3CH struct size:
             * One byte for zero termination, the other for alignment */
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
            public string strRemoteDevice;   //uReserved2 in 3ch

        }

        /// <summary>
        /// Codes numbered 1 to 5; SetCCDataSuccess and SetCCDataFailure sit next to each other as 4
        /// and 5.
        /// </summary>
        public enum UWB_CABLE_CODES : uint
        {
            GetAssocInfo = 1,
            SetAssocResponse,
            GetAssocRequest,
            SetCCDataSuccess,
            SetCCDataFailure
        }

        #endregion // Client Callback APIs
        #endregion // APIs

        #region MISC
        /// <summary>
        /// Bus type of the host controller interface: 1 for USB, 2 for PCI.
        /// </summary>
        public enum UWB_HCI_TYPE : uint
        {
            UwbHciUsb = 1,
            UwbHciPci
        }

        public enum UWB_DEVICE_ADDRESS_KEY_TYPES : uint
        {
            KeyTypeNDISMacAddr = 1,
            KeyTypeIEEEAddr,
            KeyTypeMBOAAddr
        }

        /// <summary>
        /// Explicit layout makes the three address fields overlap at offset 4, like a union;
        /// KeyType at offset 0 says which one is meaningful, and the widest, IEEE64Address, sets
        /// the size of that region.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct UWB_DEVICE_MULTICAST_ADDRESS_PARMS
        {
            /* input */
            [MarshalAs(UnmanagedType.I4)]
            [FieldOffset(0)]
            public UWB_DEVICE_ADDRESS_KEY_TYPES KeyType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
            [FieldOffset(4)]
            public string NDISMacAddress; /* no zero termination for 3ch */

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            [FieldOffset(4)]
            public string IEEE64Address; /* no zero termination for 3ch */

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            [FieldOffset(4)]
            public string MBOAAddress; /* no zero termination for 3ch */
        }

        /// <summary>
        /// Packed to 18 bytes: a 16-byte address followed by a 2-byte ID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UWB_DEV_ADDR_CHANGE_PARMS
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            public byte[] uUniqueRemoteAddr;

            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usRemoteID;
        }

        /// <summary>
        /// A fixed 32-character inline string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UWB_BANDWIDTH_SLOTS
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string MasSlots;
        }

        /// <summary>
        /// Sequential with Pack = 1, so header fields follow each other with no alignment gaps and
        /// each ByValTStr takes exactly its SizeConst.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WINET_TX_HEADER_X
        {
            public UInt16 usDstDeviceID;
            public char ucKeyIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
            public string ucDeliveryID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string ucAckPolicy;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
            public string ucRTSCTS;
            public char ucPhyRateTxCtl;
            public char ucReserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string ucOui;
            public UInt16 usProtocolID;
        }

        public enum UwbScanModes : int
        {
            /// <summary>
            /// Only the disable mode is defined here, with value 3.
            /// </summary>
            ScanDisable = 0x03
        }

        /// <summary>
        /// Bit 0 selects set over get and bit 1 selects 64-bit over 16-bit, so 0x03 is set-64-bit
        /// and 0x02 is get-64-bit.
        /// </summary>
        public enum UwbDevAddrModes : int
        {
            Get16bitAddress = 0x00,
            Set16bitAddress = 0x01,
            Get64bitAddress = 0x02,
            Set64bitAddress = 0x03
        }

        /// <summary>
        /// Zero means success; codes 1 to 13 are running numbers, then the values jump to 254 and
        /// 255.
        /// </summary>
        public enum UwbCtrlResults : int
        {
            UwbSuccuss = 0,
            UwbFailure,
            UwbHardwareHw,
            UwbNoSlots,
            UwbBeaconTooLarge,
            UwbInvalidParam,
            UwbUnsupportPowerLevel,
            UwbInvalidIeData,
            UwbBeaconSizeExceeded,
            UwbCancelled,
            UwbInvalidState,
            UwbInvalidSize,
            UwbAckNotReceived,
            UwbNoMoreAsIeNotification,
            UwbUknownCommand = 254,
            UwbTimeout = 255
        }
        #endregion //MISC
        #endregion //Definitions
    }

    /// <summary>
    /// Static helpers that convert and move bytes between managed arrays, strings, integers and
    /// unmanaged memory.
    /// </summary>
    public class Conversions
    {
        /// <summary>
        /// Writes two uppercase ASCII hex digits per input byte, most significant nibble first.
        /// Adding 48 maps 0–9 to '0'–'9' and adding 55 maps 10–15 to 'A'–'F'; for example 0x3A
        /// gives 0x33 ('3') then 0x41 ('A'). The output has two extra bytes that are never written
        /// and so stay zero, acting as a terminator; an empty input gives just those two zero
        /// bytes.
        /// </summary>
        public static void MacAddressToWCArray(byte[] localMacAddr,
          out byte[] strCDID)
        {
            strCDID = new byte[(localMacAddr.Length * 2) + 2];

            int i = 0, j = 0;
            // i moves through the output two bytes at a time while j moves through the input one
            // byte at a time.
            while (i < (localMacAddr.Length * 2))
            {
                strCDID[i] = (byte)(localMacAddr[j] >> 4);
                strCDID[i] = (byte)(strCDID[i] + (strCDID[i] > 9 ? 55 : 48));
                strCDID[i + 1] = (byte)(localMacAddr[j] & 0x0F);
                strCDID[i + 1] = (byte)(strCDID[i + 1] + (strCDID[i + 1] > 9 ? 55 : 48));
                i = i + 2;
                j++;
            }
        }

        /// <summary>
        /// Joins bytes as space-separated two-digit uppercase hex, for example {0x0A, 0xFF} becomes
        /// "0A FF"; Trim drops the leading space, and an empty array returns "".
        /// </summary>
        public static string ByteArrayToHexString(byte[] arr)
        {
            string szStr = "";
            for (int i = 0; i < arr.Length; ++i)
            {
                szStr += " " + String.Format("{0:X2}", arr[i]);
            }
            return szStr.Trim();
        }

        /// <summary>
        /// Two nulls count as equal and exactly one null as unequal; only then are lengths and
        /// elements compared, stopping at the first difference.
        /// </summary>
        public static bool ByteArraysEqual(byte[] ba1, byte[] ba2)
        {
            if (ba1 == null && ba2 == null)
                return true;

            if (ba1 == null && ba2 != null)
                return false;
            if (ba1 != null && ba2 == null)
                return false;

            if (ba1.Length != ba2.Length)
                return false;

            for (int i = 0; i < ba1.Length; ++i)
            {
                if (ba1[i] != ba2[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Packs bytes big-endian, so the first byte is the most significant: {0x01, 0x02} gives
        /// 0x0102. An empty array gives 0.
        /// </summary>
        public static UInt64 MacAddressToUInt64(byte[] macAddr)
        {
            UInt64 result = 0;
            int len = macAddr.Length;

            for (int i = 0; i < len; ++i)
                result |= ((UInt64)macAddr[i] << ((len - 1 - i) * 8));

            return result;
        }

        /// <summary>
        /// Copies length bytes from ptr + fromOffset into a new array, one ReadByte call each; the
        /// caller must ensure that whole range is readable memory.
        /// </summary>
        public static byte[] GetBytes(IntPtr ptr, int fromOffset, int length)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; ++i)
                bytes[i] = Marshal.ReadByte(ptr, i + fromOffset);
            return bytes;
        }

        /// <summary>
        /// Writes at most the smaller of bytesSrc.Length and length bytes, so a short source is
        /// never read past its end and any remaining destination bytes are left untouched.
        /// </summary>
        public static void SetBytes(byte[] bytesSrc, IntPtr ptr, int destOffset, int length)
        {
            for (int i = 0; i < bytesSrc.Length && i < length; ++i)
                Marshal.WriteByte(ptr, destOffset + i, bytesSrc[i]);
        }

        /// <summary>
        /// Copies one byte at a time in increasing address order between two unmanaged regions;
        /// both ranges must be valid for length bytes.
        /// </summary>
        public static void CopyBytes(IntPtr ptrSrc, int offsetSrc, IntPtr ptrDest, int offsetDest, int length)
        {
            for (int i = 0; i < length; ++i)
            {
                Marshal.WriteByte(ptrDest, offsetDest + i, Marshal.ReadByte(ptrSrc, offsetSrc + i));
            }
        }
        /// <summary>
        /// Counts set bits by adding the counts for the low nibble and for the high nibble shifted
        /// down; for example 0xB5 gives 2 for 0x5 plus 3 for 0xB, which is 5.
        /// </summary>
        internal static int GetNumberOfBits(byte _byte)
        {
            int noOfBits = GetNumberOfBitsInHalfByte(_byte);
            noOfBits += GetNumberOfBitsInHalfByte((byte)(_byte >> 4));
            return noOfBits;
        }

        /// <summary>
        /// Only the low four bits are used; each case lists the nibble values with that many set
        /// bits, and 0x00 falls through to the default and returns 0.
        /// </summary>
        private static int GetNumberOfBitsInHalfByte(byte _byte)
        {
            byte halfByte = (byte)(_byte & 0x0f);
            switch (halfByte)
            {
                case 0x01:
                case 0x02:
                case 0x04:
                case (0x08):
                    return 1;
                case 0x03:
                case 0x05:
                case 0x09:
                case 0x0a:
                case 0x06:
                case 0x0c:
                    return 2;
                case 0x7:
                case 0x0b:
                case 0x0d:
                case 0x0e:
                    return 3;
                case 0x0f:
                    return 4;
                default:
                    return 0;
            }
        }



    }
}
