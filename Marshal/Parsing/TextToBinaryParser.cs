/*
 * Decodes Base64 or BinHex text from a column into a byte array and stores it under this parser's
 * leaf for each query row. It has two settings, the source column and the encoding. WriteXml saves
 * both as child elements, using the encoding's name, and LoadXml parses them back. Execute reads
 * the source text, picks the decoder from SourceEncoding and writes the resulting bytes between
 * the BeforeExecute and AfterExecute hooks. The stored value holds a byte array, not a string.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	public class TextToBinaryParser : Parser
	{
		/// <summary>
		/// Persisted by name, not by number. The numeric values matter only in code, and an unset
		/// field defaults to Base64 (0).
		/// </summary>
		public enum BinaryEncoding : int
		{
			Base64 = 0, BinHex = 1
		}
		#region Parameters

		/// <summary>
		/// Column name as set by the user; lowercased only at lookup time in Execute.
		/// </summary>
		protected string _sourceColumn;
		protected BinaryEncoding _encoding;

		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("A column containing Base64 or BinHex encoded binary data.")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("TextToBinaryParser.SourceColumn.Set", Leaf); } }
		[System.ComponentModel.DisplayName("Encoding")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The encoding of the source column.")]
		public BinaryEncoding SourceEncoding { get { return _encoding; } set { _encoding = value; Leaf.OnUpdateForm("TextToBinaryParser.SourceColumn.Set", Leaf); } }

		/// <summary>
		/// Finds the source leaf in the parent query element by column name. SourceLeafName returns
		/// null if none matches.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public TextToBinaryParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Text to Binary";
			_description = "Decodes the encoded content of the source column to a byte array. Select whether to decode a Base64 encoded binary or a BinHex encoded binary.";
		}

		public TextToBinaryParser(Model.Leaf leaf, string sourceColumn, BinaryEncoding encoding) : this(leaf)
		{
			SourceColumn = sourceColumn;
			SourceEncoding = encoding;
		}

		public TextToBinaryParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// A copy takes over the original's leaf, column and encoding.
		/// </summary>
		public TextToBinaryParser(TextToBinaryParser copy) : this(copy._leaf, copy.SourceColumn, copy.SourceEncoding)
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
				else if (string.Compare("Encoding", child.LocalName, true) == 0)
				{
					// Enum.Parse here is case-sensitive and throws on an unknown name, so only
					// names such as "Base64" or "BinHex" load. These are the forms WriteXml
					// writes.
					SourceEncoding = (BinaryEncoding)Enum.Parse(typeof(BinaryEncoding), child.InnerText);
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "TextToBinaryParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			// Writes the enum's name, e.g. "BinHex", so LoadXml can parse it back.
			writer.WriteElementString("Marshal", "Encoding", "http://www.sylebex.com/Marshal", SourceEncoding.ToString());

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// An empty column makes the parser decode its own leaf's current text and replace it
			// with the bytes. Otherwise, e.g., "Image" is read from key "image".
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			if (!data.ContainsKey(SourceKey))
				throw new Exception("TextToBinaryParser: Source data missing for source column \"" + SourceKey + "\"");

			BeforeExecute(data, parentData);
			// Starts empty, so a null or empty source value, or an encoding matching neither
			// branch, stores a zero-length array.
			byte[] DataBuffer = new byte[] { };

			if (!string.IsNullOrEmpty(data[SourceKey].ValueAsString(false)))
			{
				if (SourceEncoding == BinaryEncoding.Base64)
				{
					// Convert.FromBase64String throws a FormatException on malformed input, which
					// ends Execute before the result is written. For example, "AQID" decodes to
					// the bytes 1, 2, 3.
					DataBuffer = System.Convert.FromBase64String(data[SourceKey].ValueAsString(false));
				}
				else if (SourceEncoding == BinaryEncoding.BinHex)
				{
					DataBuffer = Globals.FromBinHexString(data[SourceKey].ValueAsString(false));
				}
			}

			// The stored value carries a byte[] payload. Later parsers that check for byte[] data,
			// such as the hash and size parsers, can use it without re-encoding.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(DataBuffer));
			else
				data[_leaf.DataID()] = new QryData(DataBuffer);
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> Values = new List<string>();

			Values.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
				Values.Add(SourceColumn);
			// Unlike the column, the encoding is always listed, e.g. "Text to Binary, image,
			// Base64".
			Values.Add(SourceEncoding.ToString());

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Applies a rename only when a column is set and matches oldVal ignoring case. Going
			// through the property notifies the form.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
