using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using UwbInterface;
using UwbComplianceInterface;

namespace UwbControl
{
    public partial class UwbDevice
    {
        public static readonly Guid GUID_DEVINTERFACE_UWBCTRL = new Guid("30710ab0-923d-4e43-b1fb-082776bbb9f5");
        public static readonly Guid GUID_DEVINTERFACE_UWBHWA = new Guid("d4528dff-7345-4e23-b828-753879c881b5");
        public static readonly Guid GUID_DEVINTERFACE_UWBIP = new Guid("0e188d3e-76d7-464d-b931-0972bd443a56");
        public static readonly Guid GUID_DEVINTERFACE_UWBCABLE = new Guid("1bfe65a1-f6a1-484e-aee4-ca0cbdaa500e");
        /// <summary>
        /// The control driver's custom events: radio control events, and the HWA client's messages.
        /// </summary>
        public static readonly Guid UWBCTRL_SOME_UWB_EVENT = new Guid("5c7e1a04-8d0b-4f57-9a6e-2b3f4c1d0e01");
        public static readonly Guid UWBCTRL_SOME_CLIENT_EVENT = new Guid("5c7e1a04-8d0b-4f57-9a6e-2b3f4c1d0e02");

        const string s_settingsKey = @"SOFTWARE\UWBService";

        static AdvancedSettings s_advancedSettings = new AdvancedSettings();
        static LocalDeviceParameters s_localDeviceParameters = new LocalDeviceParameters();
        static LocalProperties s_localProperties = new LocalProperties();
        static readonly object s_hostLock = new object();
        static IntPtr s_serviceHandle = IntPtr.Zero;

        public static event NotifyClientsHandler NotifyClientsHandler;
        public static NotifyRadioEventsHandler NotifyRadioEventsHandler;

        public static IntPtr HostDeviceHandle { get; private set; } = IntPtr.Zero;
        public static bool HostDeviceInitialized { get; private set; }
        public static IntPtr HostDeviceEventNotification { get; private set; } = IntPtr.Zero;
        public static Guid HostDeviceId { get; set; }
        public static ManualResetEvent HostInitializedEvent { get; } = new ManualResetEvent(false);
        public static ManualResetEvent HostUninitializedEvent { get; } = new ManualResetEvent(false);

        /// <summary>
        /// The completion of each radio control command: its event bytes (empty when the device
        /// refused it) and the event that signals it.
        /// </summary>
        public static Dictionary<UwbCtrlCmdsEvents, byte[]> UwbCtrlCmdResults { get; } = new Dictionary<UwbCtrlCmdsEvents, byte[]>();
        public static Dictionary<UwbCtrlCmdsEvents, AutoResetEvent> UwbCtrlAutoResetEvents { get; } = NewAutoResetEvents();

        static Dictionary<UwbCtrlCmdsEvents, AutoResetEvent> NewAutoResetEvents()
        {
            Dictionary<UwbCtrlCmdsEvents, AutoResetEvent> events = new Dictionary<UwbCtrlCmdsEvents, AutoResetEvent>();
            foreach (UwbCtrlCmdsEvents e in Enum.GetValues(typeof(UwbCtrlCmdsEvents)))
                events[e] = new AutoResetEvent(false);
            return events;
        }

        public static AdvancedSettings AdvancedSettings
        {
            get { return s_advancedSettings; }
            set { s_advancedSettings = value; StoreSetting("AdvancedSettings", value); }
        }

        public static LocalDeviceParameters LocalDeviceParameters
        {
            get { return s_localDeviceParameters; }
            set { s_localDeviceParameters = value; StoreSetting("LocalDeviceParameters", value); }
        }

        public static LocalProperties LocalProperties
        {
            get { return s_localProperties; }
            set { s_localProperties = value; StoreSetting("LocalProperties", value); }
        }

