/*
 * Checks how devices are found when plug and play notifications are off and when they are on. With
 * them off, the watchers alone must find the controller and cable devices. With them on, each
 * arrival and removal must be announced exactly once. Devices are plugged and unplugged as files
 * in the host's devices folder, and the resulting client notifications are collected in a
 * TestSink.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;
using UwbInterface;

namespace UwbService.Tests
{
    /// <summary>
    /// The USB watchers, seeing devices come and go where plug and play does not tell.
    /// </summary>
    public class WatcherTests
    {
        [Fact]
        public void WatchersOpenAndCloseTheControllerAndStartACableAssociation()
        {
            using (ServiceHost host = new ServiceHost())
            {
                // A short association timeout keeps the association that the cable starts brief.
                host.Settings(s => s.CableAssociationTimeoutMsec = 500);
                TestSink sink = host.Subscribe(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_INITIALIZE_SUCCEED | UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CONTROLLER_REMOVED |
                    UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_PRESENT | UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_REMOVED);
                // pnp off stops plug and play reports, so whatever is seen next comes from the
                // watchers. The last check confirms that no PnP line was logged.
                host.World("pnp off");
                Assert.True(host.WaitLog("world pnp off"));

                host.Plug("ctrl");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_INITIALIZE_SUCCEED));
                Assert.Equal(UWB_HOST_STATE.UWB_HOST_STATE_INITIALIZED, host.HostState);
                // The cable file carries the device's CDID and name, and both reappear in the
                // logged association request.
                host.Plug("cable", WusbTests.Cdid1 + " Camera X");
                // The cable events carry "FAKE" as their object.
                Assert.Equal("FAKE", sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_PRESENT).Item2);
                Assert.True(host.WaitLog("cable cable request cdid=" + WusbTests.Cdid1 + " name=Camera X"));

                host.Unplug("ctrl");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CONTROLLER_REMOVED));
                Assert.True(ServiceHost.Until(() => host.HostState == UWB_HOST_STATE.UWB_HOST_STATE_NOT_READY, 5000));
                host.Unplug("cable");
                Assert.Equal("FAKE", sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_REMOVED).Item2);
                Assert.DoesNotContain(host.Log, l => l.StartsWith("PnP "));
            }
        }

        [Fact]
        public void WhatPlugAndPlayAnnouncedTheWatchersDoNotTakeAgain()
        {
            using (ServiceHost host = new ServiceHost())
            {
                host.Settings(s => s.CableAssociationTimeoutMsec = 500);
                UWB_CLIENT_NOTIFY_EVENT[] kinds = { UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_INITIALIZE_SUCCEED, UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CONTROLLER_REMOVED,
                    UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_PRESENT, UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATE_DEVICE,
                    UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATION_COMPLETE, UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_REMOVED };
                TestSink sink = host.Subscribe(kinds.Aggregate((a, b) => a | b));
                // Gives the cable-associate event an answer, so the association can go on to
                // complete.
                sink.Reply = "my cam";

                host.Plug("ctrl");
                // The fixed sleeps give both detection paths time to report, so a duplicate report
                // of any event would be counted. Each of the six kinds must appear exactly once.
                Thread.Sleep(7000);
                host.Plug("cable", WusbTests.Cdid1 + " Camera Z");
                Thread.Sleep(7000);
                host.Unplug("cable");
                host.Unplug("ctrl");
                Thread.Sleep(7000);
                foreach (UWB_CLIENT_NOTIFY_EVENT kind in kinds)
                    Assert.Equal(1, sink.Events.Count(t => t.Item1 == (ulong)kind));
            }
        }
    }
}
