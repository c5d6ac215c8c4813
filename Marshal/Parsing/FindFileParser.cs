/*
 * Finds exactly one file on disk and stores its whole content as bytes under the leaf's data ID.
 * The root directory and the file search pattern are both format strings whose placeholders {0} to
 * {8} are filled with the values of up to nine source columns from the current row. Settings are
 * set through properties whose setters notify the leaf's form, and they round-trip through LoadXml
 * and WriteXml. Execute checks the pattern, calls BeforeExecute, formats the root and pattern, and
 * requires exactly one match from Directory.GetFiles. ErrorHandling then decides whether a failure
 * in the search or read is rethrown or turns the result into null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Marshal.Model;

namespace Marshal.Parsing
{
	public class FindFileParser : FileParser
	{
		/// <summary>
		/// The nine source column names fill the format placeholders in order: column 1 feeds {0},
		/// column 2 feeds {1}, up to column 9 feeding {8}.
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
		/// With the default "{0}", the file searched for is named exactly by source column 1's
		/// value.
		/// </summary>
		protected string _searchPattern = "{0}";
		/// <summary>
		/// An empty root makes Directory.GetFiles throw an ArgumentException, which Execute handles
		/// according to ErrorHandling.
		/// </summary>
		protected string _rootDirectory = "";
		protected bool _includeSubdir;
		/// <summary>
		/// Any value other than Throw makes Execute store null instead of raising.
		/// </summary>
		protected EParserErrorHandling _errorHandling = EParserErrorHandling.Continue;

		/// <summary>
		/// Each source column setter passes the leaf's form a key naming the property that changed.
		/// </summary>
		[System.ComponentModel.DisplayName("Source column 1")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("You may use column data to format the search pattern. {0} in the pattern vill be replaced with the contents of the source column.")]
		public string SourceColumn1
		{
			get { return _sourceColumn1; }
			set
			{
				_sourceColumn1 = value;
				Leaf.OnUpdateForm("FindFileParser.SourceColumn1.Set", Leaf);
			}
		}

		/// <summary>
		/// For example, with pattern "{0}_{1}.pdf", column 1 holding 42 and column 2 holding "A",
		/// the name searched for is "42_A.pdf".
		/// </summary>
		[System.ComponentModel.DisplayName("Source column 2")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("You may use column data to format the search pattern. {1} in the pattern vill be replaced with the contents of the source column.")]
		public string SourceColumn2
		{
			get { return _sourceColumn2; }
			set
			{
				_sourceColumn2 = value;
				Leaf.OnUpdateForm("FindFileParser.SourceColumn2.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Source column 3")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("You may use column data to format the search pattern. {2} in the pattern vill be replaced with the contents of the source column.")]
		public string SourceColumn3
		{
			get { return _sourceColumn3; }
			set
			{
				_sourceColumn3 = value;
				Leaf.OnUpdateForm("FindFileParser.SourceColumn3.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Source column 4")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("You may use column data to format the search pattern. {3} in the pattern vill be replaced with the contents of the source column.")]
		public string SourceColumn4
		{
			get { return _sourceColumn4; }
			set
			{
				_sourceColumn4 = value;
				Leaf.OnUpdateForm("FindFileParser.SourceColumn4.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Source column 5")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("You may use column data to format the search pattern. {4} in the pattern vill be replaced with the contents of the source column.")]
		public string SourceColumn5
		{
			get { return _sourceColumn5; }
			set
			{
				_sourceColumn5 = value;
				Leaf.OnUpdateForm("FindFileParser.SourceColumn5.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Source column 6")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("You may use column data to format the search pattern. {5} in the pattern vill be replaced with the contents of the source column.")]
		public string SourceColumn6
		{
			get { return _sourceColumn6; }
			set
			{
				_sourceColumn6 = value;
				Leaf.OnUpdateForm("FindFileParser.SourceColumn6.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Source column 7")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("You may use column data to format the search pattern. {6} in the pattern vill be replaced with the contents of the source column.")]
		public string SourceColumn7
		{
			get { return _sourceColumn7; }
			set
			{
				_sourceColumn7 = value;
				Leaf.OnUpdateForm("FindFileParser.SourceColumn7.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Source column 8")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("You may use column data to format the search pattern. {7} in the pattern vill be replaced with the contents of the source column.")]
		public string SourceColumn8
		{
			get { return _sourceColumn8; }
			set
			{
				_sourceColumn8 = value;
				Leaf.OnUpdateForm("FindFileParser.SourceColumn8.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Source column 9")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("You may use column data to format the search pattern. {8} in the pattern vill be replaced with the contents of the source column.")]
		public string SourceColumn9
		{
			get { return _sourceColumn9; }
			set
			{
				_sourceColumn9 = value;
				Leaf.OnUpdateForm("FindFileParser.SourceColumn9.Set", Leaf);
			}
		}

		/// <summary>
		/// Formatted with the same nine values as the pattern, so a literal brace in a path must be
		/// doubled ("{{" or "}}") for string.Format to accept it.
		/// </summary>
		[System.ComponentModel.DisplayName("Root")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The root directory to search for a file. You may use column data to format your path, e.g. c:\\test\\{0}\\{1} where {0} and {1} will be replaced with the content of source column 1 and source column 2.")]
		public string Root
		{
			get { return _rootDirectory; }
			set
			{
				_rootDirectory = value;
				Leaf.OnUpdateForm("FindFileParser.Root.Set", Leaf);
			}
		}

		/// <summary>
		/// After formatting, the result is passed as the search pattern to Directory.GetFiles, so
		/// it may hold the * and ? wildcards; for example "{0}*.xml" with column 1 holding "INV7"
		/// finds "INV7_a.xml".
		/// </summary>
		[System.ComponentModel.DisplayName("SearchPattern")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The search pattern to use to find the file. You may use column data to format your pattern, e.g. {0}.xml. {0} will be replaced with the content of Source column 1.")]
		public string SearchPattern
		{
			get { return _searchPattern; }
			set
			{
				_searchPattern = value;
				Leaf.OnUpdateForm("FindFileParser.SearchPattern.Set", Leaf);
			}
		}

		/// <summary>
		/// Selects SearchOption.AllDirectories over TopDirectoryOnly, which widens the search and
		/// raises the chance of the more-than-one-file error.
		/// </summary>
		[System.ComponentModel.DisplayName("Include subdirectories")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("Find files in the root directory and subdirectories.")]
		public bool IncludeSubdir
		{
			get { return _includeSubdir; }
			set
			{
				_includeSubdir = value;
				Leaf.OnUpdateForm("FindFileParser.IncludeSubdir.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Error handling")]
		[System.ComponentModel.Category("Execution")]
		[System.ComponentModel.Description("Error handling")]
		public EParserErrorHandling ErrorHandling
		{
			get { return _errorHandling; }
			// Only EParserErrorHandling.Throw changes Execute's behaviour; every other value
			// stores null on failure.
			set { _errorHandling = value; Leaf.OnUpdateForm("FindFileParser.ErrorHandling.Set", Leaf); }
		}

		/// <summary>
		/// Starts with the field defaults: pattern "{0}", empty root, no subdirectories and
		/// Continue.
		/// </summary>
		public FindFileParser(Leaf leaf)
			: base(leaf)
		{
			_name = "Find file";
			_description = "Finds a file, at a given location, based on the specified pattern. If no file is found, or if multiple files are found, an exception is thrown.";
		}

		public FindFileParser(Leaf leaf, string searchPattern)
			: this(leaf)
		{
			// Assigns the field directly, so no form update fires for the pattern.
			_searchPattern = searchPattern;
		}

		public FindFileParser(Leaf leaf, XmlNode xmlNode)
			: this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// Copies every setting into the fields without the setters, so making a copy fires no form
		/// updates; the copy is bound to the same leaf.
		/// </summary>
		public FindFileParser(FindFileParser copy)
			: this(copy._leaf, copy.SearchPattern)
		{
			this._sourceColumn1 = copy.SourceColumn1;
			this._sourceColumn2 = copy.SourceColumn2;
			this._sourceColumn3 = copy.SourceColumn3;
			this._sourceColumn4 = copy.SourceColumn4;
			this._sourceColumn5 = copy.SourceColumn5;
			this._sourceColumn6 = copy.SourceColumn6;
			this._sourceColumn7 = copy.SourceColumn7;
			this._sourceColumn8 = copy.SourceColumn8;
			this._sourceColumn9 = copy.SourceColumn9;
			this._searchPattern = copy.SearchPattern;
			this._rootDirectory = copy.Root;
			this._includeSubdir = copy.IncludeSubdir;
			this._errorHandling = copy.ErrorHandling;
		}

		/// <summary>
		/// Returns the XmlElement of the leaf in the parent query element whose column name
		/// matches, or null when there is no parent or no such leaf.
		/// </summary>
		public string ColumnNameToLeafName(string columnName)
		{
			QueryElement parent = _leaf.FindParentQueryElement();
			if (parent != null)
			{
				Leaf sourceLeaf = parent.FindLeafByColumnName(columnName);
				if (sourceLeaf == null) return null;
				else return sourceLeaf.XmlElement;
			}
			return null;
		}

		/// <summary>
		/// Element names are compared case-insensitively and unknown elements are ignored; a
		/// missing element leaves its setting unchanged.
		/// </summary>
		protected override void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (string.Compare("SearchPattern", node.LocalName, true) == 0)
					this.SearchPattern = node.InnerText;
				else if (string.Compare("Root", node.LocalName, true) == 0)
					this.Root = node.InnerText;
				else if (string.Compare("SourceColumn1", node.LocalName, true) == 0)
					this.SourceColumn1 = node.InnerText;
				else if (string.Compare("SourceColumn2", node.LocalName, true) == 0)
					this.SourceColumn2 = node.InnerText;
				else if (string.Compare("SourceColumn3", node.LocalName, true) == 0)
					this.SourceColumn3 = node.InnerText;
				else if (string.Compare("SourceColumn4", node.LocalName, true) == 0)
					this.SourceColumn4 = node.InnerText;
				else if (string.Compare("SourceColumn5", node.LocalName, true) == 0)
					this.SourceColumn5 = node.InnerText;
				else if (string.Compare("SourceColumn6", node.LocalName, true) == 0)
					this.SourceColumn6 = node.InnerText;
				else if (string.Compare("SourceColumn7", node.LocalName, true) == 0)
					this.SourceColumn7 = node.InnerText;
				else if (string.Compare("SourceColumn8", node.LocalName, true) == 0)
					this.SourceColumn8 = node.InnerText;
				else if (string.Compare("SourceColumn9", node.LocalName, true) == 0)
					this.SourceColumn9 = node.InnerText;
				else if (string.Compare("IncludeSubdir", node.LocalName, true) == 0)
				{
					// Text that bool.Parse rejects falls back to false instead of failing the
					// load.
					try
					{
						this.IncludeSubdir = bool.Parse(node.InnerText);
					}
					catch (Exception)
					{
						this.IncludeSubdir = false;
					}
				}
				else if (string.Compare("ErrorHandling", node.LocalName, true) == 0)
				{
					// Enum.Parse with this overload is case-sensitive, so "throw" in lower case
					// fails and falls back to Continue.
					try
					{
						this.ErrorHandling = (EParserErrorHandling)Enum.Parse(typeof(EParserErrorHandling), node.InnerText);
					}
					catch (Exception)
					{
						this.ErrorHandling = EParserErrorHandling.Continue;
					}
				}
			}
		}

		/// <summary>
		/// IncludeSubdir is written in lower case, which bool.Parse accepts, and ErrorHandling by
		/// enum name, which Enum.Parse reads back.
		/// </summary>
		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "FindFileParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn1", "http://www.sylebex.com/Marshal", this.SourceColumn1);
			writer.WriteElementString("Marshal", "SourceColumn2", "http://www.sylebex.com/Marshal", this.SourceColumn2);
			writer.WriteElementString("Marshal", "SourceColumn3", "http://www.sylebex.com/Marshal", this.SourceColumn3);
			writer.WriteElementString("Marshal", "SourceColumn4", "http://www.sylebex.com/Marshal", this.SourceColumn4);
			writer.WriteElementString("Marshal", "SourceColumn5", "http://www.sylebex.com/Marshal", this.SourceColumn5);
			writer.WriteElementString("Marshal", "SourceColumn6", "http://www.sylebex.com/Marshal", this.SourceColumn6);
			writer.WriteElementString("Marshal", "SourceColumn7", "http://www.sylebex.com/Marshal", this.SourceColumn7);
			writer.WriteElementString("Marshal", "SourceColumn8", "http://www.sylebex.com/Marshal", this.SourceColumn8);
			writer.WriteElementString("Marshal", "SourceColumn9", "http://www.sylebex.com/Marshal", this.SourceColumn9);
			writer.WriteElementString("Marshal", "SearchPattern", "http://www.sylebex.com/Marshal", this.SearchPattern);
			writer.WriteElementString("Marshal", "Root", "http://www.sylebex.com/Marshal", this.Root);
			writer.WriteElementString("Marshal", "IncludeSubdir", "http://www.sylebex.com/Marshal", this.IncludeSubdir.ToString().ToLower());
			writer.WriteElementString("Marshal", "ErrorHandling", "http://www.sylebex.com/Marshal", this.ErrorHandling.ToString());
			writer.WriteEndElement();
		}
		
		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// Checked before the try block, so a missing pattern throws whatever ErrorHandling
			// says.
			if (string.IsNullOrEmpty(SearchPattern))
				throw new Exception("FindFileParser: SearchPattern not specified");
			BeforeExecute(data, parentData);

			// Unset or absent columns give null, which string.Format renders as an empty string;
			// for example pattern "{0}-{1}.txt" with only column 1 holding "A" searches for
			// "A-.txt". Keys are looked up in lower case.
			object columnValue1 = !string.IsNullOrEmpty(SourceColumn1) && data.ContainsKey(SourceColumn1.ToLower()) ? data[SourceColumn1.ToLower()].Value : null;
			object columnValue2 = !string.IsNullOrEmpty(SourceColumn2) && data.ContainsKey(SourceColumn2.ToLower()) ? data[SourceColumn2.ToLower()].Value : null;
			object columnValue3 = !string.IsNullOrEmpty(SourceColumn3) && data.ContainsKey(SourceColumn3.ToLower()) ? data[SourceColumn3.ToLower()].Value : null;
			object columnValue4 = !string.IsNullOrEmpty(SourceColumn4) && data.ContainsKey(SourceColumn4.ToLower()) ? data[SourceColumn4.ToLower()].Value : null;
			object columnValue5 = !string.IsNullOrEmpty(SourceColumn5) && data.ContainsKey(SourceColumn5.ToLower()) ? data[SourceColumn5.ToLower()].Value : null;
			object columnValue6 = !string.IsNullOrEmpty(SourceColumn6) && data.ContainsKey(SourceColumn6.ToLower()) ? data[SourceColumn6.ToLower()].Value : null;
			object columnValue7 = !string.IsNullOrEmpty(SourceColumn7) && data.ContainsKey(SourceColumn7.ToLower()) ? data[SourceColumn7.ToLower()].Value : null;
			object columnValue8 = !string.IsNullOrEmpty(SourceColumn8) && data.ContainsKey(SourceColumn8.ToLower()) ? data[SourceColumn8.ToLower()].Value : null;
			object columnValue9 = !string.IsNullOrEmpty(SourceColumn9) && data.ContainsKey(SourceColumn9.ToLower()) ? data[SourceColumn9.ToLower()].Value : null;
			
			// Both formats run outside the try block, so a placeholder above {8} or an unbalanced
			// brace throws a FormatException whatever ErrorHandling says.
			string fileName = string.Format(SearchPattern, columnValue1, columnValue2, columnValue3, columnValue4, columnValue5, columnValue6, columnValue7, columnValue8, columnValue9);
			string rootDir = string.Format(Root, columnValue1, columnValue2, columnValue3, columnValue4, columnValue5, columnValue6, columnValue7, columnValue8, columnValue9);

			try
			{
				// A missing directory or invalid path throws here, inside the try, so
				// ErrorHandling decides its outcome.
				string[] fileList = Directory.GetFiles(rootDir, fileName, IncludeSubdir ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
				// Zero matches and several matches both raise inside the try, so exactly one file
				// is required before anything is read.
				if (fileList.Length == 0)
					throw new Exception(String.Format("FindFileParser: No file was found in directory {0} matching pattern {1}.", rootDir, fileName));
				if (fileList.Length > 1)
					throw new Exception(String.Format("FindFileParser: {0} files were found in directory {1} matching pattern {2}.", fileList.Length, rootDir, fileName));

				// Reads the whole file into memory and replaces any earlier value under the leaf's
				// data ID.
				if (!data.ContainsKey(_leaf.DataID()))
					data.Add(_leaf.DataID(), new QryData(File.ReadAllBytes(fileList[0])));
				else
					data[_leaf.DataID()] = new QryData(File.ReadAllBytes(fileList[0]));
			}
			catch (Exception ex)
			{
				// With Throw the exception goes on to the caller; otherwise null replaces any
				// earlier value so later steps do not see an older result.
				if (ErrorHandling == EParserErrorHandling.Throw)
					throw ex;
				if (!data.ContainsKey(_leaf.DataID()))
					data.Add(_leaf.DataID(), new QryData(null));
				else
					data[_leaf.DataID()] = new QryData(null);
			}

			// Not reached when an exception propagates.
			AfterExecute(data, parentData);
		}

		/// <summary>
		/// For example, "Find file, {0}.xml, OrderNo"; only the first source column is shown.
		/// </summary>
		public override string ToString()
		{
			List<string> desc = new List<string>();
			desc.Add(Name);
			if (!string.IsNullOrEmpty(SearchPattern))
				desc.Add(SearchPattern);
			if (!string.IsNullOrEmpty(SourceColumn1))
				desc.Add(SourceColumn1);
			return String.Join(", ", desc.ToArray());
		}

		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Each of the nine slots is checked independently and case-insensitively, so every
			// slot naming the old column is renamed and empty slots are skipped.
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
