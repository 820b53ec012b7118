/*
 * Checks the WiNet peer list built from device-added and device-removed indications fed in through
 * World. It also covers connecting and disconnecting peers, which the service reflects in ndis map
 * lines, and favourites that survive a restart and reconnect once the radio comes back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using UwbInterface;

namespace UwbService.Tests
{
    /// <summary>
    /// UWB IP (WiNet) peers: the list, connect, disconnect and favourites.
    /// </summary>
    public class WiNetTests
    {
        /// <summary>
        /// The same bytes as the hex strings passed to Arrive, so a listed peer can be found by its
        /// MacAddress.
        /// </summary>
        static readonly byte[] Mac1 = { 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x01 };
        static readonly byte[] Mac2 = { 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x02 };

        /// <summary>
        /// The radio manager's device-added indication of a peer: its MAC and MBOA address.
        /// </summary>
        static void Arrive(ServiceHost host, string mac, string mboa)
        {
            // The MAC is six bytes of hex, and the MBOA address is two bytes written low byte
            // first. For example, 0201 is read as 0x0102, as PeersInRangeAreListedUntilTheyLeave
            // checks.
            host.World("notify 1 5 0b00" + mac + mboa + "03");
        }

        static List<WINET_DEVICE_PARAMETERS> Peers(ServiceHost host)
        {
            List<WINET_DEVICE_PARAMETERS> list;
            Assert.True(host.Client.UWB_GetDeviceListWiNet(out list));
            return list;
        }

        static WINET_DEVICE_PARAMETERS Peer(ServiceHost host, byte[] mac)
        {
            // Returns the default when the MAC is not listed, and throws if it is listed more than
            // once.
            return Peers(host).SingleOrDefault(p => p.MacAddress.SequenceEqual(mac));
        }

        [Fact]
        public void PeersInRangeAreListedUntilTheyLeave()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                Arrive(host, "0a0b0c0d0e01", "0201");
                Arrive(host, "0a0b0c0d0e02", "0302");
                Assert.True(ServiceHost.Until(() => Peers(host).Count == 2, 5000));
                Assert.Equal(0x0102, Peer(host, Mac1).MboaAddress);
                // The same payload as Arrive for Mac1, with 6 in place of 5, removes that peer and
                // leaves only Mac2.
                host.World("notify 1 6 0b000a0b0c0d0e01020103");
                Assert.True(ServiceHost.Until(() => Peers(host).Count == 1, 5000));
                Assert.NotNull(Peer(host, Mac2));
            }
        }

        [Fact]
        public void ConnectAndDisconnectChangeTheDriversAddressMap()
        {
            // ndis is plugged so that connect and disconnect reach the driver and show up as map
            // lines.
            using (ServiceHost host = new ServiceHost("ctrl", "ndis"))
            {
                Arrive(host, "0a0b0c0d0e01", "0201");
                Arrive(host, "0a0b0c0d0e02", "0302");
                Assert.True(ServiceHost.Until(() => Peers(host).Count == 2, 5000));
                Assert.True(host.Client.UWB_ConnectDeviceWiNet(Mac1), host.Client.GetLastErrorMessage());
                Assert.Contains("ndis map add 0a0b0c0d0e01 -> 0x0102", host.Log);
                Assert.True(Peer(host, Mac1).Connected);
                Assert.True(host.Client.UWB_DisconnectDeviceWiNet(Mac1));
                Assert.Contains("ndis map delete 0a0b0c0d0e01", host.Log);
                Assert.False(Peer(host, Mac1).Connected);

                Assert.True(host.Client.UWB_ConnectDeviceWiNet(Mac1));
                Assert.True(host.Client.UWB_ConnectDeviceWiNet(Mac2));
                // DisconnectAll deletes the mapping of every connected peer, so Mac1's delete now
                // appears twice in the log.
                Assert.True(host.Client.UWB_DisconnectAllWiNet());
                Assert.Contains("ndis map delete 0a0b0c0d0e02", host.Log);
                Assert.Equal(2, host.Log.Count(l => l == "ndis map delete 0a0b0c0d0e01"));
                Assert.DoesNotContain(Peers(host), p => p.Connected);

                // A MAC that is not listed fails. The message writes the bytes as two-digit hex
                // separated by spaces.
                Assert.False(host.Client.UWB_ConnectDeviceWiNet(new byte[] { 1, 2, 3, 4, 5, 6 }));
                Assert.Equal("UWB IP device 01 02 03 04 05 06 is not in range", host.Client.GetLastErrorMessage());
            }
        }

        [Fact]
        public void AFavouriteIsKeptAndConnectedAgainWhenTheRadioComesOn()
        {
            using (ServiceHost host = new ServiceHost("ctrl", "ndis"))
            {
                Arrive(host, "0a0b0c0d0e01", "0201");
                Assert.True(ServiceHost.Until(() => Peers(host).Count == 1, 5000));
                Assert.True(host.Client.UWB_SetDeviceFavoriteWiNet(Mac1, true));
                Assert.True(Peer(host, Mac1).Favorite);

                // The favourite flag is kept across the kill, but the peer must arrive again
                // before it is listed.
                host.Kill();
                host.Start();
                Arrive(host, "0a0b0c0d0e01", "0201");
                Assert.True(ServiceHost.Until(() => Peers(host).Count == 1, 5000));
                Assert.True(Peer(host, Mac1).Favorite);

                // Turning the radio off and on again is what reconnects the favourite. The
                // connection is polled.
                Assert.True(host.Client.UWB_SetRadioStatus(UWB_RADIO_STATE.DISABLED));
                Assert.True(host.Client.UWB_SetRadioStatus(UWB_RADIO_STATE.ENABLED));
                Assert.True(ServiceHost.Until(() => Peer(host, Mac1).Connected, 5000));
                Assert.Contains("ndis map add 0a0b0c0d0e01 -> 0x0102", host.Log);
            }
        }
    }
}
