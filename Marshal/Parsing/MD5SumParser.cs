/*
 * Turns one column of the row into an MD5 hash string. Execute looks the source value up in the
 * row dictionary, chooses a byte buffer from it, hands the buffer to Globals.CalculateMD5Hash and
 * stores the returned string. The only setting is the source column. LoadXml and WriteXml
 * round-trip it, and UpdateSourceColumn keeps it in step when columns are renamed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Hashes one column with MD5 and stores the hash string under this leaf's data ID.
	/// </summary>
	public class MD5SumParser : Parser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The column of which to calculate MD5 sum")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("MD5SumParser.SourceColumn.Set", Leaf); } }

		/// <summary>
		/// Resolves the source column to its leaf among the columns of the enclosing query. It is
		/// hidden from the property grid, and SourceLeafName gives null when no leaf has that
		/// column name.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public MD5SumParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "MD5";
			_description = "Calculates the MD5 sum of the source column data.\r\n\r\nMD5 is a widely used hash function producing a 128-bit hash value, typically written as 32 hexadecimal digits. It is used to verify that data has not changed.";
		}

		public MD5SumParser(Model.Leaf leaf, string sourceColumn) : this(leaf)
		{
			SourceColumn = sourceColumn;
		}

		public MD5SumParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// The source column is the only setting, so passing it to the two-argument constructor
		/// makes a full copy that shares the original's leaf.
		/// </summary>
		public MD5SumParser(MD5SumParser copy) : this(copy._leaf, copy.SourceColumn)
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
			writer.WriteStartElement("Marshal", "MD5SumParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// Data keys are lower-case column names. With no source column, the leaf hashes its
			// own value, and the hash then replaces that value.
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			if (!data.ContainsKey(SourceKey))
				throw new Exception("MD5SumParser: Source data missing for source column \"" + SourceKey + "\"");

			BeforeExecute(data, parentData);
			// A byte[] value is hashed as it is. Any other value is hashed through its string form
			// in UTF-8, and an empty string gives a zero-length buffer, so every empty source gets
			// the same hash.
			byte[] DataBuffer = (data[SourceKey].DataType == typeof(byte[]) ? (byte[])data[SourceKey].Value : string.IsNullOrEmpty(data[SourceKey].ValueAsString(false)) ? new byte[] { } : Encoding.UTF8.GetBytes(data[SourceKey].ValueAsString(false)));

			string Hash = Globals.CalculateMD5Hash(DataBuffer);

			// The value is added or replaced, so running the parser twice on one row overwrites
			// the earlier hash instead of failing on a duplicate key.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(Hash));
			else
				data[_leaf.DataID()] = new QryData(Hash);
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
			// The old name is matched without regard to case. An empty source column stays empty,
			// so it keeps meaning the leaf's own value.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}

}
