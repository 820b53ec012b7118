/*
 * Exposes the UWB host device to outside clients through three interfaces: general middleware
 * calls, compliance-test radio commands, and radio event subscriptions. Most device calls go to
 * the static UwbDevice and UwbNdis layers, which return an Exception on failure or null on
 * success. That result is stored in one static error slot, and the method returns whether it is
 * null. Clients are kept in a static list keyed by GUID, each with two event bit masks. Broadcasts
 * run on a new thread per notification, deliver only to clients whose mask overlaps the event, and
 * then raise a completion event with the last non-null callback result.
 */
namespace UwbClientManager {
    using System;
    using System.Threading;
    using System.Collections.Generic;
    using UwbInterface;
    using UwbControl;
    using UwbComplianceInterface;

    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in other application domains or processes use
    /// an instance through a proxy. All state here is static, so every instance shares one client
    /// list, one error slot and both completion events.
    /// </summary>
    public class UwbClientManager : MarshalByRefObject, UwbInterface.IUWBClientMW, IUwbRadioCommands, IUwbRadioEvents {
        public UwbClientManager() {}

        /// <summary>
        /// The registry of registered clients. Every read or write of it, and every full broadcast,
        /// takes a lock on this list object, so registration changes and notification delivery
        /// never overlap.
        /// </summary>
        private static List<UwbClient> s_clients = new List<UwbClient>();
        /// <summary>
        /// The last failure from any caller on any instance, or null after a successful call.
        /// Methods that only copy a property or return the device layer's bool leave it untouched,
        /// so it can still hold an older error.
        /// </summary>
        private static Exception s_error = null;
        /// <summary>
        /// Raised once after each client broadcast, while the broadcast still holds the client-list
        /// lock. It receives the event and the last non-null value returned by a client callback,
        /// or null if none returned one.
        /// </summary>
        public static event ThreadFunctionDoneHandler ThreadFunctionDone;
        public static event RadioThreadFunctionDoneHandler RadioThreadFunctionDone;

        /// <summary>
        /// Read-only view of the shared error slot for in-process code. Remote callers get the
        /// message text through GetLastErrorMessage instead.
        /// </summary>
        public static Exception Error
        {
            get
            {
                return s_error;
            }
        }

        /// <summary>
        /// Starts a new thread for each notification and returns null at once, so the caller never
        /// sees client replies; those reach ThreadFunctionDone only. Because delivery is
        /// asynchronous, code that already holds the client-list lock can call this safely: the new
        /// thread just waits for the lock.
        /// </summary>
        public static object NotifyClients(UWB_CLIENT_NOTIFY_EVENT eventMask, object obj)
        {
            Thread t = new Thread((parms) =>
            {
                NotifyClientsThreadFunction((object[])parms);
            });
            // The array order, event first and payload second, must match the indexes the thread
            // function reads.
            t.Start(new object[] { eventMask, obj });
            return null;
        }

