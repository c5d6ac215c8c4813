/*
 * Maps a row value through a lookup table written as an xml document, using an XPath template. The
 * three settings are strings that are saved and loaded as element text. Execute checks the
 * settings, parses the document into _mapDocument if needed, fills the value into the template,
 * and stores either the text of the selected node or the unchanged value. Assigning MapXml through
 * its setter drops the parsed document, so the next Execute parses the new text.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Maps the value of the source column through an xml document: the XPath, with {0} replaced
	/// by the value, selects the node whose text is stored under this leaf's data ID. A value
	/// that selects no node passes unchanged, like in MapListParser.
	/// </summary>
	public class MapXmlParser : Parser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The column to map")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("MapXmlParser.SourceColumn.Set", Leaf); } }

		protected string _mapXml;
		/// <summary>
		/// This field stays null until Execute first parses _mapXml. It is never saved or copied,
		/// so a loaded or cloned parser builds its own.
		/// </summary>
		private XmlDocument _mapDocument;
		[System.ComponentModel.DisplayName("Map xml")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The xml document holding the mappings, e.g. <map><item key=\"1\">One</item></map>")]
		public string MapXml { get { return _mapXml; } set { _mapXml = value; _mapDocument = null; Leaf.OnUpdateForm("MapXmlParser.MapXml.Set", Leaf); } }

		protected string _xpath;
		[System.ComponentModel.DisplayName("XPath")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The XPath selecting the mapped value. {0} is replaced with the value of the source column, e.g. /map/item[@key='{0}']")]
		public string XPath { get { return _xpath; } set { _xpath = value; Leaf.OnUpdateForm("MapXmlParser.XPath.Set", Leaf); } }

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public MapXmlParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Map xml";
			_description = "Maps the value of the source column using an xml document. The XPath, in which {0} is replaced with the value, selects the mapped value. If no node is selected, the value is returned unchanged.";
		}

		public MapXmlParser(Model.Leaf leaf, string sourceColumn, string mapXml, string xpath) : this(leaf)
		{
			SourceColumn = sourceColumn;
			// MapXml is assigned through its setter, so any cached document is cleared along with
			// it.
			MapXml = mapXml;
			XPath = xpath;
		}

		public MapXmlParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public MapXmlParser(MapXmlParser copy) : this(copy._leaf, copy.SourceColumn, copy.MapXml, copy.XPath)
		{
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn = child.InnerText;
				}
				else if (string.Compare("MapXml", child.LocalName, true) == 0)
				{
					MapXml = child.InnerText;
				}
				else if (string.Compare("XPath", child.LocalName, true) == 0)
				{
					XPath = child.InnerText;
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "MapXmlParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			// The map is saved as text, so it loads back as the same string.
			writer.WriteElementString("Marshal", "MapXml", "http://www.sylebex.com/Marshal", MapXml);
			writer.WriteElementString("Marshal", "XPath", "http://www.sylebex.com/Marshal", XPath);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			if (!data.ContainsKey(SourceKey))
				throw new Exception("MapXmlParser: Source data missing for source column \"" + SourceKey + "\"");

			// Both settings are required. They are checked before BeforeExecute, so an incomplete
			// setup throws while the row is still untouched.
			if (string.IsNullOrEmpty(MapXml) || string.IsNullOrEmpty(XPath))
				throw new Exception("MapXmlParser: No map xml or XPath supplied");

			BeforeExecute(data, parentData);

			// The document is parsed once and kept until MapXml changes.
			if (_mapDocument == null)
			{
				XmlDocument doc = new XmlDocument();
				// Malformed map text makes LoadXml throw before the assignment. _mapDocument then
				// stays null, so each later row parses again and throws again.
				doc.LoadXml(MapXml);
				_mapDocument = doc;
			}

			// The string form of the source value fills {0}. For example, value 1 with
			// /map/item[@key='{0}'] gives /map/item[@key='1'], which on <map><item
			// key="1">One</item></map> stores One. When several nodes match, the first in document
			// order is used.
			XmlNode node = _mapDocument.SelectSingleNode(string.Format(XPath, data[SourceKey].ValueAsString(false)));
			// InnerText joins the text of all of the node's descendants. A miss copies the source
			// value together with its type.
			QryData value = node != null ? new QryData(node.InnerText) : new QryData(data[SourceKey].Value, data[SourceKey].DataType);

			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), value);
			else
				data[_leaf.DataID()] = value;
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> Values = new List<string>();

			Values.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
				Values.Add(SourceColumn);
			// The map text is left out of the summary, e.g. "Map xml, Code,
			// /map/item[@key='{0}']".
			if (!string.IsNullOrEmpty(XPath))
				Values.Add(XPath);

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// The old name is matched without regard to case. An empty source column stays empty
			// and keeps meaning the leaf's own value.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
