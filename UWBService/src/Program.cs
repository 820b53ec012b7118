using System.ServiceProcess;

namespace UWBService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the UWB Windows service.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new UwbService() 
			};
            // Blocks until the service control manager has stopped every listed service.
            ServiceBase.Run(ServicesToRun);
        }
    } // end of class
}
