/*
 * Names and writes the file that holds this leaf's value. FileName takes the name from the source
 * column's value and falls back to the base class's name when that value is unset or blank.
 * SaveFile writes an empty file for a null value when IncludeNullvalueBlobs is on; otherwise it
 * hands the row to the base class's SaveFile. Both settings notify the leaf's form when set and
 * round-trip through LoadXml and WriteXml.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Exports the value of this leaf, typically a blob, as a file beside the xml. The xml holds
	/// the file name, which is taken from the source column when one is set.
	/// </summary>
	public class SaveAsFileParser : FileParser
	{
		#region Parameters

		/// <summary>
		/// Lower-cased when it is looked up in the row, because row keys are lower case.
		/// </summary>
		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("A column containing the file name to save the data as. Leave blank to name the files by new guids.")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("SaveAsFileParser.SourceColumn.Set", Leaf); } }

		protected bool _includeNullvalueBlobs;
		[System.ComponentModel.DisplayName("Include null value blobs")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("If true, an empty file is saved for a null value. If false, no file is saved and the value stays empty.")]
		public bool IncludeNullvalueBlobs { get { return _includeNullvalueBlobs; } set { _includeNullvalueBlobs = value; Leaf.OnUpdateForm("SaveAsFileParser.IncludeNullvalueBlobs.Set", Leaf); } }

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public SaveAsFileParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Save as file";
			_description = "Saves the data of the leaf as a file beside the xml document. The xml document holds the relative path of the file.";
		}

		public SaveAsFileParser(Model.Leaf leaf, string sourceColumn, bool includeNullvalueBlobs) : this(leaf)
		{
			SourceColumn = sourceColumn;
			IncludeNullvalueBlobs = includeNullvalueBlobs;
		}

		public SaveAsFileParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public SaveAsFileParser(SaveAsFileParser copy) : this(copy._leaf, copy.SourceColumn, copy.IncludeNullvalueBlobs)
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
				else if (string.Compare("IncludeNullvalueBlobs", child.LocalName, true) == 0)
				{
					// Unlike in the other parsers, unreadable text here is not an error: the
					// option falls back to false.
					try
					{
						IncludeNullvalueBlobs = bool.Parse(child.InnerText);
					}
					catch (Exception)
					{
						IncludeNullvalueBlobs = false;
					}
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "SaveAsFileParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			writer.WriteElementString("Marshal", "IncludeNullvalueBlobs", "http://www.sylebex.com/Marshal", IncludeNullvalueBlobs.ToString().ToLower());

			writer.WriteEndElement(); // type
		}

		/// <summary>
		/// The file name is the last part of the source column value, so a full path such as
		/// "c:\docs\a.pdf" gives "a.pdf". An unset or empty source gives a new guid.
		/// </summary>
		public override string FileName(Dictionary<string, QryData> data)
		{
			// A column that is unset or missing from the row gives no name, as does a blank value
			// below, and in those cases the base class's name is used.
			string name = !string.IsNullOrEmpty(SourceColumn) && data.ContainsKey(SourceColumn.ToLower()) ? data[SourceColumn.ToLower()].ValueAsString(false) : null;
			if (string.IsNullOrWhiteSpace(name))
				return base.FileName(data);
			// LastIndexOfAny gives -1 when there is no separator, so the + 1 keeps the whole text:
			// "reports/x.txt" gives "x.txt" and "x.txt" stays "x.txt".
			return name.Substring(name.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
		}

		public override string SaveFile(Dictionary<string, QryData> data, string directory)
		{
			// The data saved is this leaf's own value, read by its data ID; a row without that key
			// counts as null.
			object value = data.ContainsKey(_leaf.DataID()) ? data[_leaf.DataID()].Value : null;
			// A null value is written as an empty array only when IncludeNullvalueBlobs is set,
			// under the name FileName gives; without that setting, null goes to the base class
			// like any other value.
			if ((value == null || value == DBNull.Value) && IncludeNullvalueBlobs)
				return WriteFile(directory, FileName(data), new byte[] { });
			return base.SaveFile(data, directory);
		}

		public override string ToString()
		{
			List<string> Values = new List<string>();

			Values.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
				Values.Add(SourceColumn);

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Renames match without regard to case; an unset column stays unset.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
