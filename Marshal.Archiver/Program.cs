/*
 * Runs MarshalArchiver as the only Windows service in this process.
 */
using System.ServiceProcess;

namespace Marshal.Archiver
{
	static class Program
	{
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] { new MarshalArchiver() };
			ServiceBase.Run(ServicesToRun);
		}
	}
}
