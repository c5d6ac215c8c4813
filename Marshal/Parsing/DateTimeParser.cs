/*
 * Stamps a leaf with the current time when a row is processed. Execute reads the local clock once
 * per call and stores, under the leaf's data ID, either a DateTime or, when Format is set,
 * formatted text. The format string is the only setting and round-trips through LoadXml and
 * WriteXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Stores the date and time of execution under this leaf's data ID, as a DateTime or, with a
	/// format set, as text in that format.
	/// </summary>
	public class DateTimeParser : Parser
	{
		#region Parameters

		/// <summary>
		/// A .NET custom or standard DateTime format string; empty or null means no formatting.
		/// </summary>
		protected string _format;
		[System.ComponentModel.DisplayName("Format")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("Date time format, e.g. yyyy-MM-dd. Leave blank to return the date and time as a date time value.")]
		public string Format { get { return _format; } set { _format = value; Leaf.OnUpdateForm("DateTimeParser.Format.Set", Leaf); } }

		#endregion

		public DateTimeParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Date time";
			_description = "Returns the current date and time.";
		}

		public DateTimeParser(Model.Leaf leaf, string format) : this(leaf)
		{
			Format = format;
		}

		public DateTimeParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public DateTimeParser(DateTimeParser copy) : this(copy._leaf, copy.Format)
		{
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (string.Compare("Format", child.LocalName, true) == 0)
				{
					Format = child.InnerText;
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "DateTimeParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "Format", "http://www.sylebex.com/Marshal", Format);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			BeforeExecute(data, parentData);
			// The format is applied under invariant culture, like DateTimeValidationParser reads it.
			QryData value = string.IsNullOrEmpty(Format) ? new QryData(DateTime.Now) : new QryData(DateTime.Now.ToString(Format, CultureInfo.InvariantCulture));
			// Insert or overwrite, so a repeated run on the row keeps the newest time.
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
			// A blank format is left out of the text shown for the leaf.
			if (!string.IsNullOrEmpty(Format))
				Values.Add(Format);

			return String.Join(", ", Values.ToArray());
		}
	}
}
