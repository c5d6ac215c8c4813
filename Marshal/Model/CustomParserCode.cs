/*
 * Represents user-written parser code within the model. It offers a sample parser template, builds
 * the code through the base class and marks build failures as coming from the custom parser. It
 * can copy itself and reports in plain text why the code cannot be used. GetState checks for empty
 * code, then compile errors, then a valid signature, then a matching machine, and returns an empty
 * string when nothing blocks use.
 */
using System;
using System.Xml;

namespace Marshal.Model
{
	public class CustomParserCode : CustomCode
	{
		public override string Namespace	{ get { return "Marshal.Parsing.Custom"; } }
		public override string RootElementName { get { return "CustomParserCode"; } }

		/// <summary>
		/// Sample code.
		/// </summary>
		public override string SampleCode
		{
			get
			{
				// The template derives from CustomParserBase and overrides Run. It reads the
				// format, source column names and values from IParserData and writes the result
				// back with SetValue, showing both string.Format over the column values and
				// data.ToString().
				return "using System;\r\nusing System.Collections.Generic;\r\nusing System.ComponentModel;\r\nusing Marshal.Model;\r\nnamespace Marshal.Parsing.Custom\r\n{\r\n    public class MyCustomParser: CustomParserBase\r\n    {\r\n        public override void Run(IParserData data)\r\n        {\r\n            // Get the format string.\r\n            string format = data.Format;\r\n\r\n            // Get all specified source column names.\r\n            string[] columnNames = data.SourceColumnNames;\r\n\r\n            // Get the first column name.\r\n            string n1 = columnNames[0];\r\n\r\n            // Get the value of the first column by name.\r\n            object v1a = data.GetValue(n1);\r\n\r\n            // Get the value of the first column by index.\r\n            object v1b = data.GetValue(0);\r\n\r\n            // Get the values for all the source columns\r\n            object[] columnValues = data.GetSourceColumnValues();\r\n\r\n            // Get the formatted string value.\r\n            string formattedData_a = string.Format(format, columnValues);\r\n\r\n            // Get the formatted string value.\r\n            string formattedData_b = data.ToString();\r\n\r\n            // Set the value of the current node.\r\n            data.SetValue(formattedData_b);\r\n        }\r\n    }\r\n}";
			}
		}

		#region Constructor

		public CustomParserCode()
		{
		}

		public CustomParserCode(XmlNode xmlNode)
		{
			LoadXml(xmlNode);
		}

		#endregion

		public override void Build()
		{
			try
			{
				base.Build();
			}
			catch (Exception ex)
			{
				// Any failure from the base build is rethrown with the message "Custom parser",
				// and the first exception is kept as InnerException.
				throw new Exception("Custom parser", ex);
			}
		}

		public static CustomParserCode Clone(CustomParserCode original)
		{
			// The new instance gets only these six values from the original: signer, machine, time
			// stamp, signature, Code and UsesAssemblies.
			return new CustomParserCode() { _signedBy = original.SignedBy, _machine = original.Machine, _timeStamp = original.TimeStamp, _signature = original.Signature, Code = original.Code, UsesAssemblies = original.UsesAssemblies };
		}

		/// <summary>
		/// Gets the state of the custom data processor. This is an explanation of why the data processor does not work if it does not work.
		/// </summary>
		/// <returns>A string that explains the state of the data processor.</returns>
		public override string GetState()
		{
			// Empty code is not an error, so it yields the same empty string as code that passes
			// every check.
			if (String.IsNullOrWhiteSpace(this.Code)) return "";
			if (!String.IsNullOrWhiteSpace(CompileErrors)) return string.Format("The model contains custom data processor code that does not compile.\r\n{0}", CompileErrors);
			if (!this.VerifySignature()) return "The model contains unsigned custom data processor code.";
			if (!this.VerifyMachine()) return string.Format("The model contains custom data processor code that is not signed to be used on this computer. The code is signed for: {0}, but is executed on: {1}.", this._machine, CustomCode.GetMachine());
			return "";
		}
	}
}
