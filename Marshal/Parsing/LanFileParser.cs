using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Reads the file whose path (local or UNC) is held in the source column and stores its bytes
	/// in this leaf's slot. The file is exported beside the xml under its own name.
	/// </summary>
	public class LanFileParser : FileParser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("A column containing the full path of the file, e.g. \\\\server\\share\\file.pdf")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("LanFileParser.SourceColumn.Set", Leaf); } }

		protected EParserErrorHandling _errorHandling = EParserErrorHandling.Continue;
		[System.ComponentModel.DisplayName("Error handling")]
		[System.ComponentModel.Category("Execution")]
		[System.ComponentModel.Description("Error handling")]
		public EParserErrorHandling ErrorHandling { get { return _errorHandling; } set { _errorHandling = value; Leaf.OnUpdateForm("LanFileParser.ErrorHandling.Set", Leaf); } }

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public LanFileParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "LAN file";
			_description = "Reads the file at the path held by the source column. The file is saved beside the xml document, which holds the relative path of the file.";
		}

		public LanFileParser(Model.Leaf leaf, string sourceColumn) : this(leaf)
		{
			SourceColumn = sourceColumn;
		}

		public LanFileParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public LanFileParser(LanFileParser copy) : this(copy._leaf, copy.SourceColumn)
		{
			_errorHandling = copy.ErrorHandling;
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn = child.InnerText;
				}
				else if (string.Compare("ErrorHandling", child.LocalName, true) == 0)
				{
					try
					{
						ErrorHandling = (EParserErrorHandling)Enum.Parse(typeof(EParserErrorHandling), child.InnerText);
					}
					catch (Exception)
					{
						ErrorHandling = EParserErrorHandling.Continue;
					}
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "LanFileParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			writer.WriteElementString("Marshal", "ErrorHandling", "http://www.sylebex.com/Marshal", ErrorHandling.ToString());

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// With no source column set, the leaf's own value is taken as the path.
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			if (!data.ContainsKey(SourceKey))
				throw new Exception("LanFileParser: Source data missing for source column \"" + SourceKey + "\"");

			BeforeExecute(data, parentData);

			QryData value;
			try
			{
				value = new QryData(File.ReadAllBytes(data[SourceKey].ValueAsString(false)));
			}
			catch (Exception ex)
			{
				// With Continue, a missing or unreadable file stores null for this row.
				if (ErrorHandling == EParserErrorHandling.Throw)
					throw ex;
				value = new QryData(null);
			}

			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), value);
			else
				data[_leaf.DataID()] = value;
			AfterExecute(data, parentData);
		}

		/// <summary>
		/// The file keeps the name it has on the LAN. Without a source column the path was replaced
		/// by the bytes, and the file is named by a new guid.
		/// </summary>
		public override string FileName(Dictionary<string, QryData> data)
		{
			string path = !string.IsNullOrEmpty(SourceColumn) && data.ContainsKey(SourceColumn.ToLower()) ? data[SourceColumn.ToLower()].ValueAsString(false) : null;
			if (string.IsNullOrWhiteSpace(path))
				return base.FileName(data);
			return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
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
