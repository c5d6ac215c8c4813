/*
 * Round-trips a string dictionary through an XML file. Create writes each pair as a namespaced
 * Parameter element with Key and Value attributes into a new GUID-named file under the common
 * application data folder, then returns that file's path. Load reads such a file back into a
 * dictionary. Both methods take their element, attribute and namespace names from PPP, so the two
 * formats stay matched. Neither method deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Marshal.Archiver
{
	public class PreProcessorParameters
	{
		const string VendorDir = "RISE to Galletia Software";
		const string AppDir = "Marshal.Archiver";

		public static string Create(Dictionary<string, string> parameters) {
			string appdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VendorDir, AppDir);
			// The writer cannot create the file unless this folder already exists.
			if(!Directory.Exists(appdata)) { Directory.CreateDirectory(appdata); }
			string filename = Path.Combine(appdata, Guid.NewGuid().ToString() + ".xml");

			var w = new XmlTextWriter(filename, Encoding.UTF8);
			w.Formatting = Formatting.Indented;

			w.WriteStartDocument();
			w.WriteStartElement(PPP.Prefix, PPP.Parameters.Name, PPP.NS);
			// parameters must not be null; an empty dictionary gives a root element with no
			// children.
			foreach (var kv in parameters) {
				w.WriteStartElement(PPP.Prefix, PPP.Parameters.Parameter.Name, PPP.NS);
				w.WriteAttributeString(PPP.Prefix, PPP.Parameters.Parameter.Attributes.Key, PPP.NS, kv.Key);
				w.WriteAttributeString(PPP.Prefix, PPP.Parameters.Parameter.Attributes.Value, PPP.NS, kv.Value);
				w.WriteEndElement();
			}
			w.WriteEndElement();
			w.WriteEndDocument();
			w.Flush();

			w.Close();

			return filename;
		}

		public static Dictionary<string, string> Load(string parametersFile) {
			if(File.Exists(parametersFile)) {
				var xDoc = new XmlDocument();
				using (var fs = File.OpenRead(parametersFile)) {
					xDoc.Load(fs);
				}

				var nsm = new XmlNamespaceManager(xDoc.NameTable);
				nsm.AddNamespace(PPP.Prefix, PPP.NS);

				var result = new Dictionary<string, string>();

				// Parameter elements are found at any depth. Attributes are matched by the
				// qualified name "ppp:Key", so a file that uses another prefix for the same
				// namespace yields no entries.
				foreach(XmlNode node in xDoc.SelectNodes("//" + PPP.Prefix + ":" + PPP.Parameters.Parameter.Name, nsm)) {
					var key = node.Attributes[PPP.Prefix + ":" + PPP.Parameters.Parameter.Attributes.Key];
					var val = node.Attributes[PPP.Prefix + ":" + PPP.Parameters.Parameter.Attributes.Value];
					// Entries with a missing attribute or an empty key are skipped, and the first
					// duplicate wins. For example, keys a=1 and a=2 give {a: 1}. An empty value is
					// kept.
					if (key != null && val != null && !string.IsNullOrEmpty(key.InnerText) && !result.ContainsKey(key.InnerText)) {
						result.Add(key.InnerText, val.InnerText);
					}
				}

				return result;
			} else {
				// A missing file gives an empty dictionary rather than an error.
				return new Dictionary<string, string>();
			}
		}

		// XML parameters format
		#region XML
		protected class PPP
		{
			public const string NS = "http://www.sylebex.com/Marshal/Archiver/PreProcessorParameters";
			public const string Prefix = "ppp";
			public class Parameters
			{
				public const string Name = "Parameters";
				public class Parameter
				{
					public const string Name = "Parameter";
					public class Attributes
					{
						public const string Key = "Key";
						public const string Value = "Value";
					}
				}
			}
		}
		#endregion
	}
}
