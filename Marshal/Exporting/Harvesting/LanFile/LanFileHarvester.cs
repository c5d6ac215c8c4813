/*
 * Turns files on disk into rows for a query element. The path starts from Root, or from the filter
 * when Root is empty, and is extended with the parent-column values named by the query's relation
 * nodes. The search pattern is a String.Format template filled from up to nine parent columns.
 * ExecuteReader resolves the path and pattern to a list of file paths and hands them to
 * LanFileReader, which yields one row per file using the columns registered in the constructor.
 * Settings round-trip through LoadXml and WriteXml, and every property setter notifies the query
 * element's form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.LanFile
{
    /// <summary>
    /// LanFileReader switches on the column names registered here, so a leaf named after none of
    /// them reads as DBNull.
    /// </summary>
    public class LanFileHarvester : HarvesterWithColumns 
    {
        /// <summary>
        /// Settings default to empty strings, so a new harvester has no root and no pattern until
        /// configured; Status reports the missing pattern.
        /// </summary>
        private string _root = "";
        private string _searchPattern = "";
        /// <summary>
        /// Names of parent columns whose values fill placeholders {0} to {8} of the search pattern,
        /// in order; an empty name leaves its placeholder blank.
        /// </summary>
        private string _sourceColumn1 = "";
        private string _sourceColumn2 = "";
        private string _sourceColumn3 = "";
        private string _sourceColumn4 = "";
        private string _sourceColumn5 = "";
        private string _sourceColumn6 = "";
        private string _sourceColumn7 = "";
        private string _sourceColumn8 = "";
        private string _sourceColumn9 = "";

        /// <summary>
        /// Selects SearchOption.AllDirectories instead of TopDirectoryOnly in both file lookups in
        /// ExecuteReader.
        /// </summary>
        private bool _includeSubdir = false;

        /// <summary>
        /// Column names shared with LanFileReader, which matches a leaf's column name against them
        /// to choose the file property to return; renaming one changes which leaves receive data.
        /// </summary>
        public const string ColumnContent = "File.Content";
        public const string ColumnSize = "File.Size";
        public const string ColumnName = "File.Name";
        public const string ColumnFullName = "File.FullName";
        public const string ColumnCreationTime = "File.CreationTime";
        public const string ColumnCreationTimeUtc = "File.CreationTimeUtc";
        public const string ColumnExtension = "File.Extension";
        public const string ColumnURI = "File.URI";
        public const string ColumnFileDirectoryName = "File.Directory.Name";
        public const string ColumnFileDirectoryFullName = "File.Directory.FullName";

        /// <summary>
        /// First segment of the harvested path; when it is empty, ExecuteReader uses the filter
        /// argument as the base path instead.
        /// </summary>
        [DisplayName("Root")]
        [Category("File system")]
        [Description("The root directory")]
        public string Root
        {
            get { return _root; }
            set
            {
                _root = value;
                // Every setter, including those called from LoadXml during loading, raises a form
                // update tagged with a string naming the property.
                QueryElement.OnUpdateForm("LanFileHarvester.Root.Set", QueryElement);
            }
        }

        /// <summary>
        /// A String.Format template used as a file-name wildcard, e.g. "{0}_*.xml". Literal braces
        /// must be doubled, and an index above {8} makes FormatPattern throw FormatException.
        /// </summary>
        [DisplayName("Search Pattern")]
        [Category("File system")]
        [Description("The search pattern")]
        public string SearchPattern
        {
            get { return _searchPattern; }
            set
            {
                _searchPattern = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SearchPattern.Set", QueryElement);
            }
        }

        /// <summary>
        /// Supplies placeholder {0}; the name is looked up in lower case in the parent data.
        /// </summary>
        [DisplayName("Source column 1")]
        [Category("File system")]
        [Description("You may use parent column data to format the search pattern.")]
        public string SourceColumn1
        {
            get { return _sourceColumn1; }
            set
            {
                _sourceColumn1 = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SourceColumn1.Set", QueryElement);
            }
        }

        [DisplayName("Source column 2")]
        [Category("File system")]
        [Description("You may use parent column data to format the search pattern.")]
        public string SourceColumn2
        {
            get { return _sourceColumn2; }
            set
            {
                _sourceColumn2 = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SourceColumn2.Set", QueryElement);
            }
        }

        [DisplayName("Source column 3")]
        [Category("File system")]
        [Description("You may use parent column data to format the search pattern.")]
        public string SourceColumn3
        {
            get { return _sourceColumn3; }
            set
            {
                _sourceColumn3 = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SourceColumn3.Set", QueryElement);
            }
        }

        [DisplayName("Source column 4")]
        [Category("File system")]
        [Description("You may use parent column data to format the search pattern.")]
        public string SourceColumn4
        {
            get { return _sourceColumn4; }
            set
            {
                _sourceColumn4 = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SourceColumn4.Set", QueryElement);
            }
        }

        [DisplayName("Source column 5")]
        [Category("File system")]
        [Description("You may use parent column data to format the search pattern.")]
        public string SourceColumn5
        {
            get { return _sourceColumn5; }
            set
            {
                _sourceColumn5 = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SourceColumn5.Set", QueryElement);
            }
        }

        [DisplayName("Source column 6")]
        [Category("File system")]
        [Description("You may use parent column data to format the search pattern.")]
        public string SourceColumn6
        {
            get { return _sourceColumn6; }
            set
            {
                _sourceColumn6 = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SourceColumn6.Set", QueryElement);
            }
        }

        [DisplayName("Source column 7")]
        [Category("File system")]
        [Description("You may use parent column data to format the search pattern.")]
        public string SourceColumn7
        {
            get { return _sourceColumn7; }
            set
            {
                _sourceColumn7 = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SourceColumn7.Set", QueryElement);
            }
        }

        [DisplayName("Source column 8")]
        [Category("File system")]
        [Description("You may use parent column data to format the search pattern.")]
        public string SourceColumn8
        {
            get { return _sourceColumn8; }
            set
            {
                _sourceColumn8 = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SourceColumn8.Set", QueryElement);
            }
        }

        /// <summary>
        /// Supplies placeholder {8}, the last one FormatPattern passes to String.Format.
        /// </summary>
        [DisplayName("Source column 9")]
        [Category("File system")]
        [Description("You may use parent column data to format the search pattern.")]
        public string SourceColumn9
        {
            get { return _sourceColumn9; }
            set
            {
                _sourceColumn9 = value;
                QueryElement.OnUpdateForm("LanFileHarvester.SourceColumn9.Set", QueryElement);
            }
        }

        /// <summary>
        /// Applies both to matching inside a directory and to checking a single file against the
        /// pattern.
        /// </summary>
        [DisplayName("Include subdirectories")]
        [Category("File system")]
        [Description("Find files in subdirectories")]
        public bool IncludeSubdir
        {
            get { return _includeSubdir; }
            set
            {
                _includeSubdir = value;
                QueryElement.OnUpdateForm("LanFileHarvester.IncludeSubdir.Set", QueryElement);
            }
        }

        /// <summary>
        /// Hidden from the property grid; LoadXml adds entries to this dictionary rather than
        /// replacing it.
        /// </summary>
        [Browsable(false)]
        public override Dictionary<string, string> Commands
        {
            get { return _commands; }
            set
            {
                _commands = value;
                QueryElement.OnUpdateForm("LanFileHarvester.Commands.Set", QueryElement);
            }
        }


        /// <summary>
        /// Registers the fixed column set: Content as a Blob written as an XML element, Size as an
        /// Int attribute, and the rest as string attributes.
        /// </summary>
        public LanFileHarvester(QueryElement queryElement)
            : base(queryElement)
        {
            Name = "File harvester";
            Description = "The File harvester harvests files from your LAN. "
                          + "Enter the path to the root directory you want to harvest, "
                          + "and enter a search pattern, e.g. *.*."
                          + "\r\n\r\n"
                          + "You may use relations to extend the root path and parent column data "
                          + "to format your pattern. You can use any of the "
                          + "following column names for your leaves to retrieve data:" + "\r\n"
                          + ColumnContent + "\r\n"
                          + ColumnSize + "\r\n"
                          + ColumnName + "\r\n"
                          + ColumnFullName + "\r\n"
                          + ColumnCreationTime + "\r\n"
                          + ColumnCreationTimeUtc + "\r\n"
                          + ColumnExtension + "\r\n"
                          + "File.Uri";

            _columns.Add(new HarvesterColumn(ColumnContent, ColumnContent, "", Marshal.Model.LeafDataType.Blob, Marshal.Model.LeafXmlType.Element, true, "", true));
            _columns.Add(new HarvesterColumn(ColumnSize, ColumnSize, "", Marshal.Model.LeafDataType.Int, Marshal.Model.LeafXmlType.Attribute, true, "", true));
            _columns.Add(new HarvesterColumn(ColumnName, ColumnName, "255", Marshal.Model.LeafDataType.String, Marshal.Model.LeafXmlType.Attribute, true, "", true));
            _columns.Add(new HarvesterColumn(ColumnFullName, ColumnFullName, "260", Marshal.Model.LeafDataType.String, Marshal.Model.LeafXmlType.Attribute, true, "", true));
            _columns.Add(new HarvesterColumn(ColumnCreationTime, ColumnCreationTime, "50", Marshal.Model.LeafDataType.String, Marshal.Model.LeafXmlType.Attribute, true, "", true));
            _columns.Add(new HarvesterColumn(ColumnCreationTimeUtc, ColumnCreationTimeUtc, "50", Marshal.Model.LeafDataType.String, Marshal.Model.LeafXmlType.Attribute, true, "", true));
            _columns.Add(new HarvesterColumn(ColumnExtension, ColumnExtension, "255", Marshal.Model.LeafDataType.String, Marshal.Model.LeafXmlType.Attribute, true, "", true));
            _columns.Add(new HarvesterColumn(ColumnURI, ColumnURI, "255", Marshal.Model.LeafDataType.String, Marshal.Model.LeafXmlType.Attribute, true, "", true));
            _columns.Add(new HarvesterColumn(ColumnFileDirectoryName, ColumnFileDirectoryName, "255", Marshal.Model.LeafDataType.String, Marshal.Model.LeafXmlType.Attribute, true, "", true));
            _columns.Add(new HarvesterColumn(ColumnFileDirectoryFullName, ColumnFileDirectoryFullName, "255", Marshal.Model.LeafDataType.String, Marshal.Model.LeafXmlType.Attribute, true, "", true));
        }

        /// <summary>
        /// Chaining to the first constructor registers the columns and defaults before LoadXml
        /// overwrites the settings.
        /// </summary>
        public LanFileHarvester(QueryElement queryElement, XmlNode xmlNode) : this(queryElement)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Each source column that is set and present in the parent data contributes its value;
        /// otherwise its argument is null. Example: SearchPattern "{0}_{1}*.csv", SourceColumn1
        /// "Region" and SourceColumn2 "Year", with parent values "North" and 7, gives
        /// "North_7*.csv".
        /// </summary>
        protected string FormatPattern(Dictionary<string, QryData> data)
        {
            object s0 = !String.IsNullOrEmpty(SourceColumn1) && data.ContainsKey(SourceColumn1.ToLower()) ? data[SourceColumn1.ToLower()].Value : null;
            object s1 = !String.IsNullOrEmpty(SourceColumn2) && data.ContainsKey(SourceColumn2.ToLower()) ? data[SourceColumn2.ToLower()].Value : null;
            object s2 = !String.IsNullOrEmpty(SourceColumn3) && data.ContainsKey(SourceColumn3.ToLower()) ? data[SourceColumn3.ToLower()].Value : null;
            object s3 = !String.IsNullOrEmpty(SourceColumn4) && data.ContainsKey(SourceColumn4.ToLower()) ? data[SourceColumn4.ToLower()].Value : null;
            object s4 = !String.IsNullOrEmpty(SourceColumn5) && data.ContainsKey(SourceColumn5.ToLower()) ? data[SourceColumn5.ToLower()].Value : null;
            object s5 = !String.IsNullOrEmpty(SourceColumn6) && data.ContainsKey(SourceColumn6.ToLower()) ? data[SourceColumn6.ToLower()].Value : null;
            object s6 = !String.IsNullOrEmpty(SourceColumn7) && data.ContainsKey(SourceColumn7.ToLower()) ? data[SourceColumn7.ToLower()].Value : null;
            object s7 = !String.IsNullOrEmpty(SourceColumn8) && data.ContainsKey(SourceColumn8.ToLower()) ? data[SourceColumn8.ToLower()].Value : null;
            object s8 = !String.IsNullOrEmpty(SourceColumn9) && data.ContainsKey(SourceColumn9.ToLower()) ? data[SourceColumn9.ToLower()].Value : null;
            // String.Format renders a null argument as an empty string, so a missing parent column
            // blanks its placeholder instead of failing.
            return String.Format(SearchPattern, s0, s1, s2, s3, s4, s5, s6, s7, s8);
        }

        /// <summary>
        /// Builds the path from Root or the filter plus the relation values, applies the formatted
        /// pattern, and returns a reader over the matching file paths.
        /// </summary>
        public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element,
            Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
        {
            // Formatted from the parent row on every call, so each parent row can select different
            // files.
            string pattern = FormatPattern(parentData);

            List<string> pathSegments = new List<string>();
            // Root takes precedence, and the filter is used only when no root is set.
            if (!String.IsNullOrEmpty(Root))
            {
                pathSegments.Add(Root);
            }
            else if (!String.IsNullOrEmpty(filter))
            {
                pathSegments.Add(filter);
            }
            
            // The root directory path will get extended with the relation path
            if (element is Query)
            {
                // Each relation node appends its parent column's value as one more path segment,
                // in node order.
                foreach (RelationNode rel in (element as Query).Relation.Nodes)
                {
                    // Parent values that are missing or empty are skipped, so they add no empty
                    // segment.
                    if (parentData.ContainsKey(rel.ParentColumnName.ToLower()) && !String.IsNullOrEmpty(parentData[rel.ParentColumnName.ToLower()].ValueAsString(false)) )
                    {
                        pathSegments.Add(parentData[rel.ParentColumnName.ToLower()].ValueAsString(false));
                    }
                }
            }

            // Path.Combine inserts separators, e.g. "D:\Data", "Orders" and "A17" give
            // "D:\Data\Orders\A17". A rooted segment discards the segments before it. With no
            // segments the path is empty, neither branch below matches, and no files are returned.
            string path = Path.Combine(pathSegments.ToArray());

            // Reports progress 0 with the resolved path, plus the pattern when there is one; a
            // null callback is skipped.
            progressCallback?.Invoke(0, path + (String.IsNullOrEmpty(pattern) ? "" : ", pattern: "+ pattern));

            // Find the files based on the root and pattern
            string[] files = new string[0];
            // A path naming an existing file yields at most that one file.
            if (File.Exists(path))
            {
                if (String.IsNullOrEmpty(pattern))
                {
                    // With no pattern the named file is taken as is.
                    files = new string[] {path};
                }
                else
                {
                    FileInfo file = new FileInfo(path);
                    // The file qualifies only if a file with its name is among the pattern's
                    // matches in its own directory. The name comparison is case-sensitive.
                    foreach (FileInfo match in file.Directory.GetFiles(pattern, IncludeSubdir ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        if (string.Compare(file.Name, match.Name) == 0)
                        {
                            files = new string[] {path};
                            break;
                        }
                    }
                }
            }
            else if (System.IO.Directory.Exists(path) && !String.IsNullOrEmpty(pattern))
            {
                // A directory needs a non-empty pattern; with an empty pattern it yields no files.
                files = System.IO.Directory.GetFiles(path, pattern, IncludeSubdir ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            }

            // When nothing matched, the reader gets an empty array and returns no rows.
            return new LanFileReader(element, files);
        }

        /// <summary>
        /// Child elements are matched by local name, ignoring case and namespace prefix. Unknown
        /// elements are ignored, and absent ones leave the current values in place.
        /// </summary>
        protected override void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode xnode in xmlNode.ChildNodes)
            {
                if (string.Compare("Root", xnode.LocalName, true) == 0)
                {
                    Root = xnode.InnerText;
                }
                else if (string.Compare("SearchPattern", xnode.LocalName, true) == 0)
                {
                    SearchPattern = xnode.InnerText;
                }
                else if (string.Compare("SourceColumn1", xnode.LocalName, true) == 0)
                {
                    SourceColumn1 = xnode.InnerText;
                }
                else if (string.Compare("SourceColumn2", xnode.LocalName, true) == 0)
                {
                    SourceColumn2 = xnode.InnerText;
                }
                else if (string.Compare("SourceColumn3", xnode.LocalName, true) == 0)
                {
                    SourceColumn3 = xnode.InnerText;
                }
                else if (string.Compare("SourceColumn4", xnode.LocalName, true) == 0)
                {
                    SourceColumn4 = xnode.InnerText;
                }
                else if (string.Compare("SourceColumn5", xnode.LocalName, true) == 0)
                {
                    SourceColumn5 = xnode.InnerText;
                }
                else if (string.Compare("SourceColumn6", xnode.LocalName, true) == 0)
                {
                    SourceColumn6 = xnode.InnerText;
                }
                else if (string.Compare("SourceColumn7", xnode.LocalName, true) == 0)
                {
                    SourceColumn7 = xnode.InnerText;
                }
                else if (string.Compare("SourceColumn8", xnode.LocalName, true) == 0)
                {
                    SourceColumn8 = xnode.InnerText;
                }
                else if (string.Compare("SourceColumn9", xnode.LocalName, true) == 0)
                {
                    SourceColumn9 = xnode.InnerText;
                }
                else if (string.Compare("IncludeSubdir", xnode.LocalName, true) == 0)
                {
                    try
                    {
                        // bool.Parse accepts "true" or "false" in any case, including the
                        // lower-case form WriteXml writes. Any other text sets false.
                        IncludeSubdir = bool.Parse(xnode.InnerText);
                    }
                    catch (Exception)
                    {
                        IncludeSubdir = false;
                    }
                }
                else if (string.Compare("Commands", xnode.LocalName, true) == 0)
                {
                    foreach (XmlNode cnode in xnode.ChildNodes)
                    {
                        string key = "";
                        string value = "";
                        if (string.Compare(@"Command", cnode.LocalName, true) == 0)
                        {
                            // Key and Value are read from a Command's children in any order; a
                            // missing child leaves an empty string.
                            foreach (XmlNode childNode in cnode.ChildNodes)
                            {
                                if (string.Compare("Key", childNode.LocalName, true) == 0)
                                {
                                    key = childNode.InnerText;
                                }
                                else if (string.Compare("Value", childNode.LocalName, true) == 0)
                                {
                                    value = childNode.InnerText;
                                }
                            }
                            // A pair is dropped only when both parts are empty. A key that is
                            // already present keeps its first value.
                            if (!String.IsNullOrEmpty(key) || !String.IsNullOrEmpty(value))
                            {
                                if (!Commands.ContainsKey(key))
                                {
                                    Commands.Add(key, value);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a LanFileHarvester element in the harvester's XML namespace, with one child per
        /// setting under the names LoadXml reads, then a Commands list of Key/Value pairs.
        /// </summary>
        public override void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "LanFileHarvester", @"http://www.sylebex.com/Marshal");
            writer.WriteElementString("Marshal", "Root", @"http://www.sylebex.com/Marshal", Root);
            writer.WriteElementString("Marshal", "SearchPattern", @"http://www.sylebex.com/Marshal", SearchPattern);
            writer.WriteElementString("Marshal", "SourceColumn1", @"http://www.sylebex.com/Marshal", SourceColumn1);
            writer.WriteElementString("Marshal", "SourceColumn2", @"http://www.sylebex.com/Marshal", SourceColumn2);
            writer.WriteElementString("Marshal", "SourceColumn3", @"http://www.sylebex.com/Marshal", SourceColumn3);
            writer.WriteElementString("Marshal", "SourceColumn4", @"http://www.sylebex.com/Marshal", SourceColumn4);
            writer.WriteElementString("Marshal", "SourceColumn5", @"http://www.sylebex.com/Marshal", SourceColumn5);
            writer.WriteElementString("Marshal", "SourceColumn6", @"http://www.sylebex.com/Marshal", SourceColumn6);
            writer.WriteElementString("Marshal", "SourceColumn7", @"http://www.sylebex.com/Marshal", SourceColumn7);
            writer.WriteElementString("Marshal", "SourceColumn8", @"http://www.sylebex.com/Marshal", SourceColumn8);
            writer.WriteElementString("Marshal", "SourceColumn9", @"http://www.sylebex.com/Marshal", SourceColumn9);
            // Written in lower case, e.g. "true", which LoadXml parses back.
            writer.WriteElementString("Marshal", "IncludeSubdir", @"http://www.sylebex.com/Marshal", IncludeSubdir.ToString().ToLower());
            writer.WriteStartElement("Marshal", "Commands", "http://www.sylebex.com/Marshal");
            foreach (KeyValuePair<string, string> cmd in Commands)
            {
                writer.WriteStartElement("Marshal", "Command", "http://www.sylebex.com/Marshal");
                    writer.WriteElementString("Marshal", "Key", @"http://www.sylebex.com/Marshal", cmd.Key);
                    writer.WriteElementString("Marshal", "Value", @"http://www.sylebex.com/Marshal", cmd.Value);
                writer.WriteEndElement();
            }
            // These two end tags close Commands and then LanFileHarvester.
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override string Status()
        {
            // A pattern of only whitespace counts as missing; otherwise the base status applies.
            if (string.IsNullOrWhiteSpace(SearchPattern))
            {
                return "The harvester needs a search pattern to operate properly.";
            }
            return base.Status();
        }

        /// <summary>
        /// Relations are optional here, because ExecuteReader uses them only to extend the path
        /// when they exist.
        /// </summary>
        public override bool NeedsRelation()
        {
            return false;
        }

        /// <summary>
        /// Copies only Root and SearchPattern; source columns, IncludeSubdir and Commands keep
        /// their current values. A null template, or one of another type, changes nothing.
        /// </summary>
        public override void CopyProperties(Harvester template)
        {
            if (template != null)
            {
                if (template is LanFileHarvester)
                {
                    LanFileHarvester t = template as LanFileHarvester;

                    Root = t.Root;
                    SearchPattern = t.SearchPattern;
                }
            }
        }

        /// <summary>
        /// Joins the non-empty name, root, pattern and base description with ", ", e.g. "Name: File
        /// harvester, Root: D:\Data".
        /// </summary>
        public override string ToString()
        {
            List<string> paramlist = new List<string>();

            if (!string.IsNullOrEmpty(Name))
                paramlist.Add("Name: " + Name);
            if (!string.IsNullOrEmpty(Root))
                paramlist.Add("Root: " + Root);
            if (!string.IsNullOrEmpty(SearchPattern))
                paramlist.Add("Search pattern: " + SearchPattern);
            if (!string.IsNullOrEmpty(base.ToString()))
                paramlist.Add(base.ToString());

            return string.Join(", ", paramlist.ToArray());
        }
    }
}
