using System;
using System.Collections.Generic;
using System.Linq;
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

        static UwbDevice.DRP_IE DrpIe(params byte[] body)
        {
            UwbDevice.DRP_IE ie = new UwbDevice.DRP_IE(body.Length + 2);
            ie.bElementID = 9;
            ie.bLength = (byte)body.Length;
            ie.SetBytes(2, body.Length, body);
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

        [Fact]
        public void TimeslotParmsHoldTheDrpIesAndTheirLength()
        {
            List<UwbDevice.DRP_IE> ies = new List<UwbDevice.DRP_IE> { DrpIe(0, 0, 1, 0, 0xFE, 0xFF, 0x00, 0xFE), DrpIe(0, 0, 1, 0, 1, 0, 0xF0, 0xFF, 0x01, 0x00, 0xFF, 0x01) };
            UwbDevice.CLIENT_TIMESLOT_PARMS parms = new UwbDevice.CLIENT_TIMESLOT_PARMS(ies);
            Assert.Equal(24, parms.LenDrpIe);
            Assert.Equal(parms.AllocatedSize, parms.Size);
            List<UwbDevice.DRP_IE> back = parms.vDrpIe;
            Assert.Equal(new[] { 1, 2 }, back.Select(ie => ie.NAllocs));
            Assert.Equal(ies[1].GetBytes(14), back[1].GetBytes(14));
            GC.KeepAlive(parms);
        }

        [Fact]
        public void VendorCommandReadsBackItsData()
        {
            byte[] data = { 7, 8, 9, 10 };
            UwbDevice.SEND_RC_GENERIC_VNDR_CMD cmd = new UwbDevice.SEND_RC_GENERIC_VNDR_CMD(data);
            Assert.Equal(4, cmd.wDataSize);
            Assert.Equal(data, cmd.vData);
            Assert.Equal(4 + 8 + 2 + 4, cmd.Size);
            cmd.vData = new byte[] { 1, 2, 3, 4, 5 };
            Assert.Equal(data, cmd.vData);
        }
    }
}
