/*
 * Measures a column's data in bytes for each query row and stores the count as text under this
 * parser's leaf. SourceColumn selects the input; it is written and read as an XML child element
 * and follows column renames through UpdateSourceColumn. Execute checks that the source exists and
 * runs BeforeExecute. It converts the value to a byte buffer, records the buffer length and then
 * runs AfterExecute.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Marshal.Parsing
{
	public class SizeParser : Parser
	{
		#region Parameters

		/// <summary>
		/// Column name as configured. Only Execute lowercases it, for the dictionary lookup.
		/// </summary>
		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The column to calculate the size of")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("SizeParser.SourceColumn.Set", Leaf); } }

		/// <summary>
		/// Resolves the source leaf from the parent query element by column name. SourceLeafName is
		/// null if no leaf matches.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public SizeParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Size";
			_description = "Calculates the size of the binary data in the source column.";
		}

		public SizeParser(Model.Leaf leaf, string sourceColumn) : this(leaf)
		{
			SourceColumn = sourceColumn;
		}

		public SizeParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public SizeParser(SizeParser copy) : this(copy._leaf, copy.SourceColumn)
		{
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				// Case-insensitive local-name match; other children are ignored and a later
				// SourceColumn overrides an earlier one.
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn = child.InnerText;
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "SizeParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// Without a configured column, the size of this leaf's own value is measured and then
			// replaces it. A column "File" is read from key "file".
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			if (!data.ContainsKey(SourceKey))
				throw new Exception("SizeParser: Source data missing for source column \"" + SourceKey + "\"");

			BeforeExecute(data, parentData);

			// Binary values are measured directly. Text is first UTF-8 encoded, so the count is in
			// bytes, not characters.
			byte[] DataBuffer = (data[SourceKey].DataType == typeof(byte[]) ? (byte[])data[SourceKey].Value : string.IsNullOrEmpty(data[SourceKey].ValueAsString(false)) ? new byte[] { } : Encoding.UTF8.GetBytes(data[SourceKey].ValueAsString(false)));
			// For example, "héllo" is five characters but six bytes, so it gives "6", and an empty
			// or null string gives "0".
			string Size = DataBuffer.Length.ToString();

			// Creates or overwrites the leaf's entry, keeping one size value per row.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(Size));
			else
				data[_leaf.DataID()] = new QryData(Size);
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
			// Renames only a non-empty column name that equals oldVal ignoring case, going through
			// the setter so the form update is raised.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}

}
