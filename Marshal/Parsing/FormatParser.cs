/*
 * Builds one text value per row from up to nine column values. Execute looks each configured
 * source column up in the row data by its lower-case name and passes the nine results, in slot
 * order, to string.Format. It then stores the formatted string under the leaf's data ID, replacing
 * any earlier value. A column that is unset or absent from the row contributes empty text. The
 * settings come from the constructors or LoadXml and are written back by WriteXml, and every
 * setter raises OnUpdateForm on the leaf.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Formats the values of up to nine source columns with a .NET format string and stores the
	/// text under this leaf's data ID. Source column N fills placeholder {N-1}.
	/// </summary>
	public class FormatParser : Parser
	{
		#region Parameters

		/// <summary>
		/// Column names are stored as typed and lowered only for the lookup, so "Name" reads the
		/// key "name"; the nine slots below follow the same pattern, slot N feeding format argument
		/// N-1.
		/// </summary>
		protected string _sourceColumn1;
		[System.ComponentModel.DisplayName("Source column 1")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("A column to extract data from. {0} in the format is replaced with its value.")]
		public string SourceColumn1 { get { return _sourceColumn1; } set { _sourceColumn1 = value; Leaf.OnUpdateForm("FormatParser.SourceColumn1.Set", Leaf); } }

		protected string _sourceColumn2;
		[System.ComponentModel.DisplayName("Source column 2")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("A column to extract data from. {1} in the format is replaced with its value.")]
		public string SourceColumn2 { get { return _sourceColumn2; } set { _sourceColumn2 = value; Leaf.OnUpdateForm("FormatParser.SourceColumn2.Set", Leaf); } }

		protected string _sourceColumn3;
		[System.ComponentModel.DisplayName("Source column 3")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("A column to extract data from. {2} in the format is replaced with its value.")]
		public string SourceColumn3 { get { return _sourceColumn3; } set { _sourceColumn3 = value; Leaf.OnUpdateForm("FormatParser.SourceColumn3.Set", Leaf); } }

		protected string _sourceColumn4;
		[System.ComponentModel.DisplayName("Source column 4")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("A column to extract data from. {3} in the format is replaced with its value.")]
		public string SourceColumn4 { get { return _sourceColumn4; } set { _sourceColumn4 = value; Leaf.OnUpdateForm("FormatParser.SourceColumn4.Set", Leaf); } }

		protected string _sourceColumn5;
		[System.ComponentModel.DisplayName("Source column 5")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("A column to extract data from. {4} in the format is replaced with its value.")]
		public string SourceColumn5 { get { return _sourceColumn5; } set { _sourceColumn5 = value; Leaf.OnUpdateForm("FormatParser.SourceColumn5.Set", Leaf); } }

		protected string _sourceColumn6;
		[System.ComponentModel.DisplayName("Source column 6")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("A column to extract data from. {5} in the format is replaced with its value.")]
		public string SourceColumn6 { get { return _sourceColumn6; } set { _sourceColumn6 = value; Leaf.OnUpdateForm("FormatParser.SourceColumn6.Set", Leaf); } }

		protected string _sourceColumn7;
		[System.ComponentModel.DisplayName("Source column 7")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("A column to extract data from. {6} in the format is replaced with its value.")]
		public string SourceColumn7 { get { return _sourceColumn7; } set { _sourceColumn7 = value; Leaf.OnUpdateForm("FormatParser.SourceColumn7.Set", Leaf); } }

		protected string _sourceColumn8;
		[System.ComponentModel.DisplayName("Source column 8")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("A column to extract data from. {7} in the format is replaced with its value.")]
		public string SourceColumn8 { get { return _sourceColumn8; } set { _sourceColumn8 = value; Leaf.OnUpdateForm("FormatParser.SourceColumn8.Set", Leaf); } }

		protected string _sourceColumn9;
		[System.ComponentModel.DisplayName("Source column 9")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("A column to extract data from. {8} in the format is replaced with its value.")]
		public string SourceColumn9 { get { return _sourceColumn9; } set { _sourceColumn9 = value; Leaf.OnUpdateForm("FormatParser.SourceColumn9.Set", Leaf); } }

		/// <summary>
		/// The default "{0}" copies source column 1 as text, so a parser with just that column set
		/// turns its value into a string.
		/// </summary>
		protected string _format = "{0}";
		[System.ComponentModel.DisplayName("Format")]
		[System.ComponentModel.Category("Data")]
		[System.ComponentModel.Description("Format string, e.g. {0} - {1} or {0:yyyy-MM-dd}")]
		public string Format { get { return _format; } set { _format = value; Leaf.OnUpdateForm("FormatParser.Format.Set", Leaf); } }

		#endregion

		/// <summary>
		/// Starts with no source columns and the "{0}" format; the other constructors build on this
		/// one.
		/// </summary>
		public FormatParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Format";
			_description = "Formats the data of the source columns using the format string. Enter {0} for the value of source column 1, {1} for source column 2 and so on.";
		}

		/// <summary>
		/// Each setter that LoadXml calls raises OnUpdateForm on the leaf.
		/// </summary>
		public FormatParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// All ten settings are copied through the fields, so no OnUpdateForm is raised for them;
		/// the copy keeps the same leaf.
		/// </summary>
		public FormatParser(FormatParser copy) : this(copy._leaf)
		{
			_sourceColumn1 = copy.SourceColumn1;
			_sourceColumn2 = copy.SourceColumn2;
			_sourceColumn3 = copy.SourceColumn3;
			_sourceColumn4 = copy.SourceColumn4;
			_sourceColumn5 = copy.SourceColumn5;
			_sourceColumn6 = copy.SourceColumn6;
			_sourceColumn7 = copy.SourceColumn7;
			_sourceColumn8 = copy.SourceColumn8;
			_sourceColumn9 = copy.SourceColumn9;
			_format = copy.Format;
		}

		/// <summary>
		/// Names compare without regard to case, unknown elements are skipped and missing ones
		/// leave the current value, so a saved element with fewer columns still loads with the rest
		/// unset.
		/// </summary>
		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			// The first source column is saved as "SourceColumn", like CustomParser saves it.
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn1 = child.InnerText;
				}
				else if (string.Compare("SourceColumn2", child.LocalName, true) == 0)
				{
					SourceColumn2 = child.InnerText;
				}
				else if (string.Compare("SourceColumn3", child.LocalName, true) == 0)
				{
					SourceColumn3 = child.InnerText;
				}
				else if (string.Compare("SourceColumn4", child.LocalName, true) == 0)
				{
					SourceColumn4 = child.InnerText;
				}
				else if (string.Compare("SourceColumn5", child.LocalName, true) == 0)
				{
					SourceColumn5 = child.InnerText;
				}
				else if (string.Compare("SourceColumn6", child.LocalName, true) == 0)
				{
					SourceColumn6 = child.InnerText;
				}
				else if (string.Compare("SourceColumn7", child.LocalName, true) == 0)
				{
					SourceColumn7 = child.InnerText;
				}
				else if (string.Compare("SourceColumn8", child.LocalName, true) == 0)
				{
					SourceColumn8 = child.InnerText;
				}
				else if (string.Compare("SourceColumn9", child.LocalName, true) == 0)
				{
					SourceColumn9 = child.InnerText;
				}
				else if (string.Compare("Format", child.LocalName, true) == 0)
				{
					Format = child.InnerText;
				}
			}
		}

		/// <summary>
		/// All nine column elements are written even when empty, and an unset column is read back
		/// as an empty string, which Execute's IsNullOrEmpty check treats as unset.
		/// </summary>
		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "FormatParser", "http://www.sylebex.com/Marshal");
			// Slot 1 must keep the name "SourceColumn" so that LoadXml reads it back into
			// SourceColumn1.
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn1);
			writer.WriteElementString("Marshal", "SourceColumn2", "http://www.sylebex.com/Marshal", SourceColumn2);
			writer.WriteElementString("Marshal", "SourceColumn3", "http://www.sylebex.com/Marshal", SourceColumn3);
			writer.WriteElementString("Marshal", "SourceColumn4", "http://www.sylebex.com/Marshal", SourceColumn4);
			writer.WriteElementString("Marshal", "SourceColumn5", "http://www.sylebex.com/Marshal", SourceColumn5);
			writer.WriteElementString("Marshal", "SourceColumn6", "http://www.sylebex.com/Marshal", SourceColumn6);
			writer.WriteElementString("Marshal", "SourceColumn7", "http://www.sylebex.com/Marshal", SourceColumn7);
			writer.WriteElementString("Marshal", "SourceColumn8", "http://www.sylebex.com/Marshal", SourceColumn8);
			writer.WriteElementString("Marshal", "SourceColumn9", "http://www.sylebex.com/Marshal", SourceColumn9);
			writer.WriteElementString("Marshal", "Format", "http://www.sylebex.com/Marshal", Format);

			writer.WriteEndElement(); // type
		}

		/// <summary>
		/// No source column is required, and nothing here catches errors: a format naming a
		/// placeholder above {8}, or with unbalanced braces, makes string.Format throw a
		/// FormatException out of Execute.
		/// </summary>
		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// BeforeExecute runs before any value is read, and AfterExecute runs only after the
			// new value is stored.
			BeforeExecute(data, parentData);

			// An unset column or one missing from data gives null, which string.Format turns into
			// an empty string.
			string value = string.Format(Format ?? "",
				!string.IsNullOrEmpty(SourceColumn1) && data.ContainsKey(SourceColumn1.ToLower()) ? data[SourceColumn1.ToLower()].Value : null,
				!string.IsNullOrEmpty(SourceColumn2) && data.ContainsKey(SourceColumn2.ToLower()) ? data[SourceColumn2.ToLower()].Value : null,
				!string.IsNullOrEmpty(SourceColumn3) && data.ContainsKey(SourceColumn3.ToLower()) ? data[SourceColumn3.ToLower()].Value : null,
				!string.IsNullOrEmpty(SourceColumn4) && data.ContainsKey(SourceColumn4.ToLower()) ? data[SourceColumn4.ToLower()].Value : null,
				!string.IsNullOrEmpty(SourceColumn5) && data.ContainsKey(SourceColumn5.ToLower()) ? data[SourceColumn5.ToLower()].Value : null,
				!string.IsNullOrEmpty(SourceColumn6) && data.ContainsKey(SourceColumn6.ToLower()) ? data[SourceColumn6.ToLower()].Value : null,
				!string.IsNullOrEmpty(SourceColumn7) && data.ContainsKey(SourceColumn7.ToLower()) ? data[SourceColumn7.ToLower()].Value : null,
				!string.IsNullOrEmpty(SourceColumn8) && data.ContainsKey(SourceColumn8.ToLower()) ? data[SourceColumn8.ToLower()].Value : null,
				!string.IsNullOrEmpty(SourceColumn9) && data.ContainsKey(SourceColumn9.ToLower()) ? data[SourceColumn9.ToLower()].Value : null);

			// The stored value is always a string. For example, "{0}-{1:000}" with "A" in column 1
			// and the integer 7 in column 2 gives "A-007", a DBNull source value formats as empty
			// text, and a null Format gives an empty string.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(value));
			else
				data[_leaf.DataID()] = new QryData(value);
			AfterExecute(data, parentData);
		}

		/// <summary>
		/// Shows the name and, if set, the format, e.g. "Format, {0} - {1}"; the source columns are
		/// not listed.
		/// </summary>
		public override string ToString()
		{
			List<string> Values = new List<string>();

			Values.Add(Name);
			if (!string.IsNullOrEmpty(Format))
				Values.Add(Format);

			return String.Join(", ", Values.ToArray());
		}
		/// <summary>
		/// Each slot is checked on its own, so a column used in several slots is renamed in all of
		/// them; matching ignores case and empty slots stay empty.
		/// </summary>
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			if (!string.IsNullOrEmpty(_sourceColumn1) && string.Compare(_sourceColumn1, oldVal, true) == 0) SourceColumn1 = newVal;
			if (!string.IsNullOrEmpty(_sourceColumn2) && string.Compare(_sourceColumn2, oldVal, true) == 0) SourceColumn2 = newVal;
			if (!string.IsNullOrEmpty(_sourceColumn3) && string.Compare(_sourceColumn3, oldVal, true) == 0) SourceColumn3 = newVal;
			if (!string.IsNullOrEmpty(_sourceColumn4) && string.Compare(_sourceColumn4, oldVal, true) == 0) SourceColumn4 = newVal;
			if (!string.IsNullOrEmpty(_sourceColumn5) && string.Compare(_sourceColumn5, oldVal, true) == 0) SourceColumn5 = newVal;
			if (!string.IsNullOrEmpty(_sourceColumn6) && string.Compare(_sourceColumn6, oldVal, true) == 0) SourceColumn6 = newVal;
			if (!string.IsNullOrEmpty(_sourceColumn7) && string.Compare(_sourceColumn7, oldVal, true) == 0) SourceColumn7 = newVal;
			if (!string.IsNullOrEmpty(_sourceColumn8) && string.Compare(_sourceColumn8, oldVal, true) == 0) SourceColumn8 = newVal;
			if (!string.IsNullOrEmpty(_sourceColumn9) && string.Compare(_sourceColumn9, oldVal, true) == 0) SourceColumn9 = newVal;
		}
	}
}
