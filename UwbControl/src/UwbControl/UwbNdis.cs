using System;
using System.Collections.Generic;
using Microsoft.Win32;
using UwbInterface;

namespace UwbControl
{
    /// <summary>
    /// The UWB IP (WiNet) peers the radio has seen, and the NDIS driver's map of their MAC
    /// addresses to their MBOA addresses. Favourites are stored in the registry beside the
    /// settings and connected again when the radio comes on.
    /// </summary>
    public static class UwbNdis
    {
        static List<WINET_DEVICE_PARAMETERS> s_winetDevList = new List<WINET_DEVICE_PARAMETERS>();
        const string s_favoritesKey = @"SOFTWARE\UWBService\Favorites";

        public static List<WINET_DEVICE_PARAMETERS> WinetDevList
        {
            get { lock (s_winetDevList) { return new List<WINET_DEVICE_PARAMETERS>(s_winetDevList); } }
        }

        static WINET_DEVICE_PARAMETERS FindPeer(byte[] macAddr)
        {
            return s_winetDevList.Find(p => Conversions.ByteArraysEqual(p.MacAddress, macAddr));
        }

        static bool IsFavorite(byte[] macAddr)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(s_favoritesKey))
            {
                return (key != null) && (key.GetValue(Conversions.ByteArrayToHexString(macAddr)) != null);
            }
        }

        /// <summary>
        /// A peer came into the radio's range.
        /// </summary>
        internal static void AddPeer(byte[] macAddr, ushort mboaAddr)
        {
            lock (s_winetDevList)
            {
                _ = s_winetDevList.RemoveAll(p => Conversions.ByteArraysEqual(p.MacAddress, macAddr));
                WINET_DEVICE_PARAMETERS peer = new WINET_DEVICE_PARAMETERS();
                peer.MacAddress = macAddr;
                peer.MboaAddress = mboaAddr;
                peer.Favorite = IsFavorite(macAddr);
                s_winetDevList.Add(peer);
            }
        }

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

        /// <summary>
        /// Has the NDIS driver map the peer's MAC address to its MBOA address.
        /// </summary>
        public static Exception UWBConnectDeviceWiNet(byte[] macAddr)
        {
            lock (s_winetDevList)
            {
                WINET_DEVICE_PARAMETERS peer = FindPeer(macAddr);
                if (peer == null)
                    return new Exception(string.Format("UWB IP device {0} is not in range", Conversions.ByteArrayToHexString(macAddr)));
                Exception error = UwbDevice.NdisCommand(UWB_NDIS_COMMANDS.NDIS_CMD_ADDRESS_MAP_ADD, peer.MacAddress, peer.MboaAddress);
                if (error == null)
                    peer.Connected = true;
                return error;
            }
        }

        /// <summary>
        /// Disconnects a peer; removeMapping has the NDIS driver drop its address mapping.
        /// bParm1 and bParm3 are passed on as given: nothing here gives them a meaning.
        /// </summary>
        public static Exception UWBDisconnectDeviceWiNet(byte[] macAddr, bool bParm1, bool removeMapping, bool bParm3)
        {
            lock (s_winetDevList)
            {
                WINET_DEVICE_PARAMETERS peer = FindPeer(macAddr);
                if (peer == null)
                    return new Exception(string.Format("UWB IP device {0} is not in range", Conversions.ByteArrayToHexString(macAddr)));
                Exception error = removeMapping ? UwbDevice.NdisCommand(UWB_NDIS_COMMANDS.NDIS_CMD_ADDRESS_MAP_DELETE, peer.MacAddress, peer.MboaAddress) : null;
                if (error == null)
                    peer.Connected = false;
                return error;
            }
        }

        public static Exception UWBDisconnectAllWiNet(bool bParm1, bool removeMapping, bool bParm3)
        {
            Exception error = null;
            foreach (WINET_DEVICE_PARAMETERS peer in WinetDevList)
            {
                if (peer.Connected)
                    error = UWBDisconnectDeviceWiNet(peer.MacAddress, bParm1, removeMapping, bParm3) ?? error;
            }
            return error;
        }

        public static Exception UWBSetDeviceFavoriteWiNet(byte[] macAddr, bool favorite)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(s_favoritesKey))
            {
                if (favorite)
                    key.SetValue(Conversions.ByteArrayToHexString(macAddr), 1);
                else
                    key.DeleteValue(Conversions.ByteArrayToHexString(macAddr), false);
            }
            lock (s_winetDevList)
            {
                WINET_DEVICE_PARAMETERS peer = FindPeer(macAddr);
                if (peer != null)
                    peer.Favorite = favorite;
            }
            return null;
        }

        /// <summary>
        /// The radio came on: the favourites in range are connected again.
        /// </summary>
        internal static void ConnectFavorites()
        {
            foreach (WINET_DEVICE_PARAMETERS peer in WinetDevList)
            {
                if (peer.Favorite && !peer.Connected)
                    _ = UWBConnectDeviceWiNet(peer.MacAddress);
            }
        }
    }
}
