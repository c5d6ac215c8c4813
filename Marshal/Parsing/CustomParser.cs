/*
 * Runs user-supplied code, taken from the model root's CustomParserCode, once per row. Type names
 * a class in that code's assembly. Execute checks that the name is set and known, creates a fresh
 * instance of the class and calls its public Execute method through reflection. The argument is a
 * ParserData holding the leaf, both data dictionaries, Format and the nine source column names.
 * The custom code reads and writes the row dictionaries itself. This class only keeps the
 * settings, loads and saves them as XML and exposes them in the property grid, where every setter
 * notifies the leaf's form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Xml;
using Marshal.Model;

namespace Marshal.Parsing
{
	public class CustomParser : Parser
	{
		/// <summary>
		/// Name of the method looked up by reflection on the custom type; CustomParserBase supplies
		/// a public Execute(ParserData) that forwards to its virtual Run.
		/// </summary>
		public const string CustomMethodName = "Execute";

		protected string _type;

		/// <summary>
		/// Up to nine column names, handed to the custom code in a fixed order, so the custom code
		/// tells them apart by position.
		/// </summary>
		protected string _sourceColumn1;

		protected string _sourceColumn2;

		protected string _sourceColumn3;

		protected string _sourceColumn4;

		protected string _sourceColumn5;

		protected string _sourceColumn6;

		protected string _sourceColumn7;

		protected string _sourceColumn8;

		protected string _sourceColumn9;

		/// <summary>
		/// Value passed to the custom code when no Format has been loaded; what it means is left to
		/// that code.
		/// </summary>
		protected string _format = "{0}";

		[DisplayName("Type")]
		[Category("Custom code")]
		[Description("Select which embedded custom data processor to use.")]
		public string Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
				Leaf.OnUpdateForm("CustomParser.Type.Set", Leaf);
			}
		}

		[DisplayName("Source column 1")]
		[Category("Data")]
		[Description("A column to extract data from")]
		public string SourceColumn1
		{
			get
			{
				return _sourceColumn1;
			}
			set
			{
				_sourceColumn1 = value;
				Leaf.OnUpdateForm("CustomParser.SourceColumn1.Set", Leaf);
			}
		}

		[DisplayName("Source column 2")]
		[Category("Data")]
		[Description("A column to extract data from")]
		public string SourceColumn2
		{
			get
			{
				return _sourceColumn2;
			}
			set
			{
				_sourceColumn2 = value;
				Leaf.OnUpdateForm("CustomParser.SourceColumn2.Set", Leaf);
			}
		}

		[DisplayName("Source column 3")]
		[Category("Data")]
		[Description("A column to extract data from")]
		public string SourceColumn3
		{
			get
			{
				return _sourceColumn3;
			}
			set
			{
				_sourceColumn3 = value;
				Leaf.OnUpdateForm("CustomParser.SourceColumn3.Set", Leaf);
			}
		}

		[DisplayName("Source column 4")]
		[Category("Data")]
		[Description("A column to extract data from")]
		public string SourceColumn4
		{
			get
			{
				return _sourceColumn4;
			}
			set
			{
				_sourceColumn4 = value;
				Leaf.OnUpdateForm("CustomParser.SourceColumn4.Set", Leaf);
			}
		}

		[DisplayName("Source column 5")]
		[Category("Data")]
		[Description("A column to extract data from")]
		public string SourceColumn5
		{
			get
			{
				return _sourceColumn5;
			}
			set
			{
				_sourceColumn5 = value;
				Leaf.OnUpdateForm("CustomParser.SourceColumn5.Set", Leaf);
			}
		}

		[DisplayName("Source column 6")]
		[Category("Data")]
		[Description("A column to extract data from")]
		public string SourceColumn6
		{
			get
			{
				return _sourceColumn6;
			}
			set
			{
				_sourceColumn6 = value;
				Leaf.OnUpdateForm("CustomParser.SourceColumn6.Set", Leaf);
			}
		}

		[DisplayName("Source column 7")]
		[Category("Data")]
		[Description("A column to extract data from")]
		public string SourceColumn7
		{
			get
			{
				return _sourceColumn7;
			}
			set
			{
				_sourceColumn7 = value;
				Leaf.OnUpdateForm("CustomParser.SourceColumn7.Set", Leaf);
			}
		}

		[DisplayName("Source column 8")]
		[Category("Data")]
		[Description("A column to extract data from")]
		public string SourceColumn8
		{
			get
			{
				return _sourceColumn8;
			}
			set
			{
				_sourceColumn8 = value;
				Leaf.OnUpdateForm("CustomParser.SourceColumn8.Set", Leaf);
			}
		}

		[DisplayName("Source column 9")]
		[Category("Data")]
		[Description("A column to extract data from")]
		public string SourceColumn9
		{
			get
			{
				return _sourceColumn9;
			}
			set
			{
				_sourceColumn9 = value;
				Leaf.OnUpdateForm("CustomParser.SourceColumn9.Set", Leaf);
			}
		}

		[DisplayName("Format")]
		[Category("Data")]
		[Description("Date time format, e.g. yyyy-MM-dd")]
		public string Format
		{
			get
			{
				return _format;
			}
			set
			{
				_format = value;
				Leaf.OnUpdateForm("FormatParser.Format.Set", Leaf);
			}
		}

		public CustomParser(Leaf leaf) : base(leaf)
		{
			_name = "Custom";
			_description = "Implement your own data processor. Your c# code is compiled at execution time.";
		}

		public CustomParser(Leaf leaf, XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// Copies the fields directly rather than through the setters, so building a copy raises no
		/// form updates.
		/// </summary>
		public CustomParser(CustomParser copy) : this(copy._leaf)
		{
			_type = copy.Type;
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

		public string ColumnNameToLeafName(string columnName)
		{
			// Maps a column name to the XML element name of its leaf. It returns null when there
			// is no enclosing query element or no leaf matches.
			QueryElement queryElement = _leaf.FindParentQueryElement();
			if (queryElement != null)
			{
				Leaf leaf = queryElement.FindLeafByColumnName(columnName);
				if (leaf == null)
				{
					return null;
				}
				return leaf.XmlElement;
			}
			return null;
		}

		protected override void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode childNode in xmlNode.ChildNodes)
			{
				if (string.Compare("Format", childNode.LocalName, ignoreCase: true) == 0)
				{
					Format = childNode.InnerText;
				}
				else if (string.Compare("SourceColumn", childNode.LocalName, ignoreCase: true) == 0)
				{
					// The first column is stored under the unnumbered element name SourceColumn,
					// matching what WriteXml writes; elements with other names are ignored.
					SourceColumn1 = childNode.InnerText;
				}
				else if (string.Compare("SourceColumn2", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn2 = childNode.InnerText;
				}
				else if (string.Compare("SourceColumn3", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn3 = childNode.InnerText;
				}
				else if (string.Compare("SourceColumn4", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn4 = childNode.InnerText;
				}
				else if (string.Compare("SourceColumn5", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn5 = childNode.InnerText;
				}
				else if (string.Compare("SourceColumn6", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn6 = childNode.InnerText;
				}
				else if (string.Compare("SourceColumn7", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn7 = childNode.InnerText;
				}
				else if (string.Compare("SourceColumn8", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn8 = childNode.InnerText;
				}
				else if (string.Compare("SourceColumn9", childNode.LocalName, ignoreCase: true) == 0)
				{
					SourceColumn9 = childNode.InnerText;
				}
				else if (string.Compare("Type", childNode.LocalName, ignoreCase: true) == 0)
				{
					Type = childNode.InnerText;
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "CustomParser", "http://www.vendor.example/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.vendor.example/Marshal", SourceColumn1);
			writer.WriteElementString("Marshal", "SourceColumn2", "http://www.vendor.example/Marshal", SourceColumn2);
			writer.WriteElementString("Marshal", "SourceColumn3", "http://www.vendor.example/Marshal", SourceColumn3);
			writer.WriteElementString("Marshal", "SourceColumn4", "http://www.vendor.example/Marshal", SourceColumn4);
			writer.WriteElementString("Marshal", "SourceColumn5", "http://www.vendor.example/Marshal", SourceColumn5);
			writer.WriteElementString("Marshal", "SourceColumn6", "http://www.vendor.example/Marshal", SourceColumn6);
			writer.WriteElementString("Marshal", "SourceColumn7", "http://www.vendor.example/Marshal", SourceColumn7);
			writer.WriteElementString("Marshal", "SourceColumn8", "http://www.vendor.example/Marshal", SourceColumn8);
			writer.WriteElementString("Marshal", "SourceColumn9", "http://www.vendor.example/Marshal", SourceColumn9);
			writer.WriteElementString("Marshal", "Format", "http://www.vendor.example/Marshal", Format);
			writer.WriteElementString("Marshal", "Type", "http://www.vendor.example/Marshal", Type);
			writer.WriteEndElement();
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// Unlike the other parsers here, BeforeExecute runs before the settings are checked,
			// so the hook has already fired when one of the checks below throws.
			BeforeExecute(data, parentData);
			// The code belongs to the model root, so every custom parser in the model draws on the
			// same compiled assembly.
			CustomParserCode customParserCode = _leaf.FindRoot().CustomParserCode;
			if (string.IsNullOrWhiteSpace(Type))
			{
				throw new Exception(string.Format("You must specify which custom code to execute."));
			}
			// Types lists the type names available in the compiled code. The error text adds the
			// code's state, or says that no code exists when the code text is blank.
			if (!customParserCode.Types.Contains(Type))
			{
				throw new Exception(string.Format("This model does not contain any custom code of type {0}. Custom code state: {1}", Type, string.IsNullOrWhiteSpace(customParserCode.Code) ? "This model does not contain any custom parser code." : customParserCode.GetState()));
			}
			// CreateInstance needs a public parameterless constructor. A new instance is made on
			// every call, so fields in the custom class keep no values from one row to the next.
			MethodInfo method = customParserCode.Assembly.GetType(Type).GetMethod(CustomMethodName);
			object instance = customParserCode.Assembly.CreateInstance(Type);
			// The nine column names are passed in order, with unset ones as null; an exception
			// thrown inside the custom code reaches the caller wrapped in a
			// TargetInvocationException.
			method.Invoke(instance, BindingFlags.InvokeMethod, null, new object[1]
			{
				new ParserData(_leaf, data, parentData, Format, new string[9] { SourceColumn1, SourceColumn2, SourceColumn3, SourceColumn4, SourceColumn5, SourceColumn6, SourceColumn7, SourceColumn8, SourceColumn9 })
			}, CultureInfo.CurrentCulture);
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> list = new List<string>();
			list.Add(Name);
			// The summary shows the name and the chosen type only, not the source columns or the
			// format.
			if (!string.IsNullOrEmpty(Type))
			{
				list.Add(Type);
			}
			return string.Join(", ", list.ToArray());
		}
	}
}
