using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Marshal.Repository
{
	/// <summary>
	/// Reads models from the local repository (a null location) or from the repository web service
	/// at the given URL.
	/// </summary>
	public static class Loader
	{
		public static List<MarshalStructureLicenses> ListModels(string serviceName, string repositoryLocation)
		{
			if (repositoryLocation == null) return new Engine().ListModels(serviceName);
			using (WS_IRepository.Repository proxy = new WS_IRepository.Repository { Url = repositoryLocation })
			{
				return (proxy.ListModelInformation(serviceName) ?? new string[0]).Select(MarshalStructureLicenses.Parse).ToList();
			}
		}

		/// <summary>
		/// Null when the repository refuses the model to the service.
		/// </summary>
		public static MemoryStream LoadModel(string model, string serviceName, string repositoryLocation)
		{
			if (repositoryLocation == null) return new Engine().GetMarshalStructureAsMemoryStream(model, serviceName);
			using (WS_IRepository.Repository proxy = new WS_IRepository.Repository { Url = repositoryLocation })
			{
				string xml = proxy.GetMarshalStructure(model, serviceName);
				return String.IsNullOrEmpty(xml) ? null : new MemoryStream(Encoding.UTF8.GetBytes(xml));
			}
		}
	}
}
