using System;
using System.Management;

namespace UWBService
{
    /// <summary>
    /// Represents a management event watcher that monitors USB device removal.
    /// </summary>
    public class UsbRemovalWatcher : ManagementEventWatcher
    {
        /// <summary>
        /// Initializes a new instance of the UsbRemovalWatcher class.
        /// </summary>
        public UsbRemovalWatcher()
            : base(CreateQuery())
        {
            // Hook up an internal removal event handler
            this.EventArrived += new EventArrivedEventHandler(UsbRemovalEventArrived);
        }

        /// <summary>
        /// Initializes a new instance of the UsbRemovalWatcher class.
        /// </summary>
        /// <param name="usbRemovalEventHandler"></param>
        public UsbRemovalWatcher(EventArrivedEventHandler usbRemovalEventHandler)
            : base(CreateQuery())
        {
            // Chain up the supplied event handler
            this.EventArrived += usbRemovalEventHandler;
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
            // Deletion events on the class fire when a USB device entry disappears, meaning on
            // unplug.
            wqlEventQuery.EventClassName = "__InstanceDeletionEvent";
            // These events are polled, so a removal can surface up to 3 seconds late.
            wqlEventQuery.WithinInterval = new TimeSpan(0, 0, 3);
            // The class links controllers to their devices, so one unplug can raise several
            // events.
            wqlEventQuery.Condition = @"TargetInstance ISA 'Win32_USBControllerDevice'";
            return wqlEventQuery;
        }
        //  ---------------------------------------------------------------------------
        //  Internal Windows event handler
        //  ---------------------------------------------------------------------------
        private void UsbRemovalEventArrived(object sender, EventArrivedEventArgs e)
        {
        }
    } // end of class
}
