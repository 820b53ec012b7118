/*
 * Drives cable association through a ServiceHost by plugging and unplugging simulated cable
 * devices. Each test watches the notifications on a TestSink, then checks the device list and the
 * service log. The cases are: a client renames the device by replying to the offer; the device
 * keeps its own name when no reply comes; an association left half-made by an unplug is removed;
 * and a second device is refused while another association is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using UwbInterface;

namespace UwbService.Tests
{
    /// <summary>
    /// Cable association of a Wireless USB device through the CBAF driver.
    /// </summary>
    public class CableTests
    {
        /// <summary>
        /// Covers every cable notification, so a sink subscribed with it sees each step of an
        /// association.
        /// </summary>
        const UWB_CLIENT_NOTIFY_EVENT Cable = UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_PRESENT | UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATE_DEVICE |
            UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATION_COMPLETE | UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATIONFAILED | UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_REMOVED;
        static readonly Guid Chid = new Guid("a0a1a2a3-a4a5-a6a7-a8a9-aaabacadaeaf");
        const string HostName = "ABCDEFGHIJKLMNOPQRSTUVWXYZ012345"; // the most HOST_INFO takes

        /// <summary>
        /// The CHID and name set here are the values that later appear in the "cable host" log
        /// line.
        /// </summary>
        static ServiceHost Host(int timeoutMsec)
        {
            ServiceHost host = new ServiceHost("ctrl");
            host.Settings(s => s.CableAssociationTimeoutMsec = timeoutMsec);
            Assert.True(host.Client.UWB_SetLocalDeviceParameters(new LocalDeviceParameters { CHID = Chid, DeviceName = HostName }));
            return host;
        }

        /// <summary>
        /// Returns null when the CDID is not listed; SingleOrDefault throws if the CDID is listed
        /// twice.
        /// </summary>
        static WUSB_DEVICE_PARAMETERS Listed(ServiceHost host, Guid cdid)
        {
            List<WUSB_DEVICE_PARAMETERS> list;
            Assert.True(host.Client.UWB_GetDeviceList(out list));
            return list.SingleOrDefault(d => d.CDID == cdid);
        }

        [Fact]
        public void APluggedDeviceIsAssociatedUnderTheNameAClientGives()
        {
            using (ServiceHost host = Host(500))
            {
                TestSink sink = host.Subscribe(Cable);
                // The sink's reply to the association offer is expected to become the device's
                // listed name.
                sink.Reply = "my camera";
                // The plugged device is described by its CDID followed by the name it reports.
                host.Plug("cable", WusbTests.Cdid1 + " Camera X");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_PRESENT));
                WUSB_DEVICE_PARAMETERS offered = (WUSB_DEVICE_PARAMETERS)sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATE_DEVICE).Item2;
                Assert.Equal(new Guid(WusbTests.Cdid1), offered.CDID);
                Assert.Equal("Camera X", offered.DeviceName);
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATION_COMPLETE));

                WUSB_DEVICE_PARAMETERS device = Listed(host, offered.CDID);
                Assert.Equal("my camera", device.DeviceName);
                Assert.Contains("cable cable host chid=" + Chid + " name=" + HostName, host.Log);
                // The connection context logged for the device must carry the host CHID, the
                // offered CDID and the same CK that the device list reports.
                Assert.Contains(string.Format("cable cable CC chid={0} cdid={1} ck={2}", Chid, offered.CDID, device.CK), host.Log);
            }
        }

        [Fact]
        public void WithoutAnAnswerTheDeviceKeepsItsOwnName()
        {
            using (ServiceHost host = Host(500))
            {
                TestSink sink = host.Subscribe(Cable);
                host.Plug("cable", WusbTests.Cdid1 + " Camera X");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATION_COMPLETE));
                Assert.Equal("Camera X", Listed(host, new Guid(WusbTests.Cdid1)).DeviceName);
            }
        }

        [Fact]
        public void PulledBeforeCompletionTheHalfMadeAssociationIsRemoved()
        {
            // A 4000 ms timeout keeps the association open long enough for the device to be pulled
            // before it completes.
            using (ServiceHost host = Host(4000))
            {
                TestSink sink = host.Subscribe(Cable);
                host.Plug("cable", WusbTests.Cdid1 + " Camera X");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATE_DEVICE));
                // Waits until the half-made association is listed, so that its removal below is
                // actually tested.
                Assert.True(ServiceHost.Until(() => Listed(host, new Guid(WusbTests.Cdid1)) != null, 3000));
                host.Unplug("cable");
                Assert.Equal(UWB_CALLBACK_STRINGS.CableDeviceUnpluggedBeforeAssociationCompleted, sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATIONFAILED).Item2);
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_REMOVED));
                Assert.Null(Listed(host, new Guid(WusbTests.Cdid1)));
                // The 5 s wait is longer than the 4000 ms timeout, so an abandoned association
                // that completed late would still be caught.
                Assert.Null(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATION_COMPLETE, 5000));
            }
        }

        [Fact]
        public void ASecondDeviceDuringAnAssociationIsRefused()
        {
            // The 3000 ms timeout keeps the first association running while the second device is
            // plugged.
            using (ServiceHost host = Host(3000))
            {
                TestSink sink = host.Subscribe(Cable);
                host.Plug("cable", WusbTests.Cdid1 + " Camera X");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATE_DEVICE));
                host.Plug("cable2", WusbTests.Cdid2 + " Disk");
                Assert.Equal("Cant associate WUSB device while another one is under association", sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATIONFAILED).Item2);
                // The refusal does not disturb the first association, which still completes.
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATION_COMPLETE));
                Assert.Null(Listed(host, new Guid(WusbTests.Cdid2)));
            }
        }
    }
}
