/*
 * Holds a set-transmit-power command with one parameter byte, the power level, stored right after
 * the base header in the unmanaged buffer.
 */
using System.Runtime.InteropServices;


namespace UwbControl
{ 
public unsafe partial class UwbDevice
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SEND_RC_COMMAND_SET_TX_POWER : SEND_RC_COMMAND_BASE
    {
        public static new int SStructSize { get { return 1; } }
        /// <summary>
        /// Counts from the end of the base header.
        /// </summary>
        public new int offset { get { return SEND_RC_COMMAND_BASE.SStructSize + base.offset; } }

        public SEND_RC_COMMAND_SET_TX_POWER()
            : base(SStructSize)
        {
        }
        public byte bPowerLevel
        {
            get { return Marshal.ReadByte(PBuffer, offset); }
            set { Marshal.WriteByte(PBuffer, offset, value); }
        }
    }
}
}
