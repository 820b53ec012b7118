using System;
using System.Management;

namespace UWBService
{
    /// <summary>
    /// Represents a management event watcher that monitors USB device arrival.
    /// </summary>
    public class UsbArrivalWatcher : ManagementEventWatcher
    {
        /// <summary>
        /// Initializes a new instance of the UsbArrivalWatcher class.
        /// </summary>
        public UsbArrivalWatcher()
            : base(CreateQuery())
        {
            // Hook up an internal arrival event handler
            this.EventArrived += new EventArrivedEventHandler(UsbArrivalEventArrived);
        }

        /// <summary>
        /// Initializes a new instance of the UsbArrivalWatcher class.
        /// </summary>
        /// <param name="usbArrivalEventHandler"></param>
        public UsbArrivalWatcher(EventArrivedEventHandler usbArrivalEventHandler)
            : base(CreateQuery())
        {
            // Chain up the supplied event handler
            this.EventArrived += usbArrivalEventHandler;
        }

        //  ---------------------------------------------------------------------------
        //  Local static members
        //  ---------------------------------------------------------------------------
        private static ManagementScope CreateScope()
        {
            // Returns a scope on root\CIMV2 with privileges enabled; the constructors pass only
            // the query to the base watcher.
            ManagementScope managementScope = new ManagementScope("root\\CIMV2");
            managementScope.Options.EnablePrivileges = true;
            return managementScope;
        }
        private static WqlEventQuery CreateQuery()
        {
            WqlEventQuery wqlEventQuery = new WqlEventQuery();
            // Creation events on the class fire when a USB device entry appears, meaning on
            // plug-in.
            wqlEventQuery.EventClassName = "__InstanceCreationEvent";
            // These events are polled, so an arrival can surface up to 3 seconds late.
            wqlEventQuery.WithinInterval = new TimeSpan(0, 0, 3);
            // The class links controllers to their devices, so one plug-in can raise several
            // events.
            wqlEventQuery.Condition = @"TargetInstance ISA 'Win32_USBControllerDevice'";
            return wqlEventQuery;
        }
        //  ---------------------------------------------------------------------------
        //  Internal Windows event handler
        //  ---------------------------------------------------------------------------
        private void UsbArrivalEventArrived(object sender, EventArrivedEventArgs e)
        {
        }
    } // end of class
}
