using System;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;
using System.Management;
using System.Collections.Generic;

namespace UWBService
{
    /// <summary>
    /// Service installer class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller UWBServiceProcessInstaller;
        private ServiceInstaller UWBServiceInstaller;
        private ServiceController UWBServiceController;

        //  ---------------------------------------------------------------------------
        //  Form operational methods.
        //  ---------------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.UWBServiceProcessInstaller = new ServiceProcessInstaller();
            this.UWBServiceInstaller = new ServiceInstaller();
            this.UWBServiceController = new ServiceController();
            // 
            // UWBServiceProcessInstaller
            // 
            this.UWBServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.UWBServiceProcessInstaller.Password = null;
            this.UWBServiceProcessInstaller.Username = null;
            // 
            // UWBServiceInstaller
            // 
            this.UWBServiceInstaller.Description = "Intel UWB Windows Service manages local UWB device and connections to other UWB d" +
                "evices";
            this.UWBServiceInstaller.ServiceName = "UWBService";
            this.UWBServiceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // UWBServiceController
            // 
            this.UWBServiceController.ServiceName = "UWBService";
            // 
            // InstallerCollection
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.UWBServiceProcessInstaller,
            this.UWBServiceInstaller});
        }

        //  ---------------------------------------------------------------------------
        //  Construct and initializers.
        //  ---------------------------------------------------------------------------
        public ProjectInstaller()
        {
            InitializeComponent();
            UWBServiceController.ServiceName = UWBServiceInstaller.ServiceName;
            // catch arrival of service installed msg
            UWBServiceInstaller.Committed += new InstallEventHandler(UWBServiceInstaller_Committed);
        }
        //  ---------------------------------------------------------------------------
        //  Update service account.
        //  XP and lower: desktop access, and start service.
        //  Vista and above: no change.
        //  ---------------------------------------------------------------------------
        private void UWBServiceInstaller_Committed(object sender, InstallEventArgs e)
        {
            OperatingSystem osInfo = System.Environment.OSVersion;
            if (osInfo.Version.Major >= 6)
            {
                // when on Vista or above, leave the service configuration as installed
                return;
            }

            // this updates the service configuration and starts it when the ProjectInstaller is committed
            ConnectionOptions conn = new ConnectionOptions();
            conn.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope("root\\CIMV2", conn);
            scope.Connect();
            // request service config change for desktop access
            ManagementObject obj = new ManagementObject("Win32_Service.Name='" + UWBServiceController.ServiceName + "'");
            ManagementBaseObject inParams = obj.GetMethodParameters("Change");
            inParams["DesktopInteract"] = true;
            obj.InvokeMethod("Change", inParams, null);

            // start service when complete
            UWBServiceController.Start();
        }
    } // end of class
}
