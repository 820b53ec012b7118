/*
 * Manages the host's two client drivers and its list of associated Wireless USB devices.
 * StartClient opens a driver interface and starts a client on it with the host's CHID. WusbEnable
 * and EnableNdis keep the resulting handles in static fields, which CloseClient zeroes, and
 * NdisCommand, UWBGetVersion, UWBDisconnectDevice and the handshake send their ioctls through
 * these handles. Associated devices live in s_devices, loaded from and written to the registry
 * under s_devicesKey, and the same list object serves as the lock for the list and for enabling
 * the drivers. DoFourWayHandShake derives session keys from a device's stored connection key,
 * checks the device's MIC, installs the pair-wise key and then marks the device connected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using UwbInterface;
using Utility.Handshake;

namespace UwbControl
{
    public partial class UwbDevice
    {
        /// <summary>
        /// Handles are IntPtr.Zero while a client is not running; CloseClient sets each pair back
        /// to zero.
        /// </summary>
        static IntPtr s_hwaHandle = IntPtr.Zero;
        static IntPtr s_hwaClient = IntPtr.Zero;
        /// <summary>
        /// Registration for device events on the HWA handle, dropped and remade each time
        /// WusbEnable runs.
        /// </summary>
        static IntPtr s_hwaEventNotification = IntPtr.Zero;
        static IntPtr s_ndisHandle = IntPtr.Zero;
        static IntPtr s_ndisClient = IntPtr.Zero;
        static bool s_hwaEnabled;
        /// <summary>
        /// Set only after the NDIS client has started; NdisCommand refuses to send while it is
        /// false.
        /// </summary>
        static bool s_ndisEnabled;
        /// <summary>
        /// Also used as the lock for the list, its registry copy, and the enabling and disabling of
        /// the HWA and NDIS clients.
        /// </summary>
        static List<WUSB_DEVICE_PARAMETERS> s_devices = new List<WUSB_DEVICE_PARAMETERS>();
        const string s_devicesKey = s_settingsKey + @"\Devices";

        /// <summary>
        /// The associated Wireless USB devices, as stored.
        /// </summary>
        public static List<WUSB_DEVICE_PARAMETERS> DeviceList
        {
            // Returns a copy of the list taken under the lock, so callers can enumerate it while
            // others change it; the entries in the copy are still the shared objects.
            get { lock (s_devices) { return new List<WUSB_DEVICE_PARAMETERS>(s_devices); } }
        }

        /// <summary>
        /// Opens a client driver's interface and starts the host's client on it: StartClient with
        /// the host's CHID; the driver answers the client's handle.
        /// </summary>
        static Exception StartClient(Guid interfaceGuid, out IntPtr hDevice, out IntPtr hClient)
        {
            hClient = IntPtr.Zero;
            Exception error = Win32Methods.OpenDeviceInterface(interfaceGuid, out hDevice);
            if (error != null)
                return error;
            CLIENT_START_PARMS parms = new CLIENT_START_PARMS();
            parms.uUniqueHostID = LocalDeviceParameters.CHID;
            error = Ioctl(hDevice, UWB_IFC_CODES.StartClient, parms);
            if (error != null)
            {
                // On a failed start the opened handle is closed and zeroed, so the caller never
                // receives a half-started client.
                _ = Win32Methods.CloseHandle(hDevice);
                hDevice = IntPtr.Zero;
                return error;
            }
            // The driver writes the client handle into parms during StartClient, so it is read
            // only after success.
            hClient = parms.hClient;
            return null;
        }

        /// <summary>
        /// Starts the HWA client and registers for its messages (UWBCTRL_SOME_CLIENT_EVENT).
        /// </summary>
        public static Exception WusbEnable()
        {
            lock (s_devices)
            {
                // Stopping first closes any earlier HWA handle, so calling WusbEnable twice does
                // not leave the first one open.
                WusbDisable();
                // The old registration belongs to the handle just closed, so it is dropped before
                // a new one is made.
                _ = Win32Methods.UnregisterDeviceInterface(s_hwaEventNotification);
                Exception error = StartClient(GUID_DEVINTERFACE_UWBHWA, out s_hwaHandle, out s_hwaClient);
                // On failure s_hwaEnabled stays false, as WusbDisable left it.
                if (error != null)
                    return error;
                // Registration needs the new device handle, so it comes only after StartClient
                // succeeds.
                s_hwaEventNotification = Win32Methods.RegisterDeviceHandle(s_serviceHandle, s_hwaHandle);
                s_hwaEnabled = true;
                return null;
            }
        }

        /// <summary>
        /// Enables a client driver once the host is initialized, waiting for it up to
        /// WaitForHostInitializedMsec.
        /// </summary>
        static Exception AfterHostInitialized(Func<Exception> enable)
        {
            // WaitOne with a timeout returns false if HostInitializedEvent is not set in time, and
            // enable is then never called.
            if (!HostInitializedEvent.WaitOne(AdvancedSettings.WaitForHostInitializedMsec))
                return new Exception("UWB host was not initialized");
            return enable();
        }

        public static Exception EnableHwa_AfterHostInitialized()
        {
            return AfterHostInitialized(WusbEnable);
        }

        public static Exception EnableNdis()
        {
            lock (s_devices)
            {
                DisableNdis();
                Exception error = StartClient(GUID_DEVINTERFACE_UWBIP, out s_ndisHandle, out s_ndisClient);
                // The flag follows the start's outcome, so after a failed start NDIS commands are
                // refused.
                s_ndisEnabled = error == null;
                return error;
            }
        }

        public static Exception EnableNdis_AfterHostInitialized()
        {
            return AfterHostInitialized(EnableNdis);
        }

        /// <summary>
        /// Lets the HWA driver go: its client is closed.
        /// </summary>
        public static void WusbDisable()
        {
            lock (s_devices)
            {
                CloseClient(ref s_hwaHandle, ref s_hwaClient);
                s_hwaEnabled = false;
            }
        }

        /// <summary>
        /// Lets the NDIS driver go: its handle is closed.
        /// </summary>
        public static void DisableNdis()
        {
            // EnableNdis calls this before each start, so the previous NDIS handle is closed
            // first.
            CloseClient(ref s_ndisHandle, ref s_ndisClient);
            s_ndisEnabled = false;
        }

        /// <summary>
        /// An address map command to the NDIS driver: the NDIS client's SetClientData with the
        /// client's handle, the command's size and the UWB_NDIS_CMD.
        /// </summary>
        internal static Exception NdisCommand(UWB_NDIS_COMMANDS command, byte[] macAddr, ushort mboaAddr)
        {
            // Refused before anything is built while no NDIS client is running.
            if (!s_ndisEnabled)
                return new Exception("UWB IP (NDIS) driver is not running");
            UWB_NDIS_CMD cmd = new UWB_NDIS_CMD();
            cmd.usNdisCmdType = (ushort)command;
            // The size is the marshalled size of UWB_NDIS_CMD; the buffer is allocated for it and
            // the driver is told the same count.
            cmd.usNdisCmdSize = (ushort)Marshal.SizeOf(cmd);
            cmd.AddrMapping.ucAr6MACAddr = macAddr;
            cmd.AddrMapping.usMboaAddr = mboaAddr;
            // The MBOA address goes both into the address mapping and into the data-rate part of
            // the command.
            cmd.DataRate.usMboaAddr = mboaAddr;
            // After parms.StructSize the buffer holds the NDIS client handle (IntPtr.Size bytes),
            // a 16-bit command size, then the command; in a 64-bit process these sit at
            // StructSize, StructSize+8 and StructSize+10.
            IOCTL_COMMAND_BASE parms = new IOCTL_COMMAND_BASE(IntPtr.Size + 2 + cmd.usNdisCmdSize);
            Marshal.WriteIntPtr(parms.PBuffer, parms.StructSize, s_ndisClient);
            Marshal.WriteInt16(parms.PBuffer, parms.StructSize + IntPtr.Size, (short)cmd.usNdisCmdSize);
            // false tells StructureToPtr not to free an earlier structure in the target memory.
            Marshal.StructureToPtr(cmd, new IntPtr(parms.PBuffer.ToInt64() + parms.StructSize + IntPtr.Size + 2), false);
            return Ioctl(s_ndisHandle, UWB_IFC_CODES.SetClientData, parms);
        }

        static void CloseClient(ref IntPtr hDevice, ref IntPtr hClient)
        {
            // Closing only a non-zero handle and then zeroing both makes repeated calls harmless.
            if (hDevice != IntPtr.Zero)
                _ = Win32Methods.CloseHandle(hDevice);
            hDevice = IntPtr.Zero;
            hClient = IntPtr.Zero;
        }

        static void LoadDevices()
        {
            lock (s_devices)
            {
                // The list is rebuilt from scratch, so only devices found in the registry remain.
                s_devices.Clear();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(s_devicesKey))
                {
                    // Each subkey name is a device's CDID as a GUID string; a missing Devices key
                    // gives an empty list.
                    foreach (string cdid in (key == null) ? new string[0] : key.GetSubKeyNames())
                    {
                        using (RegistryKey device = key.OpenSubKey(cdid))
                        {
                            WUSB_DEVICE_PARAMETERS d = new WUSB_DEVICE_PARAMETERS();
                            d.CDID = new Guid(cdid);
                            // CK and Name are read back under the value names StoreDevice writes
                            // them with.
                            d.CK = new Guid((string)device.GetValue("CK"));
                            d.DeviceName = (string)device.GetValue("Name");
                            s_devices.Add(d);
                        }
                    }
                }
            }
        }

        static void StoreDevice(WUSB_DEVICE_PARAMETERS d)
        {
            // CreateSubKey opens the key if it already exists, so storing again overwrites CK and
            // Name in place.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(s_devicesKey + @"\" + d.CDID.ToString()))
            {
                key.SetValue("CK", d.CK.ToString());
                key.SetValue("Name", d.DeviceName);
            }
        }

        static WUSB_DEVICE_PARAMETERS FindDevice(Guid cdid)
        {
            // Callers hold the s_devices lock; returns null when no entry has that CDID. The entry
            // returned is the one in the list, so callers change it in place.
            return s_devices.Find(d => d.CDID == cdid);
        }

        static Exception NotAssociated(Guid cdid)
        {
            return new Exception(string.Format("UWB device {0} is not associated", cdid));
        }

        /// <summary>
        /// Associates a device: its connection key and name are stored, replacing an earlier
        /// association of the same CDID.
        /// </summary>
        public static Exception UWBAssociateDevice(Guid cdid, Guid ck, string name)
        {
            lock (s_devices)
            {
                // Removing every entry with this CDID first keeps one entry per CDID; the registry
                // key is overwritten by StoreDevice rather than deleted.
                _ = s_devices.RemoveAll(d => d.CDID == cdid);
                WUSB_DEVICE_PARAMETERS device = new WUSB_DEVICE_PARAMETERS();
                device.CDID = cdid;
                device.CK = ck;
                device.DeviceName = name;
                s_devices.Add(device);
                StoreDevice(device);
                return null;
            }
        }

        public static Exception UWBDisassociateDevice(Guid cdid)
        {
            lock (s_devices)
            {
                // RemoveAll returns the number of entries removed, so 0 means the CDID was not
                // associated and the registry is left untouched.
                if (s_devices.RemoveAll(d => d.CDID == cdid) == 0)
                    return NotAssociated(cdid);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(s_devicesKey, true))
                {
                    // DeleteSubKeyTree removes the device's key together with all its values.
                    key.DeleteSubKeyTree(cdid.ToString());
                }
                return null;
            }
        }

        public static Exception UWBSetDeviceName(Guid cdid, string name)
        {
            lock (s_devices)
            {
                WUSB_DEVICE_PARAMETERS device = FindDevice(cdid);
                if (device == null)
                    return NotAssociated(cdid);
                // The shared entry is changed in place and then written to the registry.
                device.DeviceName = name;
                StoreDevice(device);
                return null;
            }
        }

        public static Exception UWBGetDeviceName(Guid cdid, out string name)
        {
            lock (s_devices)
            {
                WUSB_DEVICE_PARAMETERS device = FindDevice(cdid);
                // name is null whenever the device is not associated.
                name = (device == null) ? null : device.DeviceName;
                return (device == null) ? NotAssociated(cdid) : null;
            }
        }

        /// <summary>
        /// Has the HWA driver disconnect a connected device.
        /// </summary>
        public static Exception UWBDisconnectDevice(Guid cdid)
        {
            lock (s_devices)
            {
                WUSB_DEVICE_PARAMETERS device = FindDevice(cdid);
                if (device == null)
                    return NotAssociated(cdid);
                // Only devices marked connected are disconnected; any other device gets an error
                // without a driver call.
                if (!device.Connected)
                    return new Exception(string.Format("UWB device {0} is not connected", cdid));
                REMOTE_CONNECT_DISCONNECT_PARMS parms = new REMOTE_CONNECT_DISCONNECT_PARMS();
                parms.hClient = s_hwaClient;
                // With bDisconnectAll false, the request covers only the device named by
                // uUniqueRemoteID.
                parms.bConnect = false;
                parms.bDisconnectAll = false;
                parms.uUniqueRemoteID = cdid;
                Exception error = Ioctl(s_hwaHandle, UWB_IFC_CODES.DisconnectDevice, parms);
                // The mark is cleared only when the driver accepts the request.
                if (error == null)
                    device.Connected = false;
                return error;
            }
        }

        public static void ProcessReportDeviceDisconnected(Guid cdid)
        {
            lock (s_devices)
            {
                WUSB_DEVICE_PARAMETERS device = FindDevice(cdid);
                // Unknown CDIDs are ignored here, whereas ProcessReportDeviceAddressChange returns
                // an error for them.
                if (device != null)
                    device.Connected = false;
            }
        }

        public static Exception ProcessReportDeviceAddressChange(Guid cdid, ushort remoteId)
        {
            lock (s_devices)
            {
                WUSB_DEVICE_PARAMETERS device = FindDevice(cdid);
                if (device == null)
                    return NotAssociated(cdid);
                // Stores the device's new address and leaves Connected as it was.
                device.DeviceAddress = remoteId;
                return null;
            }
        }

        /// <summary>
        /// The control driver's figures for the link to a device in range, found by its MAC
        /// address or its MBOA address.
        /// </summary>
        public static bool UWBGetConnectionInfo(byte[] macAddr, ushort mboaAddr, out WiMediaConnectionInfo ci)
        {
            ci = null;
            if (HostDeviceHandle == IntPtr.Zero)
                return false;
            REMOTE_LINK_PARMS parms = new REMOTE_LINK_PARMS();
            // A null MAC is sent as six zero bytes, leaving the MBOA address to name the device.
            parms.MacAddress = macAddr ?? new byte[6];
            parms.MboaAddress = mboaAddr;
            // Any ioctl error becomes a false result, with ci left null.
            if (Ioctl(HostDeviceHandle, UWB_IFC_CODES.GetDeviceRemoteAddressParams, parms) != null)
                return false;
            ci = new WiMediaConnectionInfo();
            ci.MacAddress = parms.MacAddress;
            ci.MboaAddress = parms.MboaAddress;
            // RSSI and LQI are read from the buffer after the driver has filled it.
            ci.Rssi = parms.Rssi;
            ci.Lqi = parms.Lqi;
            return true;
        }

        /// <summary>
        /// The versions the control driver reports: the host's own, or that of a client (the HWA
        /// or NDIS driver's) found by its handle.
        /// </summary>
        public static Exception UWBGetVersion(UWB_CLIENT client, out UwbVersion version)
        {
            version = null;
            if (HostDeviceHandle == IntPtr.Zero)
                return new Exception("No UWB device present");
            UWB_GET_VERSIONS_PARMS parms = new UWB_GET_VERSIONS_PARMS(2);
            Exception error = Ioctl(HostDeviceHandle, UWB_IFC_CODES.UWBGetVersion, parms);
            if (error != null)
                return error;
            // The host's own version comes from the top-level fields, with Etc reported as the
            // revision.
            if (client == UWB_CLIENT.HOST)
            {
                version = new UwbVersion { Major = parms.Major, Minor = parms.Minor, Build = parms.Build, Revision = parms.Etc };
                return null;
            }
            // A client that was never started has a zero handle and matches no entry, so the
            // result is the not-running error.
            IntPtr hClient = (client == UWB_CLIENT.WUSB) ? s_hwaClient : s_ndisClient;
            foreach (UWB_VERSIONS_PARMS v in parms.ClientVersions)
            {
                // If several entries match, the last one wins.
                if ((hClient != IntPtr.Zero) && (v.hClient == hClient))
                    version = new UwbVersion { Major = v.Major, Minor = v.Minor, Build = v.Build, Revision = v.Revision };
            }
            // Keeps parms reachable until the client versions have been read from its buffer.
            GC.KeepAlive(parms);
            return (version != null) ? null : new Exception(string.Format("UWB {0} driver is not running", client));
        }

        /// <summary>
        /// The link to a remote device: its MAC and MBOA addresses in, its RSSI and LQI out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class REMOTE_LINK_PARMS : IOCTL_COMMAND_BASE
        {
            //UCHAR MacAddress[6];
            //USHORT MboaAddress;
            //int Rssi;
            //int Lqi;
            public static int SStructSize { get { return 6 + 2 + 4 + 4; } }
            /// <summary>
            /// StructSize and offset hide the base members and add this part's 16 bytes after the
            /// base part.
            /// </summary>
            public int StructSize { get { return SStructSize + base.StructSize; } }
            /// <summary>
            /// Fields are counted from the end of the base part: MAC at 0 to 5, MBOA address at 6
            /// and 7, RSSI at 8 to 11, LQI at 12 to 15.
            /// </summary>
            public int offset { get { return base.StructSize + base.offset; } }

            public REMOTE_LINK_PARMS() : base(SStructSize) { }

            public byte[] MacAddress
            {
                get { return GetBytes(offset, 6); }
                set { SetBytes(offset, 6, value); }
            }
            public ushort MboaAddress
            {
                get { return (ushort)Marshal.ReadInt16(PBuffer, offset + 6); }
                set { Marshal.WriteInt16(PBuffer, offset + 6, (short)value); }
            }
            public int Rssi
            {
                // RSSI and LQI have no setters; they are only read after the driver answers.
                get { return Marshal.ReadInt32(PBuffer, offset + 8); }
            }
            public int Lqi
            {
                get { return Marshal.ReadInt32(PBuffer, offset + 12); }
            }
        }

        /// <summary>
        /// The CCM nonce of a handshake's key derivation and MICs: six zero bytes, the TKID and
        /// the remote's device address, two zero bytes.
        /// </summary>
        static byte[] HandshakeNonce(byte[] tkid, ushort remoteId)
        {
            // A new array is all zeros, so only bytes 6 to 8 (TKID) and 9 to 10 (remote ID, in the
            // machine's byte order) are written; bytes 0 to 5, 11 and 12 stay zero.
            byte[] nonce = new byte[13];
            tkid.CopyTo(nonce, 6);
            BitConverter.GetBytes(remoteId).CopyTo(nonce, 9);
            return nonce;
        }

        /// <summary>
        /// The four-way handshake with an associated device that asked the HWA client (device)
        /// to connect: message 1 carries the host's nonce, the driver answers message 2 with the
        /// device's nonce and MIC; the session keys come from the stored connection key, the
        /// device's MIC is checked, message 3 carries the host's MIC, and the pair-wise key
        /// (the second half of the session keys) is installed for the device.
        /// </summary>
        public static Exception DoFourWayHandShake(ushort remoteId, IntPtr device, Guid cdid)
        {
            WUSB_DEVICE_PARAMETERS d;
            lock (s_devices)
            {
                // The lock is held only for the lookup; the ioctls below run without it, and the
                // entry found is updated at the end.
                d = FindDevice(cdid);
            }
            if (d == null)
                return NotAssociated(cdid);
            RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
            // A three-byte TKID and a 16-byte host nonce are drawn at random for each handshake.
            byte[] tkid = new byte[3];
            byte[] hNonce = new byte[16];
            random.GetBytes(tkid);
            random.GetBytes(hNonce);
            byte[] nonce = HandshakeNonce(tkid, remoteId);

            HANDSHAKE_PARMS parms = new HANDSHAKE_PARMS();
            parms.hClient = device;
            parms.usRemoteID = remoteId;
            PTK_HWA_FRAME_PAYLOAD msg = parms.pktData;
            msg.ucMsgNum = (char)1;
            msg.ucAr3PTKID = tkid;
            // The CDID's bytes are sent in the MKID field of message 1.
            msg.ucAr16MKID = cdid.ToByteArray();
            msg.ucAr16Nonce = hNonce;
            // The same parms is sent and then read again, since msg is checked afterwards for the
            // driver's message 2.
            Exception error = Ioctl(s_hwaHandle, UWB_IFC_CODES.SendHandshake, parms);
            if (error != null)
                return error;
            // Anything other than message number 2 with status 0 ends the handshake before any key
            // is derived.
            if ((msg.ucMsgNum != (char)2) || (msg.ucStatus != (char)0))
                return new Exception(string.Format("UWB device {0} did not answer the handshake", cdid));
            // The session keys combine the nonce, the host's nonce, the device's nonce from
            // message 2 and the stored connection key.
            byte[] keys = Handshake.CreateSessionKey("Pair-wise keys".ToCharArray(), nonce, hNonce, msg.ucAr16Nonce, d.CK.ToByteArray());
            // The MIC is computed over the first 38 bytes of message 2 as received and must equal
            // the device's eight-byte MIC.
            byte[] mic = Handshake.OobMic("out-of-bandMIC", keys, nonce, msg.GetBytes(0, 38), 38);
            if (!Conversions.ByteArraysEqual(mic, msg.ucAr8MIC))
                return new Exception(string.Format("Handshake MIC of UWB device {0} is wrong", cdid));

            // Message 3 reuses message 2's buffer: number 3, status 0, and the host nonce back in
            // the nonce field.
            msg.ucMsgNum = (char)3;
            msg.ucStatus = (char)0;
            msg.ucAr16Nonce = hNonce;
            // The MIC is computed last, after the other fields of message 3 are set, so it covers
            // them.
            msg.ucAr8MIC = Handshake.OobMic("out-of-bandMIC", keys, nonce, msg.GetBytes(0, 38), 38);
            error = Ioctl(s_hwaHandle, UWB_IFC_CODES.SendHandshake, parms);
            if (error != null)
                return error;

            // A separate parms carries the key: the same client and remote ID, the TKID, and bytes
            // 16 to 31 of the session keys in the MKID field.
            HANDSHAKE_PARMS key = new HANDSHAKE_PARMS();
            key.hClient = device;
            key.usRemoteID = remoteId;
            key.pktData.ucAr3PTKID = tkid;
            key.pktData.ucAr16MKID = new List<byte>(keys).GetRange(16, 16).ToArray();
            error = Ioctl(s_hwaHandle, UWB_IFC_CODES.SendPTKKey, key);
            // Keeps parms reachable up to this point, after every handshake ioctl has used it.
            GC.KeepAlive(parms);
            if (error != null)
                return error;
            // The device is marked connected, with its address, only after the pair-wise key has
            // been installed.
            lock (s_devices)
            {
                d.Connected = true;
                d.DeviceAddress = remoteId;
            }
            return null;
        }
    }
}
