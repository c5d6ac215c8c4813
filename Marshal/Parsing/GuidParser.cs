/*
 * Parser step with no settings that stores a newly generated Guid under the leaf's data ID on each
 * row, replacing any earlier value.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Stores a new guid under this leaf's data ID on every row.
	/// </summary>
	public class GuidParser : Parser
	{
		public GuidParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Guid";
			_description = "Returns a new globally unique identifier (guid) for every row.";
		}

		public GuidParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public GuidParser(GuidParser copy) : this(copy._leaf)
		{
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			// With no settings to save, the element stays empty.
			writer.WriteStartElement("Marshal", "GuidParser", "http://www.sylebex.com/Marshal");

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			BeforeExecute(data, parentData);
			// The stored value is a Guid object, not its text, and each run of the same row gets a
			// different one.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(Guid.NewGuid()));
			else
				data[_leaf.DataID()] = new QryData(Guid.NewGuid());
			AfterExecute(data, parentData);
		}
	}
}
