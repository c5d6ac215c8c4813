/*
 * Turns the binary content of a source column into text and stores it under this leaf's data ID.
 * Execute picks the source by lower-cased column name, or this leaf's own data ID when no column
 * is set. It decodes byte arrays with a StreamReader under the chosen encoding and passes other
 * values through as strings. The column and encoding names round-trip through LoadXml and
 * WriteXml, and UpdateSourceColumn follows column renames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Decodes the bytes of the source column to text with a character encoding and stores the
	/// text under this leaf's data ID. A byte order mark in the data wins over the encoding set.
	/// </summary>
	public class BinaryToTextParser : Parser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("A column containing binary data, e.g. a text file.")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("BinaryToTextParser.SourceColumn.Set", Leaf); } }

		/// <summary>
		/// Holds an encoding name as accepted by Encoding.GetEncoding; it defaults to UTF-8 and is
		/// written to the model as it is.
		/// </summary>
		protected string _encoding = "utf-8";
		[System.ComponentModel.DisplayName("Encoding")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The character encoding of the binary data, e.g. utf-8, utf-16 or iso-8859-1.")]
		public string SourceEncoding { get { return _encoding; } set { _encoding = value; Leaf.OnUpdateForm("BinaryToTextParser.SourceEncoding.Set", Leaf); } }

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public BinaryToTextParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Binary to Text";
			_description = "Decodes the binary content of the source column to text using the selected character encoding.";
		}

		public BinaryToTextParser(Model.Leaf leaf, string sourceColumn, string encoding) : this(leaf)
		{
			SourceColumn = sourceColumn;
			SourceEncoding = encoding;
		}

		public BinaryToTextParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// The copy uses the same leaf, column and encoding; the setters raise the leaf's form
		/// update.
		/// </summary>
		public BinaryToTextParser(BinaryToTextParser copy) : this(copy._leaf, copy.SourceColumn, copy.SourceEncoding)
		{
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				// Names match case-insensitively; the stored element is named Encoding while the
				// property is SourceEncoding.
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn = child.InnerText;
				}
				else if (string.Compare("Encoding", child.LocalName, true) == 0)
				{
					SourceEncoding = child.InnerText;
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "BinaryToTextParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			writer.WriteElementString("Marshal", "Encoding", "http://www.sylebex.com/Marshal", SourceEncoding);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			// This is thrown before BeforeExecute, so neither hook runs for a missing source.
			if (!data.ContainsKey(SourceKey))
				throw new Exception("BinaryToTextParser: Source data missing for source column \"" + SourceKey + "\"");

			BeforeExecute(data, parentData);

			// A value that is not binary is stored as its string form, and null as "". An empty
			// encoding name means UTF-8, an unknown one throws.
			string value = data[SourceKey].ValueAsString(false);
			if (data[SourceKey].DataType == typeof(byte[]))
			{
				// The final true lets a byte order mark override the encoding: bytes EF BB BF 68
				// 69 with iso-8859-1 set still decode as UTF-8 to "hi", without the mark.
				using (StreamReader reader = new StreamReader(new MemoryStream((byte[])data[SourceKey].Value), string.IsNullOrEmpty(SourceEncoding) ? Encoding.UTF8 : Encoding.GetEncoding(SourceEncoding), true))
					value = reader.ReadToEnd();
			}

			// Insert or overwrite, so a repeated run on one row keeps only the last result.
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
			// The encoding is always listed, e.g. "Binary to Text, content, utf-16"; an empty
			// column is left out.
			Values.Add(SourceEncoding);

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Only a set column that matches the old name, ignoring case, is renamed.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
