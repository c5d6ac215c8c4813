/*
 * Installer found by install tools; runs the service as LocalSystem.
 */
using System.Configuration.Install;

namespace Marshal.Archiver
{
	[System.ComponentModel.RunInstaller(true)]
	public partial class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			InitializeComponent();
		}
	}
}
