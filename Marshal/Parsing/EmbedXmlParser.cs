/*
 * Prepares an xml document from a column for embedding. Execute takes the source value by
 * lower-cased column name, or this leaf's own data ID when no column is set. It parses the value
 * with XmlDocument and stores the root element's outer xml under the leaf's data ID. LoadXml and
 * WriteXml round-trip the column setting, and UpdateSourceColumn follows renames.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Takes the xml document held by the source column to be embedded as xml in the export. The
	/// document is checked to be well formed and stored without its xml declaration under this
	/// leaf's data ID; the export writes it unescaped.
	/// </summary>
	public class EmbedXmlParser : Parser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("A column containing an xml document.")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("EmbedXmlParser.SourceColumn.Set", Leaf); } }

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public EmbedXmlParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Embed xml";
			_description = "Embeds the xml document of the source column as xml in the export, instead of as text.";
		}

		public EmbedXmlParser(Model.Leaf leaf, string sourceColumn) : this(leaf)
		{
			SourceColumn = sourceColumn;
		}

		public EmbedXmlParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public EmbedXmlParser(EmbedXmlParser copy) : this(copy._leaf, copy.SourceColumn)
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
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "EmbedXmlParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			// This is thrown before BeforeExecute, so neither hook runs for a missing source.
			if (!data.ContainsKey(SourceKey))
				throw new Exception("EmbedXmlParser: Source data missing for source column \"" + SourceKey + "\"");

			BeforeExecute(data, parentData);

			// An empty source gives null. Xml that is not well formed throws.
			string value = null;
			string xml = data[SourceKey].ValueAsString(false);
			// Whitespace-only text counts as empty too and also gives null.
			if (!string.IsNullOrWhiteSpace(xml))
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);
				// Only the root element is kept, so the declaration and any comments or processing
				// instructions outside the root are dropped: "<?xml version="1.0"?><a>1</a>"
				// becomes "<a>1</a>".
				value = doc.DocumentElement.OuterXml;
			}

			// Insert or overwrite, so a repeated run on the same row replaces the earlier result.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(value));
			else
				data[_leaf.DataID()] = new QryData(value);
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> Values = new List<string>();

			Values.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
				Values.Add(SourceColumn);

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// A set column that matches the old name, ignoring case, takes the new name; an empty
			// one is left as it is and still means this leaf's own data.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
