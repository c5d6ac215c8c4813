/*
 * Checks that one column of the current row parses as a date and/or time in an exact format, and
 * stores the parsed DateTime under this leaf's data key. Execute resolves the source key and
 * requires both a source entry and a format. It then parses the value with the invariant culture.
 * When parsing fails, it stores null if empty entries are allowed and the value is blank, and
 * otherwise throws. Settings come from the constructors or LoadXml, are saved by WriteXml and
 * follow column renames through UpdateSourceColumn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Globalization;
using Marshal.Model;

namespace Marshal.Parsing
{
	public class DateTimeValidationParser : Parser
	{
		protected string _sourceColumn;
		/// <summary>
		/// Has no default, so Execute throws until a format is set.
		/// </summary>
		protected string _format;
		protected bool _allowEmptyEntries;

		[DisplayName("Source column")]
		[Category("Settings")]
		[Description("The column to validate.")]
		public string SourceColumn
		{
			get
			{
				return _sourceColumn;
			}
			set
			{
				_sourceColumn = value;
				Leaf.OnUpdateForm("DateTimeValidationParser.SourceColumn.Set", Leaf);
			}
		}

		[DisplayName("Format")]
		[Category("Settings")]
		[Description("The date format the value of the source column must conform to, e.g. yyyy-MM-hh or MM/dd/yyyy")]
		public string Format
		{
			get
			{
				return _format;
			}
			set
			{
				_format = value;
				Leaf.OnUpdateForm("DateTimeValidationParser.Format.Set", Leaf);
			}
		}

		[DisplayName("Allow empty entries")]
		[Category("Settings")]
		[Description("If false, empty entries of the source column will generate exceptions.")]
		public bool AllowEmptyEntries
		{
			get
			{
				return _allowEmptyEntries;
			}
			set
			{
				_allowEmptyEntries = value;
				Leaf.OnUpdateForm("DateTimeValidationParser.AllowEmptyEntries.Set", Leaf);
			}
		}

		[Browsable(false)]
		public Leaf SourceLeaf
		{
			get
			{
				return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn);
			}
		}

		[Browsable(false)]
		public string SourceLeafName
		{
			get
			{
				Leaf sourceLeaf = SourceLeaf;
				if (sourceLeaf == null)
				{
					return null;
				}
				return sourceLeaf.XmlElement;
			}
		}

		public DateTimeValidationParser(Leaf leaf) : base(leaf)
		{
			_name = "DateTime Validation";
			_description = "Vaildates that the string value of the source column is a date (and/or time) that conforms to the specified format. If the source column does not contain a valid date, the processor will throw an exception terminating the export.";
		}

		/// <summary>
		/// Goes through the setters, so each of the three values raises its own form update.
		/// </summary>
		public DateTimeValidationParser(Leaf leaf, string sourceColumn, string format, bool allowEmptyEntries) : this(leaf)
		{
			SourceColumn = sourceColumn;
			Format = format;
			AllowEmptyEntries = allowEmptyEntries;
		}

		public DateTimeValidationParser(Leaf leaf, XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public DateTimeValidationParser(DateTimeValidationParser copy) : this(copy._leaf, copy.SourceColumn, copy.Format, copy.AllowEmptyEntries)
		{
		}

		protected override void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode childNode in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn = childNode.InnerText;
				}
				else if (string.Compare("Format", childNode.LocalName, ignoreCase: true) == 0)
				{
					Format = childNode.InnerText;
				}
				else if (string.Compare("AllowEmptyEntries", childNode.LocalName, ignoreCase: true) == 0)
				{
					// bool.Parse accepts only true or false, in any letter case; any other text
					// makes the XML-loading constructor throw.
					AllowEmptyEntries = bool.Parse(childNode.InnerText);
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "DateTimeValidationParser", "http://www.vendor.example/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.vendor.example/Marshal", SourceColumn);
			writer.WriteElementString("Marshal", "Format", "http://www.vendor.example/Marshal", Format);
			writer.WriteElementString("Marshal", "AllowEmptyEntries", "http://www.vendor.example/Marshal", AllowEmptyEntries.ToString().ToLower());
			writer.WriteEndElement();
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// The key is the lower-cased column name, or the leaf's own key when no column is set;
			// in that case the leaf validates its own value and overwrites it with the parsed
			// result.
			string sourceKey = (string.IsNullOrEmpty(SourceColumn) ? _leaf.DataID() : SourceColumn.ToLower());
			if (!data.ContainsKey(sourceKey))
			{
				throw new Exception("DateTimeValidationParser: Source data missing for source column \"" + sourceKey + "\"");
			}
			// Both checks run before BeforeExecute, so a missing source or format throws without
			// running either hook.
			if (string.IsNullOrEmpty(Format))
			{
				throw new Exception("DateTimeValidationParser: No DateTime validation format supplied");
			}
			BeforeExecute(data, parentData);
			DateTime result;
			// DateTimeStyles.None demands an exact match: with format yyyy-MM-dd, a value with a
			// leading space or an added time part fails.
			if (DateTime.TryParseExact(data[sourceKey].ValueAsString(false), Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
			{
				if (!data.ContainsKey(_leaf.DataID()))
				{
					data.Add(_leaf.DataID(), new QryData(result));
				}
				else
				{
					// An existing entry is changed in place by setting its Value, not replaced.
					data[_leaf.DataID()].Value = result;
				}
			}
			else if (AllowEmptyEntries && string.IsNullOrWhiteSpace(data[sourceKey].ValueAsString(false)))
			{
				// Reached only when parsing failed and the value is null, empty or whitespace;
				// with AllowEmptyEntries false, such values fall through to the exception.
				if (!data.ContainsKey(_leaf.DataID()))
				{
					data.Add(_leaf.DataID(), new QryData(null));
				}
				else
				{
					data[_leaf.DataID()].Value = null;
				}
			}
			else
			{
				// The message quotes at most the first 50 characters of the offending value.
				throw new Exception($"DateTimeValidationParser: The source column value <{(data[sourceKey]==null ? "":data[sourceKey].ValueAsString(false).Substring(0, Math.Min(50, data[sourceKey].ValueAsString(false).Length)))}> is not a valid date (and/or time) conforming to the specified format {Format}.");
			}
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> list = new List<string>();
			list.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
			{
				list.Add(SourceColumn);
			}
			if (!string.IsNullOrEmpty(Format))
			{
				list.Add(Format);
			}
			// The flag is always listed, even when the source column and the format are empty.
			list.Add("Allow emty entries = " + AllowEmptyEntries.ToString().ToLower());
			return string.Join(", ", list.ToArray());
		}

		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Matching is case-insensitive, and an unset source column is never rebound.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, ignoreCase: true) == 0)
			{
				SourceColumn = newVal;
			}
		}
	}
}
