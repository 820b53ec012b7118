/*
 * Checks Wireless USB and NDIS driver handling. It covers drivers found at start or when plugged,
 * the transport mode following which drivers are running, and associations that persist and can be
 * renamed and removed. It also covers address reports, connection info for devices in range,
 * driver versions, and closing and reopening the controller around a query-remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using UwbInterface;

namespace UwbService.Tests
{
    /// <summary>
    /// The HWA and NDIS drivers, the associated Wireless USB devices and their links.
    /// </summary>
    public class WusbTests
    {
        /// <summary>
        /// Fixed GUIDs let the tests, World lines and WatcherTests' cable file name the same
        /// device.
        /// </summary>
        internal const string Cdid1 = "11111111-2222-3333-4444-555555555555";
        internal const string Ck1 = "0f0e0d0c-0b0a-0908-0706-050403020100";
        internal const string Cdid2 = "66666666-7777-8888-9999-aaaaaaaaaaaa";

        [Fact]
        public void DriversArePickedUpAtStartAndWhenPluggedAndTheirRemovalIsAnnounced()
        {
            using (ServiceHost host = new ServiceHost("ctrl", "hwa"))
            {
                // Waits until the hwa driver plugged at start has been started before subscribing,
                // so the later start counted below is the second one.
                Assert.True(host.WaitLog("hwa start client host=00000000-0000-0000-0000-000000000000"));
                TestSink sink = host.Subscribe(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_WUSBHWA_PRESENT | UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_WUSBHWA_REMOVED |
                    UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_UWBIP_PRESENT | UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_UWBIP_REMOVED);
                host.Plug("ndis");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_UWBIP_PRESENT));
                Assert.True(host.WaitLog("ndis start client host=00000000-0000-0000-0000-000000000000"));
                Transports transport;
                Assert.True(host.Client.UWB_GetTransportMode(out transport));
                // With both drivers running the transport is IP_WUSB. Removing hwa drops it to IP,
                // and plugging hwa back restores IP_WUSB.
                Assert.Equal(Transports.IP_WUSB, transport);

                host.Unplug("hwa");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_WUSBHWA_REMOVED));
                Assert.True(host.Client.UWB_GetTransportMode(out transport));
                Assert.Equal(Transports.IP, transport);
                host.Plug("hwa");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_WUSBHWA_PRESENT));
                Assert.True(host.Client.UWB_GetTransportMode(out transport));
                Assert.Equal(Transports.IP_WUSB, transport);
                // Two hwa starts: one at service start and one after it was plugged back in.
                Assert.Equal(2, host.Log.Count(l => l.StartsWith("hwa start client")));
                host.Unplug("ndis");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_UWBIP_REMOVED));
                // Removing ndis closes its handle as well as announcing UWBIP_REMOVED.
                Assert.Contains("CloseHandle ndis", host.Log);
            }
        }

        [Fact]
        public void AssociationsAreListedNamedStoredAndRemoved()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                Guid cdid1 = new Guid(Cdid1), cdid2 = new Guid(Cdid2);
                Assert.True(host.Client.UWB_AssociateDevice(cdid1, new Guid(Ck1), "camera"));
                Assert.True(host.Client.UWB_AssociateDevice(cdid2, Guid.NewGuid(), "disk"));
                List<WUSB_DEVICE_PARAMETERS> list;
                // The list is read after a restart, so the associations must have been stored when
                // they were made.
                host.Kill();
                host.Start();
                Assert.True(host.Client.UWB_GetDeviceList(out list));
                // Names are sorted before comparing, because the order of the list is not part of
                // the check.
                Assert.Equal(new[] { "camera", "disk" }, list.OrderBy(d => d.DeviceName).Select(d => d.DeviceName));
                Assert.Equal(new Guid(Ck1), list.Single(d => d.CDID == cdid1).CK);

                Assert.True(host.Client.UWB_SetDeviceName(cdid2, "backup disk"));
                string name;
                Assert.True(host.Client.UWB_GetDeviceName(cdid2, out name));
                Assert.Equal("backup disk", name);
                Assert.True(host.Client.UWB_DisassociateDevice(cdid1));
                Assert.True(host.Client.UWB_GetDeviceList(out list));
                Assert.Equal(new[] { cdid2 }, list.Select(d => d.CDID));

                // After disassociation, every per-device call on cdid1 fails, and the message
                // names the device as not associated.
                Assert.False(host.Client.UWB_GetDeviceName(cdid1, out name));
                Assert.Equal(string.Format("UWB device {0} is not associated", cdid1), host.Client.GetLastErrorMessage());
                Assert.False(host.Client.UWB_SetDeviceName(cdid1, "x"));
                Assert.False(host.Client.UWB_DisassociateDevice(cdid1));
                Assert.False(host.Client.UWB_DisconnectDevice(cdid1));
            }
        }

        [Fact]
        public void DeviceReportsUpdateItsAddressAndAnUnconnectedDeviceIsNotDisconnected()
        {
            using (ServiceHost host = new ServiceHost("ctrl", "hwa"))
            {
                Guid cdid = new Guid(Cdid1);
                Assert.True(host.Client.UWB_AssociateDevice(cdid, new Guid(Ck1), "camera"));
                // An address report for the associated device updates its DeviceAddress. The
                // update is polled because the world line is read later.
                host.World("addresschange " + Cdid1 + " 0x0102");
                List<WUSB_DEVICE_PARAMETERS> list = null;
                Assert.True(ServiceHost.Until(() => host.Client.UWB_GetDeviceList(out list) && list.Single().DeviceAddress == 0x0102, 5000));
                // The device is associated but was never connected, so disconnect fails with "is
                // not connected" rather than "is not associated".
                Assert.False(host.Client.UWB_DisconnectDevice(cdid));
                Assert.Equal(string.Format("UWB device {0} is not connected", cdid), host.Client.GetLastErrorMessage());
            }
        }

        [Fact]
        public void ConnectionInfoIsGivenForADeviceInRangeOnly()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                // The line carries Cdid1, Ck1, a MAC in hex, an MBOA address, and the values read
                // back as Rssi -40 and Lqi 77. The device can be found by its MAC, bytes 10 to 15,
                // or, with a null MAC, by address 0x0102.
                host.World("device " + Cdid1 + " " + Ck1 + " 0a0b0c0d0e0f 0102 -40 77");
                Assert.True(host.WaitLog("world device " + Cdid1 + " " + Ck1 + " 0a0b0c0d0e0f 0102 -40 77"));
                WiMediaConnectionInfo ci;
                Assert.True(host.Client.UWB_GetConnectionInfo(new byte[] { 10, 11, 12, 13, 14, 15 }, 0, out ci));
                Assert.Equal(0x0102, ci.MboaAddress);
                Assert.Equal(-40, ci.Rssi);
                Assert.Equal(77, ci.Lqi);
                Assert.True(host.Client.UWB_GetConnectionInfo(null, 0x0102, out ci));
                Assert.Equal(new byte[] { 10, 11, 12, 13, 14, 15 }, ci.MacAddress);
                // Neither an unseen MAC nor address 0x0999 finds the device.
                Assert.False(host.Client.UWB_GetConnectionInfo(new byte[6], 0x0999, out ci));
            }
        }

        [Fact]
        public void VersionsAreThoseTheDriversReport()
        {
            using (ServiceHost host = new ServiceHost("ctrl", "hwa"))
            {
                UwbVersion v;
                Assert.True(host.Client.UWB_GetVersion(UWB_CLIENT.HOST, out v));
                Assert.Equal(new ushort[] { 1, 2, 3, 4 }, new[] { v.Major, v.Minor, v.Build, v.Revision });
                Assert.True(host.Client.UWB_GetVersion(UWB_CLIENT.WUSB, out v));
                Assert.Equal(new ushort[] { 2, 0, 5, 1 }, new[] { v.Major, v.Minor, v.Build, v.Revision });
                Assert.False(host.Client.UWB_GetVersion(UWB_CLIENT.NDIS, out v));
                Assert.Equal("UWB NDIS driver is not running", host.Client.GetLastErrorMessage());
                host.Plug("ndis");
                Assert.True(host.WaitLog("ndis start client host=00000000-0000-0000-0000-000000000000"));
                Assert.True(host.Client.UWB_GetVersion(UWB_CLIENT.NDIS, out v));
                Assert.Equal(new ushort[] { 3, 1, 0, 7 }, new[] { v.Major, v.Minor, v.Build, v.Revision });
            }
        }

        [Fact]
        public void QueryRemoveOfTheControllerClosesTheHostAndItsCallingOffOpensItAgain()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                Assert.True(ServiceHost.Until(() => host.HostState == UWB_HOST_STATE.UWB_HOST_STATE_INITIALIZED, 5000));
                // queryremove closes the controller's handle and the host drops to NOT_READY.
                // queryremovefailed reopens it, and the channel set shows the device answers
                // again.
                host.World("queryremove ctrl");
                Assert.True(ServiceHost.Until(() => host.HostState == UWB_HOST_STATE.UWB_HOST_STATE_NOT_READY, 5000));
                Assert.Contains("CloseHandle ctrl", host.Log);

                host.World("queryremovefailed ctrl");
                Assert.True(ServiceHost.Until(() => host.HostState == UWB_HOST_STATE.UWB_HOST_STATE_INITIALIZED, 5000));
                Assert.True(host.Client.UWB_SetChannel(11));
            }
        }
    }
}
