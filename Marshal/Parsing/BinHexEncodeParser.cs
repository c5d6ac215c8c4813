/*
 * Turns one column's value in the current row into a BinHex string and stores it under this leaf's
 * own data key. Execute looks up the source entry in the row dictionary and takes a byte array as
 * it is, or a non-empty string as its UTF-8 bytes. It passes those bytes to Globals.ToBinHexString
 * and writes the result back into the same dictionary. SourceColumn is set by the constructors, by
 * LoadXml and by UpdateSourceColumn when a column is renamed, and every set notifies the leaf's
 * form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Xml;
using Marshal.Model;

namespace Marshal.Parsing
{
	public class BinHexEncodeParser : Parser
	{
		protected string _sourceColumn;

		[DisplayName("Source column")]
		[Category("Settings")]
		[Description("The column of which to calculate MD5 sum")]
		public string SourceColumn
		{
			get
			{
				return _sourceColumn;
			}
			set
			{
				_sourceColumn = value;
				Leaf.OnUpdateForm("BinHexEncodeParser.SourceColumn.Set", Leaf);
			}
		}

		[Browsable(false)]
		public Leaf SourceLeaf
		{
			get
			{
				// Looks the column up among the leaves of the enclosing query element;
				// SourceLeafName then yields null when no leaf matches.
				return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn);
			}
		}

		[Browsable(false)]
		public string SourceLeafName
		{
			get
			{
				Leaf sourceLeaf = SourceLeaf;
				if (sourceLeaf == null)
				{
					return null;
				}
				return sourceLeaf.XmlElement;
			}
		}

		public BinHexEncodeParser(Leaf leaf) : base(leaf)
		{
			_name = "BinHex-encoder";
			_description = "Encodes the content of the source column into a BinHex string.";
		}

		public BinHexEncodeParser(Leaf leaf, string sourceColumn) : this(leaf)
		{
			SourceColumn = sourceColumn;
		}

		public BinHexEncodeParser(Leaf leaf, XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// Copies only the leaf and the source column, and the two-argument constructor it chains
		/// to uses the setter, so the copy also raises a form update.
		/// </summary>
		public BinHexEncodeParser(BinHexEncodeParser copy) : this(copy._leaf, copy.SourceColumn)
		{
		}

		protected override void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode childNode in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn = childNode.InnerText;
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "BinHexEncodeParser", "http://www.vendor.example/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.vendor.example/Marshal", SourceColumn);
			writer.WriteEndElement();
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// The key is the column name in lower case; with no source column set, the leaf
			// encodes its own current value.
			string sourceKey = (string.IsNullOrEmpty(SourceColumn) ? _leaf.DataID() : SourceColumn.ToLower());
			if (!data.ContainsKey(sourceKey))
			{
				// This check runs before BeforeExecute, so a missing source throws without running
				// either the before or the after hook.
				throw new Exception("BinHexEncodeParser: Source data missing for source column \"" + sourceKey + "\"");
			}
			BeforeExecute(data, parentData);
			// A null or empty string becomes an empty byte array, so an empty source is encoded as
			// zero bytes rather than raising an error.
			string value = Globals.ToBinHexString((data[sourceKey].DataType == typeof(byte[])) ? ((byte[])data[sourceKey].Value) : ((!string.IsNullOrEmpty(data[sourceKey].ValueAsString(false))) ? Encoding.UTF8.GetBytes(data[sourceKey].ValueAsString(false)) : new byte[0]));
			if (!data.ContainsKey(_leaf.DataID()))
			{
				data.Add(_leaf.DataID(), new QryData(value));
			}
			else
			{
				// An existing entry is replaced by a new QryData object, not changed in place.
				data[_leaf.DataID()] = new QryData(value);
			}
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> list = new List<string>();
			list.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
			{
				list.Add(SourceColumn);
			}
			return string.Join(", ", list.ToArray());
		}

		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Matching is case-insensitive, and a parser with no source column is never rebound.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, ignoreCase: true) == 0)
			{
				SourceColumn = newVal;
			}
		}
	}
}
