/*
 * Runs a Windows service that drives a UWB host controller and its companion drivers. It registers
 * for device-interface notifications and installs its own control handler. Device, power, session,
 * stop and shutdown requests then go through EventHandlerEx: device broadcasts are copied and
 * handled on their own threads, while driver custom events are decoded and queued to the thread
 * pool, where command completions fill UwbDevice result slots and signal the matching events.
 * Clients reach one shared UwbClientManager object over IPC and local TCP remoting and get notices
 * as devices come, go or fail. Cable association handles one device at a time, using a shared
 * dictionary and an event that a client callback signals with a chosen name.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Security.Permissions;
using System.Security;
using System.Security.AccessControl;

using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using Microsoft.Win32;

using UwbInterface;
using UwbComplianceInterface;
using UwbControl;
using UwbClientManager;


namespace UWBService
{
    /// <summary>
    /// Service host for the UWB stack. Nearly everything is static, because EventHandlerEx and the
    /// device callbacks are entered from native code without an instance. OnStart stores the
    /// instance in s_this, and several static paths read its ServiceHandle through that field, so
    /// OnStart must run before any of them.
    /// </summary>
    public class UwbService : ServiceBase
    {
        #region Data members

        private IContainer components = null;

        /// <summary>
        /// WMI-based USB watchers created and started in OnStart and stopped in StopService. Their
        /// handlers act only on the controller and cable status flags kept by UwbDevice.
        /// </summary>
        static UsbArrivalWatcher s_usbArrivalWatcher = null;
        static UsbRemovalWatcher s_usbRemovalWatcher = null;

        /// <summary>
        /// Created with no due time, so the timer stays idle until the stop path calls Change.
        /// Ticks and the final STOPPED report both lock on this same object.
        /// </summary>
        static Timer s_pendingRefreshTimer = new Timer(PendingRefreshTimer_Tick);
        /// <summary>
        /// Null means the channel is not registered. InitIPC returns early while s_ipcChannel is
        /// set, and CloseIpc sets both fields back to null whatever the outcome.
        /// </summary>
        static IpcChannel s_ipcChannel = null;
        static TcpChannel s_tcpChannel = null;

        #endregion // Data members

        #region Fields

        /// <summary>
        /// Assigned first thing in OnStart. ReportServiceStatus, ProcessDeviceArrival_Control and
        /// DoCableAssociation read s_this.ServiceHandle, so calling them before OnStart
        /// dereferences null.
        /// </summary>
        static UwbService s_this = null;
        /// <summary>
        /// The single status record sent by ReportServiceStatus. EventHandlerEx rewrites its type
        /// and state fields before handling each control, and the stop path rewrites the state
        /// again as the stop proceeds.
        /// </summary>
        static Win32Methods.SERVICE_STATUS s_serviceStatus = new Win32Methods.SERVICE_STATUS();
        /// <summary>
        /// Cable devices with an association in progress, keyed by device interface name; the
        /// dictionary is also the lock for itself. DoCableAssociation refuses to start while any
        /// entry exists. When the removal path takes a device's entry out first,
        /// DoCableAssociation's final Remove finds nothing and reports the device as unplugged.
        /// </summary>
        static Dictionary<string, UwbCableDevice> s_devicesUnderAssociation = new Dictionary<string, UwbCableDevice>();
        /// <summary>
        /// Remote unique addresses whose four-way handshake is running. A second request for the
        /// same address is dropped until the first one returns. The list is also its own lock.
        /// </summary>
        static List<Guid> s_devicesUnderHandshake = new List<Guid>();
        /// <summary>
        /// Handoff from UWBClientManager_ThreadFunctionDone to DoCableAssociation. The name is
        /// written before the event is set, and the auto-reset event releases one wait and then
        /// clears itself.
        /// </summary>
        static string s_cableDeviceName = null;
        static AutoResetEvent s_cableDeviceNamed = new AutoResetEvent(false);
        /// <summary>
        /// Device-interface notification handles set in OnStart. StopService sets each back to zero
        /// only when unregistering it succeeds.
        /// </summary>
        static IntPtr s_hUWBCtrlInterfaceNotification = IntPtr.Zero;
        static IntPtr s_hUWBHwaInterfaceNotification = IntPtr.Zero;
        static IntPtr s_hUWBNdisInterfaceNotification = IntPtr.Zero;
        static IntPtr s_hCableInterfaceNotification = IntPtr.Zero;
#pragma warning disable 414
        /// <summary>
        /// Holds the delegate passed to SetConsoleCtrlHandler so that it stays reachable for as
        /// long as native code may call it. The field is never read, which is why warning 414 is
        /// silenced around it.
        /// </summary>
        static Win32Methods.HandlerDelegate s_controlHandler = null;
#pragma warning restore
        /// <summary>
        /// Initialized when the type loads, so the same delegate instance exists before OnStart
        /// passes it to RegisterServiceCtrlHandlerEx. The field keeps it reachable while native
        /// code holds it.
        /// </summary>
        static Win32Methods.HandlerEx s_eventHandler = EventHandlerEx;

        #endregion // Fields

        #region Methods

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The power and shutdown flags let the base class deliver OnPowerEvent and OnShutdown.
        /// OnStart passes ServiceName to RegisterServiceCtrlHandlerEx, so the two names must stay
        /// the same.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "UWBService";
        }

        /// <summary>
        /// Fires once a second only between the two Change calls in the stop path. Each tick
        /// resends STOP_PENDING so the service control manager keeps seeing progress while
        /// ProcessStop runs.
        /// </summary>
        static void PendingRefreshTimer_Tick(object state)
        {
            lock (s_pendingRefreshTimer)
            {
                // Timer.Change does not wait for a tick that is already running. The STOPPED check
                // under the lock keeps a late tick from turning the final STOPPED report back into
                // STOP_PENDING.
                if (s_serviceStatus.dwCurrentState == (uint)Win32Methods.SERVICE_STATE.SERVICE_STOPPED)
                    return;
                s_serviceStatus.dwCurrentState = (uint)Win32Methods.SERVICE_STATE.SERVICE_STOP_PENDING;
                ReportServiceStatus();
            }
        }

        /// <summary>
        /// Subscribes to a static event, so each instance that is constructed adds one more
        /// subscription for the lifetime of the process.
        /// </summary>
        public UwbService()
        {
            InitializeComponent();
            UwbClientManager.UwbClientManager.ThreadFunctionDone += new UwbClientManager.ThreadFunctionDoneHandler(UWBClientManager_ThreadFunctionDone);
        }

        /// <summary>
        /// Only the cable-associate notice is handled. res becomes the device name, or null when it
        /// is not a string, and setting the event releases a DoCableAssociation call that is
        /// waiting for that name.
        /// </summary>
        static void UWBClientManager_ThreadFunctionDone(UWB_CLIENT_NOTIFY_EVENT eventMask, Object res)
        {
            if (eventMask == UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATE_DEVICE)
            {
                s_cableDeviceName = res as string;
                s_cableDeviceNamed.Set();
            }
        }

        /// <summary>
        /// Console control callback. Returning true tells the system the event was handled, so
        /// Ctrl+C is swallowed; on a shutdown event the radio is disabled first. Any other event
        /// returns false and is left to the next handler in the chain.
        /// </summary>
        static bool ControlHandler(Win32Methods.ControlEventType controlEvent)
        {
            switch (controlEvent)
            {
            case Win32Methods.ControlEventType.CTRL_C_EVENT:
                return true;
            case Win32Methods.ControlEventType.CTRL_SHUTDOWN_EVENT:
                _ = UwbDevice.UWBSetRadioStatus(UWB_RADIO_STATE.DISABLED, false);
                return true;
            default:
                return false;
            }
        }

        /// <summary>
        /// Extended service control handler installed in OnStart. Device events are dispatched by
        /// broadcast type, and the slow arrival and removal work runs on new threads from a private
        /// copy of the broadcast. Power, stop, session and shutdown controls update s_serviceStatus
        /// and report it. Exceptions are caught and swallowed, so the return value is whatever
        /// result was set before the throw.
        /// </summary>
        static uint EventHandlerEx(uint dwControl, uint dwEventType, IntPtr lpEventData, IntPtr lpContext)
        {
            // Returned unchanged for any control code not listed below, telling the system the
            // control is not handled.
            Win32Methods.WIN32_ERROR callBackResult = Win32Methods.WIN32_ERROR.ERROR_CALL_NOT_IMPLEMENTED;

            Monitor.Enter(s_serviceStatus);
            try
            {
                // Each callback first marks the service as running in its own process. A stop,
                // shutdown or power event then overwrites the state, and for session changes the
                // report sends RUNNING as set here.
                s_serviceStatus.dwServiceType = (uint)Win32Methods.SERVICE_TYPE.SERVICE_WIN32_OWN_PROCESS;
                s_serviceStatus.dwCurrentState = (uint)Win32Methods.SERVICE_STATE.SERVICE_RUNNING;

                try
                {
                    switch (dwControl)
                    {
                    case (uint)Win32Methods.SERVICE_CONTROLS.SERVICE_CONTROL_DEVICEEVENT:
                    {
                        // Set before the broadcast is parsed, so a device event reports success
                        // even if its processing throws.
                        callBackResult = Win32Methods.WIN32_ERROR.NO_ERROR;
                        // Read only to get the event GUID and payload pointer for custom events
                        // and the device type for arrivals. The query-remove and removal paths
                        // parse lpEventData again on their own.
                        Win32Methods.DEV_BROADCAST_HANDLE dev = new Win32Methods.DEV_BROADCAST_HANDLE(lpEventData);
                        switch (dwEventType)
                        {
                        case (uint)Win32Methods.DBT_EVENT.DBT_CUSTOMEVENT:
                            // Parsed synchronously while the sender's buffer is valid. The actual
                            // handling is queued to the thread pool inside ProcessCustomEvent.
                            ProcessCustomEvent(dev);
                            break;
                        case (uint)Win32Methods.DBT_EVENT.DBT_DEVICETYPESPECIFIC:
                            ProcessDeviceTypeSpecificEvent(dev);
                            break;
                        case (uint)Win32Methods.DBT_EVENT.DBT_DEVICEARRIVAL:
                        {
                            switch (dev.dbch_devicetype)
                            {
                            // OEM and handle-type arrivals are accepted without any action. Only
                            // device-interface arrivals lead to work.
                            case Win32Methods.DEVICE_TYPES.DBT_DEVTYP_OEM:
                            {
                            }
                            break;

                            case Win32Methods.DEVICE_TYPES.DBT_DEVTYP_HANDLE:
                            {
                            }
                            break;

                            case Win32Methods.DEVICE_TYPES.DBT_DEVTYP_DEVICEINTERFACE:
                            {
                                StartWithCopy(ProcessDeviceArrival, lpEventData);
                            }
                            break;
                            }
                        }
                        break;
                        case (uint)Win32Methods.DBT_EVENT.DBT_DEVICEQUERYREMOVE:
                        {
                            StartWithCopy(ProcessDeviceQueryRemove, lpEventData);
                        }
                        break;
                        case (uint)Win32Methods.DBT_EVENT.DBT_DEVICEQUERYREMOVEFAILED:
                        {
                            // Called inline rather than through StartWithCopy. It only compares
                            // the notification handle and then starts its own thread, so it never
                            // reads the buffer after this callback returns.
                            ProcessDeviceQueryRemoveFailed(lpEventData);
                        }
                        break;
                        case (uint)Win32Methods.DBT_EVENT.DBT_DEVICEREMOVECOMPLETE:
                        {
                            StartWithCopy(ProcessDeviceRemoveComplete, lpEventData);
                        }
                        break;
                        }
                    }
                    break;
                    case (uint)Win32Methods.SERVICE_CONTROLS.SERVICE_CONTROL_POWEREVENT:
                    {
                        // PowerEvent always reports NO_ERROR, and the result is set to NO_ERROR
                        // again afterwards anyway. The returned state, such as PAUSE_PENDING for a
                        // suspend query, becomes the reported state.
                        Win32Methods.SERVICE_STATE state = ProcessPowerEvent((Win32Methods.WM_POWERBROADCAST)dwEventType, out callBackResult);
                        s_serviceStatus.dwCurrentState = (uint)state;
                        ReportServiceStatus();
                        callBackResult = Win32Methods.WIN32_ERROR.NO_ERROR;
                    }
                    break;
                    case (uint)Win32Methods.SERVICE_CONTROLS.SERVICE_CONTROL_STOP:
                    {
                        // Stop sequence: report STOP_PENDING, start the one-second refresh timer,
                        // run the teardown synchronously, stop the timer, then report STOPPED
                        // under the timer's lock. For example, a 3.5-second ProcessStop produces
                        // about three extra STOP_PENDING reports before STOPPED.
                        s_serviceStatus.dwCurrentState = (uint)Win32Methods.SERVICE_STATE.SERVICE_STOP_PENDING;
                        ReportServiceStatus();
                        s_pendingRefreshTimer.Change(1000, 1000);
                        ProcessStop();
                        s_pendingRefreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        lock (s_pendingRefreshTimer)
                        {
                            s_serviceStatus.dwCurrentState = (uint)Win32Methods.SERVICE_STATE.SERVICE_STOPPED;
                            ReportServiceStatus();
                        }
                        callBackResult = Win32Methods.WIN32_ERROR.NO_ERROR;
                    }
                    break;
                    case (uint)Win32Methods.SERVICE_CONTROLS.SERVICE_CONTROL_SESSIONCHANGE:
                        // The event type is ignored. SessionChange disables the radio, and the
                        // report then sends the RUNNING state set at the top of the callback.
                        ProcessSessionChange(dwEventType);
                        ReportServiceStatus();
                        callBackResult = Win32Methods.WIN32_ERROR.NO_ERROR;
                        break;
                    case (uint)Win32Methods.SERVICE_CONTROLS.SERVICE_CONTROL_SHUTDOWN:
                    {
                        // Unlike the stop path, there is no refresh timer here. The radio is
                        // disabled through ProcessShutdown and STOPPED is reported right after.
                        s_serviceStatus.dwCurrentState = (uint)Win32Methods.SERVICE_STATE.SERVICE_STOP_PENDING;
                        ReportServiceStatus();
                        ProcessShutdown(dwEventType);
                        s_serviceStatus.dwCurrentState = (uint)Win32Methods.SERVICE_STATE.SERVICE_STOPPED;
                        ReportServiceStatus();
                        callBackResult = Win32Methods.WIN32_ERROR.NO_ERROR;
                    }
                    break;
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                Monitor.Exit(s_serviceStatus);
            }
            return (uint)callBackResult;
        }

        /// <summary>
        /// Sends the shared status record to the service control manager through the instance's
        /// ServiceHandle. It returns the API's success flag, which every caller ignores.
        /// </summary>
        static bool ReportServiceStatus()
        {
            return Win32Methods.SetServiceStatus(s_this.ServiceHandle, s_serviceStatus);
        }

        // The sender's broadcast is valid only while EventHandlerEx runs: the thread that
        // processes it gets a copy of its own, freed once it is done.
        static void StartWithCopy(Action<IntPtr> process, IntPtr lpEventData)
        {
            // The first 32-bit field of every DEV_BROADCAST structure is its total size, including
            // variable-length parts such as the interface name. Copying that many bytes captures
            // the whole broadcast.
            int size = Marshal.ReadInt32(lpEventData);
            IntPtr copy = Marshal.AllocHGlobal(size);
            Conversions.CopyBytes(lpEventData, 0, copy, 0, size);
            // The copy is freed only after process returns. The three methods passed in catch
            // their own exceptions, so each of them returns normally and lets FreeHGlobal run.
            new Thread(() => { process(copy); Marshal.FreeHGlobal(copy); }).Start();
        }

        /// <summary>
        /// Registers a named-pipe IPC channel and a TCP channel, then publishes UwbClientManager as
        /// a singleton, so every client shares one instance. Failures are returned as the exception
        /// rather than thrown, and OnStart throws it. A second call while s_ipcChannel is set does
        /// nothing and returns null.
        /// </summary>
        static Exception InitIPC()
        {
            if (s_ipcChannel != null)
                return null;

            try
            {
                IDictionary properties = new Hashtable();

                // The port name is the pipe that local clients connect to. authorizedGroup names
                // the group whose members may open it.
                properties["portName"] = "UWBExecIPCX";
                properties["authorizedGroup"] = "Everyone";

                BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
                // Lets the server side deserialize any type that arrives over the IPC channel. The
                // client sink uses the binary formatter's default settings.
                serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
                BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();

                s_ipcChannel = new IpcChannel(properties, clientProvider, serverProvider);

                ChannelServices.RegisterChannel(s_ipcChannel, false);

                IDictionary tcpProperties = new Hashtable();

                tcpProperties["name"] = "UWBtcp";
                tcpProperties["port"] = "9002";
                // Remoting accepts TCP calls on port 9002 only from the local machine. The channel
                // gets no explicit sink providers, so the default formatters apply.
                tcpProperties["rejectRemoteRequests"] = "true";

                s_tcpChannel = new TcpChannel(tcpProperties, null, null);

                ChannelServices.RegisterChannel(s_tcpChannel, false);

                // Published under the URI UWBExecRemoteObjX on both channels. Singleton mode means
                // one server object serves all calls, and the static events UwbDevice uses reach
                // clients through it.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(UwbClientManager.UwbClientManager), "UWBExecRemoteObjX", WellKnownObjectMode.Singleton);
            }
            catch (Exception ex)
            {
                return ex;
            }

            return null;
        }

        /// <summary>
        /// Tears down both channels independently, so a failure on the IPC channel does not stop
        /// the TCP one from closing. When both fail, the TCP error is the one returned. Each field
        /// is nulled even after an error, so a later InitIPC builds fresh channels.
        /// </summary>
        static Exception CloseIpc()
        {
            Exception error = null;

            if (s_ipcChannel != null)
            {
                try
                {
                    s_ipcChannel.StopListening(null);
                    ChannelServices.UnregisterChannel(s_ipcChannel);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                s_ipcChannel = null;
            }
            if (s_tcpChannel != null)
            {
                try
                {
                    s_tcpChannel.StopListening(null);
                    ChannelServices.UnregisterChannel(s_tcpChannel);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                s_tcpChannel = null;
            }
            return error;
        }

        /// <summary>
        /// Teardown shared by the STOP control and OnStop. Clients are told first and the
        /// device-to-client hooks removed; the host device is closed, the channels and launched app
        /// shut down, device notifications unregistered, and the USB watchers stopped. An exception
        /// at any step skips the remaining steps silently, and null is returned in every case.
        /// </summary>
        static Exception StopService()
        {
            try
            {
                // Sent while the client hooks are still in place, before the handler is removed on
                // the next line, so clients learn of the stop before notices cease.
                UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_SERVICE_STOPPED, null);
                UwbDevice.NotifyClientsHandler -= new NotifyClientsHandler(UwbClientManager.UwbClientManager.NotifyClients);

                // Cleared before the host is closed, so a signal raised during CloseHostDevice is
                // still seen by the wait below.
                UwbDevice.HostUninitializedEvent.Reset();

                _ = UwbDevice.CloseHostDevice(false);

                if (UwbDevice.AdvancedSettings.UwbServiceRunMode.HasFlag(UwbServiceRunModes.RunServiceAttachAll))
                {
                    UwbDevice.NotifyRadioEventsHandler -= new NotifyRadioEventsHandler(UwbClientManager.UwbClientManager.NotifyClientsRadio);
                }

                _ = CloseIpc();
                AppLauncher.CloseApp();

                int timeout = UwbDevice.AdvancedSettings.WaitForHostInitializedMsec;
                // Blocks the stopping thread for up to WaitForHostInitializedMsec while the host
                // finishes uninitializing. The wait's outcome does not change what happens next.
                bool signaled = UwbDevice.HostUninitializedEvent.WaitOne(timeout, false);

                // A handle is set back to zero only when unregistering it succeeds. On failure it
                // keeps its value.
                if (Win32Methods.UnregisterDeviceInterface(s_hUWBCtrlInterfaceNotification) == true)
                    s_hUWBCtrlInterfaceNotification = IntPtr.Zero;
                if (Win32Methods.UnregisterDeviceInterface(s_hUWBHwaInterfaceNotification) == true)
                    s_hUWBHwaInterfaceNotification = IntPtr.Zero;
                if (Win32Methods.UnregisterDeviceInterface(s_hUWBNdisInterfaceNotification) == true)
                    s_hUWBNdisInterfaceNotification = IntPtr.Zero;
                if (Win32Methods.UnregisterDeviceInterface(s_hCableInterfaceNotification) == true)
                    s_hCableInterfaceNotification = IntPtr.Zero;

                // The watchers are null if OnStart failed before creating them. The resulting
                // exception lands in the catch below and ends the method.
                s_usbArrivalWatcher.Stop();
                s_usbRemovalWatcher.Stop();
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Maps a power broadcast to the service state to report, and to the host action to take.
        /// Query-suspend and suspend both suspend the host; resumes mark the computer as woken; a
        /// power-status change is handled on a new thread so the caller is not held up.
        /// callbackResult is NO_ERROR on every path.
        /// </summary>
        static Win32Methods.SERVICE_STATE PowerEvent(PowerBroadcastStatus powerStatus, out Win32Methods.WIN32_ERROR callbackResult)
        {
            callbackResult = Win32Methods.WIN32_ERROR.NO_ERROR;
            switch (powerStatus)
            {
            // The suspend result is discarded, so a failed suspend still reports PAUSE_PENDING and
            // never vetoes the suspend query.
            case PowerBroadcastStatus.QuerySuspend:
                ProcessQuerySuspend();

                return Win32Methods.SERVICE_STATE.SERVICE_PAUSE_PENDING;

            case PowerBroadcastStatus.Suspend:
                ProcessQuerySuspend();

                return Win32Methods.SERVICE_STATE.SERVICE_PAUSED;

            case PowerBroadcastStatus.ResumeSuspend:
                UwbDevice.ComputerStatus = UwbInterface.COMPUTER_STATUS.WOKEN;

                return Win32Methods.SERVICE_STATE.SERVICE_RUNNING;

            case PowerBroadcastStatus.ResumeAutomatic:
                UwbDevice.ComputerStatus = UwbInterface.COMPUTER_STATUS.WOKEN;

                return Win32Methods.SERVICE_STATE.SERVICE_RUNNING;

            case PowerBroadcastStatus.PowerStatusChange:
                new Thread(new ThreadStart(ProcessPowerStatusChange)).Start();

                return Win32Methods.SERVICE_STATE.SERVICE_RUNNING;

            case PowerBroadcastStatus.QuerySuspendFailed:
                return Win32Methods.SERVICE_STATE.SERVICE_RUNNING;
            }
            // ResumeCritical, BatteryLow, OemEvent and any other status fall through to RUNNING
            // with no device action.
            return Win32Methods.SERVICE_STATE.SERVICE_RUNNING;
        }

        /// <summary>
        /// True only when SuspendHostDevice returns no error. PowerEvent discards the value.
        /// </summary>
        static bool ProcessQuerySuspend()
        {
            return UwbDevice.SuspendHostDevice() == null;
        }

        static void ProcessPowerStatusChange()
        {
            UwbDevice.ProcessPowerStatusChange();
        }

        /// <summary>
        /// Turns the host open result into client notices. True means success or a busy channel;
        /// false means the failure should stop OnStart from going further. The "No more data is
        /// available" failure returns false without notifying clients or writing to the event log.
        /// </summary>
        static bool ProcessOpenAndInitHostDeviceResult(Exception error)
        {
            if (error == null)
            {
                _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_INITIALIZE_SUCCEED, null);
                return true;
            }


            int pos = -1;
            // The busy channel number is parsed from the text after the marker plus two separator
            // characters. For example, "UWB channel is busy: 9" has the marker at 0, a marker
            // length of 19 and a start of 21, which parses to 9. Any trailing text makes int.Parse
            // throw.
            if ((pos = error.Message.IndexOf("UWB channel is busy")) != -1)
            {
                int chanNum = int.Parse(error.Message.Substring(pos + "UWB channel is busy".Length + 2));

                _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY, chanNum);
                return true;
            }
            else if ((pos = error.Message.IndexOf("No more data is available")) != -1)
            {
                return false;
            }
            else
            {
                // Any other failure is sent to clients with its message and written to the event
                // log as an error. An exception from event logging is swallowed so it cannot hide
                // the return value.
                _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_INITIALIZE_FAILED, error.Message);
                try
                {
                    EventLog.WriteEntry("UWBService", "Cant open UWB Host Device: " + error.Message, EventLogEntryType.Error);
                }
                catch { }// suppress event logging errors
                return false;
            }
        }

        static void Pause()
        {

        }

        static void Continue()
        {

        }

        /// <summary>
        /// Disables the radio on any session change, whatever changeDescription holds. Only a
        /// busy-channel failure is reported to clients, with the channel number parsed the same way
        /// as in ProcessOpenAndInitHostDeviceResult. Other failures pass silently.
        /// </summary>
        static void SessionChange(SessionChangeDescription changeDescription)
        {
            Exception error = UwbDevice.UWBSetRadioStatus(UWB_RADIO_STATE.DISABLED, false);
            if (error != null)
            {
                if (error.Message.StartsWith("UWB channel is busy"))
                {
                    int chanNum = -1;
                    // Always 0 here, because StartsWith has already matched. The -1 default only
                    // survives if the two string searches disagree.
                    int pos = error.Message.IndexOf("UWB channel is busy");
                    if (pos != -1)
                    {
                        chanNum = int.Parse(error.Message.Substring(pos + "UWB channel is busy".Length + 2));
                    }
                    _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY, chanNum);
                }
            }
        }

        /// <summary>
        /// Same radio-disable and busy-channel reporting as SessionChange. It serves both
        /// OnShutdown and the SHUTDOWN control in EventHandlerEx.
        /// </summary>
        static void Shutdown()
        {
            Exception error = UwbDevice.UWBSetRadioStatus(UWB_RADIO_STATE.DISABLED, false);
            if (error != null)
            {
                if (error.Message.StartsWith("UWB channel is busy"))
                {
                    int chanNum = -1;
                    int pos = error.Message.IndexOf("UWB channel is busy");
                    if (pos != -1)
                    {
                        chanNum = int.Parse(error.Message.Substring(pos + "UWB channel is busy".Length + 2));
                    }
                    _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY, chanNum);
                }
            }
        }

        /// <summary>
        /// Decodes a driver custom event while the broadcast is still valid and queues a handler
        /// for it on the thread pool. Only handle-type broadcasts are considered, and the event
        /// GUID picks between radio or chip events and client messages. Exceptions during decoding
        /// are swallowed, and codes not listed are ignored.
        /// </summary>
        static void ProcessCustomEvent(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            if (hdb.dbch_devicetype != Win32Methods.DEVICE_TYPES.DBT_DEVTYP_HANDLE)
                return;

            if (hdb.dbch_eventguid.CompareTo(UwbDevice.UWBCTRL_SOME_UWB_EVENT) == 0)
            {
                try
                {
                    Win32Methods.EVENT_INFO ei = (Win32Methods.EVENT_INFO)Marshal.PtrToStructure(hdb.dbch_data, typeof(Win32Methods.EVENT_INFO));
                    // Events whose Count field holds this exact value are dropped before their
                    // header is decoded.
                    if (ei.Count == 0xe1178f90)
                        return;

                    UwbDevice.RECEIVE_RC_EVENT_BASE evtbase = new UwbDevice.RECEIVE_RC_EVENT_BASE(hdb.dbch_data);

                    // bEventType chooses the enum that wEvent is compared against: chip commands
                    // and notifications, or radio manager indications.
                    switch (evtbase.bEventType)
                    {
                    case UwbCmdEvtType.UWBCMD_EVT_CHIP:
                        switch (evtbase.wEvent)
                        {
                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_BEACON_RX:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessAsProbeIeReceiveNotify(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_BST_SIZE_CHG:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessBeaconSizeChangeNotify(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_BPOIE_CHANGE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessBpoieChangeNotify(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_BP_SLOT_CHG:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessBpSlotChangeNotify(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_BP_SWITCH_IE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessBpSwitchIeReceivedNotify(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_RESET_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessResetCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_SETADDR_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessDevAddrCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_CHAN_CHANGE_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessChannelChangeCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_SET_TXPOWER_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessSetTxPowerCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_SCANSTATE_CHANGE_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessScanCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_NTF_BEACON_RCVD:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessBeaconReceivedNotify(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_NTF_DEVADDR_CONFLICT:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessDevAddrConflictNotify(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_NTF_DRP_CHG:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessDrpAvailChangeNotify(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_NTF_DRP:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessDrpNotify(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_GETBCNIE_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessGetIeCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_SETBCNIE_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessSetIeCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_START_BEACON_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessStartBeaconCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_STOP_BEACON_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessStopBeaconCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_SET_DRPIE_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessSetDrpIeCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_SET_NOTIFICATION_FILTER:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessSetNotificationFilterCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_SLEEP_COMPLETE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessSleepCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_SET_BEACON_FILTER:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessSetBeaconFilterCmd(hdb));
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_VNDR:
                            // Passes the event type, the vendor code cast from wEvent, and the
                            // broadcast in a three-item state array. ProcessVendorCmd(object[])
                            // unpacks them in this same order.
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessVendorCmd((object[])state), new object[3] { evtbase.bEventType, (UwbInterface.VendorCtrlCmdsEvents)evtbase.wEvent, hdb });
                            break;

                        case (ushort)UwbCtrlCmdsEvents.UWB_CMD_READ_STATISTICS:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessReadStatisticsCmd(hdb));
                            break;
                        }
                        break;

                    case UwbCmdEvtType.UWBCMD_EVT_RM:
                        switch (evtbase.wEvent)
                        {
                        case (ushort)UwbIndEvents.UWBRM_IND_BEACON_LIST:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessBeaconListNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_INIT_DONE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessRmInitDoneNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_GET_RADIO_CMD:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessGetRadioStatusCmd(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_RADIO_ON:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessRadioOnNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_RADIO_OFF:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessRadioOffNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_DEV_ADD:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessDevAddNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_DEV_REMOVE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessDevRemoveNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_DEV_ADDR_CHANGE:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessDeviceIdChangeNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_RCVD_INV_TKID:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessReceivedInvalidTkidNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_ENC_FAILED:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessEncriptionFailedNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_REPLAY_FAILED:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessReplayFailedNotify(hdb));
                            break;

                        case (ushort)UwbIndEvents.UWBRM_IND_DEBUG_MSG:
                            _ = ThreadPool.QueueUserWorkItem(state => ProcessDebugMsgEvent(hdb));
                            break;

                        // Unlisted radio manager indications are ignored, just as unlisted chip
                        // events are.
                        default:
                            break;
                        }


                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
            else if (hdb.dbch_eventguid.CompareTo(UwbDevice.UWBCTRL_SOME_CLIENT_EVENT) == 0)
            {
                try
                {
                    // Only the message header is read here. Each handler reads the full structure
                    // for its message type on its own.
                    UwbDevice.CLIENT_MSG_HDR clntMsgHdr = (UwbDevice.CLIENT_MSG_HDR)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.CLIENT_MSG_HDR));
                    if (clntMsgHdr.Msg == UwbDevice.UWB_CLIENT_MSGS.RequestInitiateSecureConnection)
                    {
                        _ = ThreadPool.QueueUserWorkItem(state => ProcessRequestInitiateSecureConnection(hdb));
                    }
                    else if (clntMsgHdr.Msg == UwbDevice.UWB_CLIENT_MSGS.ReportDeviceDisconnected)
                    {
                        _ = ThreadPool.QueueUserWorkItem(state => ProcessReportDeviceDisconnected(hdb));
                    }
                    else if (clntMsgHdr.Msg == UwbDevice.UWB_CLIENT_MSGS.ReportDeviceAddressChange)
                    {
                        _ = ThreadPool.QueueUserWorkItem(state => ProcessReportDeviceAddressChange(hdb));
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Handles a cable association device arriving. It clears the cable status flag, tells
        /// clients the device is present, runs the full association and reports its result. The
        /// watcher path calls it with the name "FAKE" when no association is running.
        /// </summary>
        static Exception ProcessDeviceArrival_Cable(string dbcc_name)
        {
            Exception error = null;
            UwbDevice.ResetDeviceStatus("CBAF");

            _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_PRESENT, dbcc_name);

            error = DoCableAssociation(dbcc_name);
            _ = ProcessDoCableAssociationResult(error);
            return error;
        }

        /// <summary>
        /// Maps the association result to client notices. Success sends completion and returns
        /// true. The no-more-data and unplugged-before-completion errors return false silently,
        /// since the removal path has already sent a failure for an unplug. Any other error sends a
        /// failure with its message.
        /// </summary>
        static bool ProcessDoCableAssociationResult(Exception error)
        {
            if (error == null)
            {
                _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATION_COMPLETE, null);
                return true;
            }
            if ((error.Message.IndexOf("No more data is available") != -1) ||
                (error.Message.IndexOf(UWB_CALLBACK_STRINGS.CableDeviceUnpluggedBeforeAssociationCompleted) != -1))
            {
                return false;
            }
            _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATIONFAILED, error.Message);
            return false;
        }

        /// <summary>
        /// Handles a cable device removal. If the device is still mid-association, its entry is
        /// taken out, the device is disassociated by CDID and closed, and clients get an
        /// association failure first. The removal notice is sent whether or not an entry was found.
        /// </summary>
        static Exception ProcessDeviceRemoveComplete_Cable(string dbcc_name)
        {
            Exception error = null;
            UwbDevice.ResetDeviceStatus("CBAF");
            UwbCableDevice cableDevice;
            lock (s_devicesUnderAssociation)
            {
                // Removing the entry here is what makes DoCableAssociation's final Remove fail, so
                // it returns the unplugged error, which ProcessDoCableAssociationResult then
                // treats as already reported.
                if (s_devicesUnderAssociation.ContainsKey(dbcc_name))
                {
                    cableDevice = s_devicesUnderAssociation[dbcc_name];
                    _ = s_devicesUnderAssociation.Remove(dbcc_name);

                    _ = UwbDevice.UWBDisassociateDevice(cableDevice.DeviceParemeters.CDID);

                    _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATIONFAILED, UWB_CALLBACK_STRINGS.CableDeviceUnpluggedBeforeAssociationCompleted);
                    error = cableDevice.CloseDevice();
                }
            }
            _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEDEVICE_REMOVED, dbcc_name);
            return error;
        }

        /// <summary>
        /// Opens and initializes the host controller after its interface appears. It is also used
        /// for a vetoed removal and for the watcher fallback, under the names "UwbHostDevice" and
        /// "FAKE".
        /// </summary>
        static Exception ProcessDeviceArrival_Control(string dbcc_name)
        {
            Exception error = null;
            UwbDevice.ResetDeviceStatus("CTRL");

            // Cleared before opening so that anything waiting on HostInitializedEvent is released
            // by this initialization and not by an earlier one.
            UwbDevice.HostInitializedEvent.Reset();

            error = UwbDevice.OpenAndInitHostDevice(s_this.ServiceHandle);

            _ = ProcessOpenAndInitHostDeviceResult(error);
            return error;
        }

        /// <summary>
        /// Tells clients the controller is gone, then closes the host. Only a successful close
        /// clears HostDeviceId to Guid.Empty; on error the id is left as it was and the error is
        /// returned.
        /// </summary>
        static Exception ProcessDeviceRemoveComplete_Control(string dbcc_name)
        {
            Exception error = null;
            UwbDevice.ResetDeviceStatus("CTRL");

            _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CONTROLLER_REMOVED, dbcc_name);

            error = UwbDevice.CloseHostDevice(true);

            if (error != null)
            {
                return error;
            }

            UwbDevice.HostDeviceId = Guid.Empty;

            return null;
        }

        /// <summary>
        /// Runs one secure-connection handshake per remote unique address. The address is reserved
        /// in s_devicesUnderHandshake under the lock before the slow DoFourWayHandShake call. A
        /// concurrent request for the same address returns at once, and the reservation is released
        /// once the call returns.
        /// </summary>
        static void ProcessRequestInitiateSecureConnection(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.SECURE_CONNECT_THREAD_PARMS secure_connect_parms = (UwbDevice.SECURE_CONNECT_THREAD_PARMS)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.SECURE_CONNECT_THREAD_PARMS));
            Guid uUniqueRemoteAddr = new Guid(secure_connect_parms.connectParms.uUniqueRemoteAddr);
            lock (s_devicesUnderHandshake)
            {
                if (s_devicesUnderHandshake.Contains(uUniqueRemoteAddr))
                {
                    return;
                }
                s_devicesUnderHandshake.Add(uUniqueRemoteAddr);
            }
            _ = UwbDevice.DoFourWayHandShake(secure_connect_parms.connectParms.usRemoteID, secure_connect_parms.hdr.Device, uUniqueRemoteAddr);
            lock (s_devicesUnderHandshake)
            {
                _ = s_devicesUnderHandshake.Remove(uUniqueRemoteAddr);
            }
        }

        static void ProcessReportDeviceAddressChange(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.UWB_SECURE_CONNECT_REQUEST_PARMS1 secure_parms = (UwbDevice.UWB_SECURE_CONNECT_REQUEST_PARMS1)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.UWB_SECURE_CONNECT_REQUEST_PARMS1));
            Guid remoteUid = new Guid(secure_parms.uUniqueRemoteAddr);
            ushort remoteId = secure_parms.usRemoteID;
            _ = UwbDevice.ProcessReportDeviceAddressChange(remoteUid, remoteId);
        }

        static void ProcessReportDeviceDisconnected(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.SECURE_CONNECT_THREAD_PARMS secure_parms = (UwbDevice.SECURE_CONNECT_THREAD_PARMS)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.SECURE_CONNECT_THREAD_PARMS));
            Guid remoteUid = new Guid(secure_parms.connectParms.uUniqueRemoteAddr);
            UwbDevice.ProcessReportDeviceDisconnected(remoteUid);
        }

        static void ProcessStop()
        {
            _ = StopService();
        }

        /// <summary>
        /// Translates a raw PBT code into PowerBroadcastStatus and defers to PowerEvent, so the
        /// EventHandlerEx path and OnPowerEvent share one implementation. Unknown codes report
        /// RUNNING and leave callbackResult as NO_ERROR.
        /// </summary>
        static Win32Methods.SERVICE_STATE ProcessPowerEvent(Win32Methods.WM_POWERBROADCAST eventType, out Win32Methods.WIN32_ERROR callbackResult)
        {
            callbackResult = Win32Methods.WIN32_ERROR.NO_ERROR;
            switch (eventType)
            {
            case Win32Methods.WM_POWERBROADCAST.PBT_APMQUERYSUSPEND:
                return PowerEvent(PowerBroadcastStatus.QuerySuspend, out callbackResult);
            case Win32Methods.WM_POWERBROADCAST.PBT_APMQUERYSUSPENDFAILED:
                return PowerEvent(PowerBroadcastStatus.QuerySuspendFailed, out callbackResult);
            case Win32Methods.WM_POWERBROADCAST.PBT_APMSUSPEND:
                return PowerEvent(PowerBroadcastStatus.Suspend, out callbackResult);
            case Win32Methods.WM_POWERBROADCAST.PBT_APMRESUMECRITICAL:
                return PowerEvent(PowerBroadcastStatus.ResumeCritical, out callbackResult);
            case Win32Methods.WM_POWERBROADCAST.PBT_APMRESUMESUSPEND:
                return PowerEvent(PowerBroadcastStatus.ResumeSuspend, out callbackResult);
            // Resume from standby is treated exactly like resume from suspend.
            case Win32Methods.WM_POWERBROADCAST.PBT_APMRESUMESTANDBY:
                return PowerEvent(PowerBroadcastStatus.ResumeSuspend, out callbackResult);
            case Win32Methods.WM_POWERBROADCAST.PBT_APMBATTERYLOW:
                return PowerEvent(PowerBroadcastStatus.BatteryLow, out callbackResult);
            case Win32Methods.WM_POWERBROADCAST.PBT_APMPOWERSTATUSCHANGE:
                return PowerEvent(PowerBroadcastStatus.PowerStatusChange, out callbackResult);
            case Win32Methods.WM_POWERBROADCAST.PBT_APMRESUMEAUTOMATIC:
                return PowerEvent(PowerBroadcastStatus.ResumeAutomatic, out callbackResult);
            case Win32Methods.WM_POWERBROADCAST.PBT_APMOEMEVENT:
                return PowerEvent(PowerBroadcastStatus.OemEvent, out callbackResult);
            }
            return Win32Methods.SERVICE_STATE.SERVICE_RUNNING;
        }

        /// <summary>
        /// eventType is not used. SessionChange receives a default description, which it does not
        /// read either.
        /// </summary>
        static void ProcessSessionChange(uint eventType)
        {
            SessionChange(new SessionChangeDescription());
        }

        static void ProcessShutdown(uint eventType)
        {
            Shutdown();
        }

        /// <summary>
        /// Runs on its own thread with a private copy of the broadcast, and chooses a path by
        /// interface class GUID: controller arrival, HWA enable, NDIS enable, or cable association.
        /// Unknown classes are ignored. Any exception is logged, so the caller's cleanup of the
        /// copy always runs.
        /// </summary>
        static void ProcessDeviceArrival(IntPtr eventData)
        {
            try
            {
                Win32Methods.DEV_BROADCAST_DEVICEINTERFACE dbdiHdr = new Win32Methods.DEV_BROADCAST_DEVICEINTERFACE(eventData);

                Exception error;
                // Guid.ToString gives lowercase hex in the "D" format, so each case string must be
                // written that way to match.
                switch (dbdiHdr.dbcc_classguid.ToString())
                {
                case "30710ab0-923d-4e43-b1fb-082776bbb9f5":
                    _ = ProcessDeviceArrival_Control(dbdiHdr.dbcc_name);
                    break;

                case "d4528dff-7345-4e23-b828-753879c881b5":
                    // The HWA and NDIS interfaces use the _AfterHostInitialized enables, whereas
                    // OnStart calls WusbEnable and EnableNdis directly. Success tells clients the
                    // interface is present, and failure is written to the event log.
                    error = UwbDevice.EnableHwa_AfterHostInitialized();
                    if (error != null)
                    {
                        EventLog.WriteEntry("UWBService", "OnDeviceArrival() Enable HWA Driver Failed: " + error.Message, EventLogEntryType.Error);
                    }
                    else
                    {
                        _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_WUSBHWA_PRESENT, dbdiHdr.dbcc_name);
                    }
                    break;

                case "0e188d3e-76d7-464d-b931-0972bd443a56":
                    error = UwbDevice.EnableNdis_AfterHostInitialized();
                    if (error != null)
                    {
                        EventLog.WriteEntry("UWBService", "OnDeviceArrival() Enable NDIS Driver Failed: " + error.Message, EventLogEntryType.Error);
                    }
                    else
                        _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_UWBIP_PRESENT, dbdiHdr.dbcc_name);
                    break;

                case "1bfe65a1-f6a1-484e-aee4-ca0cbdaa500e":
                    ProcessDeviceArrival_Cable(dbdiHdr.dbcc_name);
                    break;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("UWBService", string.Format("Exception catched processing DBT_DEVICEARRIVAL: {0}", ex.Message), EventLogEntryType.Error);
                }
                catch { }// suppress event logging errors
            }
        }

        /// <summary>
        /// Runs the whole cable association for one device. It opens the cable driver and requests
        /// the device's CDID and connection key, registers the device as under association, and
        /// asks clients for a display name. It then updates the device and closes it. After a
        /// settling sleep it checks that the device was not unplugged meanwhile. Each failure
        /// closes the device and returns an exception with a prefixed message.
        /// </summary>
        static Exception DoCableAssociation(string dbcc_name)
        {
            Exception error = null;

            lock (s_devicesUnderAssociation)
            {
                // Enforces at most one association at a time. A second device is refused with an
                // error, which ProcessDoCableAssociationResult reports to clients.
                if (s_devicesUnderAssociation.Count > 0)
                {
                    return new Exception("Cant associate WUSB device while another one is under association");
                }
            }

            UwbCableDevice cableDevice = new UwbCableDevice(UwbDevice.GUID_DEVINTERFACE_UWBCABLE);
            error = cableDevice.OpenDevice(s_this.ServiceHandle);
            if (error != null)
            {
                return new Exception("Cant open UWB Cable Association Driver: " + error.Message);
            }

            // CDRQ: COMPLETE
            error = cableDevice.DoCableAssociationRequestDevice(out Guid cdid, out Guid connectionKey);
            // A failed request closes the driver handle. The dictionary has not been touched yet,
            // so there is nothing to undo.
            if (error != null)
            {
                _ = cableDevice.CloseDevice();
                return new Exception("Cant request device from UWB Cable Association Driver: " + error.Message);
            }

            // From here until the final removal, the removal path can find this device by its
            // interface name and abort the association.
            lock (s_devicesUnderAssociation)
            {
                s_devicesUnderAssociation.Add(dbcc_name, cableDevice);
            }

            // Cleared before clients are asked, so a Set left over from an earlier association
            // cannot satisfy this wait.
            s_cableDeviceNamed.Reset();
            object ret = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_CABLEASSOCIATE_DEVICE, cableDevice.DeviceParemeters);
            // Waits up to CableAssociationTimeoutMsec for a client to return the name through
            // UWBClientManager_ThreadFunctionDone. Without a signal, the value NotifyClients
            // returned is used instead.
            if (s_cableDeviceNamed.WaitOne(UwbDevice.AdvancedSettings.CableAssociationTimeoutMsec))
                ret = s_cableDeviceName;
            // A null or empty name leaves DeviceName at whatever OpenDevice and the request
            // produced.
            string name = (ret == null) ? "" : (string)ret;
            if (name != "")
            {
                cableDevice.DeviceParemeters.DeviceName = name;
            }

            // CDUP: COMPLETE
            error = cableDevice.DoCableAssociationUpdateDevice(cdid, connectionKey);
            // A failed update closes the device and takes its entry back out, so later
            // associations are not blocked by a leftover entry.
            if (error != null)
            {
                _ = cableDevice.CloseDevice();
                lock (s_devicesUnderAssociation)
                {
                    _ = s_devicesUnderAssociation.Remove(dbcc_name);
                }
                return new Exception("Cant update device for UWB Cable Association Driver: " + error.Message);
            }
            _ = cableDevice.CloseDevice();

            // The calling thread sleeps for the same timeout once more, giving an unplug during
            // this window the chance to take the entry. With a timeout of 5000 ms, an association
            // can take up to about 10 s in these two steps alone.
            Thread.Sleep(UwbDevice.AdvancedSettings.CableAssociationTimeoutMsec);

            // Remove returns false only if ProcessDeviceRemoveComplete_Cable already took the
            // entry, which marks the association as failed by unplug.
            lock (s_devicesUnderAssociation)
            {
                if (s_devicesUnderAssociation.Remove(dbcc_name) == false)
                {
                    error = new Exception(UWB_CALLBACK_STRINGS.CableDeviceUnpluggedBeforeAssociationCompleted);
                }
            }

            return error;
        }

        /// <summary>
        /// Runs on its own thread with a copy of the broadcast. Only the controller is handled: by
        /// interface class for interface broadcasts, or by matching the host's notification handle
        /// for handle broadcasts. Closing the host releases it for the pending removal, and
        /// ProcessDeviceQueryRemoveFailed reopens it if the removal is vetoed.
        /// </summary>
        static void ProcessDeviceQueryRemove(IntPtr eventData)
        {
            try
            {
                Win32Methods.DEV_BROADCAST_HDR header = (Win32Methods.DEV_BROADCAST_HDR)Marshal.PtrToStructure(eventData, typeof(Win32Methods.DEV_BROADCAST_HDR));
                switch (header.dbch_devicetype)
                {
                case Win32Methods.DEVICE_TYPES.DBT_DEVTYP_DEVICEINTERFACE:
                    Win32Methods.DEV_BROADCAST_DEVICEINTERFACE dbdiHdr = new Win32Methods.DEV_BROADCAST_DEVICEINTERFACE(eventData);

                    switch (dbdiHdr.dbcc_classguid.ToString())
                    {
                    case "30710ab0-923d-4e43-b1fb-082776bbb9f5":
                        ProcessDeviceQueryRemove_Control(dbdiHdr.dbcc_name);
                        break;
                    }
                    break;
                case Win32Methods.DEVICE_TYPES.DBT_DEVTYP_HANDLE:
                    Win32Methods.DEV_BROADCAST_HANDLE hdb = new Win32Methods.DEV_BROADCAST_HANDLE(eventData);
                    if (hdb.dbch_hdevnotify == UwbDevice.HostDeviceEventNotification)
                    {
                        ProcessDeviceQueryRemove_Control("UwbHostDevice");
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("UWBService", string.Format("Exception catched processing DBT_DEVICEREMOVECOMPLETE: {0}", ex.Message), EventLogEntryType.Error);
                }
                catch { }// suppress event logging errors
            }
        }

        /// <summary>
        /// Closes the host device and clears HostDeviceId only on success. Unlike the removal path,
        /// no client notice is sent. The name parameter is not used.
        /// </summary>
        static Exception ProcessDeviceQueryRemove_Control(string name)
        {
            Exception error = UwbDevice.CloseHostDevice(true);

            if (error != null)
            {
                return error;
            }
            UwbDevice.HostDeviceId = Guid.Empty;

            return null;
        }

        /// <summary>
        /// A vetoed removal of the host device means the controller stays. The arrival path is
        /// rerun on a new thread, reopening what the query-remove closed, and this callback returns
        /// at once.
        /// </summary>
        static void ProcessDeviceQueryRemoveFailed(IntPtr eventData)
        {
            Win32Methods.DEV_BROADCAST_HANDLE hdb = new Win32Methods.DEV_BROADCAST_HANDLE(eventData);
            if (hdb.dbch_hdevnotify == UwbDevice.HostDeviceEventNotification)
            {
                new Thread(() => ProcessDeviceArrival_Control("UwbHostDevice")).Start();
            }
        }

        /// <summary>
        /// Runs on its own thread with a copy of the broadcast, and dispatches device-interface
        /// removals by class GUID: the controller is closed, HWA and NDIS are disabled with a
        /// client notice, and cable devices go through the cable removal path. Exceptions are
        /// logged so the copy is still freed.
        /// </summary>
        static void ProcessDeviceRemoveComplete(IntPtr eventData)
        {
            try
            {
                Win32Methods.DEV_BROADCAST_HDR header = (Win32Methods.DEV_BROADCAST_HDR)Marshal.PtrToStructure(eventData, typeof(Win32Methods.DEV_BROADCAST_HDR));
                switch (header.dbch_devicetype)
                {
                case Win32Methods.DEVICE_TYPES.DBT_DEVTYP_DEVICEINTERFACE:
                    Win32Methods.DEV_BROADCAST_DEVICEINTERFACE dbdiHdr = new Win32Methods.DEV_BROADCAST_DEVICEINTERFACE(eventData);

                    switch (dbdiHdr.dbcc_classguid.ToString())
                    {
                    case "30710ab0-923d-4e43-b1fb-082776bbb9f5":
                        // HOST CONTROLLER REMOVED
                        ProcessDeviceRemoveComplete_Control(dbdiHdr.dbcc_name);
                        break;
                    case "d4528dff-7345-4e23-b828-753879c881b5":
                        // HWA DEVICE REMOVED
                        UwbDevice.WusbDisable();
                        _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_WUSBHWA_REMOVED, dbdiHdr.dbcc_name);
                        break;

                    case "0e188d3e-76d7-464d-b931-0972bd443a56":
                        // NDIS DEVICE RESOURCES MUST FREE
                        UwbDevice.DisableNdis();
                        _ = UwbClientManager.UwbClientManager.NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_NOTIFY_UWBIP_REMOVED, dbdiHdr.dbcc_name);
                        break;

                    case "1bfe65a1-f6a1-484e-aee4-ca0cbdaa500e":
                        ProcessDeviceRemoveComplete_Cable(dbdiHdr.dbcc_name);
                        break;
                    }
                    break;
                // Handle-type removals are parsed but lead to no action.
                case Win32Methods.DEVICE_TYPES.DBT_DEVTYP_HANDLE:
                    _ = new Win32Methods.DEV_BROADCAST_HANDLE(eventData);
                    break;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("UWBService", string.Format("Exception catched processing DBT_DEVICEREMOVECOMPLETE: {0}", ex.Message), EventLogEntryType.Error);
                }
                catch { }// suppress event logging errors
            }
        }

        /// <summary>
        /// The radio-event handler is only hooked in RunServiceAttachAll mode. Without it, this and
        /// the similar notices below are dropped, and clients get nothing for them.
        /// </summary>
        static void ProcessRmInitDoneNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            if (UwbDevice.NotifyRadioEventsHandler != null)
            {
                UwbDevice.NotifyRadioEventsHandler(UWB_RADIO_NOTIFY_EVENT.RmInitDone, hdb.Event_Bytes);
            }
        }

        static void ProcessGetRadioStatusCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessGetRadioStatusCmd(hdb);
        }

        static void ProcessRadioOnNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessRadioOnNotify();
        }

        static void ProcessRadioOffNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessRadioOffNotify();
        }

        static void ProcessDevAddNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            // Device add and remove update UwbDevice's own records before the raw event bytes are
            // forwarded to clients.
            UwbDevice.RECEIVE_RC_EVENT_DEVICE_ADD evt = (UwbDevice.RECEIVE_RC_EVENT_DEVICE_ADD)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_DEVICE_ADD));
            UwbDevice.ProcessDevAddNotify(evt);
            if (UwbDevice.NotifyRadioEventsHandler != null)
            {
                UwbDevice.NotifyRadioEventsHandler(UWB_RADIO_NOTIFY_EVENT.DeviceAdded, hdb.Event_Bytes);
            }
        }

        static void ProcessDevRemoveNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_DEVICE_REMOVE evt = (UwbDevice.RECEIVE_RC_EVENT_DEVICE_REMOVE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_DEVICE_REMOVE));
            UwbDevice.ProcessDevRemoveNotify(evt);
            if (UwbDevice.NotifyRadioEventsHandler != null)
            {
                UwbDevice.NotifyRadioEventsHandler(UWB_RADIO_NOTIFY_EVENT.DeviceRemoved, hdb.Event_Bytes);
            }
        }

        static void ProcessDeviceIdChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_DEVICE_ID_CHANGE evt = (UwbDevice.RECEIVE_RC_EVENT_DEVICE_ID_CHANGE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_DEVICE_ID_CHANGE));
            if (UwbDevice.NotifyRadioEventsHandler != null)
            {
                UwbDevice.NotifyRadioEventsHandler(UWB_RADIO_NOTIFY_EVENT.DeviceIdChanged, hdb.Event_Bytes);
            }
        }

        static void ProcessReceivedInvalidTkidNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            if (UwbDevice.NotifyRadioEventsHandler != null)
            {
                UwbDevice.NotifyRadioEventsHandler(UWB_RADIO_NOTIFY_EVENT.ReceivedInvalidTkid, hdb.Event_Bytes);
            }
        }

        static void ProcessEncriptionFailedNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            if (UwbDevice.NotifyRadioEventsHandler != null)
            {
                UwbDevice.NotifyRadioEventsHandler(UWB_RADIO_NOTIFY_EVENT.EncriptionFailed, hdb.Event_Bytes);
            }
        }

        static void ProcessReplayFailedNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            if (UwbDevice.NotifyRadioEventsHandler != null)
            {
                UwbDevice.NotifyRadioEventsHandler(UWB_RADIO_NOTIFY_EVENT.ReplayFailed, hdb.Event_Bytes);
            }
        }

        static void ProcessDebugMsgEvent(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            if (UwbDevice.NotifyRadioEventsHandler != null)
            {
                UwbDevice.NotifyRadioEventsHandler(UWB_RADIO_NOTIFY_EVENT.DebugMsgEvent, hdb.Event_Bytes);
            }
        }

        static void ProcessDeviceTypeSpecificEvent(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
        }

        /// <summary>
        /// Pattern for command completions: a zero result code stores the raw event bytes as the
        /// command's result and a failure stores an empty array. Then the command's auto-reset
        /// event is set, so the thread waiting on it can tell failure by the empty result.
        /// </summary>
        static void ProcessResetCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_RESET evt = (UwbDevice.RECEIVE_RC_EVENT_RESET)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_RESET));

            UwbDevice.UwbCtrlCmdResults[UwbCtrlCmdsEvents.UWB_CMD_RESET_COMPLETE] = (evt.bResultCode == 0) ? hdb.Event_Bytes : new byte[0];
            UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_RESET_COMPLETE].Set();
        }

        static void ProcessDevAddrCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_DEV_ADDR evt = (UwbDevice.RECEIVE_RC_EVENT_DEV_ADDR)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_DEV_ADDR));
            UwbDevice.UwbCtrlCmdResults[UwbCtrlCmdsEvents.UWB_CMD_SETADDR_COMPLETE] = (evt.bResultCode == 0) ? hdb.Event_Bytes : new byte[0];
            if (evt.bResultCode == 0)
            {
                UwbDevice.ProcessDevAddrCmd(evt);
            }
            UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_SETADDR_COMPLETE].Set();
        }

        /// <summary>
        /// Here and in the other handlers that only signal, the event is set only when the result
        /// code is zero. A failed completion signals nothing, and no result is stored.
        /// </summary>
        static void ProcessChannelChangeCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_CHANNEL_CHANGE evt = (UwbDevice.RECEIVE_RC_EVENT_CHANNEL_CHANGE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_CHANNEL_CHANGE));

            if (evt.bResultCode == 0)
            {
                UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_CHAN_CHANGE_COMPLETE].Set();
            }
        }

        static void ProcessSetTxPowerCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_SET_TX_POWER_COMPLETE evt = (UwbDevice.RECEIVE_RC_EVENT_SET_TX_POWER_COMPLETE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_SET_TX_POWER_COMPLETE));

            if (evt.bResultCode == 0)
            {
                UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_SET_TXPOWER_COMPLETE].Set();
            }
        }

        static void ProcessScanCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_SCANSTATE_CHANGE_COMPLETE evt = (UwbDevice.RECEIVE_RC_EVENT_SCANSTATE_CHANGE_COMPLETE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_SCANSTATE_CHANGE_COMPLETE));
            UwbDevice.UwbCtrlCmdResults[UwbCtrlCmdsEvents.UWB_CMD_SCANSTATE_CHANGE_COMPLETE] = (evt.bResultCode == 0) ? hdb.Event_Bytes : new byte[0];
            UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_SCANSTATE_CHANGE_COMPLETE].Set();
        }

        static void ProcessStartBeaconCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_START_BEACONING_COMPLETE evt = (UwbDevice.RECEIVE_RC_EVENT_START_BEACONING_COMPLETE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_START_BEACONING_COMPLETE));
            UwbDevice.UwbCtrlCmdResults[UwbCtrlCmdsEvents.UWB_CMD_START_BEACON_COMPLETE] = (evt.bResultCode == 0) ? hdb.Event_Bytes : new byte[0];
            UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_START_BEACON_COMPLETE].Set();
        }

        static void ProcessStopBeaconCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_STOP_BEACONING_COMPLETE evt = (UwbDevice.RECEIVE_RC_EVENT_STOP_BEACONING_COMPLETE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_STOP_BEACONING_COMPLETE));
            UwbDevice.UwbCtrlCmdResults[UwbCtrlCmdsEvents.UWB_CMD_STOP_BEACON_COMPLETE] = (evt.bResultCode == 0) ? hdb.Event_Bytes : new byte[0];
            UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_STOP_BEACON_COMPLETE].Set();
        }

        static void ProcessGetIeCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessGetIeCmd(hdb);
        }

        static void ProcessSetIeCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_SET_IE_COMPLETE evt = (UwbDevice.RECEIVE_RC_EVENT_SET_IE_COMPLETE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_SET_IE_COMPLETE));
            UwbDevice.UwbCtrlCmdResults[UwbCtrlCmdsEvents.UWB_CMD_SETBCNIE_COMPLETE] = (evt.bResultCode == 0) ? hdb.Event_Bytes : new byte[0];
            UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_SETBCNIE_COMPLETE].Set();
        }

        static void ProcessDrpNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessDrpNotify(hdb);
        }

        static void ProcessDevAddrConflictNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessDevAddrConflictNotify(hdb);
        }

        static void ProcessDrpAvailChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessDrpAvailChangeNotify(hdb);
        }

        static void ProcessBeaconReceivedNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessBeaconReceivedNotify(hdb);
        }

        static void ProcessBeaconListNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessBeaconListNotify(hdb);
        }

        static void ProcessSetDrpIeCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_SET_DRP_IE_COMPLETE evt = (UwbDevice.RECEIVE_RC_EVENT_SET_DRP_IE_COMPLETE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_SET_DRP_IE_COMPLETE));

            if (evt.bResultCode == 0)
            {
                UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_SET_DRPIE_COMPLETE].Set();
            }
        }

        static void ProcessSetNotificationFilterCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_SET_NOTIFICATION_FILTER_COMPLETE evt = (UwbDevice.RECEIVE_RC_EVENT_SET_NOTIFICATION_FILTER_COMPLETE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_SET_NOTIFICATION_FILTER_COMPLETE));

            if (evt.bResultCode == 0)
            {
                UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_SET_NOTIFICATION_FILTER].Set();
            }
        }

        static void ProcessSleepCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_SLEEP_COMPLETE evt = (UwbDevice.RECEIVE_RC_EVENT_SLEEP_COMPLETE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_SLEEP_COMPLETE));

            if (evt.bResultCode == 0)
            {
                UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_SLEEP_COMPLETE].Set();
            }
        }

        static void ProcessSetBeaconFilterCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.RECEIVE_RC_EVENT_SET_BEACON_FILTER_COMPLETE evt = (UwbDevice.RECEIVE_RC_EVENT_SET_BEACON_FILTER_COMPLETE)Marshal.PtrToStructure(hdb.dbch_data, typeof(UwbDevice.RECEIVE_RC_EVENT_SET_BEACON_FILTER_COMPLETE));

            if (evt.bResultCode == 0)
            {
                UwbDevice.UwbCtrlAutoResetEvents[UwbCtrlCmdsEvents.UWB_CMD_SET_BEACON_FILTER].Set();
            }
        }

        static void ProcessReadStatisticsCmd(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessReadStatisticsCmd(hdb);
        }

        /// <summary>
        /// Thread-pool entry point for vendor events. It unpacks the state array built in
        /// ProcessCustomEvent, which must hold the event type, the vendor code and the broadcast,
        /// in that order.
        /// </summary>
        static void ProcessVendorCmd(object[] parms)
        {
            ProcessVendorCmd((UwbCmdEvtType)parms[0], (UwbInterface.VendorCtrlCmdsEvents)parms[1], (Win32Methods.DEV_BROADCAST_HANDLE)parms[2]);
        }

        static void ProcessVendorCmd(UwbCmdEvtType evType, UwbInterface.VendorCtrlCmdsEvents vndrCmd, Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessVendorCommand(evType, vndrCmd, hdb);
        }

        static void ProcessAsProbeIeReceiveNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessAsProbeIeReceiveNotify(hdb);
        }

        static void ProcessBeaconSizeChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessBeaconSizeChangeNotify(hdb);
        }

        static void ProcessBpoieChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessBpoieChangeNotify(hdb);
        }

        static void ProcessBpSlotChangeNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessBpSlotChangeNotify(hdb);
        }

        static void ProcessBpSwitchIeReceivedNotify(Win32Methods.DEV_BROADCAST_HANDLE hdb)
        {
            UwbDevice.ProcessBpSwitchIeReceivedNotify(hdb);
        }

        #endregion // Methods

        /// <summary>
        /// Brings the service up in a fixed order: event log entry, instance pointer, registry
        /// settings, console handler, remoting channels, control handler, and four device
        /// notifications. It then hooks client notices, starts the USB watchers, sets the host id,
        /// and opens the host. WUSB and NDIS are enabled and the companion app is started only when
        /// the open reports success or a busy channel.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Only when the OS major version is below 6, an existing event source registration
                // is deleted before the entry is written. Failures here are swallowed so logging
                // never stops the service from starting.
                if (Environment.OSVersion.Version.Major < 6 && EventLog.SourceExists("UWBService"))
                    EventLog.DeleteEventSource("UWBService");

                EventLog.WriteEntry("UWBService", "OnStart() Called");
            }
            catch//suppress event logging errors
            {
            }

            // Must come before anything that reads s_this, including ReportServiceStatus and the
            // host open below.
            s_this = this;

            Exception error = null;

            // Loads AdvancedSettings from the registry. The run mode, timeouts and application
            // name used later in this method and in StopService come from it.
            UwbDevice.GetDeviceSettingsFromRegistry(false);

            // Kept in the static field so the delegate outlives this method while it is registered
            // with SetConsoleCtrlHandler.
            s_controlHandler += new Win32Methods.HandlerDelegate(ControlHandler);
            _ = Win32Methods.SetConsoleCtrlHandler(s_controlHandler, true);
            // A remoting failure is thrown, so OnStart fails before any device notification is
            // registered.
            error = InitIPC();
            if (error != null)
            {
                throw error;
            }

            // Installs EventHandlerEx for this service name. A zero handle is turned into a
            // Win32Exception built from the last Win32 error.
            IntPtr shandle = Win32Methods.RegisterServiceCtrlHandlerEx(ServiceName, s_eventHandler, IntPtr.Zero);
            if (shandle == IntPtr.Zero)
            {
                error = new Win32Exception(Marshal.GetLastWin32Error());
                throw error;
            }

            //register notification for Control Interface
            IntPtr notificationInterfaceUwbCtrl;
            // Each of the four interface classes is registered in turn. The first failure throws,
            // which leaves the handles registered before it stored, so StopService can still
            // unregister them.
            notificationInterfaceUwbCtrl = Win32Methods.RegisterDeviceInterface(true, ServiceHandle, UwbDevice.GUID_DEVINTERFACE_UWBCTRL, false);
            if (notificationInterfaceUwbCtrl == IntPtr.Zero)
            {
                error = new Win32Exception(Marshal.GetLastWin32Error());
                throw error;
            }
            s_hUWBCtrlInterfaceNotification = notificationInterfaceUwbCtrl;

            //register notification for HWA Interface
            IntPtr notificationInterfaceUwbHwa;
            notificationInterfaceUwbHwa = Win32Methods.RegisterDeviceInterface(true, ServiceHandle, UwbDevice.GUID_DEVINTERFACE_UWBHWA, false);
            if (notificationInterfaceUwbHwa == IntPtr.Zero)
            {
                error = new Win32Exception(Marshal.GetLastWin32Error());
                throw error;
            }
            s_hUWBHwaInterfaceNotification = notificationInterfaceUwbHwa;

            //register notification for NDIS Interface
            IntPtr notificationInterfaceUwbIp;
            notificationInterfaceUwbIp = Win32Methods.RegisterDeviceInterface(true, ServiceHandle, UwbDevice.GUID_DEVINTERFACE_UWBIP, false);
            if (notificationInterfaceUwbIp == IntPtr.Zero)
            {
                error = new Win32Exception(Marshal.GetLastWin32Error());
                throw error;
            }
            s_hUWBNdisInterfaceNotification = notificationInterfaceUwbIp;

            //register notification for Cable Interface
            IntPtr notificationInterfaceUwbCable;
            notificationInterfaceUwbCable = Win32Methods.RegisterDeviceInterface(true, ServiceHandle, UwbDevice.GUID_DEVINTERFACE_UWBCABLE, false);
            if (notificationInterfaceUwbCable == IntPtr.Zero)
            {
                error = new Win32Exception(Marshal.GetLastWin32Error());
                throw error;
            }
            s_hCableInterfaceNotification = notificationInterfaceUwbCable;

            // From here on UwbDevice notices reach remote clients. StopService removes this same
            // handler.
            UwbDevice.NotifyClientsHandler += new NotifyClientsHandler(UwbClientManager.UwbClientManager.NotifyClients);

            // The watchers are the fallback for arrivals and removals that are not picked up by
            // the interface notifications. They are started before the host open, so they are
            // already running when it happens.
            s_usbArrivalWatcher = new UsbArrivalWatcher(s_usbArrivalWatcher_EventArrived);
            s_usbArrivalWatcher.Start();
            s_usbRemovalWatcher = new UsbRemovalWatcher(s_usbRemovalWatcher_EventArrived);
            s_usbRemovalWatcher.Start();

            UwbDevice.HostDeviceId = UwbDevice.GUID_DEVINTERFACE_UWBCTRL;

            // Radio events are forwarded to clients only in RunServiceAttachAll mode. StopService
            // checks the same flag before unhooking them.
            if (UwbDevice.AdvancedSettings.UwbServiceRunMode.HasFlag(UwbServiceRunModes.RunServiceAttachAll))
            {
                UwbDevice.NotifyRadioEventsHandler += new NotifyRadioEventsHandler(UwbClientManager.UwbClientManager.NotifyClientsRadio);
            }

            error = UwbDevice.OpenAndInitHostDevice(ServiceHandle);
            // A failure, including "No more data is available", leaves the service started with no
            // host open, and later controller arrivals can still open it. A busy channel counts as
            // success and carries on.
            if (ProcessOpenAndInitHostDeviceResult(error) == false)
            {
                return;
            }

            error = UwbDevice.WusbEnable();
            error = UwbDevice.EnableNdis();

            // The companion app is launched on a separate thread with the settings object, so
            // OnStart does not wait for it.
            ParameterizedThreadStart t = new ParameterizedThreadStart(RunApp);
            new Thread(t).Start(UwbDevice.AdvancedSettings);
        }

        /// <summary>
        /// Runs on a WMI thread for each USB arrival. If the controller status reads 1, it is
        /// cleared, and the arrival path runs only when the host is neither HMC nor initialized. If
        /// the cable status reads 1, it is cleared and an association starts only when none is
        /// running. The interface-notification paths reset these statuses as well.
        /// </summary>
        private void s_usbArrivalWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (UwbDevice.GetDeviceStatus("CTRL") == 1)
            {
                UwbDevice.ResetDeviceStatus("CTRL");
                if (!UwbDevice.HostDeviceHMC && !UwbDevice.HostDeviceInitialized)
                {
                    ProcessDeviceArrival_Control("FAKE");
                }
            }

            if (UwbDevice.GetDeviceStatus("CBAF") == 1)
            {
                UwbDevice.ResetDeviceStatus("CBAF");
                if (s_devicesUnderAssociation.Count == 0)
                {
                    ProcessDeviceArrival_Cable("FAKE");
                }
            }
        }

        /// <summary>
        /// Removal counterpart of the arrival watcher. A controller status of 2 closes the host
        /// unless it is HMC, and a cable status of 2 runs the cable removal path. Each status is
        /// cleared before acting.
        /// </summary>
        private void s_usbRemovalWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (UwbDevice.GetDeviceStatus("CTRL") == 2)
            {
                UwbDevice.ResetDeviceStatus("CTRL");
                if (!UwbDevice.HostDeviceHMC)
                {
                    ProcessDeviceRemoveComplete_Control("FAKE");
                }
            }

            if (UwbDevice.GetDeviceStatus("CBAF") == 2)
            {
                UwbDevice.ResetDeviceStatus("CBAF");
                ProcessDeviceRemoveComplete_Cable("FAKE");
            }
        }

        /// <summary>
        /// Thread entry point. parms must be the AdvancedSettings object passed in OnStart, which
        /// supplies the application name and arguments.
        /// </summary>
        static void RunApp(object parms)
        {
            UwbInterface.AdvancedSettings advancedSettings = (UwbInterface.AdvancedSettings)parms;
            AppLauncher.RunApp(advancedSettings.UwbApplicationName, advancedSettings.UwbApplicationArgs);
        }

        void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
        }

        /// <summary>
        /// Used when stops come through ServiceBase. The STOP control in EventHandlerEx runs the
        /// same StopService through ProcessStop.
        /// </summary>
        protected override void OnStop()
        {
            // Asks the service control manager for 10 more seconds before it treats the stop as
            // hung. StopService can itself wait up to WaitForHostInitializedMsec.
            RequestAdditionalTime(10000);
            _ = StopService();
            base.OnStop();
        }

        /// <summary>
        /// The state PowerEvent returns is discarded here. Because PowerEvent always sets NO_ERROR,
        /// the base class's answer is always returned.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Win32Methods.WIN32_ERROR callbackResult;
            _ = PowerEvent(powerStatus, out callbackResult);
            if (callbackResult != Win32Methods.WIN32_ERROR.NO_ERROR)
            {
                return false;
            }

            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Pause and Continue are empty, so pausing and resuming only run the base class behaviour.
        /// </summary>
        protected override void OnPause()
        {
            Pause();
            base.OnPause();
        }

        protected override void OnContinue()
        {
            Continue();
            base.OnContinue();
        }

        /// <summary>
        /// Disables the radio as SessionChange does and then lets the base class finish handling
        /// the change.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            SessionChange(changeDescription);
            base.OnSessionChange(changeDescription);
        }

        protected override void OnShutdown()
        {
            Shutdown();
            base.OnShutdown();
        }

        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
        }
    }
}
