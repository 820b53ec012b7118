/*
 * Defines the memory layouts for UWB cable association commands, radio-controller events, driver
 * parameter blocks and callback signatures. Fixed-size records are plain structs with Pack = 1, so
 * their fields sit back to back with no padding. Variable or nested buffers are IntBuffer-derived
 * views that read and write fields at PBuffer plus a computed offset. Each cable layer finds its
 * offset from its base's offset and StructSize, and adds its own SStructSize. Sizes are found by
 * building a view over IntPtr.Zero and asking its StructSize. A small private holder bundles the
 * inputs for a DRP allocation request.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Dordeto_Common;


namespace UwbControl
{
    public partial class UwbDevice
    {
        /// <summary>
        /// The values are above int.MaxValue, so the enum needs the uint backing type to hold them.
        /// </summary>
        public enum DfuIdCodes : uint
        {
            USA = 0x80870001,
            Japan = 0x80870003
        }

        /// <summary>
        /// With Pack = 1 the fields take bytes 0, 1, 2-3, 4-5 and 6-9, for 10 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASSOCIATION_REQUEST
        {
            public byte associationDataIndex;
            public byte reserved; // __u8     bReserved;
            public ushort associationTypeId; // __u16
            public ushort associationSubTypeId;// __u16
            public uint associationTypeInfoSize;// __u32
        };

        public partial class CC_DATA_FAILURE : IntBuffer
        {
            /// <summary>
            /// Each property works on a 16-bit value at PBuffer plus offset plus a fixed step, from
            /// +4 through +22, two bytes apart; bytes offset to offset+3 are not touched by these
            /// accessors. The setter casts to Int16 and the getter casts back to ushort, so in the
            /// default unchecked context values above 32767 round-trip: 0xFFFF is stored as -1 and
            /// read back as 65535.
            /// </summary>
            public ushort associationTypeData { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 4); }
                set { Marshal.WriteInt16(PBuffer, offset + 4, (Int16)value); } }
            public ushort associationSubTypeId { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 6); }
                set { Marshal.WriteInt16(PBuffer, offset + 6, (Int16)value); } }
            public ushort associationSubTypeLength { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 8); }
                set { Marshal.WriteInt16(PBuffer, offset + 8, (Int16)value); } }
            public ushort associationSubTypeData { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 10); }
                set { Marshal.WriteInt16(PBuffer, offset + 10, (Int16)value); } }
            public ushort lengthId { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 12); }
                set { Marshal.WriteInt16(PBuffer, offset + 12, (Int16)value); } }
            public ushort lengthLength { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 14);
                                         }
                set { Marshal.WriteInt16(PBuffer, offset + 14, (Int16)value); }
            }
            public ushort lengthData { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 16); }
                set { Marshal.WriteInt16(PBuffer, offset + 16, (Int16)value); } }
            public ushort associationStatusId { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 18); }
                set { Marshal.WriteInt16(PBuffer, offset + 18, (Int16)value); } }
            public ushort associationStatusLength { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 20); }
                set { Marshal.WriteInt16(PBuffer, offset + 20, (Int16)value); }
            }
            /// <summary>
            /// This is the highest field, at offset+22 and offset+23, so a buffer behind this view
            /// needs at least 24 bytes from offset.
            /// </summary>
            public ushort associationStatusData { get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 22); }
                set { Marshal.WriteInt16(PBuffer, offset + 22, (Int16)value); } }
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASSOC_2_HOST_M3
        {
            /// <summary>
            /// With the default Ansi character set this string takes 384 bytes inline, and
            /// ucNumDigits follows at byte 384, for 385 bytes in all.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 384)]
            public string ucArPKeyDev; // __u8     u8ArPKeyDev[384];
            public byte ucNumDigits; // __u8     u8NumDigits;
        };
        /// <summary>
        /// The version byte comes first, then a 32-byte inline string, for 33 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASSOC_2_HOST_M1
        {
            public byte ucVersion; // __u8     u8Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ucArMesg3SHA; //	__u8     u8ArMesg3SHA[32];
        };

        /// <summary>
        /// This has the same shape as the M3 record in reverse order: one version byte, then a
        /// 384-byte inline string, for 385 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASSOC_2_DEV_M2
        {
            public byte ucVersion; // __u8     u8Version;
           [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 384)]
            public string ucArPKeyHost; // __u8     u8ArPKeyHost[384];
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class CABLE_GET_ASSOC_INFO_PARMS : IntBuffer
        {
            /// <summary>
            /// The wrapper adds no bytes of its own, so the inner ASSOCIATION_INFORMATION starts at
            /// byte 0 of the buffer.
            /// </summary>
            public static int SStructSize { get { return 0; } }
            /// <summary>
            /// A view over IntPtr.Zero is built only to learn the inner record's size, so
            /// StructSize equals that size.
            /// </summary>
            public int StructSize { get { return SStructSize + new ASSOCIATION_INFORMATION(IntPtr.Zero).StructSize; } }
            public int offset { get { return 0; } }

            /// <summary>
            /// The default constructor passes SStructSize, which is 0, to the base; the pointer
            /// constructor views memory the caller already holds.
            /// </summary>
            public CABLE_GET_ASSOC_INFO_PARMS () : base(SStructSize) { }
            public CABLE_GET_ASSOC_INFO_PARMS (IntPtr pBuffer) : base(pBuffer) { }
            /// <summary>
            /// IntPtrASSOCIATION_INFORMATION is recalculated from PBuffer on each call, so the view
            /// it yields follows the buffer it was made from.
            /// </summary>
            internal IntPtr IntPtrASSOCIATION_INFORMATION { get { return new IntPtr(PBuffer.ToInt64() + offset + SStructSize); } }
            /// <summary>
            /// Each read builds a fresh ASSOCIATION_INFORMATION over the current address rather
            /// than keeping one.
            /// </summary>
            public ASSOCIATION_INFORMATION assocInfo { get { return new ASSOCIATION_INFORMATION(IntPtrASSOCIATION_INFORMATION); } }
        }

        /// <summary>
        /// This is the same zero-size wrapper, around HOST_INFO. UWBCable_IN sizes its buffer from
        /// it and exposes it as cableSetAssocResponseParms.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class CABLE_SET_ASSOC_RESPONSE_PARMS : IntBuffer
        {
            public static int SStructSize { get { return 0; } }
            /// <summary>
            /// The size comes from a HOST_INFO over IntPtr.Zero, since this wrapper adds nothing.
            /// </summary>
            public int StructSize { get { return SStructSize + new HOST_INFO(IntPtr.Zero).StructSize; } }
            public int offset { get { return 0; } }

            public CABLE_SET_ASSOC_RESPONSE_PARMS () : base(SStructSize) { }
            public CABLE_SET_ASSOC_RESPONSE_PARMS (IntPtr pBuffer) : base(pBuffer) { }
            internal IntPtr IntPtrHOST_INFO { get { return new IntPtr(PBuffer.ToInt64() + offset + SStructSize); } }
            /// <summary>
            /// Each read builds a new HOST_INFO at the wrapper's own address.
            /// </summary>
            public HOST_INFO hostInfo { get { return new HOST_INFO(IntPtrHOST_INFO); } }
        }

        /// <summary>
        /// This wrapper is around DEVICE_INFO. UWBCable_OUT takes the larger of this size and the
        /// assoc-info size for its parameter area.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class CABLE_GET_ASSOC_REQUEST_PARMS : IntBuffer
        {
            public static int SStructSize { get { return 0; } }
            /// <summary>
            /// The size equals DEVICE_INFO's size, found by a view over IntPtr.Zero.
            /// </summary>
            public int StructSize { get { return SStructSize + new DEVICE_INFO(IntPtr.Zero).StructSize; } }
            public int offset { get { return 0; } }

            public CABLE_GET_ASSOC_REQUEST_PARMS () : base(SStructSize) { }
            public CABLE_GET_ASSOC_REQUEST_PARMS (IntPtr pBuffer) : base(pBuffer) { }
            internal IntPtr IntPtrDEVICE_INFO { get { return new IntPtr(PBuffer.ToInt64() + offset + SStructSize); } }
            public DEVICE_INFO deviceInfo { get { return new DEVICE_INFO(IntPtrDEVICE_INFO); } }
        }

        /// <summary>
        /// UWBCable_IN overlays this wrapper on the same address as the response and failure
        /// parameters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class CABLE_SET_CC_DATA_SUCCESS_PARMS : IntBuffer
        {
            public static int SStructSize { get { return 0; } }
            public int StructSize { get { return SStructSize + new CC_DATA_SUCCESS(IntPtr.Zero).StructSize; } }
            public int offset { get { return 0; } }

            public CABLE_SET_CC_DATA_SUCCESS_PARMS () : base(SStructSize) { }
            public CABLE_SET_CC_DATA_SUCCESS_PARMS (IntPtr pBuffer) : base(pBuffer) { }
            internal IntPtr IntPtrCC_DATA_SUCCESS { get { return new IntPtr(PBuffer.ToInt64() + offset + SStructSize); } }
            /// <summary>
            /// Each read builds a new CC_DATA_SUCCESS at this wrapper's address.
            /// </summary>
            public CC_DATA_SUCCESS ccDataSucess { get { return new CC_DATA_SUCCESS(IntPtrCC_DATA_SUCCESS); } }
        }

        /// <summary>
        /// UWBCable_IN overlays this wrapper with the other two SET parameter views.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class CABLE_SET_CC_DATA_FAILURE_PARMS : IntBuffer
        {
            public static int SStructSize { get { return 0; } }
            public int StructSize { get { return SStructSize + new CC_DATA_FAILURE(IntPtr.Zero).StructSize; } }
            public int offset { get { return 0; } }

            public CABLE_SET_CC_DATA_FAILURE_PARMS () : base(SStructSize) { }
            public CABLE_SET_CC_DATA_FAILURE_PARMS (IntPtr pBuffer) : base(pBuffer) { }
            internal IntPtr IntPtrCC_DATA_FAILURE { get { return new IntPtr(PBuffer.ToInt64() + offset + SStructSize); } }
            /// <summary>
            /// The returned view reads its ten 16-bit fields at this address plus 4 through plus
            /// 22.
            /// </summary>
            public CC_DATA_FAILURE ccDataFailure { get { return new CC_DATA_FAILURE(IntPtrCC_DATA_FAILURE); } }
        }

        /// <summary>
        /// The cable command header adds a 16-bit dataLen right after the fields of
        /// IOCTL_COMMAND_BASE. The subclasses put their own fields after it.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public class UWBCable_Base : IOCTL_COMMAND_BASE
        {
            /// <summary>
            /// Inside this class SStructSize is 2. The constructor writes the whole allocated size
            /// into dataLen, and the ushort cast keeps only its low 16 bits.
            /// </summary>
            public UWBCable_Base () : base(SStructSize) { dataLen = (ushort)AllocatedSize; }
            /// <summary>
            /// The 2 bytes for dataLen are added to the caller's extraSize before the base
            /// allocates.
            /// </summary>
            public UWBCable_Base (int extraSize) : base(extraSize + SStructSize) { dataLen = (ushort)AllocatedSize; }

            public new static int SStructSize { get { return 2; } } // sizeof(dataLen) = 2
            public new int StructSize { get { return SStructSize + base.StructSize; } }
            /// <summary>
            /// dataLen starts where the base's fields end. For example, if the base had offset 0
            /// and StructSize 8, dataLen would sit at bytes 8-9.
            /// </summary>
            public new int offset { get { return base.StructSize + base.offset; } }

            public ushort dataLen { get { return (ushort)Marshal.ReadInt16(PBuffer, offset); }
                set { Marshal.WriteInt16(PBuffer, offset, (Int16)value); } }
        };

        /// <summary>
        /// The input command adds a one-byte assocDataIndex after dataLen, then a parameter area
        /// that three SET views share.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public class UWBCable_IN : UWBCable_Base
        {
            /// <summary>
            /// Here SStructSize resolves to this class's 1. With a HOST_INFO of 40 bytes, extraSize
            /// is 41, and UWBCable_Base asks IOCTL_COMMAND_BASE for 43.
            /// </summary>
            public UWBCable_IN () : base(SStructSize + new CABLE_SET_ASSOC_RESPONSE_PARMS(IntPtr.Zero).StructSize) { }

            public new static int SStructSize { get { return 1; } } // sizeof(assocDataIndex) = 1
            /// <summary>
            /// The full size is 1 byte of index, plus the header chain (2 plus the IOCTL base),
            /// plus the response parameters.
            /// </summary>
            public new int StructSize { get { return SStructSize + base.StructSize + new CABLE_SET_ASSOC_RESPONSE_PARMS(IntPtr.Zero).StructSize; } }
            /// <summary>
            /// base.offset is where dataLen starts, so adding its 2 bytes puts assocDataIndex on
            /// the next byte.
            /// </summary>
            public new int offset { get { return UWBCable_Base.SStructSize + base.offset; } }

            /// <summary>
            /// The parameters start one byte past offset, right after assocDataIndex.
            /// </summary>
            internal IntPtr IntPtrParms { get { return new IntPtr(PBuffer.ToInt64() + offset + SStructSize); } }

            public byte assocDataIndex { get { return Marshal.ReadByte(PBuffer, offset); }
                set { Marshal.WriteByte(PBuffer, offset, value); } }
            /// <summary>
            /// All three views start at IntPtrParms and overlay one another, so writing through one
            /// changes what the others read.
            /// </summary>
            public CABLE_SET_ASSOC_RESPONSE_PARMS cableSetAssocResponseParms { get { return new CABLE_SET_ASSOC_RESPONSE_PARMS(IntPtrParms); } }
            public CABLE_SET_CC_DATA_SUCCESS_PARMS cableSetCCDataSuccessParms { get { return new CABLE_SET_CC_DATA_SUCCESS_PARMS(IntPtrParms); } }
            public CABLE_SET_CC_DATA_FAILURE_PARMS cableSetCCDataFailureParms { get { return new CABLE_SET_CC_DATA_FAILURE_PARMS(IntPtrParms); } }
        };

        /// <summary>
        /// The output command has no fields of its own after dataLen. Its parameter area is a union
        /// of the two GET views.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public class UWBCable_OUT : UWBCable_Base
        {
            /// <summary>
            /// The larger of the two parameter sizes is reserved so that either view fits. With 20
            /// and 30 bytes, 30 is passed on and UWBCable_Base adds 2.
            /// </summary>
            public UWBCable_OUT () : base(SStructSize + Math.Max(new CABLE_GET_ASSOC_INFO_PARMS(IntPtr.Zero).StructSize,
                                                         new CABLE_GET_ASSOC_REQUEST_PARMS(IntPtr.Zero).StructSize))
            { }

            public new static int SStructSize { get { return 0; } }
            public new int StructSize { get { return SStructSize + base.StructSize + Math.Max(new CABLE_GET_ASSOC_INFO_PARMS(IntPtr.Zero).StructSize,
                                                         new CABLE_GET_ASSOC_REQUEST_PARMS(IntPtr.Zero).StructSize); } }
            /// <summary>
            /// offset lands right after dataLen, and with SStructSize 0 the parameters start there
            /// too.
            /// </summary>
            public new int offset { get { return UWBCable_Base.SStructSize + base.offset; } }

            internal IntPtr IntPtrParms { get { return new IntPtr(PBuffer.ToInt64() + offset + SStructSize); } }
            /// <summary>
            /// Both GET views start at the same address and read the same bytes.
            /// </summary>
            public CABLE_GET_ASSOC_INFO_PARMS cableGetAssocInfoParms { get { return new CABLE_GET_ASSOC_INFO_PARMS(IntPtrParms); } }
            public CABLE_GET_ASSOC_REQUEST_PARMS cableGetAssocRequestParms { get { return new CABLE_GET_ASSOC_REQUEST_PARMS(IntPtrParms); } }
        };


        /// <summary>
        /// The event records share a 4-byte header: bEventType at byte 0, wEvent at bytes 1-2 and
        /// bEventContext at byte 3. Here bSlotNumber follows at byte 4, for 5 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_BP_SLOT_CHANGE
        {
            public byte bEventType;
            public ushort wEvent;
            public byte bEventContext;
            public byte bSlotNumber;
        };

        /// <summary>
        /// After the 4-byte header, the result code is at byte 4, for 5 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_CHANNEL_CHANGE
        {
            public byte bEventType;
            public ushort wEvent;
            public byte bEventContext;
            public byte bResultCode;
        };


        /// <summary>
        /// wParamLength is at bytes 4-5, the 6-byte address at 6-11, wMBOAMac at 12-13 and bSlot at
        /// 14, for 15 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_DEVICE_ADD
        {
    	    public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public ushort wParamLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] baAddressArray48;
            public ushort wMBOAMac;
            public byte bSlot;
        };

        /// <summary>
        /// This is like the add event but with wDevId at 12-13, bSlot at 14 and bOwnDevFlag at 15,
        /// for 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_DEVICE_ID_CHANGE
        {
    	    public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public ushort wParamLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] baAddressArray;
            public ushort wDevId;
            public byte bSlot;
            public byte bOwnDevFlag;
         };

        /// <summary>
        /// This is the same 15-byte shape as the add event, with wDevId in place of wMBOAMac.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_DEVICE_REMOVE
        {
    	    public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public ushort wParamLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] baAddressArray64;
            public ushort wDevId;
            public byte bSlot;
        };


        /// <summary>
        /// There is no length field here: the 6-byte address follows the header at bytes 4-9 and
        /// the result code is at byte 10.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_DEV_ADDR
        {
            public byte bEventType;
            public ushort wEvent;
            public byte bEventContext;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] baAddressArray;
            public byte bResultCode;
        };

        /// <summary>
        /// The fields carry command-side names, but the layout is the same 7 bytes as
        /// SET_DRP_IE_COMPLETE: wRemainingSpace at 4-5 and the result code at 6.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_DRP_IE
        {
    	    public byte bCommandType;
    	    public ushort wCommand;
            public byte bCommandContext;
            public ushort wRemainingSpace;
            public byte bResultCode;
        };

	    /// <summary>
	    /// The fixed fields fill bytes 0-10, and the VERSION_STATISTICS record follows inline from
	    /// byte 11.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_READ_STATISTICS_COMPLETE 
        {
    	    public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public ushort wParamLength;
            public byte bResultCode;
            public byte bType;
            public byte bNumDevices;
            public ushort wStatisticsLength;
            [MarshalAs(UnmanagedType.Struct)]
            public VERSION_STATISTICS versionStatistics;
        };

        /// <summary>
        /// This has the same 5-byte shape as the channel-change event, with the result code at byte
        /// 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_RESET
        {
    	    public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public byte bResultCode;
        };

        /// <summary>
        /// This is the 5-byte header-plus-result shape again.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_SCANSTATE_CHANGE_COMPLETE
        {
    	    public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public byte bResultCode;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_SET_BEACON_FILTER_COMPLETE
        {
            public byte bEventType;
            public ushort wEvent;
            public byte bEventContext;
            public byte bResultCode;
        };

        /// <summary>
        /// wRemainingSpace is at bytes 4-5 and the result code at byte 6, for 7 bytes.
        /// SET_IE_COMPLETE below has the identical layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_SET_DRP_IE_COMPLETE
        {
            public byte bEventType;
            public ushort wEvent;
            public byte bEventContext;
            public ushort wRemainingSpace;
            public byte bResultCode;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_SET_IE_COMPLETE
        {
            public byte bEventType;
            public ushort wEvent;
            public byte bEventContext;
            public ushort wRemainingSpace;
            public byte bResultCode;
        };

        /// <summary>
        /// The filter, power, sleep and beaconing completions here and below each use the 5-byte
        /// header-plus-result shape.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_SET_NOTIFICATION_FILTER_COMPLETE
        {
            public byte bEventType;
            public ushort wEvent;
            public byte bEventContext;
            public byte bResultCode;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_SET_TX_POWER_COMPLETE
        {
            public byte bEventType;
            public ushort wEvent;
            public byte bEventContext;
            public byte bResultCode;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_SLEEP_COMPLETE
        {
            public byte bEventType;
            public ushort wEvent;
            public byte bEventContext;
    	    public byte bResultCode;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_START_BEACONING_COMPLETE
        {
            public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public byte bResultCode;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_EVENT_STOP_BEACONING_COMPLETE
        {
            public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public byte bResultCode;
        };

        /// <summary>
        /// wSrcAddr is at bytes 4-5, wIELength at 6-7 and IE data from byte 8. Only one byte of IE
        /// data is copied when marshaling, whatever wIELength says.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_NOTIFY_AS_PROBE_IE
        {
            public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public ushort wSrcAddr;
            public ushort wIELength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] vIEData;
        };
        /// <summary>
        /// This record is only the 4-byte header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_NOTIFY_DEVICE_ADDRESS_CONFLICT
        {
            public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
        };

        /// <summary>
        /// wSrcAddr is at 4-5, bReason at 6, bSlotNumber at 7, wIELength at 8-9, and the first IE
        /// byte at 10, for 11 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_NOTIFY_DRP
        {
            public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            public ushort wSrcAddr;
    	    public byte bReason;
            public byte bSlotNumber;
            public ushort wIELength;
            public byte vIEData;
        };

        /// <summary>
        /// The 32-byte bitmap at bytes 4-35 holds 256 bits, for 36 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RECEIVE_RC_NOTIFY_DRP_AVAILABILITY_CHANGED
        {
            public byte bEventType;
    	    public ushort wEvent;
            public byte bEventContext;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] baAvailabilityBitmap;
        };


        /// <summary>
        /// Unlike its neighbours, this struct has no StructLayout attribute, so C#'s default
        /// sequential layout with default packing applies.
        /// </summary>
        public struct SEND_COMMAND
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint Size;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0, ArraySubType = UnmanagedType.U1)]
            public byte[] vCmdContent;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SEND_RC_COMMAND_SEND_COMMAND
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0)]
            public string vCmdContent;
        };

        /// <summary>
        /// char marshals as one byte under the default Ansi set, so the layout is 2 single bytes
        /// then 3, 11, 16, 16 and 8 bytes, for 56 in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PTK_FRAME_PAYLOAD
        {
            public char ucMsgNum;
            public char ucStatus;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string ucAr3PTKID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
            public string ucAr11Rsvd;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string ucAr16MKID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string ucAr16Nonce;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string ucAr8MIC;
        };

        /// <summary>
        /// With Pack = 1, StartingOffset sits at byte 4 with no alignment gap, and ExtentLength at
        /// 12, for 20 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BUF_OUT
        {
            public int DiskNumber;
            public long StartingOffset;
            public long ExtentLength;
        };

        /*

         Structure CBAF associations.

         Device information

        */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CBAF_ASSOCIATION_INTERFACE_DESCRIPTOR
        {
            /// <summary>
            /// Nine one-byte fields, the string index iInterface last at byte 8, for 9 bytes in all.
            /// </summary>
            public byte blength;			// length of this descriptor
            public byte bDescriptorType;	// This is the 0x24 code for this command class descriptor
            public byte bInterfaceNumber;	// System-assigned number of this address bundle device interface
            public byte bAlternateSettings;	// 0 to indicate no alternate settings are available for this interface
            public byte bNumEndpoints;	// Number of endpoints defined for this interface
            public byte bInterfaceClass;	// Base class of this interface
            public byte bInterfaceSubClass;	// sub-class of this interface
            public byte bInterfaceProtocol;	// protocol of this interface
            public byte iInterface;		// index value into device-info string array
        };
        /// <summary>
        /// hClient is pointer-sized, so usDataSize lands at byte 4 in a 32-bit process and at byte
        /// 8 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CLIENT_DATA_PARMS
        {
            public System.IntPtr hClient;
            [MarshalAs(UnmanagedType.U2)]
            public ushort usDataSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0)]
            public string ucClientData;
        };
        /// <summary>
        /// The enum is marshaled as a 4-byte integer, so Device starts at byte 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CLIENT_MSG_HDR
        {
            [MarshalAs(UnmanagedType.I4)]
            public UwbDevice.UWB_CLIENT_MSGS Msg;
            public System.IntPtr Device;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ENUMERATE_CLIENT_PARMS
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint ulCleintFlags;
        };
        /// <summary>
        /// Events fills bytes 0-3, followed by four pointer-sized fields. The last two are filled
        /// on return, as the OUT marker shows, and the record is 20 bytes in a 32-bit process or 36
        /// in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct EVENT_REG_PARMS
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint Events;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public System.IntPtr CallbackRoutine;
            public System.IntPtr Context;
            /* OUT */
            public System.IntPtr device;
            public System.IntPtr NotificationEntry;
        };
        /// <summary>
        /// StartAddress and DataSize take bytes 0-7, and Data follows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FIRMWARE_RW_PARMS
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint StartAddress;
            [MarshalAs(UnmanagedType.U4)]
            public uint DataSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0)]
            public string Data;
        };

        /// <summary>
        /// Two pointer-sized fields: the callback comes first, then the context.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct INTERRUPT_REG_PARMS
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public System.IntPtr CallbackRoutine;
            public System.IntPtr Context;
        };

        /// <summary>
        /// A 4-byte length is followed by a pointer at byte 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PCI_ADDRESS_PARMS
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint uLength;
            public System.IntPtr pTranslatedResource;
        };
        /// <summary>
        /// This has the same length-then-pointer shape as PCI_ADDRESS_PARMS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PIPE_PARMS
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint uUsbdInterfaceLength;
            public System.IntPtr pUsbdInterfaceInfo;
        };

        /// <summary>
        /// Client callback shape: a code, a context pointer, and input data with its byte count.
        /// The output pointer comes back through the out parameter, bounded by iOutDataMaxSize, and
        /// the result is a UInt32.
        /// </summary>
        public delegate UInt32 PUWBCLIENT_FN(UwbDevice.UWB_CLIENT_CODES code, IntPtr ClientContext, IntPtr pInData, Int32 iInDataSize,
                        out IntPtr pOutData, Int32 iOutDataMaxSize);

        /// <summary>
        /// This shape lacks the client callback's size arguments: it takes only a code, a context
        /// and an input pointer, and returns output through out.
        /// </summary>
        public delegate UInt32 PUWBCP_FN(UwbDevice.UWB_IFC_CODES code, IntPtr BusContext, IntPtr pInData, out IntPtr pOutData);

        /// <summary>
        /// The layout is uOffset at 0-3, uNumBytes at 4-7, then a 256-byte inline string, for 264
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct READ_WRITE_CONFIG
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint uOffset;
            [MarshalAs(UnmanagedType.U4)]
            public uint uNumBytes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Data;
        };


        #region Private Members

        /// <summary>
        /// Bundles the wait time, beacon segment list and DRP allocations for one allocation
        /// request.
        /// </summary>
        private class DrpAllocationRequest
        {
            public int WaitMs;
            public List<BeaconSegment> BeaconSegmentList;
            public UwbInterface.DRP_ALLOCATION[] DrpAllocations;

            /// <summary>
            /// DrpAllocations starts as an empty array, so loops over it run zero times, while
            /// BeaconSegmentList stays null and WaitMs 0.
            /// </summary>
            public DrpAllocationRequest()
            {
                DrpAllocations = new UwbInterface.DRP_ALLOCATION[0];
            }

            /// <summary>
            /// The list and array references are stored as given, not copied, so later changes by
            /// the caller show through; null is accepted for either.
            /// </summary>
            public DrpAllocationRequest(int waitMs, List<BeaconSegment> beaconSegmentList, UwbInterface.DRP_ALLOCATION[] drpAllocations)
            {
                WaitMs = waitMs;
                BeaconSegmentList = beaconSegmentList;
                DrpAllocations = drpAllocations;
            }
        }
    }
        #endregion Private Members
}
