using System;
using System.Collections.Generic;
using UwbInterface;

namespace UwbControl
{
    /// <summary>
    /// The UWB IP (WiNet) peers and the NDIS driver's address map.
    /// </summary>
    public static class UwbNdis
    {
        static List<WINET_DEVICE_PARAMETERS> s_winetDevList = new List<WINET_DEVICE_PARAMETERS>();

        public static List<WINET_DEVICE_PARAMETERS> WinetDevList { get { throw new NotImplementedException(); } }

        /// <summary>
        /// A peer left the radio's range.
        /// </summary>
        internal static void RemovePeer(byte[] macAddr)
        {
            lock (s_winetDevList)
            {
                _ = s_winetDevList.RemoveAll(p => Conversions.ByteArraysEqual(p.MacAddress, macAddr));
            }
        }

        public static Exception UWBConnectDeviceWiNet(byte[] macAddr) { throw new NotImplementedException(); }
        public static Exception UWBDisconnectDeviceWiNet(byte[] macAddr, bool a, bool b, bool c) { throw new NotImplementedException(); }
        public static Exception UWBDisconnectAllWiNet(bool a, bool b, bool c) { throw new NotImplementedException(); }
        public static Exception UWBSetDeviceFavoriteWiNet(byte[] macAddr, bool favorite) { throw new NotImplementedException(); }
    }
}
