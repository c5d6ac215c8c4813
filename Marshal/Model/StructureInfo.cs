using System.Collections.Generic;
using System.Xml;

namespace Marshal.Model
{
	/// <summary>
	/// Information about the model kept in its own StructureInfo element. Its child elements are
	/// kept by local name and text, in file order, and written back as they were read.
	/// </summary>
	public class StructureInfo
	{
		private List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

		public StructureInfo()
		{
		}

		public StructureInfo(XmlNode xmlNode)
		{
			LoadXml(xmlNode);
		}

		private void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
					_items.Add(new KeyValuePair<string, string>(node.LocalName, node.InnerText));
			}
		}

		public void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "StructureInfo", "http://www.sylebex.com/Marshal");
			foreach (KeyValuePair<string, string> item in _items)
				writer.WriteElementString("Marshal", item.Key, "http://www.sylebex.com/Marshal", item.Value);
			writer.WriteEndElement();
		}
	}
}
