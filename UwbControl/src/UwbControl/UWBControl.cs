using System;

using UwbInterface;
using UwbComplianceInterface;

using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace UwbControl
{
    /// <summary>
    /// Fields are read in declaration order with no padding, so the order and sizes must match the
    /// device's record exactly; adding, removing or reordering a field shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CONNECTION_STATISTICS
    {
        public uint localDeviceId;                                  /* Local device id */
        
        /// <summary>
        /// Marshalled as six 4-byte values, so this array occupies 24 bytes; it must hold exactly 6
        /// elements when the struct is marshalled to native memory.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst= 6)]
        public uint[] macAddress;                               /* MAC address */	
        
        public uint umArcGlobalTimer;                               /* UM/ARC global timer value */
        public uint lmArcSuperframeCounter;                         /* LM/ARC beacon slot starting time */
        public uint bpCreated;                                      /* Indicates BP created */
        public uint currentChannel;                                 /* Indicates current channel */
        public uint numDevices;                                     /* Indicates number of discovered devices */
        public uint fullScanCount;                                  /* Indicates full scan count statistics */
        public uint txNumPowerLevels;                               /* Indicates radio TX supported power levels */ 
        public uint curRegulatoryDomain;                            /* Indicates current regulatory domain */
        public uint phyPowerMode;                                   /* Indicates current PHY power mode */
        public uint bpLength;                                       /* indicates BP length */
        public uint mboaDRPReservation;                             /* Indicates MBOA reservation */
        public uint wusbDRPReservation;                             /* Indicates WUSB reservation */
        /// <summary>
        /// Keeps the record at its fixed length; leave it in place even if unused.
        /// </summary>
        public uint reserved;
    }
	
    /// <summary>
    /// Packed sequential layout mirroring the statistics block; every later counter depends on the
    /// offsets of the earlier ones.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct HIF_NETWORK_STATISTICS
    {
        public uint txHostCommandCount;                            /* number of host commands issued*/
        public uint rxMacEventCount;							/* number of events received from the MAC*/
        public uint txMboaPktCount;							    /* number of MBOA packets transmitted from unicast queue*/
        public uint txMboaFragmentedPktCount;						/* number of MBOA fragmented packets transmitted*/
        public uint txDroppedMboaPktCount;							/* number of MBOA packets dropped due to link losses*/
        public uint txMboaUnderrunCount;							/* number of MBOA transmit underruns*/
        public uint rxMboaPktCount;								/* number of MBOA packets received from the MAC*/
        /// <summary>
        /// Placeholder that keeps the WUSB counters at their expected offsets.
        /// </summary>
        public uint reserved;                                    
        public uint txWusbPktCount;								/* number of WUSB packets transmitted */
        public uint txDroppedWusbPktCount;							/* number of WUSB packets dropped */
        public uint rxWusbPktCount;								/* number of WUSB packets received from the MAC*/
        public uint txUsbNakCount;								/* number of times the Tx FSM on usb polled for data*/
        public uint txUsbNakTime;								/* the average time the Tx FSM on usb waited*/
        public uint ep6ThreshExeedCount;							/* the number of times more than 10 seconds have elapsed since the EP6 threshold was changed*/
        /// <summary>
        /// Two reserved words, 8 bytes, sitting between the hibernation-related counters and the
        /// beacon counters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst= 2)]
        public uint[] reserved1;
        //Distributed beacon packets.
        public uint txBeaconCount;								/* number of beacons transmitted       			*/
        public uint devIdCollisionCount;							/* number of device id collisions      			*/
        public uint beaconCollisionCount;							/* number of beacon collisions in a beacon group 		*/
        public uint bpContractionCount;							/* number of times the beacon period contracted 		*/
        public uint txTXOP;								/* number of transmit TXOPs							*/
        public uint alienBPDetectionCount;							/* the number of alien BPs detected since the beacon period was contracted*/
        public uint txTIMIECount;								/* number of TIMIEs transmitted 				*/
        public uint rxTIMIECount;								/* number of TIMIEs received                  			*/
        public uint txDataPktCount;								/* number of data packets transmitted                  */
        public uint rxDataPktCount;								/* number of data packets received                  	* */
        public uint rxAbortCount;								/* number of RX aborts                                	*/
        public uint rxMacHdrErrCount;							/* Number of Rx mac hdr errors 				*/
        public uint rxCrcErrCount;								/* Number of Rx crc errors                            		*/
        public uint rxDecryptErrCount;							/* Number of Rx decryption errors                            	*/
        public uint rxOverrunErrCount;							/* Number of Rx overrun errors                            	*/
        public uint rxDuplicatePktCount;							/* Number of Rx duplicates packets received       		*/
        public uint rxNoSeqRingDropPktCount;						/* Number of Rx packets dropped as there is noseq ring		*/
        public uint utilizedBeaconTime;							/* beacon period utilized time						*/
        public uint utilizedMboaDRPTime;							/* MBOA DRP utilized time                           */
        public uint utilizedWusbDRPTime;							/* WUSB DRP utilized time                           */
        public uint utilizedPcaTime;								/* PCA utilized time                                  	*/
        public uint utilizationMeasurementPeriod;					/* utilization measurement period                        	*/
        public uint txHibernationIECount;							/* Number of transmitted hibernation ies            	*/
        public uint sleepCommandCount;							/* Number of sleep commands from host to the hibernation task*/
        public uint deviceHibernateCount;						/* number of times the device has entered hibernation*/
        public uint deviceWakeupCount;							/* number of times the device has  woken up from hibernation*/
        
        /// <summary>
        /// The four 16-entry arrays are indexed by ack policy or control subtype, 64 bytes each.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] txAckPolicyPktCount;							/* number of transmit packets sent at each ack policy		*/
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] rxAckPolicyPktCount;							/* number of received packets at each ack policy		*/
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] txControlPktCount;							/* number of transmitted control subtype packets	*/
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] rxControlPktCount;							/* number of received control subtype packets	*/
        /// <summary>
        /// Padding that brings the record to its full length: 43 single counters plus 16 times 4
        /// plus 17 comes to 124 words, or 496 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public uint[] addlreserved;
    }

    /// <summary>
    /// The mask argument may carry several flags combined; the meaning of obj depends on which
    /// event fired.
    /// </summary>
    public delegate object NotifyRadioEventsHandler(UWB_RADIO_NOTIFY_EVENT eventMask, object obj);
    public delegate object NotifyClientsHandler(UWB_CLIENT_NOTIFY_EVENT eventMask, object obj);

    /// <summary>
    /// Six MAC bytes followed by a 2-byte address, 8 bytes in all with Pack=1; the array must have
    /// exactly 6 elements.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct UWB_Addr_Mapping
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst= 6)]
	    public byte[] ucAr6MACAddr;
        public ushort  usMboaAddr;
    }

    /// <summary>
    /// Two 16-bit fields, 4 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct UWB_Data_Rate
    {
        public ushort usMboaAddr;
        public ushort usDataRate;
    }

    /// <summary>
    /// Both payloads are always present, one after the other, so the record's size stays fixed at
    /// 16 bytes whichever command is sent; usNdisCmdType picks which payload applies.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct UWB_NDIS_CMD
    {
        public ushort usNdisCmdType;
        public ushort usNdisCmdSize;
        public UWB_Addr_Mapping AddrMapping;
        public UWB_Data_Rate DataRate;
    }

    /// <summary>
    /// Values are written into usNdisCmdType, so they must fit in 16 bits and stay aligned with
    /// what the driver expects.
    /// </summary>
    public enum UWB_NDIS_COMMANDS
    {
        NDIS_CMD_ADDRESS_MAP_ADD = 0,
        NDIS_CMD_ADDRESS_MAP_DELETE=1,
        NDIS_CMD_DATA_RATE=2,
    }

    /// <summary>
    /// These numbers select which statistics record is requested, so they must not be renumbered.
    /// </summary>
    public enum UWB_STATISTICS_TYPE
    {
        TYPE_VERSION_STATISTICS         = 0,
        TYPE_NETWORK_STATISTICS         = 1,
        TYPE_HIF_NW_STATISTICS          = 2,
        TYPE_DEVICE_STATISTICS          = 3,
    };

    /// <summary>
    /// Eight 32-bit words, 32 bytes, read in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct VERSION_STATISTICS
    {
        public uint wFWVersion;           // FW Version
        public uint wSiVersion;           // SI Version
        public uint wBoardVersion;        // Board Version   
        public uint wRadioVID;            // Radio Vendor ID
        public uint wRadioVersion;        // Radio Version
        public uint wBBVID;               // BB Vendor ID
        public uint wBBVersion;           // BB Version
        public uint wReserved;            // Reserved
    }
}
