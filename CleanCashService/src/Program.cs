using System.ServiceProcess;

namespace CleanCash.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new CleanCashService
					{
						// Overrides the designer name so it matches the name the installer
						// registers.
						ServiceName = "Clean Cash Server"
					}
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
