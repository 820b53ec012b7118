using System;
using System.Collections.Generic;
using Xunit;
using UwbControl;

namespace UwbService.Tests
{
    /// <summary>
    /// The command buffers of UwbDevice.N.cs the device jobs are built on.
    /// </summary>
    public class BufferTests
    {
        static UwbDevice.MBOA_BEACON_IE Ie(byte id, params byte[] data)
        {
            UwbDevice.MBOA_BEACON_IE ie = new UwbDevice.MBOA_BEACON_IE(data.Length + 2);
            ie.bElementID = id;
            ie.bLength = (byte)data.Length;
            ie.SetBytes(2, data.Length, data);
            return ie;
        }

        [Fact]
        public void SetIeCommandHoldsTheIesWrittenAndDropsOneThatDoesNotFit()
        {
            List<UwbDevice.MBOA_BEACON_IE> ies = new List<UwbDevice.MBOA_BEACON_IE> { Ie(0xF0, 1, 2, 3), Ie(0xF1, 4, 5) };
            UwbDevice.SEND_RC_COMMAND_SET_IE cmd = new UwbDevice.SEND_RC_COMMAND_SET_IE(9);
            cmd.vIe = ies;
            Assert.Equal(9, cmd.wIeLength);
            Assert.Equal(new byte[] { 0xF0, 3, 1, 2, 3, 0xF1, 2, 4, 5 }, cmd.vIeData);
            List<UwbDevice.MBOA_BEACON_IE> back = cmd.vIe;
            Assert.Equal(2, back.Count);
            Assert.Equal(new byte[] { 0xF1, 2, 4, 5 }, back[1].GetBytes(back[1].StructSize));
            GC.KeepAlive(cmd);

            UwbDevice.SEND_RC_COMMAND_SET_IE small = new UwbDevice.SEND_RC_COMMAND_SET_IE(6);
            small.vIe = ies;
            Assert.Equal(5, small.wIeLength);
            Assert.Single(small.vIe);
        }
    }
}
