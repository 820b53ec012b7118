/*
 * Checks the service's life cycle: initialization with the controller present at start or plugged
 * later, persistence of settings across a kill and restart, and the stop sequence. Alongside the
 * remoting client's answers, the tests read the log lines for device registrations, closed handles
 * and reported service status changes.
 */
using System;
using System.Linq;
using Xunit;
using UwbInterface;

namespace UwbService.Tests
{
    /// <summary>
    /// The service's start, its settings and its stop.
    /// </summary>
    public class ServiceStartTests
    {
        [Fact]
        public void StartWithTheControllerInitializesIt()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                // Start already waits for INITIALIZED. This check also fails the test if that wait
                // ran out.
                Assert.True(ServiceHost.Until(() => host.HostState == UWB_HOST_STATE.UWB_HOST_STATE_INITIALIZED, 10000));
                Assert.Equal("", host.Client.GetLastErrorMessage());
                string[] log = host.Log;
                // An interface notification is registered for each of the four device kinds,
                // including those not plugged, plus a handle notification for the opened
                // controller.
                foreach (string d in new[] { "ctrl", "hwa", "ndis", "cable" })
                    Assert.Contains("RegisterDeviceNotification interface " + d, log);
                Assert.Contains("RegisterDeviceNotification handle ctrl", log);
                Assert.Contains("RC reset", log);

                // The same remote object is reachable over TCP on port 9002 of localhost, through
                // the client channel that ServiceHost registers.
                IUWBClientMW tcp = (IUWBClientMW)Activator.GetObject(typeof(IUWBClientMW), "tcp://localhost:9002/UWBExecRemoteObjX");
                UWB_HOST_STATE state;
                Assert.True(tcp.UWB_GetHostState(out state));
                Assert.Equal(UWB_HOST_STATE.UWB_HOST_STATE_INITIALIZED, state);
                // Another address of this machine than loopback's own is refused, as a network host would be.
                Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("127.0.0.2", 9002));
            }
        }

        [Fact]
        public void ControllerPluggedLaterIsInitializedAndItsRemovalIsAnnounced()
        {
            using (ServiceHost host = new ServiceHost())
            {
                // Without a controller the host is NOT_READY. Subscribing before plugging ensures
                // INITIALIZE_SUCCEED is caught.
                Assert.Equal(UWB_HOST_STATE.UWB_HOST_STATE_NOT_READY, host.HostState);
                TestSink sink = host.Subscribe(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_INITIALIZE_SUCCEED | UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CONTROLLER_REMOVED);
                host.Plug("ctrl");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_INITIALIZE_SUCCEED));
                Assert.Equal(UWB_HOST_STATE.UWB_HOST_STATE_INITIALIZED, host.HostState);
                host.Unplug("ctrl");
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CONTROLLER_REMOVED));
                // The return to NOT_READY is polled, because it may come after the removal
                // notification.
                Assert.True(ServiceHost.Until(() => host.HostState == UWB_HOST_STATE.UWB_HOST_STATE_NOT_READY, 5000));
            }
        }

        [Fact]
        public void SettingsSetThroughRemotingOutliveARestart()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                AdvancedSettings settings;
                Assert.True(host.Client.UWB_GetAdvancedSettings(out settings));
                settings.WaitForFwResponseMsec = 1234;
                settings.DrpAllocationLowPowerWusb = new[] { new DRP_ALLOCATION(1, 2) };
                Assert.True(host.Client.UWB_SetAdvancedSettings(settings));
                Assert.True(host.Client.UWB_SetLocalDeviceParameters(new LocalDeviceParameters { CHID = Guid.NewGuid(), DeviceName = "host one" }));
                Assert.True(host.Client.UWB_SetLocalProperties(new LocalProperties { Channel = 12, RadioState = UWB_RADIO_STATE.DISABLED }));
                LocalDeviceParameters parameters;
                // The parameters are read back before the restart, so the CHID compared afterwards
                // is the one the service kept.
                Assert.True(host.Client.UWB_GetLocalDeviceParameters(out parameters));

                // Kill ends the process without a service stop, so whatever reads back after Start
                // must have been stored when it was set.
                host.Kill();
                host.Start();
                Assert.True(host.Client.UWB_GetAdvancedSettings(out settings));
                Assert.Equal(1234, settings.WaitForFwResponseMsec);
                // Single also checks that exactly one allocation was kept.
                Assert.Equal(2, settings.DrpAllocationLowPowerWusb.Single().MasBitmap);
                LocalDeviceParameters parametersAfter;
                Assert.True(host.Client.UWB_GetLocalDeviceParameters(out parametersAfter));
                Assert.Equal(parameters.CHID, parametersAfter.CHID);
                Assert.Equal("host one", parametersAfter.DeviceName);
                LocalProperties properties;
                Assert.True(host.Client.UWB_GetLocalProperties(out properties));
                Assert.Equal(12, properties.Channel);
                Assert.Equal(UWB_RADIO_STATE.DISABLED, properties.RadioState);
            }
        }

        [Fact]
        public void StopNotifiesClosesAndReportsTheStates()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                TestSink sink = host.Subscribe(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_SERVICE_STOPPED);
                host.World("stop");
                // The stop world line runs the service's stop. Waiting for state=1 means the stop
                // has finished before the log is inspected.
                Assert.True(host.WaitLog("SetServiceStatus state=1"));
                Assert.NotNull(sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_SERVICE_STOPPED));
                string[] log = host.Log;
                // state=3 must be logged before state=1.
                Assert.True(Array.IndexOf(log, "SetServiceStatus state=3") < Array.IndexOf(log, "SetServiceStatus state=1"));
                Assert.Contains("CloseHandle ctrl", log);
                // Each of the four interface registrations made at start is undone, and the TCP
                // port no longer accepts connections.
                Assert.Equal(4, log.Count(l => l.StartsWith("UnregisterDeviceNotification interface")));
                Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("localhost", 9002));
            }
        }
    }
}
