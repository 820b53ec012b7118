/*
 * Tests the radio-control interfaces IUwbRadioCommands and IUwbRadioEvents of a running
 * ServiceHost. Outside compliance-test run mode, every command and every radio event subscription
 * fails with a fixed message, and no command reaches the device. In that mode, each command's
 * arguments appear in the device's log line and results come back through the client. Raw radio
 * notifications injected through World reach only the radio sinks subscribed for their kind. Run
 * mode is changed through the advanced settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using UwbInterface;
using UwbComplianceInterface;

namespace UwbService.Tests
{
    /// <summary>
    /// IUwbRadioCommands and IUwbRadioEvents, open in compliance-test run mode.
    /// </summary>
    public class ComplianceTests
    {
        /// <summary>
        /// A client that takes no radio notifications.
        /// </summary>
        public class PlainSink : MarshalByRefObject, IUwbClientSink
        {
            /// <summary>
            /// The id is fixed at construction, so registration and subscription refer to the same
            /// client.
            /// </summary>
            public Guid ClientId { get; } = Guid.NewGuid();
            public int Calls;
            /// <summary>
            /// Counts every callback of any kind; the radio test expects the count to stay 0.
            /// </summary>
            public object OnEventCallBack(UWB_CLIENT_NOTIFY_EVENT eventMask, object obj) { Calls++; return null; }
        }

        /// <summary>
        /// Reads, changes and writes back the advanced settings, so the other settings are kept;
        /// the firmware wait is also cut to 1000 ms.
        /// </summary>
        static void SetRunMode(ServiceHost host, UwbServiceRunModes mode)
        {
            AdvancedSettings settings;
            host.Client.UWB_GetAdvancedSettings(out settings);
            settings.UwbServiceRunMode = mode;
            settings.WaitForFwResponseMsec = 1000;
            host.Client.UWB_SetAdvancedSettings(settings);
        }

        [Fact]
        public void OutsideComplianceModeEveryCallIsRefused()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                IUwbRadioCommands c = host.As<IUwbRadioCommands>();
                IUwbRadioEvents e = host.As<IUwbRadioEvents>();
                byte[] address = new byte[2];
                List<BEACON_IE> ies;
                int power;
                // Each lambda wraps one IOCTL, and the out and ref arguments land in the locals
                // captured above.
                Func<bool>[] commands =
                {
                    () => c.IOCTL_SetChannel(9), () => c.IOCTL_GetHostDeviceMacAddress(out address),
                    () => c.IOCTL_DeviceAddressManagement(0, 0, ref address), () => c.IOCTL_ResetHostDevice(),
                    () => c.IOCTL_Scan(9, UWB_MW_SCAN_TYPE.ScanOnly), () => c.IOCTL_SetBeaconFilter(new byte[6], true),
                    () => c.IOCTL_GetIes(out ies), () => c.IOCTL_SetIes(new List<BEACON_IE>()),
                    () => c.IOCTL_SetDrpIes(new List<BEACON_IE>()), () => c.IOCTL_SetNotificationFilter(1, true),
                    () => c.IOCTL_SetTxPower(1), () => c.IOCTL_GetTxPower(out power), () => c.IOCTL_Sleep(1),
                    () => c.IOCTL_StartBeaconing(9, 0), () => c.IOCTL_StopBeaconing(),
                    () => c.IOCTL_VendorCommand(UwbCmdEvtType.UWBCMD_EVT_CHIP, VendorCtrlCmdsEvents.UWB_VNDR_CMD, new byte[1]),
                };
                foreach (Func<bool> command in commands)
                {
                    Assert.False(command());
                    // The error set by the radio interface is read through host.Client, so both
                    // interfaces share the service's last-error message.
                    Assert.Equal("Methods of IUwbRadioCommands interface are not enabled", host.Client.GetLastErrorMessage());
                }
                Func<bool>[] events = { () => e.SubscribeEvents(Guid.NewGuid(), 1, EventSubscriptionMode.UWB_ESM_UNION), () => e.UnsubscribeEvents(Guid.NewGuid(), 1), () => e.UnsubscribeAllEvents(Guid.NewGuid()) };
                foreach (Func<bool> call in events)
                {
                    Assert.False(call());
                    Assert.Equal("Methods of IUwbRadioEvents interface are not enabled", host.Client.GetLastErrorMessage());
                }
                // Since no "RC scan" line appears, the refused scan never reached the device.
                Assert.DoesNotContain(host.Log, l => l.StartsWith("RC scan"));
            }
        }

        [Fact]
        public void EachCommandReachesTheDeviceWithItsFields()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                SetRunMode(host, UwbServiceRunModes.RunServiceInComplianceTestMode);
                IUwbRadioCommands c = host.As<IUwbRadioCommands>();

                byte[] mac;
                Assert.True(c.IOCTL_GetHostDeviceMacAddress(out mac));
                // This MAC appears in the log as 020000000001.
                Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 1 }, mac);
                byte[] address = { 0x34, 0x12 };
                // A first argument of 1 sets the address, logged as 3412 in byte order; 0 reads it
                // back into the array.
                Assert.True(c.IOCTL_DeviceAddressManagement(1, 0, ref address));
                address = new byte[2];
                Assert.True(c.IOCTL_DeviceAddressManagement(0, 0, ref address));
                Assert.Equal(new byte[] { 0x34, 0x12 }, address);
                address = new byte[] { 0xFF, 0xFF };
                // The device refuses FF FF, and the refusal becomes the last error message.
                Assert.False(c.IOCTL_DeviceAddressManagement(1, 0, ref address));
                Assert.Equal("UWB device refused UWB_CMD_SETADDR_COMPLETE", host.Client.GetLastErrorMessage());

                Assert.True(c.IOCTL_ResetHostDevice());
                int channel;
                Assert.True(c.IOCTL_SetChannel(13));
                Assert.True(host.Client.UWB_GetChannel(out channel, false));
                Assert.Equal(13, channel);
                Assert.True(c.IOCTL_Scan(10, UWB_MW_SCAN_TYPE.ScanOutsideBP));
                // Channel 40 fails; the log shows result=5 for it, and state=0 for ScanOnly
                // against state=1 for ScanOutsideBP.
                Assert.False(c.IOCTL_Scan(40, UWB_MW_SCAN_TYPE.ScanOnly));
                Assert.True(c.IOCTL_SetBeaconFilter(new byte[] { 1, 2, 3, 4, 5, 6 }, true));

                // The two elements are logged packed together as f0 03 010203 f1 01 09.
                Assert.True(c.IOCTL_SetIes(new List<BEACON_IE> { new BEACON_IE { bElementID = 0xF0, bLength = 3, vData = new byte[] { 1, 2, 3 } }, new BEACON_IE { bElementID = 0xF1, bLength = 1, vData = new byte[] { 9 } } }));
                List<BEACON_IE> ies;
                Assert.True(c.IOCTL_GetIes(out ies));
                Assert.Equal(new byte[] { 0xF0, 0xF1 }, ies.Select(ie => ie.bElementID));
                Assert.Equal(new byte[] { 1, 2, 3 }, ies[0].vData);

                // The data 01 00 02 00 FF FF 0F 00 is logged as control=0x0001, target=0x0002 and
                // allocs=ffff:000f, that is, as little-endian 16-bit fields.
                Assert.True(c.IOCTL_SetDrpIes(new List<BEACON_IE> { new BEACON_IE { bElementID = 9, bLength = 8, vData = new byte[] { 1, 0, 2, 0, 0xFF, 0xFF, 0x0F, 0x00 } } }));
                Assert.True(c.IOCTL_SetNotificationFilter(1, true));
                Assert.True(c.IOCTL_SetNotificationFilter(1, false));
                int power;
                Assert.True(c.IOCTL_SetTxPower(3));
                Assert.True(c.IOCTL_GetTxPower(out power));
                Assert.Equal(3, power);
                // Sleep(5) is logged as count=1 duration=5 enable=1; a duration of 0 is refused.
                Assert.True(c.IOCTL_Sleep(5));
                Assert.False(c.IOCTL_Sleep(0));
                // Starting to beacon also moves the channel to 11, as the read-back shows.
                Assert.True(c.IOCTL_StartBeaconing(11, 7));
                Assert.True(host.Client.UWB_GetChannel(out channel, false));
                Assert.Equal(11, channel);
                Assert.True(c.IOCTL_StopBeaconing());
                // After the stop, enabling the radio is expected to produce the second
                // start-beacon line, which has channel=11 and bpst=0.
                Assert.True(host.Client.UWB_SetRadioStatus(UWB_RADIO_STATE.ENABLED));
                Assert.True(c.IOCTL_VendorCommand(UwbCmdEvtType.UWBCMD_EVT_CHIP, VendorCtrlCmdsEvents.UWB_VNDR_CMD, new byte[] { 9, 8, 7 }));

                string[] log = host.Log;
                foreach (string line in new[] { "RC set dev address 3412 result=0", "RC get mac address 020000000001 result=0",
                    "RC channel change 13 result=0", "RC scan channel=10 state=1 start=0 result=0", "RC scan channel=40 state=0 start=0 result=5",
                    "RC beacon filter slots=010203040506 enable=1", "RC set IEs f003010203f10109 result=0",
                    "RC set DRP IEs: [id=9 control=0x0001 target=0x0002 allocs=ffff:000f]", "RC notification filter 0x0001 on result=0",
                    "RC notification filter 0x0001 off result=0", "RC set tx power 3 result=0", "RC sleep count=1 duration=5 enable=1 result=0",
                    "RC start beacon channel=11 bpst=7 result=0", "RC stop beacon", "RC start beacon channel=11 bpst=0 result=0", "RC vendor type=0 command=0x0101 data=090807" })
                    Assert.Contains(line, log);
                // The count is exact, so a missing or extra reset fails the test.
                Assert.Equal(2, log.Count(l => l == "RC reset"));
            }
        }

        [Fact]
        public void RadioNotificationsReachTheSubscribedRadioSinks()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                // The host is restarted after the change, and the radio interface is fetched only
                // after the restart.
                SetRunMode(host, UwbServiceRunModes.RunServiceInComplianceTestMode | UwbServiceRunModes.RunServiceAttachAll);
                host.Kill();
                host.Start();
                IUwbRadioEvents events = host.As<IUwbRadioEvents>();
                // Both sinks subscribe to no client events; below they subscribe only to radio
                // events.
                TestSink all = host.Subscribe(0);
                TestSink beacons = host.Subscribe(0);
                PlainSink plain = new PlainSink();
                Assert.True(host.Client.UWB_RegisterClient(plain));
                const UWB_RADIO_NOTIFY_EVENT mask = UWB_RADIO_NOTIFY_EVENT.BeaconReceived | UWB_RADIO_NOTIFY_EVENT.DeviceAdded | UWB_RADIO_NOTIFY_EVENT.DeviceRemoved | UWB_RADIO_NOTIFY_EVENT.Drp;
                Assert.True(events.SubscribeEvents(all.ClientId, (ulong)mask, EventSubscriptionMode.UWB_ESM_REPLACE));
                Assert.True(events.SubscribeEvents(beacons.ClientId, (ulong)UWB_RADIO_NOTIFY_EVENT.BeaconReceived, EventSubscriptionMode.UWB_ESM_REPLACE));
                Assert.True(events.SubscribeEvents(plain.ClientId, (ulong)mask, EventSubscriptionMode.UWB_ESM_REPLACE));

                // The delivered buffer starts with four header bytes built from the type and event
                // number (0, 1, 0, 0 for type 0, event 0x0001), followed by the given data bytes.
                host.World("notify 0 0x0001 0a0b0c");
                Assert.Equal(new byte[] { 0, 1, 0, 0, 0x0a, 0x0b, 0x0c }, all.WaitFor(UWB_RADIO_NOTIFY_EVENT.BeaconReceived).Item2);
                Assert.NotNull(beacons.WaitFor(UWB_RADIO_NOTIFY_EVENT.BeaconReceived));
                host.World("notify 1 5 0b00aabbccddeeff341203");
                Assert.Equal(new byte[] { 1, 5, 0, 0, 0x0b, 0, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff, 0x34, 0x12, 3 }, all.WaitFor(UWB_RADIO_NOTIFY_EVENT.DeviceAdded).Item2);
                host.World("notify 1 6 0b00aabbccddeeff341203");
                Assert.NotNull(all.WaitFor(UWB_RADIO_NOTIFY_EVENT.DeviceRemoved));
                host.World("notify 0 8 3412010204000102ffff");
                Assert.Equal(new byte[] { 0, 8, 0, 0, 0x34, 0x12, 1, 2, 4, 0, 1, 2, 0xff, 0xff }, all.WaitFor(UWB_RADIO_NOTIFY_EVENT.Drp).Item2);
                host.World("notify 0 0x0003 01");
                // Event 3 is outside every mask given above, so it reaches no sink within 1.5 s.
                Assert.Null(all.WaitFor(UWB_RADIO_NOTIFY_EVENT.BpoieChange, 1500));
                // beacons is subscribed only to BeaconReceived, so the Drp notification never
                // reaches it.
                Assert.Null(beacons.WaitFor(UWB_RADIO_NOTIFY_EVENT.Drp, 100));
                // PlainSink is registered and subscribed with the full mask but is never called.
                Assert.Equal(0, plain.Calls);
            }
        }
    }
}
