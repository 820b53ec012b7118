/*
 * Runs UWBService.exe under mono-service in a fresh temporary directory and gives tests a remoting
 * client of it, plus helpers to steer it. The directory holds the devices and in folders, the
 * lock, out and log files, and the registry path. The service learns its location from
 * UWB_STANDIN_DIR. Devices are files under devices and world commands are numbered files dropped
 * into in. Results are read back from log, so tests poll with Until or WaitLog. The static
 * constructor registers the remoting channels once per test process, before any host connects.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using UwbInterface;

namespace UwbService.Tests
{
    /// <summary>
    /// UWBService started as the README says (mono-service) on a stand-in directory of its own,
    /// with a client of it over the IPC channel, the one that takes the clients' sinks, and a
    /// client channel for its TCP one.
    /// </summary>
    public sealed class ServiceHost : IDisposable
    {
        /// <summary>
        /// A unique directory per instance, so no two hosts share devices, inputs or logs.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "uwb-" + Guid.NewGuid().ToString("N"));
        public IUWBClientMW Client;
        Process m_process;
        /// <summary>
        /// Counts the world files written so far. Each file gets the next six-digit name, for
        /// example 000001 and then 000002, so the files sort in the order they were written.
        /// </summary>
        int m_worldFiles;

        static ServiceHost()
        {
            // Full type filtering on the IPC server side lets the service call back into TestSink
            // objects passed to it by reference. The port name includes the test process id, so
            // two test processes do not register the same port. The TCP client channel lets tests
            // reach the service's TCP endpoint.
            BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
            server.TypeFilterLevel = TypeFilterLevel.Full;
            IDictionary properties = new Hashtable();
            properties["portName"] = "uwbtest" + Process.GetCurrentProcess().Id;
            ChannelServices.RegisterChannel(new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), server), false);
            ChannelServices.RegisterChannel(new TcpClientChannel(), false);
        }

        public ServiceHost(params string[] devices)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "devices"));
            Directory.CreateDirectory(Path.Combine(Dir, "in"));
            foreach (string d in devices)
                Plug(d);
            Start();
        }

        public void Start()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // exec replaces the shell with mono-service, so the started Process is the service
            // itself and Kill ends it. -l names the lock file, and all output is appended to out.
            ProcessStartInfo psi = new ProcessStartInfo("/bin/sh", "-c \"exec mono-service --debug -l:" + Path.Combine(Dir, "lock") + " UWBService.exe >>" + Path.Combine(Dir, "out") + " 2>&1\"");
            psi.WorkingDirectory = bin;
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["UWB_STANDIN_DIR"] = Dir;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            // Deleting the lock file left by an earlier run lets Start be called again after Kill.
            File.Delete(Path.Combine(Dir, "lock"));
            m_process = Process.Start(psi);
            Client = (IUWBClientMW)Activator.GetObject(typeof(IUWBClientMW), "ipc://UWBExecIPCX/UWBExecRemoteObjX");
            bool controller = File.Exists(Path.Combine(Dir, "devices", "ctrl"));
            // With a ctrl device file the wait runs until the host is INITIALIZED; without one it
            // only waits for the service to answer. Remoting exceptions while the service is still
            // starting count as not ready, and the wait gives up after 30 seconds.
            Until(() => { try { UWB_HOST_STATE s; return Client.UWB_GetHostState(out s) && (!controller || s == UWB_HOST_STATE.UWB_HOST_STATE_INITIALIZED); } catch (Exception) { return false; } }, 30000);
        }

        /// <summary>
        /// Shortens the wait for a completion the device never sends (a refused command).
        /// </summary>
        public void ShortFirmwareWait()
        {
            Settings(s => s.WaitForFwResponseMsec = 1000);
        }

        public void Settings(Action<AdvancedSettings> change)
        {
            AdvancedSettings settings;
            // Reads the current settings, applies the change to that object and writes the whole
            // object back, so only the fields the action touches differ.
            Client.UWB_GetAdvancedSettings(out settings);
            change(settings);
            Client.UWB_SetAdvancedSettings(settings);
        }

        public T As<T>()
        {
            return (T)Client;
        }

        public TestSink Subscribe(UWB_CLIENT_NOTIFY_EVENT mask)
        {
            TestSink sink = new TestSink();
            // The sink is registered first, and its ClientId is then subscribed with REPLACE, so
            // mask becomes exactly its set of events. Either failure throws with the service's
            // message.
            if (!Client.UWB_RegisterClient(sink) || !Client.UWB_SubscribeEvents(sink.ClientId, (ulong)mask, EventSubscriptionMode.UWB_ESM_REPLACE))
                throw new Exception(Client.GetLastErrorMessage());
            return sink;
        }

        public UWB_HOST_STATE HostState
        {
            get { UWB_HOST_STATE s; Client.UWB_GetHostState(out s); return s; }
        }

        public void Plug(string device, string content = "")
        {
            File.WriteAllText(Path.Combine(Dir, "devices", device), content);
        }

        public void Unplug(string device)
        {
            File.Delete(Path.Combine(Dir, "devices", device));
        }

        /// <summary>
        /// Hands the stand-in's world input some commands, one a line.
        /// </summary>
        public void World(params string[] lines)
        {
            string tmp = Path.Combine(Dir, "world.tmp");
            File.WriteAllLines(tmp, lines);
            // Writing world.tmp and then moving it into in means the service only ever sees
            // complete numbered files.
            File.Move(tmp, Path.Combine(Dir, "in", string.Format("{0:D6}", ++m_worldFiles)));
        }

        public string[] Log
        {
            // The log is read in full on every access. It is empty until the service has written
            // the file.
            get { string p = Path.Combine(Dir, "log"); return File.Exists(p) ? File.ReadAllLines(p) : new string[0]; }
        }

        public bool WaitLog(string line, int ms = 10000)
        {
            return Until(() => Log.Contains(line), ms);
        }

        public static bool Until(Func<bool> condition, int ms)
        {
            // Checks the condition at least once and then every 100 ms until it holds or ms has
            // passed. With ms set to 0, a single false check returns false.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Ends the process as the service control manager would after its stop.
        /// </summary>
        public void Kill()
        {
            if (m_process != null && !m_process.HasExited)
            {
                m_process.Kill();
                m_process.WaitForExit();
            }
            m_process = null;
        }

        public void Dispose()
        {
            Kill();
            // IO errors from the delete are ignored, so Dispose does not throw after the process
            // has been killed.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
