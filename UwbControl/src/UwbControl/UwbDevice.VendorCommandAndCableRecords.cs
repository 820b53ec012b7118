/*
 * Declares a generic vendor command and four fixed-size records laid over an unmanaged buffer:
 * ASSOCIATION_INFORMATION, HOST_INFO, CC_DATA_SUCCESS and CC_DATA_FAILURE. The vendor command
 * follows the pattern of the other SEND_RC commands, a 2-byte size then data after the base
 * header. The records derive from IntBuffer instead and start at offset 0. They are built either
 * with their own SStructSize or over an existing pointer. Their fields, mostly id, length and data
 * groups, are read and written in place at hand-computed positions, so field order and the size
 * constants must be kept in step.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_GENERIC_VNDR_CMD : SEND_RC_COMMAND_BASE
        {
            #region Constructors

            public static new int SStructSize { get { return 2; } }
            /// <summary>
            /// Data begins at offset + 2, after the 16-bit wDataSize.
            /// </summary>
            public new int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

            /// <summary>
            /// Sizes the body as 2 + data.Length. It sets wDataSize before vData because the vData
            /// setter only copies when the array fits in wDataSize. For a 5-byte array the body is
            /// 7 bytes and all 5 bytes are copied.
            /// </summary>
            public SEND_RC_GENERIC_VNDR_CMD(byte[] data)
                : base(SStructSize + data.Length)
            {
                wDataSize = (UInt16)data.Length;
                vData = data;
            }
            #endregion

            #region properties
            public UInt16 wDataSize
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset); }
                set { Marshal.WriteInt16(PBuffer, offset, (Int16)value); }
            }
            public byte[] vData
            {
                get { return GetBytes(offset + SStructSize, wDataSize); }
                // An array longer than wDataSize is ignored without error and the buffer is left
                // as it was. A shorter array fills only the first value.Length bytes.
                set { if (value.Length <= wDataSize) { SetBytes(offset + SStructSize, Math.Min(wDataSize, value.Length), value); } }
            }
            #endregion
        }

        /// <summary>
        /// Fixed 517-byte record: a 2-byte length, a count byte, 2-byte flags at offset 3, then the
        /// association-request array from offset 5.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ASSOCIATION_INFORMATION : IntBuffer
        {
            public ASSOCIATION_INFORMATION()
                : base(SStructSize)
            { }
            public ASSOCIATION_INFORMATION(IntPtr pBuffer)
                : base(pBuffer)
            { }

            /// <summary>
            /// 517 is 5 header bytes plus 512 bytes left for requests. How many of those bytes the
            /// array property covers depends on numAssociationRequests.
            /// </summary>
            public static new int SStructSize { get { return 517; } }
            public new int StructSize { get { return SStructSize; } }
            /// <summary>
            /// Fields count from byte 0 of PBuffer with no command header in front, unlike the
            /// SEND_RC classes.
            /// </summary>
            public new int offset { get { return 0; } }

            #region properties
            public UInt16 length
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset); }
                set { Marshal.WriteInt16(PBuffer, offset, (Int16)value); }
            }
            public byte numAssociationRequests
            {
                get { return Marshal.ReadByte(PBuffer, offset + 2); }
                set { Marshal.WriteByte(PBuffer, offset + 2, value); }
            }
            public UInt16 flags
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 3); }
                set { Marshal.WriteInt16(PBuffer, offset + 3, (Int16)value); }
            }
            public byte[] AssociationRequestArray
            {
                // The length is numAssociationRequests times the marshaled size of
                // ASSOCIATION_REQUEST, so the count must be set before the array is written. With
                // a count of 0, the length asked for is 0.
                get { return GetBytes(offset + 5, numAssociationRequests * Marshal.SizeOf(new ASSOCIATION_REQUEST())); }
                set { SetBytes(offset + 5, numAssociationRequests * Marshal.SizeOf(new ASSOCIATION_REQUEST()), value); }
            }
            #endregion
        }

        /// <summary>
        /// Fixed 106-byte host record. It holds consecutive 2-byte fields, a 16-byte GUID at offset
        /// 16, more 2-byte fields from 32, and a UTF-16 friendly name from offset 42.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class HOST_INFO : IntBuffer
        {
            public HOST_INFO()
                : base(SStructSize)
            { }
            public HOST_INFO(IntPtr pBuffer)
                : base(pBuffer)
            { }

            /// <summary>
            /// 106 is 42 bytes of fixed fields plus 64 bytes for the name, which is 32 UTF-16
            /// characters.
            /// </summary>
            public static new int SStructSize { get { return 106; } }
            public new int StructSize { get { return SStructSize; } }
            public new int offset { get { return 0; } }

            #region properties
            public UInt16 associationTypeId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset); }
                set { Marshal.WriteInt16(PBuffer, offset, (Int16)value); }
            }
            public UInt16 associationTypeLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 2, (Int16)value); }
            }
            public UInt16 associationTypeData
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 2 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 2 + 2, (Int16)value); }
            }
            /// <summary>
            /// Each offset below is written as the previous field's offset plus its size. For
            /// example, offset + 4 + 2 = 6 follows the 2-byte associationTypeData at 4.
            /// </summary>
            public UInt16 associationSubTypeId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 4 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 4 + 2, (Int16)value); }
            }
            public UInt16 associationSubTypeLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 6 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 6 + 2, (Int16)value); }
            }
            public UInt16 associationSubTypeData
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 8 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 8 + 2, (Int16)value); }
            }
            public UInt16 childTypeId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 10 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 10 + 2, (Int16)value); }
            }
            public UInt16 childTypeLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 12 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 12 + 2, (Int16)value); }
            }
            public Guid CHID
            {
                // Rebuilds the GUID from a 4-byte value at 16, 2-byte values at 20 and 22, and 8
                // bytes at 24, matching Guid's int, short, short, byte[8] constructor. The 16
                // bytes end at 32, where langTypeId starts.
                get { return new Guid(Marshal.ReadInt32(PBuffer, offset + 14 + 2), Marshal.ReadInt16(PBuffer, offset + 16 + 4), Marshal.ReadInt16(PBuffer, offset + 20 + 2), GetBytes(offset + 22 + 2, 8)); }
                set
                {
                    // The first three GUID parts are taken by parsing the hyphen-separated hex
                    // text from ToString and are written as numbers. A first group such as
                    // 8000ABCD parses to a negative int with the same bits, which WriteInt32
                    // stores unchanged.
                    string s = value.ToString();
                    string[] sa = s.Split('-');
                    Marshal.WriteInt32(PBuffer, offset + 14 + 2, int.Parse(sa[0], System.Globalization.NumberStyles.HexNumber));
                    Marshal.WriteInt16(PBuffer, offset + 16 + 2 + 2, (short)(int.Parse(sa[1], System.Globalization.NumberStyles.HexNumber)));
                    Marshal.WriteInt16(PBuffer, offset + 16 + 2 + 2 + 2, (short)(int.Parse(sa[2], System.Globalization.NumberStyles.HexNumber)));
                    // The last 8 GUID bytes go to offsets 24 to 31, taken from the ToByteArray
                    // result.
                    SetBytes(offset + 22 + 2, 8, value.ToByteArray(), 8);
                }
            }
            public UInt16 langTypeId
            {
                // Written as 16 + 16: the GUID's start plus its 16 bytes.
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 16 + 16); }
                set { Marshal.WriteInt16(PBuffer, offset + 16 + 16, (Int16)value); }
            }
            public UInt16 langTypeLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 32 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 32 + 2, (Int16)value); }
            }
            public UInt16 langTypeData
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 34 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 34 + 2, (Int16)value); }
            }
            public UInt16 hostFriendlyNameId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 36 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 36 + 2, (Int16)value); }
            }
            public UInt16 hostFriendlyNameLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 38 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 38 + 2, (Int16)value); }
            }
            public string hostFriendlyName
            {
                // hostFriendlyNameLength counts bytes, not characters: a length of 10 reads 10
                // bytes, which is 5 UTF-16 characters.
                get { return Encoding.Unicode.GetString(GetBytes(offset + 40 + 2, hostFriendlyNameLength)); }
                // Writes hostFriendlyNameLength bytes, so that length should first be set to the
                // encoded size; a 5-character name encodes to 10 bytes.
                set { SetBytes(offset + 40 + 2, hostFriendlyNameLength, Encoding.Unicode.GetBytes(value)); }
            }
            #endregion
        }

        /// <summary>
        /// Fixed 78-byte record. It holds the association type and subtype groups laid out as in
        /// HOST_INFO, a length group whose data is 4 bytes, a 48-byte connection context at 24, and
        /// a band-group id, length and data ending at byte 78.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class CC_DATA_SUCCESS : IntBuffer
        {
            public CC_DATA_SUCCESS()
                : base(SStructSize)
            { }
            public CC_DATA_SUCCESS(IntPtr pBuffer)
                : base(pBuffer)
            { }

            public static new int SStructSize { get { return 78; } }
            public new int StructSize { get { return SStructSize; } }
            public new int offset { get { return 0; } }

            #region properties
            public UInt16 associationTypeId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset); }
                set { Marshal.WriteInt16(PBuffer, offset, (Int16)value); }
            }
            public UInt16 associationTypeLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 2, (Int16)value); }
            }
            public UInt16 associationTypeData
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 2 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 2 + 2, (Int16)value); }
            }
            public UInt16 associationSubTypeId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 4 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 4 + 2, (Int16)value); }
            }
            public UInt16 associationSubTypeLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 6 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 6 + 2, (Int16)value); }
            }
            public UInt16 associationSubTypeData
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 8 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 8 + 2, (Int16)value); }
            }
            public UInt16 lengthId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 10 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 10 + 2, (Int16)value); }
            }
            public UInt16 lengthLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 12 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 12 + 2, (Int16)value); }
            }
            public UInt32 lengthData
            {
                // The only 4-byte value, at bytes 16 to 19, so the next field starts at 16 + 4 =
                // 20.
                get { return (UInt32)Marshal.ReadInt32(PBuffer, offset + 14 + 2); }
                set { Marshal.WriteInt32(PBuffer, offset + 14 + 2, (Int32)value); }
            }
            public UInt16 connectionContextId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 16 + 4); }
                set { Marshal.WriteInt16(PBuffer, offset + 16 + 4, (Int16)value); }
            }
            public UInt16 connectionContextLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 20 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 20 + 2, (Int16)value); }
            }
            public byte[] connectionContext
            {
                // Covers bytes 24 to 71; bandGroupId follows at 24 + 48 = 72.
                get { return GetBytes(offset + 22 + 2, 48); }
                set { SetBytes(offset + 22 + 2, 48, value); }
            }
            public UInt16 bandGroupId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 24 + 48); }
                set { Marshal.WriteInt16(PBuffer, offset + 24 + 48, (Int16)value); }
            }
            public UInt16 bandGroupLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 72 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 72 + 2, (Int16)value); }
            }
            public UInt16 bandGroupData
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 74 + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 74 + 2, (Int16)value); }
            }
            #endregion
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public partial class CC_DATA_FAILURE : IntBuffer
        {
            /// <summary>
            /// 24-byte record; the properties below cover its bytes 0 to 3, the association type id
            /// and length.
            /// </summary>
            public CC_DATA_FAILURE()
                : base(SStructSize)
            { }
            public CC_DATA_FAILURE(IntPtr pBuffer)
                : base(pBuffer)
            { }

            public static new int SStructSize { get { return 24; } }
            public new int StructSize { get { return SStructSize; } }
            public new int offset { get { return 0; } }

            #region properties
            public UInt16 associationTypeId
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset); }
                set { Marshal.WriteInt16(PBuffer, offset, (Int16)value); }
            }
            public UInt16 associationTypeLength
            {
                get { return (UInt16)Marshal.ReadInt16(PBuffer, offset + 2); }
                set { Marshal.WriteInt16(PBuffer, offset + 2, (Int16)value); }
            }
            #endregion
        }
    }
}
