/*
 * Replaces a row value with a looked-up value from a fixed table held in the model. The table is
 * one dictionary: LoadXml fills it from Item elements, WriteXml writes it back as the same
 * elements, the copy constructor duplicates it, and Execute only reads it. Execute uses the string
 * form of the source value as the key. It stores either the mapped string or the unchanged source
 * value under the leaf's data ID.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Maps the value of the source column through a list of key and value pairs and stores the
	/// mapped value under this leaf's data ID. A value that is not in the list passes unchanged.
	/// </summary>
	public class MapListParser : Parser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The column to map")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("MapListParser.SourceColumn.Set", Leaf); } }

		/// <summary>
		/// The setter replaces the whole dictionary and notifies the form. Adding entries to the
		/// dictionary returned by the getter does not raise that notice.
		/// </summary>
		protected Dictionary<string, string> _map = new Dictionary<string, string>();
		[System.ComponentModel.DisplayName("Map")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The list of mappings. A source value equal to a key is replaced by the value of the key.")]
		public Dictionary<string, string> Map { get { return _map; } set { _map = value; Leaf.OnUpdateForm("MapListParser.Map.Set", Leaf); } }

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public MapListParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Map list";
			_description = "Maps the value of the source column using a list of keys and values. If the value is found among the keys, the value of the key is returned. Otherwise the value is returned unchanged.";
		}

		public MapListParser(Model.Leaf leaf, string sourceColumn) : this(leaf)
		{
			SourceColumn = sourceColumn;
		}

		public MapListParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// The map is copied entry by entry, so editing the copy's map does not change the original.
		/// </summary>
		public MapListParser(MapListParser copy) : this(copy._leaf, copy.SourceColumn)
		{
			foreach (KeyValuePair<string, string> kvp in copy.Map)
				_map.Add(kvp.Key, kvp.Value);
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			// Entries are added to whatever the map already holds; when the xml constructor calls
			// this method, the map is still empty.
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn = child.InnerText;
				}
				else if (string.Compare("Map", child.LocalName, true) == 0)
				{
					// When a key repeats, the first occurrence wins.
					foreach (XmlNode item in child.ChildNodes)
					{
						// Children of Map other than Item are skipped.
						if (string.Compare("Item", item.LocalName, true) != 0)
							continue;
						// An Item that lacks a Key or a Value element uses the empty string for
						// it. For example, <Item><Key>A</Key></Item> maps A to an empty value.
						string key = "";
						string value = "";
						foreach (XmlNode n in item.ChildNodes)
						{
							if (string.Compare("Key", n.LocalName, true) == 0)
								key = n.InnerText;
							else if (string.Compare("Value", n.LocalName, true) == 0)
								value = n.InnerText;
						}
						if (!_map.ContainsKey(key))
							_map.Add(key, value);
					}
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "MapListParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			writer.WriteStartElement("Marshal", "Map", "http://www.sylebex.com/Marshal");
			// Keys in the dictionary are unique, so reading this output back with LoadXml gives
			// the same map.
			foreach (KeyValuePair<string, string> kvp in Map)
			{
				writer.WriteStartElement("Marshal", "Item", "http://www.sylebex.com/Marshal");
				writer.WriteElementString("Marshal", "Key", "http://www.sylebex.com/Marshal", kvp.Key);
				writer.WriteElementString("Marshal", "Value", "http://www.sylebex.com/Marshal", kvp.Value);
				writer.WriteEndElement(); // Item
			}
			writer.WriteEndElement(); // Map

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// With an empty source column, the key is the leaf's own data ID, so the mapped value
			// replaces the value it was made from.
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			if (!data.ContainsKey(SourceKey))
				throw new Exception("MapListParser: Source data missing for source column \"" + SourceKey + "\"");

			BeforeExecute(data, parentData);

			// Keys are compared with the string form of the value, case-sensitively.
			string key = data[SourceKey].ValueAsString(false);
			// A hit yields a new string value. A miss copies the source value together with its
			// own type. For example, with the map {A: Alpha}, source A becomes Alpha, while B
			// stays B with its original type.
			QryData value = Map.ContainsKey(key) ? new QryData(Map[key]) : new QryData(data[SourceKey].Value, data[SourceKey].DataType);

			// Adding or replacing means a second run on the same row overwrites the first result.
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
			// The count ends the summary, e.g. "Map list, Status, 1 mapping" or "Map list, Status,
			// 3 mappings".
			Values.Add(string.Format("{0} mapping{1}", Map.Count, Map.Count != 1 ? "s" : ""));

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// The old name is matched without regard to case, and an empty source column is left
			// empty.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
