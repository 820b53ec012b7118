using System;
using System.Runtime.InteropServices;

namespace UwbControl
{
    /// <summary>
    /// A block of native memory that the command and event classes read and write field by
    /// field. Built with a size, it owns zeroed memory of that size and frees it when collected;
    /// built on a pointer, it is a view over memory that someone else owns.
    /// </summary>
    public class IntBuffer
    {
        IntPtr m_pBuffer;
        int m_allocatedSize;
        bool m_owned;

        public IntBuffer(int size)
        {
            m_pBuffer = Marshal.AllocHGlobal(Math.Max(size, 1));
            m_allocatedSize = size;
            m_owned = true;
            for (int i = 0; i < size; i++)
                Marshal.WriteByte(m_pBuffer, i, 0);
        }

        public IntBuffer(IntPtr pBuffer)
        {
            m_pBuffer = pBuffer;
        }

        ~IntBuffer()
        {
            if (m_owned)
                Marshal.FreeHGlobal(m_pBuffer);
        }

        public IntPtr PBuffer
        {
            get { return m_pBuffer; }
        }

        public int AllocatedSize
        {
            get { return m_allocatedSize; }
        }

        public byte[] GetBytes(int offset, int length)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy(new IntPtr(m_pBuffer.ToInt64() + offset), bytes, 0, length);
            return bytes;
        }

        public void SetBytes(int offset, int length, byte[] v)
        {
            SetBytes(offset, length, v, 0);
        }

        /// <summary>
        /// Copies length bytes of v from srcIndex on, or fewer where v ends first.
        /// </summary>
        public void SetBytes(int offset, int length, byte[] v, int srcIndex)
        {
            Marshal.Copy(v, srcIndex, new IntPtr(m_pBuffer.ToInt64() + offset), Math.Min(length, v.Length - srcIndex));
        }
    }

    /// <summary>
    /// The head of every IOCTL buffer: the UWB_STATUS the driver answers in. The command classes
    /// put their own fields after it by chaining offset and StructSize.
    /// </summary>
    public class IOCTL_COMMAND_BASE : IntBuffer
    {
        public static int SStructSize { get { return sizeof(int); } }
        public int StructSize { get { return SStructSize; } }
        public int offset { get { return 0; } }

        public IOCTL_COMMAND_BASE() : base(SStructSize) { }
        public IOCTL_COMMAND_BASE(int extraSize) : base(SStructSize + extraSize) { }

        public int Status
        {
            get { return Marshal.ReadInt32(this.PBuffer, offset); }
            set { Marshal.WriteInt32(this.PBuffer, offset, value); }
        }
    }
}
