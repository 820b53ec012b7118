/*
 * Tests the connect handshake of a device that is already associated through UWB_AssociateDevice.
 * The simulated device is announced through World with a CK of its own. Progress is read from the
 * log: the handshake steps, the device key at step 3 and the key installed by the host. Equal CKs
 * lead to matching keys and a connected device that either side can disconnect. A different CK
 * stops the handshake after step 1, and a repeated connect request during a handshake starts no
 * second one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using UwbInterface;

namespace UwbService.Tests
{
    /// <summary>
    /// The four-way handshake of an associated device that asks to connect, and its disconnect.
    /// </summary>
    public class HandshakeTests
    {
        static ServiceHost Host(string deviceCk)
        {
            ServiceHost host = new ServiceHost("ctrl", "hwa");
            // Waits for the hwa component to start before the association is made.
            Assert.True(host.WaitLog("hwa start client host=00000000-0000-0000-0000-000000000000"));
            Assert.True(host.Client.UWB_AssociateDevice(new Guid(WusbTests.Cdid1), new Guid(WusbTests.Ck1), "camera"));
            // The device line gives its CDID, its own CK (which may differ from Ck1) and, among
            // other fields, the address 0102 checked later.
            host.World("device " + WusbTests.Cdid1 + " " + deviceCk + " 0a0b0c0d0e0f 0102 -40 77");
            return host;
        }

        static WUSB_DEVICE_PARAMETERS Device(ServiceHost host)
        {
            List<WUSB_DEVICE_PARAMETERS> list;
            Assert.True(host.Client.UWB_GetDeviceList(out list));
            // Single throws unless exactly one device is listed.
            return list.Single();
        }

        static string Value(ServiceHost host, string prefix)
        {
            string line = host.Log.FirstOrDefault(l => l.StartsWith(prefix));
            // Returns the text after the prefix on the first matching log line, or null if no line
            // matches.
            return line == null ? null : line.Substring(prefix.Length);
        }

        [Fact]
        public void HandshakeGivesHostAndDeviceTheSameKeyAndTheDeviceCanBeDisconnected()
        {
            using (ServiceHost host = Host(WusbTests.Ck1))
            {
                host.World("connect " + WusbTests.Cdid1);
                Assert.True(ServiceHost.Until(() => Value(host, "hwa install key ") != null, 10000));
                // The key the device derived at step 3 must equal the key the host installed.
                Assert.Equal(Value(host, "hwa handshake 3 " + WusbTests.Cdid1 + " device key "), Value(host, "hwa install key "));
                Assert.True(ServiceHost.Until(() => Device(host).Connected, 5000));
                Assert.Equal(0x0102, Device(host).DeviceAddress);

                // The last error is passed as the assertion message.
                Assert.True(host.Client.UWB_DisconnectDevice(new Guid(WusbTests.Cdid1)), host.Client.GetLastErrorMessage());
                Assert.Contains("hwa disconnect " + WusbTests.Cdid1 + " all=0", host.Log);
                Assert.False(Device(host).Connected);

                host.World("connect " + WusbTests.Cdid1);
                Assert.True(ServiceHost.Until(() => Device(host).Connected, 10000));
                host.World("disconnected " + WusbTests.Cdid1);
                Assert.True(ServiceHost.Until(() => !Device(host).Connected, 5000));
            }
        }

        [Fact]
        public void ADeviceWithAnotherKeyFailsTheMicCheckAndGetsNoKey()
        {
            using (ServiceHost host = Host("99999999-9999-9999-9999-999999999999"))
            {
                host.World("connect " + WusbTests.Cdid1);
                Assert.True(host.WaitLog("hwa handshake 1 " + WusbTests.Cdid1));
                // Gives the handshake 2 s to reach step 3, so its absence below means it stopped.
                System.Threading.Thread.Sleep(2000);
                Assert.Null(Value(host, "hwa handshake 3 "));
                Assert.Null(Value(host, "hwa install key "));
                Assert.False(Device(host).Connected);
            }
        }

        [Fact]
        public void ASecondRequestDuringTheHandshakeIsIgnored()
        {
            using (ServiceHost host = Host(WusbTests.Ck1))
            {
                host.World("connect " + WusbTests.Cdid1);
                Assert.True(host.WaitLog("hwa handshake 1 " + WusbTests.Cdid1));
                host.World("connect " + WusbTests.Cdid1);
                Assert.True(ServiceHost.Until(() => Value(host, "hwa install key ") != null, 10000));
                // Gives a second handshake, if one had started, 1.5 s to log its first step.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(1, host.Log.Count(l => l.StartsWith("hwa handshake 1 ")));
            }
        }
    }
}
