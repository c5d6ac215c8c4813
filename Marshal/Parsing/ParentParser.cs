using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Copies a column of the parent query's row into this leaf's data ID. The source column
	/// names a column of the parent query, so renames of this query's columns pass it by.
	/// </summary>
	public class ParentParser : Parser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("A column of the parent query")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("ParentParser.SourceColumn.Set", Leaf); } }

		#endregion

		public ParentParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Parent";
			_description = "Returns the value of a column of the parent query.";
		}

		public ParentParser(Model.Leaf leaf, string sourceColumn) : this(leaf)
		{
			SourceColumn = sourceColumn;
		}

		public ParentParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public ParentParser(ParentParser copy) : this(copy._leaf, copy.SourceColumn)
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
			writer.WriteStartElement("Marshal", "ParentParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// Parent data keys are lower case, like the row's own.
			string SourceKey = (SourceColumn ?? "").ToLower();

			if (parentData == null || !parentData.ContainsKey(SourceKey))
				throw new Exception("ParentParser: Parent data missing for source column \"" + SourceKey + "\"");

			BeforeExecute(data, parentData);
			// The copy keeps the parent value's type, also for a null value.
			QryData value = new QryData(parentData[SourceKey].Value, parentData[SourceKey].DataType);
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

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// The match ignores case. An unset source column stays unset.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
