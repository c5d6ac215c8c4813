using System;
using System.IO;
using System.Text;
using System.Xml;
using Marshal.Model;
using Marshal.Repository.Database;

namespace Marshal.Exporting
{
	/// <summary>
	/// Loads and saves models, and checks the licence every model is built behind.
	/// </summary>
	public class Engine
	{
		/// <summary>
		/// Reads a model document; the Structure constructor checks the licence first.
		/// </summary>
		public static Structure LoadStructure(Stream stream)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(stream);
			return new Structure(doc.DocumentElement);
		}

		/// <summary>
		/// Writes the model as indented UTF-8 XML, without a byte order mark, into a memory stream
		/// and hands the stream to save.
		/// </summary>
		public static void SaveStructure(Structure structure, Action<MemoryStream> save)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding(false));
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument();
				structure.WriteXml(writer);
				writer.WriteEndDocument();
				writer.Flush();
				ms.Position = 0;
				save(ms);
			}
		}

		/// <summary>
		/// True when any query element of the model has an import statement.
		/// </summary>
		public static bool HasImportRules(Structure structure)
		{
			return HasImportRules((ContainerElement)structure);
		}

		private static bool HasImportRules(ContainerElement ce)
		{
			if (ce is QueryElement && (ce as QueryElement).ImportRules.Statements.Count > 0)
				return true;
			foreach (Query query in ce.Queries)
				if (HasImportRules(query))
					return true;
			foreach (PlaceHolder placeHolder in ce.PlaceHolders)
				if (HasImportRules(placeHolder))
					return true;
			return false;
		}

		/// <summary>
		/// Throws unless the local repository holds a licence that is valid.
		/// </summary>
		public static void VerifyLicense()
		{
			foreach (License license in Marshal.Repository.Engine.LoadRepository().Licenses)
			{
				if (license.IsValid)
					return;
			}
			throw new Exception("Marshal is not licensed: the local repository <" + Marshal.Repository.Engine.RepositoryFilePath + "> holds no valid license.");
		}
	}
}
