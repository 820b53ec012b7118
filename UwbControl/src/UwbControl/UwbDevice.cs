/*
 * Lays out, byte by byte, the parameter blocks sent to and read back from a UWB radio through
 * IOCTL commands and radio control (RC) commands. Each class derives from IOCTL_COMMAND_BASE or
 * IntBuffer, which provide the unmanaged buffer PBuffer. Each field is exposed as a property that
 * reads or writes a fixed byte offset with Marshal. A class's own fields start at its offset
 * property, which is the base header size plus the base offset. Variable tails such as DRP IEs,
 * client version entries and the handshake payload follow SStructSize and are reached by pointer
 * arithmetic. Fields sized by IntPtr.Size move every later offset between 32-bit and 64-bit
 * processes.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Windows.Forms;
using System.Runtime.InteropServices;
using UwbInterface;

namespace UwbControl
{
	public partial class UwbDevice
	{
		#region classes for UWB_GET/SET_ <parameter>

		/// ============================================================
		/// HCI Embedded inteface uwb ioctl_start
		/// ============================================================
		public partial class CLIENT_START_PARMS : IOCTL_COMMAND_BASE
		{
			/// <summary>
			/// The Guid occupies 16 bytes, starting after a 4-byte int, a pointer-sized value and
			/// one byte. On a 64-bit process that start is offset + 13. The getter rebuilds it with
			/// the Guid(int, short, short, byte[]) constructor from an int, two shorts and the
			/// following 8 bytes.
			/// </summary>
			public Guid uUniqueHostID
			{
				get
				{
					return new Guid(
						Marshal.ReadInt32(this.PBuffer, offset + 4 + IntPtr.Size + 1),
						Marshal.ReadInt16(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 4),
						Marshal.ReadInt16(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 4 + 2),
						this.GetBytes(offset + 4 + IntPtr.Size + 1 + 4 + 2 + 2, 8));
				}
				set
				{
					{
						// The first three groups are written from the hex text of the Guid's
						// string form. HexNumber parsing keeps the bit pattern, so a group such as
						// "ffff" becomes Int16 -1 and "8000000a" becomes a negative Int32, both
						// holding the same bits as the Guid's own fields.
						string s = value.ToString();
						string[] sArr = s.Split('-');
						// public Guid(int a,short b,short c,byte[] d)
						// https://msdn.microsoft.com/fr-fr/library/88k96ytx(v=vs.110).aspx
						Marshal.WriteInt32(this.PBuffer, offset + 4 + IntPtr.Size + 1,
							Int32.Parse(sArr[0], System.Globalization.NumberStyles.HexNumber));
						Marshal.WriteInt16(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 4,
							Int16.Parse(sArr[1], System.Globalization.NumberStyles.HexNumber)); // or ToInt16(Byte[],Int32)
						Marshal.WriteInt16(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 4 + 2,
							Int16.Parse(sArr[2], System.Globalization.NumberStyles.HexNumber)); // or ToInt16(Byte[],Int32)
						this.SetBytes(offset + 4 + IntPtr.Size + 1 + 4 + 2 + 2, 8, value.ToByteArray(), 8);
					}
				}
			}
			
			/// <summary>
			/// These bytes sit directly after the 16-byte Guid: uClientParm1 first, then
			/// uClientParm2 one byte later.
			/// </summary>
			public byte uClientParm1
			{
				get
				{
					return Marshal.ReadByte(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 4 + 2 + 2 + 8);
				}
				set
				{
					Marshal.WriteByte(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 4 + 2 + 2 + 8, value);
				}
			}
			public byte uClientParm2
			{
				get
				{
					return Marshal.ReadByte(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 4 + 2 + 2 + 8 + 1);
				}
				set
				{
					Marshal.WriteByte(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 4 + 2 + 2 + 8 + 1, value);
				}
			}

		}
		/// ============================================================
		/// HCI Embedded inteface uwb ioctl_set_cluster_member
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class CLIENT_TIMESLOT_PARMS : IOCTL_COMMAND_BASE
		{
			//UWB_STATUS Status;
			//int Size;
			//HANDLE_PARM hClient; // of an open radio dev
			//UCHAR MasSlots[UWB_MAX_RESERVATION_LEN];
			//int Length;
			//DRP_IE DrpIeList[];

			public static int SStructSize { get { return sizeof(int) + IntPtr.Size + 32 + sizeof(int); } }
			/// <summary>
			/// Reports the full used size: the fixed block, plus the base header, plus however many
			/// DRP IE bytes LenDrpIe currently records. It therefore reflects what vDrpIe last
			/// wrote, not the allocation.
			/// </summary>
			public int StructSize { get { return CLIENT_TIMESLOT_PARMS.SStructSize + base.StructSize + this.LenDrpIe; } }
			/// <summary>
			/// This is where the fixed block begins, just past the base header. Size sits at +0,
			/// hClient at +4, MasSlots at +4+IntPtr.Size, LenDrpIe 32 bytes later, and the IE list
			/// at +SStructSize.
			/// </summary>
			public int offset { get { return base.StructSize + base.offset; } }

			/// <summary>
			/// The allocation covers the fixed block plus the byte length DrpIeArrayLength computes
			/// for the given IEs. Size is stamped with that allocation before the IEs are written
			/// in after the header.
			/// </summary>
			public CLIENT_TIMESLOT_PARMS(List<DRP_IE> drpIes)
				: base(SStructSize + UwbDevice.DrpIeArrayLength(drpIes))
			{
				// Need to be able to allocate a drp_ie array
				this.Size = this.AllocatedSize;
				// Assigning the list runs the vDrpIe setter. It copies each IE into the buffer and
				// sets LenDrpIe to the bytes written.
				this.vDrpIe = drpIes;
			}
			/// <summary>
			/// Address of the first DRP IE, directly after the 4+IntPtr.Size+32+4 fixed bytes. On a
			/// 64-bit process that is offset + 48; on a 32-bit process it is offset + 44.
			/// </summary>
			internal IntPtr IntPtrDRP_IE
			{
				get { return new IntPtr(this.PBuffer.ToInt64() + this.offset + SStructSize); }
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
			/// <summary>
			/// MasSlots is a fixed 32-byte field. The getter returns those 32 bytes, and the setter
			/// writes 32 bytes from the given array.
			/// </summary>
			public byte[] MasSlots
			{
				get { return this.GetBytes(this.offset + sizeof(int) + IntPtr.Size, 32); }
				set { this.SetBytes(this.offset + sizeof(int) + IntPtr.Size, 32, value); }
			}
			/// <summary>
			/// LenDrpIe is a byte count, not an IE count. The vDrpIe getter walks IEs until their
			/// sizes add up to at least this value.
			/// </summary>
			public int LenDrpIe
			{
				get { return Marshal.ReadInt32(this.PBuffer, offset+sizeof(int)+IntPtr.Size+ 32); }
				set { Marshal.WriteInt32(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 32, value); }
			}

			/// <summary>
			/// The getter parses the packed IE list. Each DRP_IE is built at the current pointer,
			/// and the walk advances by that IE's StructSize. It stops once the consumed byte total
			/// reaches LenDrpIe, or when the next position would lie more than AllocatedSize bytes
			/// past PBuffer. For example, with LenDrpIe = 20 and IEs of 8 and 12 bytes, i goes 0,
			/// 8, 20 and two IEs are returned. A LenDrpIe of 0 returns an empty list.
			/// </summary>
			public List<DRP_IE> vDrpIe
			{
				get
				{
					List<DRP_IE> vDrpIE = new List<DRP_IE>();
					IntPtr itr = this.IntPtrDRP_IE;

					int i = 0; // count the length i getting each drp_ie
					int len = this.LenDrpIe; // total given length in the data
					while (i < len)
					{
						DRP_IE drp_ie = new DRP_IE(itr);                       // get an IE at this intptr
						vDrpIE.Add(drp_ie);                             // add this ie to the list
						i = i + drp_ie.StructSize;                      // forward the counter

						// The next position is tested before moving on, so the walk never steps
						// past the end of the allocated buffer.
						IntPtr tstItr = new IntPtr(itr.ToInt64() + drp_ie.StructSize);
						if (tstItr.ToInt64() - this.PBuffer.ToInt64() > this.AllocatedSize)
							break;

						itr = tstItr;                                   // forward interator
					}
					return vDrpIE;
				}
				set
				{
					// The setter writes the IEs back to back from the start of the IE area,
					// keeping a running byte count in i.
					IntPtr itr = this.IntPtrDRP_IE;
					int i = 0;

					foreach (DRP_IE ie in value)
					{
						// A DRP_IE view is made at the destination with the source IE's NAllocs.
						// The source's bytes are copied only if the whole IE fits within
						// AllocatedSize.
						DRP_IE drp_ie = new DRP_IE(ie.NAllocs, itr);
						IntPtr tstItr = new IntPtr(itr.ToInt64() + ie.StructSize);	// ie.size is allocated size
						if (tstItr.ToInt64() - this.PBuffer.ToInt64() > this.AllocatedSize)
							break;

						// Copies the source IE's StructSize bytes verbatim into the buffer.
						drp_ie.SetBytes(0, ie.StructSize, ie.GetBytes(ie.StructSize));

						itr = tstItr;
						i += ie.StructSize;
					}
					// If an IE did not fit, the loop stopped early. In that case LenDrpIe counts
					// only the IEs actually copied, so the getter reads back just those.
					this.LenDrpIe = i;
				}
			}
		}
		/// ============================================================
		/// HCI Embedded inteface uwb ioctl_remote_connect_or_disconnect
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public  class REMOTE_CONNECT_DISCONNECT_PARMS : IOCTL_COMMAND_BASE
		{
			//UWB_STATUS Status;
			//int Size;
			//HANDLE_PARM hClient; // of an open radio dev
			//BOOL bConnect;
			//Guid uUniqueRemoteID;
			//ULONG uClientParm1;
			//ULONG uClientParm2;
			//ULONG uRemoteParm1;
			//ULONG uRemoteParm2;
			public static int SStructSize { get { return sizeof(int) + IntPtr.Size + 2 + 16 + 16; } }
			/// <summary>
			/// SStructSize is 4 + IntPtr.Size + 2 + 16 + 16: the Size int, the handle, two flag
			/// bytes, the Guid, and four 4-byte parameters. On a 64-bit process that is 46 bytes.
			/// </summary>
			public int StructSize { get { return SStructSize + base.StructSize; } }
			public int offset { get { return base.StructSize + base.offset; } }

			/// <summary>
			/// The buffer holds exactly the fixed block. The constructor then writes AllocatedSize
			/// into Size.
			/// </summary>
			public REMOTE_CONNECT_DISCONNECT_PARMS()
				: base(REMOTE_CONNECT_DISCONNECT_PARMS.SStructSize)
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
			/// <summary>
			/// Each flag is one byte. Reading treats any nonzero byte as true, and writing stores
			/// exactly 1 or 0. bConnect sits right after hClient and bDisconnectAll one byte after
			/// it.
			/// </summary>
			public bool bConnect
			{
				get
				{
					if (Marshal.ReadByte(this.PBuffer, offset + sizeof(int) + IntPtr.Size) == 0)
						return false;
					return true;
				}
				set { Marshal.WriteByte(this.PBuffer, offset + sizeof(int) + IntPtr.Size, value ? (byte)0x01 : (byte)0x00); }
			}
			public bool bDisconnectAll
			{
				get
				{
					if (Marshal.ReadByte(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 1) == 0)
						return false;
					return true;
				}
				set { Marshal.WriteByte(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 1, value ? (byte)0x01 : (byte)0x00); }
			}

			/// <summary>
			/// Because of the two flag bytes, this Guid starts two bytes past the handle rather
			/// than one. Apart from that shift, the encoding is the same as
			/// CLIENT_START_PARMS.uUniqueHostID.
			/// </summary>
			public Guid uUniqueRemoteID
			{
				get
				{
					return new Guid(
						Marshal.ReadInt32(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 1),
						Marshal.ReadInt16(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 1 + 4),
						Marshal.ReadInt16(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 1 + 4 + 2),
						this.GetBytes(offset + 4 + IntPtr.Size + 1 + 1 + 4 + 2 + 2, 8));
				}
				set
				{
					string s = value.ToString();
					string[] sArr = s.Split('-');
					// public Guid(int a,short b,short c,byte[] d)
					// https://msdn.microsoft.com/fr-fr/library/88k96ytx(v=vs.110).aspx
					Marshal.WriteInt32(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 1,
						Int32.Parse(sArr[0], System.Globalization.NumberStyles.HexNumber));
					Marshal.WriteInt16(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 1 + 4,
						Int16.Parse(sArr[1], System.Globalization.NumberStyles.HexNumber)); // or ToInt16(Byte[],Int32)
					Marshal.WriteInt16(this.PBuffer, offset + 4 + IntPtr.Size + 1 + 1 + 4 + 2,
						Int16.Parse(sArr[2], System.Globalization.NumberStyles.HexNumber)); // or ToInt16(Byte[],Int32)
					this.SetBytes(offset + 4 + IntPtr.Size + 1 + 1 + 4 + 2 + 2, 8, value.ToByteArray(), 8);
				}
			}

			/// <summary>
			/// The four parameters follow the 16-byte Guid at 4-byte steps. They are stored as
			/// Int32 and cast to and from uint, so values above Int32.MaxValue round-trip by bit
			/// pattern.
			/// </summary>
			public uint uClientParm1
			{
				get { return (uint)Marshal.ReadInt32(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 2 + 16); }
				set { Marshal.WriteInt32(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 2 + 16, (int)value); }
			}
			public uint uClientParm2
			{
				get { return (uint)Marshal.ReadInt32(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 2 + 16 + 4); }
				set { Marshal.WriteInt32(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 2 + 16 + 4, (int)value); }
			}
			public uint uRemoteParm1
			{
				get { return (uint)Marshal.ReadInt32(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 2 + 16 + 4 + 4); }
				set { Marshal.WriteInt32(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 2 + 16 + 4 + 4, (int)value); }
			}
			public uint uRemoteParm2
			{
				get { return (uint)Marshal.ReadInt32(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 2 + 16 + 4 + 4 + 4); }
				set { Marshal.WriteInt32(this.PBuffer, offset + sizeof(int) + IntPtr.Size + 2 + 16 + 4 + 4 + 4, (int)value); }
			}

		}
		/// ============================================================
		/// UWB_GET_VERSIONS_PARMS ( output )
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public  class UWB_GET_VERSIONS_PARMS : IOCTL_COMMAND_BASE
		{
			//int Size;
			//UWB_HCI_TYPE HciType;
			//USHORT usNumClients;
			//USHORT Major, Minor, Build, Etc; // ushort size 2
			//UWB_VERSIONS_PARMS ClientVersions[usNumClients]; 

			public static int SStructSize { get { return sizeof(int) + sizeof(UInt32) + sizeof(UInt16) + (4 * sizeof(UInt16)); } } //18bytes+
			/// <summary>
			/// StructSize is computed from usNumClients as found in the buffer. It grows by
			/// UWB_VERSIONS_PARMS.SStructSize per reported client, not per allocated slot.
			/// </summary>
			public int StructSize { get { return SStructSize + base.StructSize + UWB_VERSIONS_PARMS.SStructSize * this.usNumClients; } }
			public int offset { get { return base.StructSize + base.offset; } }

			/// <summary>
			/// Room is reserved for maxClients entries after the 18-byte fixed block, and Size is
			/// stamped with the total allocation. For example, with maxClients = 4 on a 64-bit
			/// process, the entries take 4 × (8 + 8) = 64 bytes.
			/// </summary>
			public UWB_GET_VERSIONS_PARMS(int maxClients)
				: base(SStructSize + UWB_VERSIONS_PARMS.SStructSize * maxClients)
			{
				this.Size = this.AllocatedSize;
			}

			public int Size
			{
				get { return Marshal.ReadInt32(this.PBuffer, this.offset); }
				set { Marshal.WriteInt32(this.PBuffer, this.offset, value); }
			}
			/// <summary>
			/// HciType is held as a 4-byte integer and cast to and from the UWB_HCI_TYPE enum.
			/// </summary>
			public UWB_HCI_TYPE HciType
			{
				get { return (UWB_HCI_TYPE)Marshal.ReadInt32(this.PBuffer, offset + sizeof(int)); }
				set { Marshal.WriteInt32(this.PBuffer, offset + sizeof(int), (int)value); }
			}
			/// <summary>
			/// usNumClients sets how many entries ClientVersions returns. Major, Minor, Build and
			/// Etc follow as consecutive 2-byte fields.
			/// </summary>
			public UInt16 usNumClients
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32)); }
				set { Marshal.WriteInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32), (short)value); }
			}
			public UInt16 Major
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32) + sizeof(UInt16)); }
				set { Marshal.WriteInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32) + sizeof(UInt16), (short)value); }
			}
			public UInt16 Minor
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32) + sizeof(UInt16) + sizeof(UInt16)); }
				set { Marshal.WriteInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32) + sizeof(UInt16) + sizeof(UInt16), (short)value); }
			}
			public UInt16 Build
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32) + sizeof(UInt16) + sizeof(UInt16) + sizeof(UInt16)); }
				set { Marshal.WriteInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32) + sizeof(UInt16) + sizeof(UInt16) + sizeof(UInt16), (short)value); }
			}
			public UInt16 Etc
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32) + sizeof(UInt16) + sizeof(UInt16) + sizeof(UInt16) + sizeof(UInt16)); }
				set { Marshal.WriteInt16(this.PBuffer, offset + sizeof(int) + sizeof(UInt32) + sizeof(UInt16) + sizeof(UInt16) + sizeof(UInt16) + sizeof(UInt16), (short)value); }
			}
			/// <summary>
			/// Each entry is a UWB_VERSIONS_PARMS built over the address offset + 18 + i × entry
			/// size. On a 64-bit process, with a 16-byte entry, client 2 starts at offset + 50. The
			/// array length equals usNumClients.
			/// </summary>
			public UWB_VERSIONS_PARMS[] ClientVersions
			{
				get
				{
					UWB_VERSIONS_PARMS[] vParm = new UWB_VERSIONS_PARMS[this.usNumClients];
					for (int i = 0; i < vParm.Length; i++)
						vParm[i] = new UWB_VERSIONS_PARMS
							(new IntPtr(this.PBuffer.ToInt64()
								+ offset
								+ SStructSize
								+ i * UWB_VERSIONS_PARMS.SStructSize));
					return vParm;
				}
			}

		}

		/// ============================================================
		/// HCI Embedded inteface uwb ioctl_get_versions
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public  class UWB_VERSIONS_PARMS : IntBuffer
		{
			//HANDLE_PARM hClient; // of an open radio dev
			//USHORT Major; // ushort size 2
			//USHORT Minor;
			//USHORT Build;
			//USHORT Revision;

			public static int SStructSize { get { return IntPtr.Size + sizeof(UInt16) * 4; } }
			public int StructSize { get { return SStructSize; } }
			public int offset { get { return 0; } }

			/// <summary>
			/// This view over an existing address has offset 0. Its layout is a pointer-sized
			/// handle followed by four 2-byte version numbers, so one entry is IntPtr.Size + 8
			/// bytes.
			/// </summary>
			public UWB_VERSIONS_PARMS(IntPtr pBuffer) : base(pBuffer) { }
			public IntPtr hClient
			{
				get { return Marshal.ReadIntPtr(this.PBuffer, offset); }
				set { Marshal.WriteIntPtr(this.PBuffer, offset, value); }
			}
			public UInt16 Major
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + IntPtr.Size); }
				set { Marshal.WriteInt16(this.PBuffer, offset + IntPtr.Size, (short)value); }
			}
			public UInt16 Minor
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + IntPtr.Size + sizeof(UInt16)); }
				set { Marshal.WriteInt16(this.PBuffer, offset + IntPtr.Size + sizeof(UInt16), (short)value); }
			}
			public UInt16 Build
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + IntPtr.Size + sizeof(UInt16) + sizeof(UInt16)); }
				set { Marshal.WriteInt16(this.PBuffer, offset + IntPtr.Size + sizeof(UInt16) + sizeof(UInt16), (short)value); }
			}
			public UInt16 Revision
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + IntPtr.Size + sizeof(UInt16) + sizeof(UInt16) + sizeof(UInt16)); }
				set { Marshal.WriteInt16(this.PBuffer, offset + IntPtr.Size + sizeof(UInt16) + sizeof(UInt16) + sizeof(UInt16), (short)value); }
			}
		}
		#endregion
		#region classes for UWB_<parameter>

		/// ============================================================
		/// HCI Embedded inteface uwb ioctl_HANDSHAKE (send 4-way message and get 1-2-3 message)
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class PTK_HWA_FRAME_PAYLOAD : IntBuffer
		{
			//PACKED // unaligned for networking
			//  UCHAR ucMsgNum; // 1 - 4
			//  UCHAR ucStatus; // Success indication
			//  UCHAR aucAr3PTKID[3];
			//  UCHAR aucAr1Reserved[1];
			//  UCHAR aucAr16MKID[16];
			//  UCHAR aucAr16Nonce[16];
			//  UCHAR aucAr8MIC[8];
			//END_PACKED


			public static int SStructSize { get { return 46; } }
			/// <summary>
			/// The 46 bytes break down as 1 message number + 1 status + 3 PTK ID + 1 reserved + 16
			/// MKID + 16 nonce + 8 MIC.
			/// </summary>
			public int StructSize { get { return PTK_HWA_FRAME_PAYLOAD.SStructSize; } }
			public int offset { get { return 0; } }

			public PTK_HWA_FRAME_PAYLOAD(IntPtr pBuffer)
				: base(pBuffer)
			{
			}

			/// <summary>
			/// The Char properties map one byte to one char. Reading widens the byte, and writing
			/// keeps only the low 8 bits of the char, so only values 0–255 round-trip.
			/// </summary>
			public Char ucMsgNum
			{
				get { return (char)Marshal.ReadByte(this.PBuffer, offset); }
				set { Marshal.WriteByte(this.PBuffer, offset, (byte)value); }
			}
			public Char ucStatus
			{
				get { return (char)Marshal.ReadByte(this.PBuffer, offset + 1); }
				set { Marshal.WriteByte(this.PBuffer, offset + 1, (byte)value); }
			}
			public byte[] ucAr3PTKID
			{
				get { return this.GetBytes(offset + 2, 3); }
				set { this.SetBytes(offset + 2, 3, value); }
			}
			/// <summary>
			/// The single reserved byte at +5 sits between the 3-byte PTK ID at +2 and the 16-byte
			/// MKID at +6.
			/// </summary>
			public byte[] ucAr11Rsvd
			{
				get { return this.GetBytes(offset + 5, 1); }
				set { this.SetBytes(offset + 5, 1, value); }
			}
			public byte[] ucAr16MKID
			{
				get { return this.GetBytes(offset + 6, 16); }
				set { this.SetBytes(offset + 6, 16, value); }
			}
			/// <summary>
			/// Nonce occupies +22..+37, and the 8-byte MIC follows at +38, closing the 46-byte
			/// frame.
			/// </summary>
			public byte[] ucAr16Nonce
			{
				get { return this.GetBytes(offset + 6 + 16, 16); }
				set { this.SetBytes(offset + 6 + 16, 16, value); }
			}
			public byte[] ucAr8MIC
			{
				get { return this.GetBytes(offset + 6 + 16 + 16, 8); }
				set { this.SetBytes(offset + 6 + 16 + 16, 8, value); }
			}

		}

		/// ============================================================
		/// HCI Embedded inteface uwb ioctl_HANDSHAKE
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class HANDSHAKE_PARMS : IOCTL_COMMAND_BASE
		{
			//UWB_STATUS Status;
			//int Size;
			//HANDLE_PARM hClient; // of an open radio dev
			//USHORT usRemoteID
			//PTK_HWA_FRAME_PAYLOAD pktData;

			public static int SStructSize { get { return sizeof(int) + IntPtr.Size + sizeof(UInt16); } }
			/// <summary>
			/// The payload object over IntPtr.Zero is created only to read its StructSize, which is
			/// the constant 46 for that class.
			/// </summary>
			public int StructSize { get { return SStructSize + base.StructSize + new PTK_HWA_FRAME_PAYLOAD(IntPtr.Zero).StructSize; } }
			public int offset { get { return base.StructSize + base.offset; } }

			/// <summary>
			/// The allocation is the Size int, the handle, the 2-byte remote ID, and the 46-byte
			/// frame payload. That is 60 bytes on a 64-bit process.
			/// </summary>
			public HANDSHAKE_PARMS()
				: base(SStructSize + new PTK_HWA_FRAME_PAYLOAD(IntPtr.Zero).StructSize)
			{
				this.Size = this.AllocatedSize;
			}

			/// <summary>
			/// The frame payload begins after the Size, hClient and usRemoteID fields, at offset +
			/// 4 + IntPtr.Size + 2.
			/// </summary>
			private IntPtr IntPtrPTK_HWA_FRAME_PAYLOAD
			{
				get { return new IntPtr(this.PBuffer.ToInt64() + this.offset + SStructSize); }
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
			public UInt16 usRemoteID
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + sizeof(int) + IntPtr.Size); }
				set { Marshal.WriteInt16(this.PBuffer, offset + sizeof(int) + IntPtr.Size, (short)value); }
			}
			/// <summary>
			/// Each read builds a new PTK_HWA_FRAME_PAYLOAD at the payload's address within this
			/// command's buffer.
			/// </summary>
			public PTK_HWA_FRAME_PAYLOAD pktData
			{
				get { return new PTK_HWA_FRAME_PAYLOAD(this.IntPtrPTK_HWA_FRAME_PAYLOAD); }
			}

		}
		/// ============================================================
		/// HCI Embedded inteface uwb SEND
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_BASE : IOCTL_COMMAND_BASE
		{
			//int Size;
			//UCHAR bCommandType;
			//USHORT wCommand; 2 (word)
			//UCHAR bCommandContext; 1
			public static int SStructSize { get { return 8; } }
			/// <summary>
			/// Unlike the other command classes, StructSize here is read back from the Size field
			/// in the buffer rather than computed.
			/// </summary>
			public int StructSize { get { return Size; } }
			public int offset { get { return base.StructSize + base.offset; } }


			/// <summary>
			/// The header is 8 bytes: Size int at +0, bCommandType at +4, wCommand at +5 and
			/// bCommandContext at +7. extraSize adds room for a subclass payload after it, and Size
			/// records the whole allocation.
			/// </summary>
			public SEND_RC_COMMAND_BASE() : base(SStructSize) { this.Size = this.AllocatedSize; }
			public SEND_RC_COMMAND_BASE(int extraSize) : base(extraSize + SStructSize) { this.Size = this.AllocatedSize; }

			public int Size
			{
				get { return Marshal.ReadInt32(this.PBuffer, this.offset); }
				set { Marshal.WriteInt32(this.PBuffer, this.offset, value); }
			}
			public byte bCommandType
			{
				get { return Marshal.ReadByte(this.PBuffer, offset + sizeof(int)); }
				set { Marshal.WriteByte(this.PBuffer, offset + sizeof(int), value); }
			}
			/// <summary>
			/// wCommand starts at an odd offset (+5) and is read and written as a 2-byte value with
			/// no alignment padding.
			/// </summary>
			public UInt16 wCommand
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + 4 + 1); }
				set { Marshal.WriteInt16(this.PBuffer, offset + 4 + 1, (short)value); }
			}
			public byte bCommandContext
			{
				get { return Marshal.ReadByte(this.PBuffer, offset + 4 + 1 + 2); }
				set { Marshal.WriteByte(this.PBuffer, offset + 4 + 1 + 2, value); }
			}

		}
		/// ============================================================
		/// HCI Embedded inteface uwb reset
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_RESET : SEND_RC_COMMAND_BASE
		{
		}
		/// ============================================================
		/// HCI Embedded inteface uwb getie
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_GETIE : SEND_RC_COMMAND_BASE
		{
		}
		/// ============================================================
		/// HCI Embedded inteface uwb GETMACPHYINFO
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_GETMACPHYINFO : SEND_RC_COMMAND_BASE
		{
		}
		/// ============================================================
		/// HCI Embedded inteface uwb SET_RADIO_POWERSTATE
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_SET_RADIO_POWERSTATE : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// In each subclass, SStructSize and offset hide the base versions. Calls inside the
			/// subclass therefore pass its own payload size to the base(int extraSize) constructor.
			/// Its offset points just past the 8-byte header, while inherited members such as Size
			/// still use the base offset.
			/// </summary>
			public static int SStructSize { get { return 1; } }
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			/// <summary>
			/// Allocates the 8-byte header plus one payload byte. The base constructor writes that
			/// total into Size.
			/// </summary>
			public SEND_RC_COMMAND_SET_RADIO_POWERSTATE() : base(SStructSize) { }
			public Byte bPowerState
			{
				get { return Marshal.ReadByte(this.PBuffer, offset); }
				set { Marshal.WriteByte(this.PBuffer, offset, value); }
			}
		}
		/// ============================================================
		/// HCI Embedded inteface uwb SET_SECURITYMODE
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_SET_SECURITYMODE : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// The security mode command has the same shape as the power state command: one payload
			/// byte right after the 8-byte RC header.
			/// </summary>
			public static int SStructSize { get { return 1; } }
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			public SEND_RC_COMMAND_SET_SECURITYMODE() : base(SStructSize) { }
			public Byte bSecurityMode
			{
				get { return Marshal.ReadByte(this.PBuffer, offset); }
				set { Marshal.WriteByte(this.PBuffer, offset, value); }
			}
		}
		/// ============================================================
		/// HCI Embedded inteface uwb MODIFY_LOCAL_KEYSTORE
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_MODIFY_LOCAL_KEYSTORE : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// The 48-byte payload breaks down as key index, device address, reserved word, 3-byte
			/// TKID, reserved byte, 32-byte key, old device address, 3-byte old TKID and a final
			/// reserved byte.
			/// </summary>
			public static int SStructSize { get { return 48; } }
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			public SEND_RC_COMMAND_MODIFY_LOCAL_KEYSTORE() : base(SStructSize) { }
			public UInt16 wKeyIndex
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset); }
				set { Marshal.WriteInt16(this.PBuffer, offset, (short)value); }
			}
			public UInt16 wDevAddress
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + 2); }
				set { Marshal.WriteInt16(this.PBuffer, offset + 2, (short)value); }
			}
			public UInt16 wReserved
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + 4); }
				set { Marshal.WriteInt16(this.PBuffer, offset + 4, (short)value); }
			}
			/// <summary>
			/// baTKID covers payload bytes +6..+8. bReserved fills +9 so the key starts at +10.
			/// </summary>
			public byte[] baTKID
			{
				get { return GetBytes(offset + 6, 3); }
				set { SetBytes(offset + 6, 3, value); }
			}
			public Byte bReserved
			{
				get { return Marshal.ReadByte(this.PBuffer, offset + 9); }
				set { Marshal.WriteByte(this.PBuffer, offset + 9, value); }
			}
			/// <summary>
			/// The 32 key bytes are exposed as eight uints through Buffer.BlockCopy, so each uint
			/// takes the machine's byte order. The setter copies 32 bytes from the array, so it
			/// needs at least eight elements, or BlockCopy throws ArgumentException.
			/// </summary>
			public uint[] iaKey
			{
				get { uint[] key = new uint[8]; Buffer.BlockCopy(GetBytes(offset + 10, 32), 0, key, 0, 32); return key; }
				set { byte[] key = new byte[32]; Buffer.BlockCopy(value, 0, key, 0, 32); SetBytes(offset + 10, 32, key); }
			}
			public UInt16 wOldDevAddress
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + 42); }
				set { Marshal.WriteInt16(this.PBuffer, offset + 42, (short)value); }
			}
			/// <summary>
			/// The old TKID takes +44..+46, and bReserved2 at +47 is the last byte of the 48-byte
			/// payload.
			/// </summary>
			public byte[] baOldTKID
			{
				get { return GetBytes(offset + 44, 3); }
				set { SetBytes(offset + 44, 3, value); }
			}
			public Byte bReserved2
			{
				get { return Marshal.ReadByte(this.PBuffer, offset + 47); }
				set { Marshal.WriteByte(this.PBuffer, offset + 47, value); }
			}
		};
		/// ============================================================
		/// HCI Embedded inteface uwb radio
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_RADIOREADYFLAG : SEND_RC_COMMAND_BASE
		{
		}
		/// ============================================================
		/// HCI Embedded inteface uwb SET_TIMESTAMPFLAG
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_SET_TIMESTAMPFLAG : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// The timestamp flag is a single payload byte after the 8-byte RC header.
			/// </summary>
			public static int SStructSize { get { return 1; } }
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			public SEND_RC_COMMAND_SET_TIMESTAMPFLAG() : base(SStructSize) { }
			public byte bTimestampFlag
			{
				get { return Marshal.ReadByte(this.PBuffer, offset); }
				set { Marshal.WriteByte(this.PBuffer, offset, value); }
			}
		}
		/// ============================================================
		/// HCI Embedded inteface uwb Get Current beacon info
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_GET_CURRENT_BEACON_INFO : SEND_RC_COMMAND_BASE
		{
		};
		/// ============================================================
		/// HCI Embedded inteface uwb Modify Multicast Address Receive Table
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_MODIFY_MULTICAST_ADDRESS_RECEIVE_TABLE : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// The payload is two 2-byte values: the table index at +0 and the device address at
			/// +2.
			/// </summary>
			public static int SStructSize { get { return 4; } }
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			public SEND_RC_COMMAND_MODIFY_MULTICAST_ADDRESS_RECEIVE_TABLE() : base(SStructSize) { }
			public UInt16 wMulticastTableIndex
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset); }
				set { Marshal.WriteInt16(this.PBuffer, offset, (short)value); }
			}
			public UInt16 wDevAddress
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + 2); }
				set { Marshal.WriteInt16(this.PBuffer, offset + 2, (short)value); }
			}
		};
		/// ============================================================
		/// HCI Embedded inteface uwb SET_DEVICE_FRAGMENT_SIZE
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_SET_DEVICE_FRAGMENT_SIZE : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// The payload is the 2-byte device address followed by the 2-byte fragment size.
			/// </summary>
			public static int SStructSize { get { return 4; } }
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			public SEND_RC_COMMAND_SET_DEVICE_FRAGMENT_SIZE() : base(SStructSize) { }
			public UInt16 wDevAddress
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset); }
				set { Marshal.WriteInt16(this.PBuffer, offset, (short)value); }
			}
			public UInt16 wFragmentSize
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + 2); }
				set { Marshal.WriteInt16(this.PBuffer, offset + 2, (short)value); }
			}
		}
		/// ============================================================
		/// HCI Embedded inteface uwb SET_DEVICE_PHY_DATARATE
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_SET_DEVICE_PHY_DATARATE : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// The payload is three bytes: a 2-byte device address and a 1-byte PHY data rate at
			/// +2.
			/// </summary>
			public static int SStructSize { get { return 3; } }
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			public SEND_RC_COMMAND_SET_DEVICE_PHY_DATARATE() : base(SStructSize) { }
			public UInt16 wDevAddress
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset); }
				set { Marshal.WriteInt16(this.PBuffer, offset, (short)value); }
			}
			public Byte bPhyDatarate
			{
				get { return Marshal.ReadByte(this.PBuffer, offset + 2); }
				set { Marshal.WriteByte(this.PBuffer, offset + 2, value); }
			}
		}
		/// ============================================================
		/// HCI Embedded inteface uwb STARTBEACON
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_START_BEACON : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// The payload is three bytes: the 2-byte wBPSTOffset, then the channel number at +2.
			/// </summary>
			public static int SStructSize { get { return 3; } }
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			public SEND_RC_COMMAND_START_BEACON() : base(SStructSize) { }
			public UInt16 wBPSTOffset
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset); }
				set { Marshal.WriteInt16(this.PBuffer, offset, (short)value); }
			}
			public byte bChannelNumber
			{
				get { return Marshal.ReadByte(this.PBuffer, offset + 2); }
				set { Marshal.WriteByte(this.PBuffer, offset + 2, value); }
			}

		}
		/// ============================================================
		/// HCI Embedded inteface uwb STOPBEACON
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_STOP_BEACON : SEND_RC_COMMAND_BASE
		{
		}
		/// ============================================================
		/// HCI Embedded inteface uwb SCAN
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class SEND_RC_COMMAND_SCAN : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// The payload is four bytes: channel at +0, scan state at +1, and a 2-byte usStartTime
			/// at +2.
			/// </summary>
			public static int SStructSize { get { return 4; } }
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			public SEND_RC_COMMAND_SCAN() : base(SStructSize) { }
			public byte bChannelNumber
			{
				get { return Marshal.ReadByte(this.PBuffer, offset); }
				set { Marshal.WriteByte(this.PBuffer, offset, value); }
			}
			public byte bScanState
			{
				get { return Marshal.ReadByte(this.PBuffer, offset + 1); }
				set { Marshal.WriteByte(this.PBuffer, offset + 1, value); }
			}
			public UInt16 usStartTime
			{
				get { return (ushort)Marshal.ReadInt16(this.PBuffer, offset + 2); }
				set { Marshal.WriteInt16(this.PBuffer, offset + 2, (short)value); }
			}

		}
		/// ============================================================
		/// UWB Device Address
		/// ============================================================
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public partial class SEND_RC_DEV_ADDR : SEND_RC_COMMAND_BASE
		{
			/// <summary>
			/// The payload is one operation-type byte plus adrlen address bytes, so the allocation
			/// is 8 + 1 + adrlen.
			/// </summary>
			public static int SStructSize { get { return sizeof(byte); } } //1byte+
			public int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

			/// <summary>
			/// m_adrLen starts at 8 but is replaced by the adrlen passed to the constructor,
			/// recording how many address bytes follow bmOperationType.
			/// </summary>
			private int m_adrLen = 8;

			public SEND_RC_DEV_ADDR(int adrlen)
				: base(SStructSize + adrlen) { this.m_adrLen = adrlen; }

			public Byte bmOperationType
			{
				get { return Marshal.ReadByte(this.PBuffer, offset); }
				set { Marshal.WriteByte(this.PBuffer, offset, value); }
			}
		}
		#endregion
	}
}
