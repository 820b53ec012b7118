/*
 * Checks that UwbDevice's command structures put their fields where the device reads them. A
 * SET_IE command packs information elements back to back and stops when its capacity is reached.
 * Fixed commands place each field at a set distance after their header offset. A descriptor
 * marshalled from a pinned byte array keeps its own size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;
using UwbControl;

namespace UwbService.Tests
{
    /// <summary>
    /// The command buffers of UwbDevice.N.cs the device jobs are built on.
    /// </summary>
    public class BufferTests
    {
        /// <summary>
        /// The buffer is the two header bytes (id, length) followed by the data, so Ie(0xF0, 1, 2,
        /// 3) gives F0 03 01 02 03.
        /// </summary>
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
            // A capacity of 9 fits both elements exactly: 5 bytes for the first and 4 for the
            // second.
            UwbDevice.SEND_RC_COMMAND_SET_IE cmd = new UwbDevice.SEND_RC_COMMAND_SET_IE(9);
            cmd.vIe = ies;
            Assert.Equal(9, cmd.wIeLength);
            Assert.Equal(new byte[] { 0xF0, 3, 1, 2, 3, 0xF1, 2, 4, 5 }, cmd.vIeData);
            List<UwbDevice.MBOA_BEACON_IE> back = cmd.vIe;
            Assert.Equal(2, back.Count);
            Assert.Equal(new byte[] { 0xF1, 2, 4, 5 }, back[1].GetBytes(back[1].StructSize));
            // Keeps cmd reachable until the elements read back from it have been checked.
            GC.KeepAlive(cmd);

            // A capacity of 6 holds the 5-byte first element but not the 4-byte second one, so
            // only 5 bytes are counted and one element is read back.
            UwbDevice.SEND_RC_COMMAND_SET_IE small = new UwbDevice.SEND_RC_COMMAND_SET_IE(6);
            small.vIe = ies;
            Assert.Equal(5, small.wIeLength);
            Assert.Single(small.vIe);
        }

        [Fact]
        public void CommandFieldsLieInTheBytesSentAndDescriptorsReadTheirOwnSize()
        {
            UwbDevice.SEND_RC_COMMAND_SET_RADIO_POWERSTATE power = new UwbDevice.SEND_RC_COMMAND_SET_RADIO_POWERSTATE();
            power.bPowerState = 3;
            Assert.Equal(power.offset + 1, power.Size);
            Assert.Equal(new byte[] { 3 }, power.GetBytes(power.offset, 1));

            UwbDevice.SEND_RC_COMMAND_MODIFY_LOCAL_KEYSTORE keystore = new UwbDevice.SEND_RC_COMMAND_MODIFY_LOCAL_KEYSTORE();
            keystore.iaKey = new uint[] { 1, 2, 3, 4, 5, 6, 7, 0x08070605 };
            keystore.baOldTKID = new byte[] { 0xA1, 0xA2, 0xA3 };
            Assert.Equal(keystore.offset + 48, keystore.Size);
            Assert.Equal(new uint[] { 1, 2, 3, 4, 5, 6, 7, 0x08070605 }, keystore.iaKey);
            // The key starts 10 bytes after the offset, and the eighth uint lies 28 bytes further
            // on; 0x08070605 is stored little-endian as 05 06 07 08.
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, keystore.GetBytes(keystore.offset + 10 + 28, 4));
            Assert.Equal(new byte[] { 0xA1, 0xA2, 0xA3 }, keystore.GetBytes(keystore.offset + 44, 3));

            UwbDevice.SEND_RC_COMMAND_READ_STATISTICS statistics = new UwbDevice.SEND_RC_COMMAND_READ_STATISTICS();
            statistics.wDevID = 0x1234;
            Assert.Equal(statistics.offset + 7, statistics.Size);

            // The first byte, 9, is the descriptor's own length, and the last byte, 5, is read
            // back as iInterface.
            byte[] descriptor = { 9, 0x24, 0, 0, 0, 0xEF, 3, 1, 5 };
            GCHandle pin = GCHandle.Alloc(descriptor, GCHandleType.Pinned);
            UwbDevice.CBAF_ASSOCIATION_INTERFACE_DESCRIPTOR d = (UwbDevice.CBAF_ASSOCIATION_INTERFACE_DESCRIPTOR)Marshal.PtrToStructure(pin.AddrOfPinnedObject(), typeof(UwbDevice.CBAF_ASSOCIATION_INTERFACE_DESCRIPTOR));
            // PtrToStructure has already copied the bytes into d, so the pin can be released
            // before d is checked.
            pin.Free();
            Assert.Equal(9, Marshal.SizeOf(d));
            Assert.Equal(5, d.iInterface);
        }
    }
}
