// Stand-in for the model repository web service ("Publisher"), which is not in the code and can't be
// had: it answers GetMarshalStructure and ListModelInformation from the real local repository
// (Marshal.Repository.Engine), so the licence gate is the repository's own.
using System.IO;
using System.Linq;
using System.Web.Services;

namespace Marshal.Repository.Publisher
{
	[WebService(Namespace = "http://www.sylebex.com/Marshal/Repository/Publisher/")]
	public class Repository : WebService
	{
		[WebMethod]
		public string GetMarshalStructure(string fileName, string serviceName)
		{
			MemoryStream ms = new Marshal.Repository.Engine().GetMarshalStructureAsMemoryStream(fileName, serviceName);
			if (ms == null) return null;
			using (StreamReader reader = new StreamReader(ms)) return reader.ReadToEnd();
		}

		[WebMethod]
		public string[] ListModelInformation(string serviceName)
		{
			return new Marshal.Repository.Engine().ListModels(serviceName).Select(m => m.ToString()).ToArray();
		}
	}
}
