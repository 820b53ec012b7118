/*
 * Associates a Wireless USB device plugged in by cable, through IOCTLs on the cable-association
 * driver's interface. OpenDevice must come first, since every Ioctl call uses the handle it opens.
 * DoCableAssociationRequestDevice reads the device's request, keeps its CDID and name, makes a
 * random connection key and sends back the host's CHID and name. DoCableAssociationUpdateDevice
 * takes that CDID and key, hands them to the device with the CHID as its connection context, and
 * then stores the association with the device name the request step kept. CloseDevice releases the
 * handle.
 */
using System;
using System.Security.Cryptography;
using UwbInterface;

namespace UwbControl
{
    /// <summary>
    /// A Wireless USB device plugged by cable, associated through the cable-association (CBAF)
    /// driver: the device's request is read, the host answers with its CHID and name, and the
    /// device is given a connection context (CHID, CDID, a new connection key).
    /// </summary>
    public class UwbCableDevice
    {
        Guid m_interfaceGuid;
        IntPtr m_hDevice = IntPtr.Zero;
        WUSB_DEVICE_PARAMETERS m_deviceParameters = new WUSB_DEVICE_PARAMETERS();

        public UwbCableDevice(Guid interfaceGuid)
        {
            m_interfaceGuid = interfaceGuid;
        }

        public WUSB_DEVICE_PARAMETERS DeviceParemeters
        {
            get { return m_deviceParameters; }
        }

        public Exception OpenDevice(IntPtr serviceHandle)
        {
            return Win32Methods.OpenDeviceInterface(m_interfaceGuid, out m_hDevice);
        }

        /// <summary>
        /// UwbDevice.Ioctl turns the cable code into a CTL_CODE with function 0x800 plus the code,
        /// and the driver answers in the same buffer.
        /// </summary>
        Exception Ioctl(UwbDevice.UWB_CABLE_CODES code, IntBuffer buffer)
        {
            return UwbDevice.Ioctl(m_hDevice, (uint)code, buffer);
        }

        /// <summary>
        /// Reads the device's association request and answers it with the host's information;
        /// cdid is the device's, connectionKey the one made for it.
        /// </summary>
        public Exception DoCableAssociationRequestDevice(out Guid cdid, out Guid connectionKey)
        {
            cdid = Guid.Empty;
            connectionKey = Guid.Empty;
            UwbDevice.UWBCable_OUT info = new UwbDevice.UWBCable_OUT();
            Exception error = Ioctl(UwbDevice.UWB_CABLE_CODES.GetAssocInfo, info);
            if (error != null)
                return error;
            // With no pending request there is nothing to read, so the exchange stops before
            // GetAssocRequest.
            if (info.cableGetAssocInfoParms.assocInfo.numAssociationRequests == 0)
                return new Exception("UWB cable device offers no association");

            UwbDevice.UWBCable_OUT request = new UwbDevice.UWBCable_OUT();
            error = Ioctl(UwbDevice.UWB_CABLE_CODES.GetAssocRequest, request);
            if (error != null)
                return error;
            UwbDevice.DEVICE_INFO device = request.cableGetAssocRequestParms.deviceInfo;
            m_deviceParameters.CDID = device.CDID;
            m_deviceParameters.DeviceName = device.deviceFriendlyName;
            // device is only a view over request's memory, so request must not be finalized, which
            // frees that memory, until the CDID and name have been copied out.
            GC.KeepAlive(request);
            byte[] ck = new byte[16];
            // Sixteen random bytes are exactly one Guid, which becomes the new connection key.
            new RNGCryptoServiceProvider().GetBytes(ck);
            m_deviceParameters.CK = new Guid(ck);

            UwbDevice.UWBCable_IN response = new UwbDevice.UWBCable_IN();
            UwbDevice.HOST_INFO host = response.cableSetAssocResponseParms.hostInfo;
            host.associationTypeId = 0x0000;
            host.associationTypeLength = 2;
            host.associationTypeData = 0x0001;
            host.associationSubTypeId = 0x0001;
            host.associationSubTypeLength = 2;
            host.associationSubTypeData = 0x0001;
            host.childTypeId = 0x1000;
            host.childTypeLength = 16;
            host.CHID = UwbDevice.LocalDeviceParameters.CHID;
            host.langTypeId = 0x0008;
            host.langTypeLength = 2;
            host.langTypeData = 0x0409;
            host.hostFriendlyNameId = 0x000B;
            // The length is in bytes of UTF-16, two per character, capped at 64: a 40-character
            // name gives 80, cut to 64.
            host.hostFriendlyNameLength = (ushort)Math.Min(2 * UwbDevice.LocalDeviceParameters.DeviceName.Length, 64);
            host.hostFriendlyName = UwbDevice.LocalDeviceParameters.DeviceName;
            error = Ioctl(UwbDevice.UWB_CABLE_CODES.SetAssocResponse, response);
            if (error != null)
                return error;
            cdid = m_deviceParameters.CDID;
            connectionKey = m_deviceParameters.CK;
            return null;
        }

        /// <summary>
        /// Gives the device its connection context, then stores the association.
        /// </summary>
        public Exception DoCableAssociationUpdateDevice(Guid cdid, Guid connectionKey)
        {
            UwbDevice.UWBCable_IN cc = new UwbDevice.UWBCable_IN();
            UwbDevice.CC_DATA_SUCCESS data = cc.cableSetCCDataSuccessParms.ccDataSucess;
            data.associationTypeId = 0x0000;
            data.associationTypeLength = 2;
            data.associationTypeData = 0x0001;
            data.associationSubTypeId = 0x0001;
            data.associationSubTypeLength = 2;
            data.associationSubTypeData = 0x0001;
            data.lengthId = 0x0002;
            data.lengthLength = 4;
            // This length field holds the size of the whole connection-context record, not of one
            // field.
            data.lengthData = (uint)UwbDevice.CC_DATA_SUCCESS.SStructSize;
            data.connectionContextId = 0x0010;
            data.connectionContextLength = 48;
            // The 48 bytes are three 16-byte Guids: the host CHID at 0, the device CDID at 16 and
            // the connection key at 32.
            byte[] context = new byte[48];
            UwbDevice.LocalDeviceParameters.CHID.ToByteArray().CopyTo(context, 0);
            cdid.ToByteArray().CopyTo(context, 16);
            connectionKey.ToByteArray().CopyTo(context, 32);
            data.connectionContext = context;
            data.bandGroupId = 0x0004;
            data.bandGroupLength = 2;
            data.bandGroupData = 0x0001;
            Exception error = Ioctl(UwbDevice.UWB_CABLE_CODES.SetCCDataSuccess, cc);
            if (error != null)
                return error;
            // The association is stored only after the device has taken the context, and it reuses
            // the name kept by the request step.
            return UwbDevice.UWBAssociateDevice(cdid, connectionKey, m_deviceParameters.DeviceName);
        }

        public Exception CloseDevice()
        {
            // A failed close returns the Win32 error and keeps the handle; a successful one clears
            // it, so a second call does nothing.
            if ((m_hDevice != IntPtr.Zero) && !Win32Methods.CloseHandle(m_hDevice))
                return new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            m_hDevice = IntPtr.Zero;
            return null;
        }
    }
}
