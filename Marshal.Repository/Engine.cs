using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Marshal.Repository.Database;

namespace Marshal.Repository
{
	/// <summary>
	/// The local repository: one XMLRepository document with the model files beside it, under shared
	/// application data in the vendor and product folders.
	/// </summary>
	public class Engine
	{
		public const string VendorDirectory = "RISE to Galletia Software";
		public const string ProductDirectory = "Marshal.Repository";
		public const string FileName = "MarshalRepository.xml";

		public static string RepositoryDirectory
		{
			get
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VendorDirectory, ProductDirectory);
			}
		}
		public static string RepositoryFilePath
		{
			get
			{
				return Path.Combine(RepositoryDirectory, FileName);
			}
		}

		/// <summary>
		/// An empty repository when no document has been saved yet.
		/// </summary>
		public static XMLRepository LoadRepository()
		{
			if (!File.Exists(RepositoryFilePath)) return new XMLRepository();
			XmlDocument doc = new XmlDocument();
			doc.Load(RepositoryFilePath);
			return new XMLRepository(doc.DocumentElement);
		}

		/// <summary>
		/// The licences of the model that are for this service and valid, grace period included.
		/// </summary>
		public static List<License> ValidLicenses(XMLRepository repository, MarshalStructure m, string serviceName)
		{
			return repository.FindMarshalStructureLicenses(m, true).FindAll(l => String.Compare(l.ServiceName, serviceName, true) == 0 && l.IsValid);
		}

		/// <summary>
		/// Null when the model is not in the repository, its file is missing or no valid licence
		/// gives it to the service.
		/// </summary>
		public MemoryStream GetMarshalStructureAsMemoryStream(string name, string serviceName)
		{
			XMLRepository repository = LoadRepository();
			MarshalStructure m = repository.FindMarshalStructure(name);
			if (m == null || ValidLicenses(repository, m, serviceName).Count == 0) return null;
			string file = Path.Combine(RepositoryDirectory, m.File);
			return File.Exists(file) ? new MemoryStream(File.ReadAllBytes(file)) : null;
		}

		/// <summary>
		/// The models licensed to the service, each with the latest expiry of its valid licences.
		/// </summary>
		public List<MarshalStructureLicenses> ListModels(string serviceName)
		{
			XMLRepository repository = LoadRepository();
			List<MarshalStructureLicenses> models = new List<MarshalStructureLicenses>();
			foreach (MarshalStructure m in repository.MarshalStructures)
			{
				DateTime? expiry = null;
				foreach (License l in ValidLicenses(repository, m, serviceName))
				{
					if (expiry == null || l.ExpiryDate > expiry) expiry = l.ExpiryDate;
				}
				if (expiry != null) models.Add(new MarshalStructureLicenses(m.File, expiry));
			}
			return models;
		}
	}
}
