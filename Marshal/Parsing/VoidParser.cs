/*
 * Holds a source column and a free-text configuration string for a leaf without computing anything
 * of its own. Both settings are written as XML child elements by WriteXml and restored by LoadXml,
 * and the column follows renames through UpdateSourceColumn. The class defines no Execute
 * override, so running it falls to the base Parser. The configuration text is only stored,
 * persisted and shown in ToString; nothing here reads it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	public class VoidParser : Parser
	{
		#region Parameters

		/// <summary>
		/// Name of the column whose data the processor is given. It is kept as entered, and
		/// UpdateSourceColumn compares against it directly.
		/// </summary>
		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("Column data supplied to the processor")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("VoidParser.SourceColumn.Set", Leaf); } }
		/// <summary>
		/// Opaque configuration text. This class never interprets it, only stores, saves and
		/// displays it.
		/// </summary>
		protected string _configuration;
		[System.ComponentModel.DisplayName("Configuration")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("Configuration for the processor")]
		public string Configuration { get { return _configuration; } set { _configuration = value; Leaf.OnUpdateForm("VoidParser.Configuration.Set", Leaf); } }

		/// <summary>
		/// Looks up the leaf for SourceColumn in the parent query element. SourceLeafName is null
		/// when there is no match.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public VoidParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Void";
			_description = "The Void parser does nothing when executed by Marshal. The parser is primarily used by external applications, that need to add special behaviour, when executing the model.";
		}

		public VoidParser(Model.Leaf leaf, string sourceColumn, string configuration) : this(leaf)
		{
			SourceColumn = sourceColumn;
			Configuration = configuration;
		}

		public VoidParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// The copy carries the leaf, the column and the configuration string.
		/// </summary>
		public VoidParser(VoidParser copy) : this(copy._leaf, copy.SourceColumn, copy.Configuration)
		{
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				// Both settings match on local name ignoring case. Unknown children are skipped,
				// and repeated elements keep the last value.
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn = child.InnerText;
				}
				else if (string.Compare("Configuration", child.LocalName, true) == 0)
				{
					Configuration = child.InnerText;
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "VoidParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			// Both settings are always written, even when unset.
			writer.WriteElementString("Marshal", "Configuration", "http://www.sylebex.com/Marshal", Configuration);

			writer.WriteEndElement(); // type
		}

		public override string ToString()
		{
			List<string> Values = new List<string>();

			Values.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
				Values.Add(SourceColumn);
			// Empty settings are left out, so the text ranges from "Void" to, e.g., "Void, body,
			// mode=fast".
			if (!string.IsNullOrEmpty(Configuration))
				Values.Add(Configuration);

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Renames only a set column equal to oldVal ignoring case. The configuration text is
			// never touched.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
