/*
 * Exercises the service's radio controls through its remoting client: channel, radio state,
 * transmit power, supported channels, transport, power and computer status, DRP reservations, and
 * how the radio reacts to power, session and shutdown events. Each test starts its own
 * ServiceHost, most with the ctrl device file present. It drives the service through Client calls
 * or World lines, then checks the return values and the lines the service writes to its log. A
 * failed call's reason is read with GetLastErrorMessage, so that check must come right after the
 * call that failed.
 */
using System;
using System.Linq;
using Xunit;
using UwbInterface;

namespace UwbService.Tests
{
    /// <summary>
    /// Radio control through IUWBClientMW, and the power, session and shutdown events.
    /// </summary>
    public class RadioTests
    {
        /// <summary>
        /// Reads the radio state and fails the test with the service's last error message if the
        /// call returns false, so callers only ever get a state from a successful read.
        /// </summary>
        static UWB_RADIO_STATE Radio(ServiceHost host)
        {
            UWB_RADIO_STATE state;
            Assert.True(host.Client.UWB_GetRadioStatus(out state), host.Client.GetLastErrorMessage());
            return state;
        }

        [Fact]
        public void ChannelIsSetOnTheDeviceAndStored()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                // The device sends no completion for a refused channel. Cutting the firmware wait
                // to one second keeps the failing set of channel 3 below from waiting the full
                // default time.
                host.ShortFirmwareWait();
                int channel;
                Assert.True(host.Client.UWB_SetChannel(12), host.Client.GetLastErrorMessage());
                // The second argument picks the source. False asks the device and true reads the
                // stored value, as WithoutTheControllerRadioCallsFail shows. After a successful
                // set both must report 12.
                Assert.True(host.Client.UWB_GetChannel(out channel, false));
                Assert.Equal(12, channel);
                Assert.True(host.Client.UWB_GetChannel(out channel, true));
                Assert.Equal(12, channel);
                Assert.True(host.WaitLog("RC channel change 12 result=0"));

