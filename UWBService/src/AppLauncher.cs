using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Security.Permissions;

namespace UWBService
{
    /// <summary>
    /// Helper class to launch and close child processes.
    /// </summary>
    public class AppLauncher
    {
        /// <summary>
        /// Shared by all callers; only the most recently started child is tracked.
        /// </summary>
        static private Process s_appProcess;
        /// <summary>
        /// The current child process.
        /// </summary>
        static public Process AppProcess
        {
            get { return s_appProcess; }
        }
        /// <summary>
        /// Runs the specified child process.
        /// </summary>
        static public void RunApp(String appName, String args)
        {
            // On Windows Vista and above the service does not launch the app.
            OperatingSystem osInfo = System.Environment.OSVersion;
            // Major version 6 and above means Vista onward, where RunApp does nothing.
            if (osInfo.Version.Major >= 6)
            {
                return;
            }

            if ((null == appName) || (appName.Length == 0))
                return;
            // A relative name resolves against the executable's folder; a rooted name is used
            // unchanged.
            string appPath = Path.Combine(Application.StartupPath, appName);
            try
            {
                // Launch the app process
                ProcessStartInfo startInfo = new ProcessStartInfo(appPath);
                startInfo.WorkingDirectory = Application.StartupPath;
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                startInfo.Arguments = args;
                // A second launch releases the earlier process's handle without ending it.
                s_appProcess?.Dispose();
                s_appProcess = Process.Start(startInfo);
            }
            catch (Exception exc)
            {
                // Start failures are only logged as warnings, so RunApp does not throw for them.
                String msg = String.Format("Can not start {0}: {1}", appName, exc.Message);
                try
                {
                    // Any failure while writing the log entry is ignored.
                    EventLog.WriteEntry("UWBService",
                        msg, EventLogEntryType.Warning);
                }
                catch
                {
                }
            }
        } // end of method
        /// <summary>
        /// Closes the specified child application.
        /// </summary>
        static public void CloseApp()
        {
            // Close it if still open
            if (null != s_appProcess)
            {
                if (!s_appProcess.HasExited)
                {
                    // Ends the process at once, without asking it to close.
                    s_appProcess.Kill();
                }
                s_appProcess.Dispose();
                // Cleared even if the process had already exited, so a repeated CloseApp does
                // nothing.
                s_appProcess = null;
            }
        } // end of method
    } // end of class
}
