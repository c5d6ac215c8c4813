/*
 * Rewrites one value of a row: Execute reads the source column's value, runs Regex.Replace with
 * the pattern, the replacement and the case option, and writes the result under this leaf's data
 * ID, adding or overwriting the entry. Every setting is assigned through a property that notifies
 * the leaf's form, including when the constructors and LoadXml assign it. LoadXml and WriteXml
 * round-trip the settings as child elements, and UpdateSourceColumn follows column renames.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Replaces every match of a regular expression in the source column and stores the result
	/// under this leaf's data ID.
	/// </summary>
	public class RegExReplaceParser : Parser
	{
		#region Parameters

		/// <summary>
		/// Execute lower-cases this to match the row keys; an empty or null column makes it read
		/// this leaf's own data ID instead.
		/// </summary>
		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The column to replace in.")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("RegExReplaceParser.SourceColumn.Set", Leaf); } }

		protected string _pattern;
		[System.ComponentModel.DisplayName("Pattern")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The regular expression pattern to replace, e.g. \\s+ matches any run of white space.")]
		public string Pattern { get { return _pattern; } set { _pattern = value; Leaf.OnUpdateForm("RegExReplaceParser.Pattern.Set", Leaf); } }

		protected string _replacement;
		[System.ComponentModel.DisplayName("Replacement")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The replacement text. You may refer to groups of the pattern, e.g. $1.")]
		public string Replacement { get { return _replacement; } set { _replacement = value; Leaf.OnUpdateForm("RegExReplaceParser.Replacement.Set", Leaf); } }

		protected bool _ignoreCase;
		[System.ComponentModel.DisplayName("Ignore case")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("If true, the pattern match is case insensitive.")]
		public bool IgnoreCase { get { return _ignoreCase; } set { _ignoreCase = value; Leaf.OnUpdateForm("RegExReplaceParser.IgnoreCase.Set", Leaf); } }

		/// <summary>
		/// Looks the column up among the leaves of the parent query element; SourceLeafName is null
		/// when no leaf has that column name.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public RegExReplaceParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Regular expression replace";
			_description = "Replaces every match of the regular expression pattern in the source column with the replacement text.";
		}

		public RegExReplaceParser(Model.Leaf leaf, string sourceColumn, string pattern, string replacement, bool ignoreCase) : this(leaf)
		{
			SourceColumn = sourceColumn;
			Pattern = pattern;
			Replacement = replacement;
			IgnoreCase = ignoreCase;
		}

		public RegExReplaceParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// The copy shares the original's leaf, so both parsers write under the same data ID, and
		/// each setting notifies the form again.
		/// </summary>
		public RegExReplaceParser(RegExReplaceParser copy) : this(copy._leaf, copy.SourceColumn, copy.Pattern, copy.Replacement, copy.IgnoreCase)
		{
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				// Names match without regard to case and unknown elements are skipped, so an
				// absent element leaves its setting null or false.
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn = child.InnerText;
				}
				else if (string.Compare("Pattern", child.LocalName, true) == 0)
				{
					Pattern = child.InnerText;
				}
				else if (string.Compare("Replacement", child.LocalName, true) == 0)
				{
					Replacement = child.InnerText;
				}
				else if (string.Compare("IgnoreCase", child.LocalName, true) == 0)
				{
					// bool.Parse accepts only true or false in any case, which is how WriteXml
					// writes them; any other text throws and ends the load.
					IgnoreCase = bool.Parse(child.InnerText);
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "RegExReplaceParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			writer.WriteElementString("Marshal", "Pattern", "http://www.sylebex.com/Marshal", Pattern);
			writer.WriteElementString("Marshal", "Replacement", "http://www.sylebex.com/Marshal", Replacement);
			writer.WriteElementString("Marshal", "IgnoreCase", "http://www.sylebex.com/Marshal", IgnoreCase.ToString().ToLower());

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			// Both checks run before BeforeExecute, so a missing column or an empty pattern throws
			// without the hooks running.
			if (!data.ContainsKey(SourceKey))
				throw new Exception("RegExReplaceParser: Source data missing for source column \"" + SourceKey + "\"");

			if (string.IsNullOrEmpty(Pattern))
				throw new Exception("RegExReplaceParser: No pattern supplied");

			BeforeExecute(data, parentData);

			// A null source value stays null.
			object source = data[SourceKey].Value;
			// Non-null values are replaced in their ToString text and byte arrays in their Base64
			// text, and a null Replacement counts as empty; pattern \s+ with a single space as
			// replacement turns "a  b\tc" into "a b c".
			QryData value = new QryData(source == null || source == DBNull.Value ? null : Regex.Replace(data[SourceKey].ValueAsString(false), Pattern, Replacement ?? "", IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));

			// With SourceColumn unset this is the source key, so the result overwrites the value
			// it was made from.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), value);
			else
				data[_leaf.DataID()] = value;
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> Values = new List<string>();

			// Gives the name, then the column and the pattern when they are set, separated by
			// commas.
			Values.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
				Values.Add(SourceColumn);
			if (!string.IsNullOrEmpty(Pattern))
				Values.Add(Pattern);

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Renames match without regard to case; an unset column never takes the new name.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