        /// <summary>
        /// Holds the client-list lock for the whole broadcast, including every client callback and
        /// the completion event. A slow client therefore delays registration changes and later
        /// broadcasts. Example: a client mask of 0x5 with event 0x4 gives 0x4, which is non-zero,
        /// so the client is called; the same mask with event 0x2 gives 0, so it is skipped.
        /// </summary>
        private static void NotifyClientsThreadFunction(object[] args)
        {
            lock (s_clients)
            {
                UWB_CLIENT_NOTIFY_EVENT eventMask = (UWB_CLIENT_NOTIFY_EVENT)args[0];
                // If several clients return non-null values, the one latest in list order wins,
                // because each non-null reply overwrites this.
                object objRet = null;
                object obj = args[1];
                foreach (UwbClient c in s_clients)
                {
                    // Clients whose sink reference is null are skipped even when their mask
                    // matches.
                    if (((c.SubscribedEventsMask & (ulong)eventMask) != 0) && (c.IUwbClientSink != null))
                    {
                        // Exceptions from one client are swallowed so the remaining clients still
                        // receive the event.
                        try
                        {
                            object ret = c.IUwbClientSink.OnEventCallBack(eventMask, obj);
                            if (ret != null)
                            {
                                objRet = ret;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // An exception from a completion handler is also swallowed, so the lock is always
                // released normally.
                if (ThreadFunctionDone != null)
                {
                    try
                    {
                        ThreadFunctionDone(eventMask, objRet);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Fails if the object does not implement IUwbClientSink, or if a client with the same
        /// ClientId is already in the list. In the duplicate case, existing subscribers are also
        /// sent a NODE_MODIFIED notice. On success the client is added and a "registered" notice is
        /// broadcast.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_RegisterClient(object client)
        {
            IUwbClientSink clientSink = client as IUwbClientSink;
            if (clientSink == null)
            {
                // This path sets the error without taking the lock, because the client list is not
                // touched yet.
                s_error = new Exception("Failed to register UWB client: does not support interface IUwbClientSink");
                return false;
            }
            lock (s_clients)
            {
                s_error = null;
                // The GUID is read from the sink, and the same value is matched against existing
                // entries, so the registry holds at most one entry per ClientId.
                Guid clientId = clientSink.ClientId;
                UwbClient uwbClient = s_clients.Find(delegate(UwbClient x)
                {
                    return x.ClientId.CompareTo(clientId) == 0;
                });
                if (uwbClient != null)
                {
                    // The notice is queued while the lock is still held. Its thread waits until
                    // this method leaves the lock, then delivers to subscribers.
                    NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_NODE_MODIFIED, string.Format("Client {0} exists", uwbClient.ClientId.ToString()));
                    s_error = new Exception("Failed to register UWB client: client exists");
                    return false;
                }
                s_clients.Add(new UwbClient(client));
            }
            // Sent after leaving the lock. Subscribers receive it only after the thread function
            // gets the lock, and only if their mask includes NODE_MODIFIED; the new client's mask
            // is whatever UwbClient set at creation.
            NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_NODE_MODIFIED, string.Format("Client {0} registered", clientSink.ClientId.ToString()));
            return true;
        }

        /// <summary>
        /// Removes the client with the given GUID. Returns the list's own Remove result, and
        /// broadcasts NODE_OFFLINE only when that removal succeeded. An unknown GUID falls through
        /// to the error set after the lock.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_UnRegisterClient(Guid clientId)
        {
            lock (s_clients)
            {
                s_error = null;
                UwbClient uwbClient = s_clients.Find(delegate(UwbClient x)
                {
                    return x.ClientId.CompareTo(clientId) == 0;
                });
                if (uwbClient != null)
                {
                    bool ret = s_clients.Remove(uwbClient);
                    if (ret == true)
                    {
                        // The message is built from the removed entry's sink. The client just
                        // removed is no longer in the list, so it does not receive this notice.
                        string msg = string.Format("Client {0} unregistered", uwbClient.IUwbClientSink.ClientId.ToString());
                        NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_NODE_OFFLINE, msg);
                    }
                    return ret;
                }
            }
            s_error = new Exception("Failed to unregister UWB client: client not found");
            return false;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetHostState(out UWB_HOST_STATE hostState)
        {
            // Derives the state in two steps. A zero device handle means NOT_READY. Otherwise
            // INITIALIZED if the device reports it is initialized, and READY if not. The method
            // always returns true and leaves the error slot as it was.
            hostState = UwbDevice.HostDeviceHandle == IntPtr.Zero ? UWB_HOST_STATE.UWB_HOST_STATE_NOT_READY : UwbDevice.HostDeviceInitialized ? UWB_HOST_STATE.UWB_HOST_STATE_INITIALIZED : UWB_HOST_STATE.UWB_HOST_STATE_READY;
            return true;
        }

        /// <summary>
        /// UNION adds bits to the main mask, so 0x3 with 0x4 becomes 0x7. REPLACE overwrites it, so
        /// 0x3 becomes 0x4. Any other mode value leaves the mask unchanged but still returns true.
        /// The radio mask is separate and is not affected.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_SubscribeEvents(Guid clientId, ulong eventsMask, EventSubscriptionMode mode)
        {
            lock (s_clients)
            {
                s_error = null;
                UwbClient uwbClient = s_clients.Find(delegate(UwbClient x)
                {
                    return x.ClientId.CompareTo(clientId) == 0;
                });
                if (uwbClient != null)
                {
                    switch (mode)
                    {
                        case EventSubscriptionMode.UWB_ESM_UNION:
                            uwbClient.SubscribedEventsMask |= eventsMask;
                            break;

                        case EventSubscriptionMode.UWB_ESM_REPLACE:
                            uwbClient.SubscribedEventsMask = eventsMask;
                            break;
                    }
                    return true;
                }
            }
            s_error = new Exception("Failed to subscribe UWB client for events: client not found");
            return false;
        }

        /// <summary>
        /// Clears only the given bits: a mask of 0x7 with eventsMask 0x5 becomes 0x7 &amp; ~0x5 =
        /// 0x2. Bits not subscribed stay cleared.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_UnsubscribeEvents(Guid clientId, ulong eventsMask)
        {
            lock (s_clients)
            {
                s_error = null;
                UwbClient uwbClient = s_clients.Find(delegate(UwbClient x)
                {
                    return x.ClientId.CompareTo(clientId) == 0;
                });
                if (uwbClient != null)
                {
                    uwbClient.SubscribedEventsMask &= ~eventsMask;
                    return true;
                }
            }
            s_error = new Exception("Failed to unsubscribe UWB client for events: client not found");
            return false;
        }

        /// <summary>
        /// Sets the main mask to zero but keeps the client registered, so it can subscribe again
        /// without registering a second time.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_UnsubscribeAllEvents(Guid clientId)
        {
            lock (s_clients)
            {
                s_error = null;
                UwbClient uwbClient = s_clients.Find(delegate(UwbClient x)
                {
                    return x.ClientId.CompareTo(clientId) == 0;
                });
                if (uwbClient != null)
                {
                    uwbClient.SubscribedEventsMask = 0;
                    return true;
                }
            }
            s_error = new Exception("Failed to unsubscribe UWB client for events: client not found");
            return false;
        }

        /// <summary>
        /// Like the other pass-through calls, the device layer's returned Exception, or null,
        /// becomes the shared error, and success is reported as that error being null.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_SetChannel(int channel)
        {
            s_error = UwbDevice.UWBSetChannel(channel);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetChannel(out int channel, bool fromRegistry)
        {
            // fromRegistry is passed through unchanged; UwbDevice decides where the channel value
            // comes from.
            s_error = UwbDevice.UWBGetChannel(out channel, fromRegistry);
            return s_error == null;
        }

        /// <summary>
        /// When the device layer fails with a message starting with "UWB channel is busy", the
        /// channel number is read from the text after that phrase plus two more characters. For
        /// "UWB channel is busy: 9", that leaves "9", so channel becomes 9. Clients subscribed to
        /// CHANNEL_IS_BUSY then get the number as the payload. The method still returns false in
        /// that case.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_SetRadioStatus(UWB_RADIO_STATE radioStatus)
        {
            s_error = UwbDevice.UWBSetRadioStatus(radioStatus, true);
            if ((s_error != null) && (s_error.Message.StartsWith("UWB channel is busy")))
            {
                int channel = -1;
                // Since StartsWith already matched, IndexOf returns 0 here, so the parse always
                // starts just past the prefix.
                int i = s_error.Message.IndexOf("UWB channel is busy");
                if (i != -1)
                {
                    channel = int.Parse(s_error.Message.Substring(i + "UWB channel is busy".Length + 2));
                }
                NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_CHANNEL_IS_BUSY, channel);
            }
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetRadioStatus(out UWB_RADIO_STATE radioStatus)
        {
            s_error = UwbDevice.UWBGetRadioStatus(out radioStatus);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_SetTxPower(int power)
        {
            s_error = UwbDevice.UWBSetTxPower(power);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetTxPower(out int power)
        {
            s_error = UwbDevice.UWBGetTxPower(out power);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_SetDeviceName(Guid deviceCDID, string deviceName)
        {
            s_error = UwbDevice.UWBSetDeviceName(deviceCDID, deviceName);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetDeviceName(Guid deviceCDID, out string deviceName)
        {
            s_error = UwbDevice.UWBGetDeviceName(deviceCDID, out deviceName);
            return s_error == null;
        }

        /// <summary>
        /// These settings and parameter accessors copy UwbDevice properties directly and always
        /// return true. They do not touch the error slot, so GetLastErrorMessage may still report
        /// an earlier failure.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_GetAdvancedSettings(out AdvancedSettings advancedSettings)
        {
            advancedSettings = UwbDevice.AdvancedSettings;
            return true;
        }

        bool UwbInterface.IUWBClientMW.UWB_SetAdvancedSettings(AdvancedSettings advancedSettings)
        {
            UwbDevice.AdvancedSettings = advancedSettings;
            return true;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetLocalDeviceParameters(out LocalDeviceParameters localDeviceParameters)
        {
            localDeviceParameters = UwbDevice.LocalDeviceParameters;
            return true;
        }

        bool UwbInterface.IUWBClientMW.UWB_SetLocalDeviceParameters(LocalDeviceParameters localDeviceParameters)
        {
            UwbDevice.LocalDeviceParameters = localDeviceParameters;
            return true;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetLocalProperties(out LocalProperties localProperties)
        {
            localProperties = UwbDevice.LocalProperties;
            return true;
        }

        bool UwbInterface.IUWBClientMW.UWB_SetLocalProperties(LocalProperties localProperties)
        {
            UwbDevice.LocalProperties = localProperties;
            return true;
        }

        /// <summary>
        /// Returns the device layer's bool directly, without updating the error slot, so a false
        /// result here is not explained by GetLastErrorMessage.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_GetConnectionInfo(byte[] macAddr, ushort mboaAddr, out WiMediaConnectionInfo ci)
        {
            return UwbDevice.UWBGetConnectionInfo(macAddr, mboaAddr, out ci);
        }

        bool UwbInterface.IUWBClientMW.UWB_GetTransportMode(out Transports transport)
        {
            transport = UwbDevice.Transports;
            return true;
        }

        /// <summary>
        /// Fails only when the device layer's list is null; an empty list still counts as success.
        /// The error slot is not changed.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_GetDeviceList(out List<WUSB_DEVICE_PARAMETERS> deviceList)
        {
            deviceList = UwbDevice.DeviceList;
            return (deviceList != null);
        }

        bool UwbInterface.IUWBClientMW.UWB_AssociateDevice(Guid deviceCDID, Guid deviceCK, string deviceName)
        {
            s_error = UwbDevice.UWBAssociateDevice(deviceCDID, deviceCK, deviceName);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_DisassociateDevice(Guid deviceCDID)
        {
            s_error = UwbDevice.UWBDisassociateDevice(deviceCDID);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_DisconnectDevice(Guid deviceCDID)
        {
            s_error = UwbDevice.UWBDisconnectDevice(deviceCDID);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetVersion(UWB_CLIENT client, out UwbVersion version)
        {
            s_error = UwbDevice.UWBGetVersion(client, out version);
            return s_error == null;
        }

        /// <summary>
        /// Order of precedence: the stored error's message first; if there is none and the device
        /// handle is zero, a fixed "no device" text; otherwise an empty string.
        /// </summary>
        string UwbInterface.IUWBClientMW.GetLastErrorMessage()
        {
            if (s_error != null)
            {
                return s_error.Message;
            }
            else if (UwbDevice.HostDeviceHandle == IntPtr.Zero)
            {
                return "No UWB device present";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Asks subscribed clients to show a UI page by broadcasting the page number as the SHOW_UI
        /// payload. It returns before any client has handled it, and reports no result.
        /// </summary>
        void UwbInterface.IUWBClientMW.ShowUi(int page)
        {
            NotifyClients(UWB_CLIENT_NOTIFY_EVENT.UWB_CLIENT_NOTIFY_SHOW_UI, page);
        }

        /// <summary>
        /// WiNet devices come from the UwbNdis layer, not UwbDevice. As with the other device list,
        /// only a null list counts as failure.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_GetDeviceListWiNet(out List<WINET_DEVICE_PARAMETERS> deviceList)
        {
            deviceList = UwbNdis.WinetDevList;
            return (deviceList != null);
        }

        bool UwbInterface.IUWBClientMW.UWB_ConnectDeviceWiNet(byte[] macAddr)
        {
            s_error = UwbNdis.UWBConnectDeviceWiNet(macAddr);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_DisconnectDeviceWiNet(byte[] macAddr)
        {
            // The three flags are fixed here; their meaning lives in UwbNdis. Disconnect-all below
            // passes the same combination.
            s_error = UwbNdis.UWBDisconnectDeviceWiNet(macAddr, false, true, false);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_DisconnectAllWiNet()
        {
            s_error = UwbNdis.UWBDisconnectAllWiNet(false, true, false);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_SetDeviceFavoriteWiNet(byte[] macAddr, bool favorite)
        {
            s_error = UwbNdis.UWBSetDeviceFavoriteWiNet(macAddr, favorite);
            return s_error == null;
        }

        /// <summary>
        /// The true argument is passed on unchanged to UwbDevice.MakeDrpReservation.
        /// </summary>
        bool UwbInterface.IUWBClientMW.UWB_MakeDrpReservation(DRP_ALLOCATION[] drpAllocs)
        {
            s_error = UwbDevice.MakeDrpReservation(drpAllocs, true);
            return s_error == null;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetSupportedChannels(out uint[] channels)
        {
            // Returns whatever array the device layer holds, possibly null, and still reports
            // true.
            channels = UwbDevice.SupportedChannels;
            return true;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetPowerStatus(out POWER_STATUS powerStatus)
        {
            powerStatus = UwbDevice.GetPowerStatus();
            return true;
        }

        bool UwbInterface.IUWBClientMW.UWB_GetComputerStatus(out COMPUTER_STATUS computerStatus)
        {
            computerStatus = UwbDevice.ComputerStatus;
            return true;
        }

        /*******************************************************************************************/
        // UWB compliance interface
        /*******************************************************************************************/

        bool IUwbRadioCommands.IOCTL_SetChannel(uint channel)
        {
            // Every compliance command first checks that all bits of
            // RunServiceInComplianceTestMode are set in the configured run mode. If not, it
            // records the error and returns false without calling the device.
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            // Only runs in compliance mode; it goes through the IOCTL wrapper rather than
            // UWBSetChannel, which the middleware channel call uses.
            s_error = UwbDevice.ioctlSetChannel(channel);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_GetHostDeviceMacAddress(out byte[] macAddressArray)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                // Out parameters must be assigned before any return, so gated failures return null
                // or zero for them.
                macAddressArray = null;
                return false;
            }
            s_error = UwbDevice.ioctlGetDeviceAddress(6, out macAddressArray);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_DeviceAddressManagement(byte setBit, byte addressType, ref byte[] address)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            // The address is passed by reference, so the device layer may read it or replace it
            // depending on setBit and addressType.
            s_error = UwbDevice.ioctlDeviceAddressManagement(setBit, addressType, ref address);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_ResetHostDevice()
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            s_error = UwbDevice.ioctlResetDevice();
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_Scan(uint channelNumber, UWB_MW_SCAN_TYPE scanType)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            s_error = UwbDevice.ioctlScanCmd(channelNumber, scanType);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_SetBeaconFilter(byte[] bBeaconSlots, bool bEnableState)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            s_error = UwbDevice.ioctlSetBeaconFilter(bBeaconSlots, bEnableState);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_GetIes(out List<BEACON_IE> ies)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                ies = null;
                return false;
            }
            s_error = UwbDevice.GetIes(out ies);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_SetIes(List<BEACON_IE> ies)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            // Converts each element into the device layer's element type. Each buffer is bLength +
            // 2 bytes: the ID and length header, followed by the payload copied from offset 2. For
            // bLength 4, that is a 6-byte buffer with data at offsets 2 to 5. A null list throws
            // when the loop starts.
            List<UwbDevice.MBOA_BEACON_IE> mboaIes = new List<UwbDevice.MBOA_BEACON_IE>();
            foreach (BEACON_IE ie in ies)
            {
                UwbDevice.MBOA_BEACON_IE mboaIE = new UwbDevice.MBOA_BEACON_IE(ie.bLength + 2);
                mboaIE.bElementID = ie.bElementID;
                mboaIE.bLength = ie.bLength;
                mboaIE.SetBytes(2, ie.bLength, ie.vData);
                mboaIes.Add(mboaIE);
            }
            s_error = UwbDevice.ioctlSetIes(mboaIes);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_SetDrpIes(List<BEACON_IE> ies)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            // Same conversion as for ordinary elements, but into an array sized to the list count
            // and then sent to the DRP element call. The order of the elements in the list is
            // kept.
            UwbDevice.DRP_IE[] drpIes = new UwbDevice.DRP_IE[ies.Count];
            for (int i = 0; i < ies.Count; i++)
            {
                BEACON_IE ie = ies[i];
                UwbDevice.DRP_IE drpIE = new UwbDevice.DRP_IE(ie.bLength + 2);
                drpIE.bElementID = ie.bElementID;
                drpIE.bLength = ie.bLength;
                drpIE.SetBytes(2, ie.bLength, ie.vData);
                drpIes[i] = drpIE;
            }
            s_error = UwbDevice.ioctlSetDrpIes(drpIes, true);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_SetNotificationFilter(ushort wNotification, bool bEnableState)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            // The boolean picks the filter mode: true adds the notification to the filter and
            // false removes it.
            s_error = UwbDevice.SetNotificationFilter(wNotification, bEnableState ? NotificationFilteringMode.AddToFilter : NotificationFilteringMode.RemoveFromFilter, true);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_SetTxPower(int powerLevel)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            // Uses the same device call as the middleware TxPower setter; the only difference is
            // the compliance-mode gate.
            s_error = UwbDevice.UWBSetTxPower(powerLevel);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_GetTxPower(out int powerLevel)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                powerLevel = 0;
                return false;
            }
            s_error = UwbDevice.UWBGetTxPower(out powerLevel);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_Sleep(byte duration)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            s_error = UwbDevice.ioctlSleep(duration);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_StartBeaconing(int channel, ushort wBPST)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            // Channel and wBPST are passed through unchanged; any range check belongs to
            // UwbDevice.
            s_error = UwbDevice.ioctlStartBeaconing(channel, wBPST);
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_StopBeaconing()
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            s_error = UwbDevice.ioctlStopBeaconing();
            return s_error == null;
        }

        bool IUwbRadioCommands.IOCTL_VendorCommand(UwbCmdEvtType vndrType, VendorCtrlCmdsEvents vndrCmd, byte[] data)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioCommands interface are not enabled");
                return false;
            }
            // Vendor type, command and raw data go to the device layer unchanged; this layer adds
            // only the compliance gate.
            s_error = UwbDevice.ioctlVendorCommand(vndrType, vndrCmd, data);
            return s_error == null;
        }

        /*******************************************************************************************/
        // UWB Radio Events interface
        /*******************************************************************************************/

        bool IUwbRadioEvents.SubscribeEvents(Guid clientId, ulong eventsMask, EventSubscriptionMode mode)
        {
            // Radio subscriptions use the separate SubscribedEventsMaskRadio, with the same UNION
            // and REPLACE rules as the main mask. The compliance gate runs before the error is
            // cleared, so a gated call leaves its own "not enabled" error.
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioEvents interface are not enabled");
                return false;
            }
            s_error = null;
            lock (s_clients)
            {
                UwbClient uwbClient = s_clients.Find(delegate(UwbClient x)
                {
                    return x.ClientId.CompareTo(clientId) == 0;
                });
                if (uwbClient != null)
                {
                    switch (mode)
                    {
                        case EventSubscriptionMode.UWB_ESM_UNION:
                            uwbClient.SubscribedEventsMaskRadio |= eventsMask;
                            break;

                        case EventSubscriptionMode.UWB_ESM_REPLACE:
                            uwbClient.SubscribedEventsMaskRadio = eventsMask;
                            break;
                    }
                    return true;
                }
            }
            s_error = new Exception("Failed to subscribe UWB client for radio events: client not found");
            return false;
        }

        /// <summary>
        /// Clears only the given radio bits, for example 0x7 with 0x5 leaves 0x2. The client's main
        /// mask is untouched.
        /// </summary>
        bool IUwbRadioEvents.UnsubscribeEvents(Guid clientId, ulong eventsMask)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioEvents interface are not enabled");
                return false;
            }
            s_error = null;
            lock (s_clients)
            {
                UwbClient uwbClient = s_clients.Find(delegate(UwbClient x)
                {
                    return x.ClientId.CompareTo(clientId) == 0;
                });
                if (uwbClient != null)
                {
                    uwbClient.SubscribedEventsMaskRadio &= ~eventsMask;
                    return true;
                }
            }
            s_error = new Exception("Failed to unsubscribe UWB client for radio events: client not found");
            return false;
        }

        /// <summary>
        /// Sets the radio mask to zero. The client stays registered and keeps its main
        /// subscriptions.
        /// </summary>
        bool IUwbRadioEvents.UnsubscribeAllEvents(Guid clientId)
        {
            if ((UwbDevice.AdvancedSettings.UwbServiceRunMode & UwbServiceRunModes.RunServiceInComplianceTestMode) !=
                UwbServiceRunModes.RunServiceInComplianceTestMode)
            {
                s_error = new Exception("Methods of IUwbRadioEvents interface are not enabled");
                return false;
            }
            s_error = null;
            lock (s_clients)
            {
                UwbClient uwbClient = s_clients.Find(delegate(UwbClient x)
                {
                    return x.ClientId.CompareTo(clientId) == 0;
                });
                if (uwbClient != null)
                {
                    uwbClient.SubscribedEventsMaskRadio = 0;
                    return true;
                }
            }
            s_error = new Exception("Failed to unsubscribe UWB client for radio events: client not found");
            return false;
        }

        /*******************************************************************************************/
        public static object NotifyClientsRadio(UWB_RADIO_NOTIFY_EVENT eventMask, object obj)
        {
            Thread t = new Thread((parms) =>
            {
                NotifyClientsThreadFunctionRadio((object[])parms);
            });
            t.Start(new object[] { eventMask, obj });
            return null;
        }

        /// <summary>
        /// Same locking, swallowing and last-non-null-reply rules as the client broadcast. It
        /// differs in using the radio mask, the radio sink and the radio completion event.
        /// </summary>
        private static void NotifyClientsThreadFunctionRadio(object[] args)
        {
            lock (s_clients)
            {
                UWB_RADIO_NOTIFY_EVENT eventMask = (UWB_RADIO_NOTIFY_EVENT)args[0];
                object objRet = null;
                object obj = args[1];
                foreach (UwbClient c in s_clients)
                {
                    // Radio events are matched against the radio mask only. A client with a zero
                    // radio mask, or without a radio sink, never receives them, whatever its main
                    // mask holds.
                    if (((c.SubscribedEventsMaskRadio & (uint)eventMask) != 0) && (c.IUwbRadioEventsSink != null))
                    {
                        try
                        {
                            object ret = c.IUwbRadioEventsSink.OnRadioEventCallBack(eventMask, obj);
                            if (ret != null)
                            {
                                objRet = ret;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // Raised while the client-list lock is still held, after every matching radio sink
                // has been called.
                if (RadioThreadFunctionDone != null)
                {
                    try
                    {
                        RadioThreadFunctionDone(eventMask, objRet);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