                // Channel 3 is not among the supported channels that
                // ChannelsTransportPowerAndComputerStatusAreReported lists, and setting it fails.
                // The stored channel must stay at 12.
                Assert.False(host.Client.UWB_SetChannel(3));
                Assert.StartsWith("Cant set UWB channel 3", host.Client.GetLastErrorMessage());
                Assert.True(host.Client.UWB_GetChannel(out channel, true));
                Assert.Equal(12, channel);
            }
        }

        [Fact]
        public void RadioGoesOnAndOffAndABusyChannelIsReported()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                // A controller that has initialized brings the radio up enabled, so the first read
                // is ENABLED without any set.
                Assert.Equal(UWB_RADIO_STATE.ENABLED, Radio(host));
                Assert.True(host.Client.UWB_SetRadioStatus(UWB_RADIO_STATE.DISABLED));
                Assert.Equal(UWB_RADIO_STATE.DISABLED, Radio(host));
                Assert.True(host.Client.UWB_SetRadioStatus(UWB_RADIO_STATE.ENABLED));
                Assert.Equal(UWB_RADIO_STATE.ENABLED, Radio(host));
                // The radio is turned off before the busy report, so the later enable is the call
                // that meets the busy channel.
                Assert.True(host.Client.UWB_SetRadioStatus(UWB_RADIO_STATE.DISABLED));

                // Subscribing before the World line means the busy notification cannot arrive
                // before the sink is listening. WaitFor hands it back as a tuple whose second item
                // carries the channel number.
                TestSink sink = host.Subscribe(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY);
                host.World("busy 9");
                // Waiting for the log line makes sure the service has read the world command
                // before the enable is tried.
                Assert.True(host.WaitLog("world busy 9"));
                // Enabling on a busy channel fails with the channel number in the message, raises
                // the busy event carrying 9, and leaves the radio DISABLED.
                Assert.False(host.Client.UWB_SetRadioStatus(UWB_RADIO_STATE.ENABLED));
                Assert.Equal("UWB channel is busy: 9", host.Client.GetLastErrorMessage());
                Assert.Equal(9, sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY).Item2);
                Assert.Equal(UWB_RADIO_STATE.DISABLED, Radio(host));
            }
        }

        [Fact]
        public void ABusyChannelAtInitializationLeavesTheHostInitializedWithItsRadioOff()
        {
            // No controller is present at start, so the busy line is in force before the
            // controller is plugged and initialized.
            using (ServiceHost host = new ServiceHost())
            {
                TestSink sink = host.Subscribe(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY | UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_INITIALIZE_SUCCEED);
                host.World("busy 9");
                Assert.True(host.WaitLog("world busy 9"));
                host.Plug("ctrl");
                Assert.Equal(9, sink.WaitFor(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY).Item2);
                // Initialization still succeeds: the host reaches INITIALIZED while the radio
                // stays off.
                Assert.Equal(UWB_HOST_STATE.UWB_HOST_STATE_INITIALIZED, host.HostState);
                Assert.Equal(UWB_RADIO_STATE.DISABLED, Radio(host));
            }
        }

        [Fact]
        public void WithoutTheControllerRadioCallsFail()
        {
            using (ServiceHost host = new ServiceHost())
            {
                int channel;
                UWB_RADIO_STATE state;
                // With no device plugged, calls that reach the device fail with "No UWB device
                // present". The stored channel still answers, and it reads 9 before any set.
                Assert.False(host.Client.UWB_SetChannel(10));
                Assert.Equal("Cant set UWB channel 10: No UWB device present", host.Client.GetLastErrorMessage());
                Assert.False(host.Client.UWB_GetChannel(out channel, false));
                Assert.True(host.Client.UWB_GetChannel(out channel, true));
                Assert.Equal(9, channel);
                Assert.False(host.Client.UWB_GetRadioStatus(out state));
                Assert.Equal("No UWB device present", host.Client.GetLastErrorMessage());
            }
        }

        [Fact]
        public void TxPowerIsSetAndARefusedLevelFails()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                // Cuts the firmware wait so that the refused power level 40 fails after about a
                // second.
                host.ShortFirmwareWait();
                int power;
                Assert.True(host.Client.UWB_SetTxPower(5));
                Assert.True(host.Client.UWB_GetTxPower(out power));
                Assert.Equal(5, power);
                // A refused level fails and leaves the previously set level of 5 in place.
                Assert.False(host.Client.UWB_SetTxPower(40));
                Assert.StartsWith("Cant set UWB tx power 40", host.Client.GetLastErrorMessage());
                Assert.True(host.Client.UWB_GetTxPower(out power));
                Assert.Equal(5, power);
            }
        }

        [Fact]
        public void ChannelsTransportPowerAndComputerStatusAreReported()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                uint[] channels;
                Assert.True(host.Client.UWB_GetSupportedChannels(out channels));
                Assert.Equal(new uint[] { 9, 10, 11, 12, 13, 14, 15 }, channels);
                Transports transport;
                Assert.True(host.Client.UWB_GetTransportMode(out transport));
                Assert.Equal(Transports.IP, transport);
                POWER_STATUS power;
                Assert.True(host.Client.UWB_GetPowerStatus(out power));
                Assert.Equal(POWER_STATUS.AC_POWER, power);
                // The battery world line switches the reported power status from AC_POWER to
                // BATTERY_POWER. The poll waits until the service has logged the line.
                host.World("battery");
                Assert.True(host.WaitLog("world battery"));
                Assert.True(host.Client.UWB_GetPowerStatus(out power));
                Assert.Equal(POWER_STATUS.BATTERY_POWER, power);
                COMPUTER_STATUS computer;
                Assert.True(host.Client.UWB_GetComputerStatus(out computer));
                Assert.Equal(COMPUTER_STATUS.RUNNING, computer);
            }
        }

        [Fact]
        public void DrpReservationReachesTheDeviceAsADrpIe()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                // Each DRP_ALLOCATION is logged as two four-digit lowercase hex values joined by a
                // colon, in the order given. For example, (0xFFFE, 0xFE00) becomes fffe:fe00 and
                // (1, 0xFFF0) becomes 0001:fff0. Only the start and end of the line are checked.
                Assert.True(host.Client.UWB_MakeDrpReservation(new[] { new DRP_ALLOCATION(0xFFFE, 0xFE00), new DRP_ALLOCATION(1, 0xFFF0) }), host.Client.GetLastErrorMessage());
                Assert.Contains(host.Log, l => l.StartsWith("RC set DRP IEs: [id=9") && l.EndsWith("allocs=fffe:fe00,0001:fff0]"));
            }
        }

        [Fact]
        public void PowerEventsSuspendWakeAndSwitchTheReservation()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                AdvancedSettings settings;
                host.Client.UWB_GetAdvancedSettings(out settings);
                // The high-power and low-power IP reservations get different bitmaps, so the
                // logged DRP IE shows which one the service switched to.
                settings.DrpAllocationHighPowerIp = new[] { new DRP_ALLOCATION(0xFFFE, 0x00FF) };
                settings.DrpAllocationLowPowerIp = new[] { new DRP_ALLOCATION(0x8000, 0x0001) };
                host.Client.UWB_SetAdvancedSettings(settings);
                COMPUTER_STATUS computer;

                // power 0 suspends: the beacon stops and the computer status turns SUSPENDED.
                // power 7 wakes it to WOKEN. Both are polled because the status changes after the
                // world line is read.
                host.World("power 0");
                Assert.True(host.WaitLog("RC stop beacon"));
                Assert.True(ServiceHost.Until(() => host.Client.UWB_GetComputerStatus(out computer) && computer == COMPUTER_STATUS.SUSPENDED, 5000));
                host.World("power 7");
                Assert.True(ServiceHost.Until(() => host.Client.UWB_GetComputerStatus(out computer) && computer == COMPUTER_STATUS.WOKEN, 5000));

                // Both lines go in one world file, so the battery state is set when power 10 is
                // handled. That sends the low-power reservation 8000:0001 and turns notification
                // filter 0x0001 on. Mains followed by power 10 restores fffe:00ff and turns the
                // filter off.
                host.World("battery", "power 10");
                Assert.True(host.WaitLog("RC set DRP IEs: [id=9 control=0x0609 target=0xffff allocs=8000:0001]"));
                Assert.True(host.WaitLog("RC notification filter 0x0001 on result=0"));
                host.World("mains", "power 10");
                Assert.True(host.WaitLog("RC set DRP IEs: [id=9 control=0x0609 target=0xffff allocs=fffe:00ff]"));
                Assert.True(host.WaitLog("RC notification filter 0x0001 off result=0"));
            }
        }

        [Fact]
        public void SessionChangeShutdownAndConsoleShutdownTurnTheRadioOff()
        {
            using (ServiceHost host = new ServiceHost("ctrl"))
            {
                // Each event starts from an enabled radio. Counting the stop-beacon lines first
                // lets the wait detect a new stop rather than one already logged. The event name
                // is the failure message.
                foreach (string e in new[] { "session 5", "shutdown", "console 6" })
                {
                    Assert.True(host.Client.UWB_SetRadioStatus(UWB_RADIO_STATE.ENABLED), host.Client.GetLastErrorMessage());
                    int stops = host.Log.Count(l => l == "RC stop beacon");
                    host.World(e);
                    Assert.True(ServiceHost.Until(() => host.Log.Count(l => l == "RC stop beacon") > stops, 5000), e);
                    Assert.Equal(UWB_RADIO_STATE.DISABLED, Radio(host));
                }
                // After all three events the stored radio state is still ENABLED. These events
                // turn the radio off without changing the saved setting.
                LocalProperties stored;
                Assert.True(host.Client.UWB_GetLocalProperties(out stored));
                Assert.Equal(UWB_RADIO_STATE.ENABLED, stored.RadioState);
            }
        }
    }
}
