// ManagementStandIn.cs: a STAND-IN for WMI (System.Management), not Microsoft's. Mono's own
// System.Management throws in its constructors; under Mono this assembly is put beside
// UWBService.exe instead, with just the members the service calls. Its event watcher raises
// __InstanceCreationEvent / __InstanceDeletionEvent when a file appears in or leaves
// $UWB_STANDIN_DIR/devices/ (the devices of the Windows stand-in), polled at the query's
// WithinInterval. The service-configuration calls of the installer have no WMI behind them here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Condition is stored but this stub's watcher never reads it, whereas the WMI watcher filters
    /// events by it; here every device file that appears or disappears raises an event.
    /// </summary>
    public class EventQuery
    {
    }

    public class WqlEventQuery : EventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    /// <summary>
    /// Unlike System.Management, where the event arrives as a ManagementBaseObject in NewEvent,
    /// this stub hands over the event class name and the device file name.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(string eventClassName, string device)
        {
            EventClassName = eventClassName;
            Device = device;
        }

        public string EventClassName { get; private set; }
        public string Device { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        readonly WqlEventQuery m_query;
        Timer m_timer;
        string[] m_devices;

        public ManagementEventWatcher(EventQuery query)
        {
            m_query = (WqlEventQuery)query;
        }

        public event EventArrivedEventHandler EventArrived;

        static string[] Devices()
        {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("UWB_STANDIN_DIR") ?? ".", "devices");
            return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).ToArray() : new string[0];
        }

        public void Start()
        {
            m_devices = Devices();
            int ms = (int)m_query.WithinInterval.TotalMilliseconds;
            m_timer = new Timer(Poll, null, ms, ms);
        }

        public void Stop()
        {
            if (m_timer != null)
                m_timer.Dispose();
            m_timer = null;
        }

        void Poll(object state)
        {
            string[] now = Devices();
            IEnumerable<string> changed = (m_query.EventClassName == "__InstanceCreationEvent") ? now.Except(m_devices) :
                (m_query.EventClassName == "__InstanceDeletionEvent") ? m_devices.Except(now) : new string[0];
            m_devices = now;
            foreach (string device in changed.ToArray())
            {
                EventArrivedEventHandler handler = EventArrived;
                if (handler != null)
                    handler(this, new EventArrivedEventArgs(m_query.EventClassName, device));
            }
        }
    }

    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, new ConnectionOptions())
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
            Options = options;
        }

        public string Path { get; private set; }
        public ConnectionOptions Options { get; private set; }

        public void Connect()
        {
            throw new PlatformNotSupportedException("No WMI service on this machine");
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return m_properties[propertyName]; }
            set { m_properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>
        /// The path is ignored in this stub, whereas the real ManagementObject binds to the WMI
        /// object at that path.
        /// </summary>
        public ManagementObject(string path)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            throw new PlatformNotSupportedException("No WMI service on this machine");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            throw new PlatformNotSupportedException("No WMI service on this machine");
        }
    }
}
