/*
 * Extracts one substring from a row value with a regular expression. The source column, the
 * pattern and the case flag are settings that LoadXml and WriteXml round-trip as element text.
 * Execute checks that the source exists and that a pattern is set. It then runs Regex.Match on the
 * string form of the source value and stores either the matched text or null under the leaf's data
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Stores the first match of a regular expression in the source column, or null when nothing
	/// matches, under this leaf's data ID.
	/// </summary>
	public class RegExParser : Parser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The column to search.")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("RegExParser.SourceColumn.Set", Leaf); } }

		protected string _pattern;
		[System.ComponentModel.DisplayName("Pattern")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The regular expression pattern to search for, e.g. \\d+ returns the first number of the source column.")]
		public string Pattern { get { return _pattern; } set { _pattern = value; Leaf.OnUpdateForm("RegExParser.Pattern.Set", Leaf); } }

		/// <summary>
		/// Defaults to false, so matching is case-sensitive unless a setting or loaded xml turns
		/// this on.
		/// </summary>
		protected bool _ignoreCase;
		[System.ComponentModel.DisplayName("Ignore case")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("If true, the pattern match is case insensitive.")]
		public bool IgnoreCase { get { return _ignoreCase; } set { _ignoreCase = value; Leaf.OnUpdateForm("RegExParser.IgnoreCase.Set", Leaf); } }

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public RegExParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Regular expression";
			_description = "Returns the first match of the regular expression pattern in the source column. If the pattern is not matched, the value is empty.";
		}

		public RegExParser(Model.Leaf leaf, string sourceColumn, string pattern, bool ignoreCase) : this(leaf)
		{
			SourceColumn = sourceColumn;
			Pattern = pattern;
			IgnoreCase = ignoreCase;
		}

		public RegExParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public RegExParser(RegExParser copy) : this(copy._leaf, copy.SourceColumn, copy.Pattern, copy.IgnoreCase)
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
				else if (string.Compare("Pattern", child.LocalName, true) == 0)
				{
					Pattern = child.InnerText;
				}
				else if (string.Compare("IgnoreCase", child.LocalName, true) == 0)
				{
					// bool.Parse accepts true or false in any case, which covers the lower-case
					// text that WriteXml writes. Any other text throws, and the exception leaves
					// LoadXml.
					IgnoreCase = bool.Parse(child.InnerText);
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "RegExParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			writer.WriteElementString("Marshal", "Pattern", "http://www.sylebex.com/Marshal", Pattern);
			writer.WriteElementString("Marshal", "IgnoreCase", "http://www.sylebex.com/Marshal", IgnoreCase.ToString().ToLower());

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// With an empty source column, the leaf's own value is searched, and the match then
			// replaces it.
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			if (!data.ContainsKey(SourceKey))
				throw new Exception("RegExParser: Source data missing for source column \"" + SourceKey + "\"");

			// The pattern check comes before BeforeExecute, so a parser without a pattern throws
			// while the row is still untouched.
			if (string.IsNullOrEmpty(Pattern))
				throw new Exception("RegExParser: No pattern supplied");

			BeforeExecute(data, parentData);

			// Only the leftmost match is taken, and the whole match is stored rather than any
			// group. For example, \d+ on "Invoice 42, page 7" gives 42.
			Match match = Regex.Match(data[SourceKey].ValueAsString(false), Pattern, IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
			// When nothing matches, the stored value is null, not an empty string.
			QryData value = new QryData(match.Success ? match.Value : null);

			// Adding or replacing means a repeated run on the same row overwrites the earlier
			// match.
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
			// Example summary: "Regular expression, Body, \d+". Parts that are empty are left out.
			if (!string.IsNullOrEmpty(Pattern))
				Values.Add(Pattern);

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// The old name is matched without regard to case, and an empty source column stays
			// empty.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
