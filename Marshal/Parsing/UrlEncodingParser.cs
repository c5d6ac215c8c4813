/*
 * URL-encodes one value of a row: Execute reads the source column's value as text, encodes it with
 * HttpUtility.UrlEncode and stores the result under this leaf's data ID, adding or overwriting the
 * entry. SourceColumn is the only setting; it notifies the leaf's form when set and round-trips
 * through LoadXml and WriteXml.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Stores the URL encoded text of the source column under this leaf's data ID.
	/// </summary>
	public class UrlEncodingParser : Parser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The column to URL encode")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("UrlEncodingParser.SourceColumn.Set", Leaf); } }

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public UrlEncodingParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "URL encoding";
			_description = "URL encodes the text of the source column, e.g. for use in a web address.";
		}

		public UrlEncodingParser(Model.Leaf leaf, string sourceColumn) : this(leaf)
		{
			SourceColumn = sourceColumn;
		}

		public UrlEncodingParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// The copy shares the original's leaf and so writes under the same data ID.
		/// </summary>
		public UrlEncodingParser(UrlEncodingParser copy) : this(copy._leaf, copy.SourceColumn)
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
			writer.WriteStartElement("Marshal", "UrlEncodingParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// An unset column encodes this leaf's own value, and the result then replaces that
			// value.
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			// Throws before BeforeExecute, so the hooks do not run for a row that lacks the
			// source.
			if (!data.ContainsKey(SourceKey))
				throw new Exception("UrlEncodingParser: Source data missing for source column \"" + SourceKey + "\"");

			BeforeExecute(data, parentData);
			// Text is encoded from its UTF-8 bytes, e.g. "a b&c" gives "a+b%26c". Null gives "".
			string value = HttpUtility.UrlEncode(data[SourceKey].ValueAsString(false));

			// The result is text even for a number source; a byte array is encoded from its Base64
			// text, so its '+', '/' and '=' are escaped as well.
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
			// The text is the name, then the column when one is set.
			if (!string.IsNullOrEmpty(SourceColumn))
				Values.Add(SourceColumn);

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Renames match without regard to case; an unset column stays unset.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
