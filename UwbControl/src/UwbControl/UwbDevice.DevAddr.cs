/*
 * Adds a byte-array view of the address list to SEND_RC_DEV_ADDR. Also declares a get-address-ID
 * command whose single operation-type byte is a plain field, not a buffer accessor.
 */
using System.Runtime.InteropServices;


namespace UwbControl
{
    public unsafe partial class UwbDevice
    {
        public partial class SEND_RC_DEV_ADDR : SEND_RC_COMMAND_BASE
        {
            public byte[] baAddressArray
            {
                // Covers m_adrLen bytes, starting SStructSize bytes past offset.
                get { return GetBytes(SStructSize + offset, m_adrLen); }
                set { SetBytes(SStructSize + offset, m_adrLen, value); }
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SEND_RC_COMMAND_GET_ADDRESS_ID : SEND_RC_COMMAND_BASE
        {
            #region constructor
            public SEND_RC_COMMAND_GET_ADDRESS_ID()
            {}
            #endregion
            #region reserved
            public byte bOperationType;
            #endregion	
        }
    }
}