        /// <summary>
        /// Reads the three settings from the registry, each as the XML of its class; an absent
        /// value leaves the class's own defaults, which are stored when storeDefaults is set. The
        /// associated devices are read with them.
        /// </summary>
        public static void GetDeviceSettingsFromRegistry(bool storeDefaults)
        {
            s_advancedSettings = ReadSetting("AdvancedSettings", new AdvancedSettings(), storeDefaults);
            s_localDeviceParameters = ReadSetting("LocalDeviceParameters", new LocalDeviceParameters(), storeDefaults);
            s_localProperties = ReadSetting("LocalProperties", new LocalProperties(), storeDefaults);
            LoadDevices();
        }

        static T ReadSetting<T>(string name, T defaults, bool storeDefaults)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(s_settingsKey))
            {
                string xml = (key == null) ? null : key.GetValue(name) as string;
                if (xml != null)
                    return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
            }
            if (storeDefaults)
                StoreSetting(name, defaults);
            return defaults;
        }

        static void StoreSetting<T>(string name, T value)
        {
            StringWriter xml = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(xml, value);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(s_settingsKey))
            {
                key.SetValue(name, xml.ToString());
            }
        }

        internal static object NotifyClients(UWB_CLIENT_NOTIFY_EVENT eventMask, object obj)
        {
            NotifyClientsHandler handler = NotifyClientsHandler;
            return (handler == null) ? null : handler(eventMask, obj);
        }

        /// <summary>
        /// Opens the first control interface present, registers the service for its custom
        /// events and initializes the host: a radio reset, then the stored channel and radio state.
        /// </summary>
        public static Exception OpenAndInitHostDevice(IntPtr serviceHandle)
        {
            lock (s_hostLock)
            {
                if (HostDeviceHandle != IntPtr.Zero)
                    return null;
                IntPtr hDevice;
                s_serviceHandle = serviceHandle;
                Exception error = Win32Methods.OpenDeviceInterface(GUID_DEVINTERFACE_UWBCTRL, out hDevice);
                if (error != null)
                    return error;
                _ = Win32Methods.UnregisterDeviceInterface(HostDeviceEventNotification);
                HostDeviceEventNotification = Win32Methods.RegisterDeviceHandle(serviceHandle, hDevice);
                HostDeviceHandle = hDevice;
                HostUninitializedEvent.Reset();

                error = SendRcCommand(new SEND_RC_COMMAND_RESET(), UwbCtrlCmdsEvents.UWB_CMD_RESET_COMPLETE);
                if (error == null)
                    error = ApplyLocalProperties();
                // A busy channel leaves the host initialized with its radio off.
                if ((error == null) || error.Message.StartsWith("UWB channel is busy"))
                {
                    HostDeviceInitialized = true;
                    HostInitializedEvent.Set();
                }
                else
                {
                    _ = CloseHostDevice(true);
                }
                return error;
            }
        }

        /// <summary>
        /// Closes the control interface; removed says the device is already gone, so nothing is
        /// sent to it. HostUninitializedEvent is set once the host is closed. The notification on
        /// the handle stays until the next open replaces it, so that a query-remove called off
        /// still reaches the service.
        /// </summary>
        public static Exception CloseHostDevice(bool removed)
        {
            lock (s_hostLock)
            {
                Exception error = null;
                if (HostDeviceHandle != IntPtr.Zero)
                {
                    if (!Win32Methods.CloseHandle(HostDeviceHandle))
                        error = new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    HostDeviceHandle = IntPtr.Zero;
                }
                HostDeviceInitialized = false;
                HostInitializedEvent.Reset();
                HostUninitializedEvent.Set();
                return error;
            }
        }

        /// <summary>
        /// Whether the host controller sits on PCI (its driver's HCI type), where the USB
        /// watchers have nothing to see.
        /// </summary>
        public static bool HostDeviceHMC
        {
            get
            {
                UWB_GET_VERSIONS_PARMS parms = new UWB_GET_VERSIONS_PARMS(0);
                return (HostDeviceHandle != IntPtr.Zero) && (Ioctl(HostDeviceHandle, UWB_IFC_CODES.UWBGetVersion, parms) == null)
                    && (parms.HciType == UWB_HCI_TYPE.UwbHciPci);
            }
        }

        static Dictionary<string, bool> s_devicePresent = new Dictionary<string, bool>();

        /// <summary>
        /// Whether a device ("CTRL", the controller, or "CBAF", a cable device) is present now.
        /// </summary>
        static bool DevicePresent(string device)
        {
            IntPtr hDevice;
            if (Win32Methods.OpenDeviceInterface((device == "CTRL") ? GUID_DEVINTERFACE_UWBCTRL : GUID_DEVINTERFACE_UWBCABLE, out hDevice) != null)
                return false;
            _ = Win32Methods.CloseHandle(hDevice);
            return true;
        }

        /// <summary>
        /// What became of a device since its status was last reset: 1 it arrived, 2 it went,
        /// 0 neither.
        /// </summary>
        public static int GetDeviceStatus(string device)
        {
            bool present = DevicePresent(device);
            bool was;
            lock (s_devicePresent)
            {
                _ = s_devicePresent.TryGetValue(device, out was);
            }
            return (present == was) ? 0 : present ? 1 : 2;
        }

        public static void ResetDeviceStatus(string device)
        {
            bool present = DevicePresent(device);
            lock (s_devicePresent)
            {
                s_devicePresent[device] = present;
            }
        }

        internal static Exception Ioctl(IntPtr hDevice, UWB_IFC_CODES code, IntBuffer buffer)
        {
            return Ioctl(hDevice, (uint)code, buffer);
        }

        /// <summary>
        /// Sends one buffer to a driver, the function code of the driver's interface made into
        /// CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800 + code, METHOD_BUFFERED, FILE_ANY_ACCESS); the
        /// driver answers in the same buffer.
        /// </summary>
        internal static Exception Ioctl(IntPtr hDevice, uint code, IntBuffer buffer)
        {
            int returned;
            if (!Win32Methods.DeviceIoControl(hDevice, (0x22u << 16) | ((0x800u + code) << 2), buffer.PBuffer, buffer.AllocatedSize, buffer.PBuffer, buffer.AllocatedSize, out returned, IntPtr.Zero))
                return new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            return null;
        }

        internal static Exception SendRcCommand(SEND_RC_COMMAND_BASE cmd, UwbCtrlCmdsEvents completion)
        {
            byte[] result;
            return SendRcCommand(cmd, completion, true, out result);
        }

        /// <summary>
        /// Sends a radio control command and, when wait is set, waits up to
        /// WaitForFwResponseMsec for its completion event; result is what the event handler
        /// stored for it.
        /// </summary>
        internal static Exception SendRcCommand(SEND_RC_COMMAND_BASE cmd, UwbCtrlCmdsEvents completion, bool wait, out byte[] result)
        {
            result = null;
            if (HostDeviceHandle == IntPtr.Zero)
                return new Exception("No UWB device present");
            AutoResetEvent done = UwbCtrlAutoResetEvents[completion];
            lock (done)
            {
                if (!(cmd is SEND_RC_GENERIC_VNDR_CMD))
                    cmd.wCommand = (ushort)completion;
                done.Reset();
                UwbCtrlCmdResults[completion] = null;
                Exception error = Ioctl(HostDeviceHandle, UWB_IFC_CODES.SendExecRCCommand, cmd);
                if ((error != null) || !wait)
                    return error;
                if (!done.WaitOne(AdvancedSettings.WaitForFwResponseMsec))
                    return new Exception(string.Format("UWB device did not complete {0}", completion));
                result = UwbCtrlCmdResults[completion];
                if ((result != null) && (result.Length == 0))
                    return new Exception(string.Format("UWB device refused {0}", completion));
                return null;
            }
        }
    }
}
