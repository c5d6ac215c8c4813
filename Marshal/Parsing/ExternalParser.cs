/*
 * Runs a configured program once per row as a parser step. Execute picks the source value (the
 * named column, or the leaf's own value when none is set) and writes it as UTF-8 text to the
 * program's standard input. It then waits up to Timeout milliseconds and stores the program's
 * UTF-8 standard output, as text, under the leaf's data ID. A failure to start, a timeout or a
 * nonzero exit code either propagates or, with ErrorHandling other than Throw, stores DBNull
 * instead. The settings are filled by the constructors or by LoadXml and written back by WriteXml
 * under matching element names, and each settable property's setter notifies the leaf's form
 * through OnUpdateForm.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Runs an external program for every row: the text of the source column is written to the
	/// program's standard input, and what the program writes to its standard output is stored
	/// under this leaf's data ID.
	/// </summary>
	public class ExternalParser : Parser
	{
		#region Parameters

		/// <summary>
		/// Column name that Execute looks up in lower case in the row data; when it is empty, the
		/// leaf's own value is piped through the program and then replaced by the output.
		/// </summary>
		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The column whose data is written to the standard input of the program")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("ExternalParser.SourceColumn.Set", Leaf); } }

		protected string _program;
		[System.ComponentModel.DisplayName("Program")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The path of the program to run")]
		public string Program { get { return _program; } set { _program = value; Leaf.OnUpdateForm("ExternalParser.Program.Set", Leaf); } }

		protected string _arguments;
		[System.ComponentModel.DisplayName("Arguments")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The command line arguments of the program")]
		public string Arguments { get { return _arguments; } set { _arguments = value; Leaf.OnUpdateForm("ExternalParser.Arguments.Set", Leaf); } }

		/// <summary>
		/// Milliseconds per row handed to WaitForExit; the default is one minute.
		/// </summary>
		protected int _timeout = 60000;
		[System.ComponentModel.DisplayName("Timeout")]
		[System.ComponentModel.Category("Execution")]
		[System.ComponentModel.Description("The number of milliseconds the program may run for each row.")]
		public int Timeout { get { return _timeout; } set { _timeout = value; Leaf.OnUpdateForm("ExternalParser.Timeout.Set", Leaf); } }

		/// <summary>
		/// Only Throw rethrows a failure from the run; any other value stores DBNull for that row
		/// and execution goes on.
		/// </summary>
		protected EParserErrorHandling _errorHandling = EParserErrorHandling.Continue;
		[System.ComponentModel.DisplayName("Error handling")]
		[System.ComponentModel.Category("Execution")]
		[System.ComponentModel.Description("Error handling")]
		public EParserErrorHandling ErrorHandling { get { return _errorHandling; } set { _errorHandling = value; Leaf.OnUpdateForm("ExternalParser.ErrorHandling.Set", Leaf); } }

		/// <summary>
		/// Resolves the source column to a leaf of the enclosing query element on every read;
		/// hidden from the property grid.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public ExternalParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "External";
			_description = "Runs an external program for every row. The data of the source column is written to the standard input of the program, and the standard output of the program is returned.";
		}

		/// <summary>
		/// Goes through the setters, so each assignment raises OnUpdateForm.
		/// </summary>
		public ExternalParser(Model.Leaf leaf, string sourceColumn, string program, string arguments) : this(leaf)
		{
			SourceColumn = sourceColumn;
			Program = program;
			Arguments = arguments;
		}

		public ExternalParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// Timeout and ErrorHandling are set through their fields, so only the three settings
		/// passed to the other constructor raise OnUpdateForm.
		/// </summary>
		public ExternalParser(ExternalParser copy) : this(copy._leaf, copy.SourceColumn, copy.Program, copy.Arguments)
		{
			_timeout = copy.Timeout;
			_errorHandling = copy.ErrorHandling;
		}

		/// <summary>
		/// Child element names are compared without regard to case and unknown ones are skipped; a
		/// missing element leaves the current value.
		/// </summary>
		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn = child.InnerText;
				}
				else if (string.Compare("Program", child.LocalName, true) == 0)
				{
					Program = child.InnerText;
				}
				else if (string.Compare("Arguments", child.LocalName, true) == 0)
				{
					Arguments = child.InnerText;
				}
				else if (string.Compare("Timeout", child.LocalName, true) == 0)
				{
					// int.Parse throws on text that is not a whole number, so a bad Timeout aborts
					// loading.
					Timeout = int.Parse(child.InnerText);
				}
				else if (string.Compare("ErrorHandling", child.LocalName, true) == 0)
				{
					// An unreadable name falls back to Continue instead of aborting the load; this
					// Enum.Parse overload compares names with case.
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

		/// <summary>
		/// Writes one element per setting with the names LoadXml looks for, Timeout as decimal text
		/// and ErrorHandling by enum name so that Enum.Parse can read it back.
		/// </summary>
		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "ExternalParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			writer.WriteElementString("Marshal", "Program", "http://www.sylebex.com/Marshal", Program);
			writer.WriteElementString("Marshal", "Arguments", "http://www.sylebex.com/Marshal", Arguments);
			writer.WriteElementString("Marshal", "Timeout", "http://www.sylebex.com/Marshal", Timeout.ToString());
			writer.WriteElementString("Marshal", "ErrorHandling", "http://www.sylebex.com/Marshal", ErrorHandling.ToString());

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// For example a SourceColumn of "Body" looks up the key "body".
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			// These checks come before the try, so they throw whatever ErrorHandling says.
			if (!data.ContainsKey(SourceKey))
				throw new Exception("ExternalParser: Source data missing for source column \"" + SourceKey + "\"");

			if (string.IsNullOrEmpty(Program))
				throw new Exception("ExternalParser: Program not specified");

			BeforeExecute(data, parentData);

			QryData value;
			try
			{
				// Shell execution must be off for the standard streams to be redirected; a null
				// Arguments becomes an empty command line.
				ProcessStartInfo info = new ProcessStartInfo(Program, Arguments ?? "");
				info.UseShellExecute = false;
				info.CreateNoWindow = true;
				info.RedirectStandardInput = true;
				info.RedirectStandardOutput = true;
				info.StandardOutputEncoding = Encoding.UTF8;

				using (Process process = Process.Start(info))
				{
					// The output is read asynchronously, so a program writing more than the pipe
					// holds before it has read all its input cannot block.
					System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();
					// Disposing the writer closes standard input, so a program that reads until
					// end of input can finish; this encoding writes no byte order mark before the
					// text.
					using (System.IO.StreamWriter input = new System.IO.StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
						input.Write(data[SourceKey].ValueAsString(false));

					// A program still running after Timeout is killed, and the thrown exception
					// then takes the same ErrorHandling path as any other failure.
					if (!process.WaitForExit(Timeout))
					{
						process.Kill();
						throw new Exception(string.Format("ExternalParser: The program {0} did not finish within {1} ms.", Program, Timeout));
					}
					// A nonzero exit code counts as a failure even when output was written.
					if (process.ExitCode != 0)
						throw new Exception(string.Format("ExternalParser: The program {0} exited with code {1}.", Program, process.ExitCode));

					// Result waits for the asynchronous read to reach the end of the output.
					value = new QryData(output.Result);
				}
			}
			catch (Exception ex)
			{
				// With Continue, a failing program stores DBNull for this row.
				if (ErrorHandling == EParserErrorHandling.Throw)
					throw ex;
				value = new QryData(DBNull.Value);
			}

			// Adds or replaces the leaf's value, so running a row again overwrites the earlier
			// result.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), value);
			else
				data[_leaf.DataID()] = value;
			AfterExecute(data, parentData);
		}

		/// <summary>
		/// Lists the name, then the program and source column if set, e.g. "External, tool.exe,
		/// Body".
		/// </summary>
		public override string ToString()
		{
			List<string> Values = new List<string>();

			Values.Add(Name);
			if (!string.IsNullOrEmpty(Program))
				Values.Add(Program);
			if (!string.IsNullOrEmpty(SourceColumn))
				Values.Add(SourceColumn);

			return String.Join(", ", Values.ToArray());
		}
		/// <summary>
		/// Renames a matching column reference without regard to case; an unset source column stays
		/// unset.
		/// </summary>
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
