/*
 * Lets a user set a pattern and the name of a parent column, and builds a RegExReader over the
 * first match of that pattern in the parent's column text. Both settings are properties that raise
 * a form update on every change. They are read from and written to the Pattern and SourceColumn
 * XML child elements. ExecuteReader checks that the source column is set and present in the parent
 * data before any matching starts, and throws otherwise. Matching ignores case and runs in
 * multiline mode.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.RegEx
{
    /// <summary>
    /// Matches the pattern against one parent column's text; every match becomes a row.
    /// </summary>
    public class RegExHarvester : Harvester
    {
        /// <summary>
        /// Empty by default. An empty pattern matches the empty string at every position, so a
        /// three-character text gives four rows.
        /// </summary>
        private string _pattern = "";

        [DisplayName("Regular expression")]
        [Category("Settings")]
        [Description("The regular expression pattern to execute to find matches in the source column data.")]
        public string Pattern
        {
            get { return _pattern; }
            // The form update also fires when LoadXml sets the value.
            set { _pattern = value; QueryElement.OnUpdateForm("RegExHarvester.Pattern.Set", QueryElement); }
        }

        /// <summary>
        /// Empty by default, so ExecuteReader throws until a source column is set.
        /// </summary>
        private string _sourceColumn = "";

        [DisplayName("Source column")]
        [Category("Settings")]
        [Description("The column name of a parent leaf that contains the textual data that the expression vill operate on.")]
        public string SourceColumn
        { 
            get { return _sourceColumn; }
            set { _sourceColumn = value; QueryElement.OnUpdateForm("RegExHarvester.SourceColumn.Set", QueryElement); }
        }

        public RegExHarvester(QueryElement queryElement)
            : base(queryElement)
        {
            Name = "RegEx harvester";
            Description = "The RegEx harvester executes a regular expression on the content of a specified parent column. Each match represents a row and each expression group represents a column.";
        }

        public RegExHarvester(QueryElement queryElement, XmlNode xmlNode)
            : this(queryElement)
        {
            // Runs after the name and description are set, and each setter it triggers raises a
            // form update on the query element.
            LoadXml(xmlNode);
        }

        public override HarvesterReader ExecuteReader(ReportProgress progressCallback, Marshal.Model.QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
        {
            // Null or empty is rejected before the lookup, because calling ToLower on null would
            // throw.
            if (string.IsNullOrEmpty(SourceColumn))
                throw new Exception("You must specify a source column for the RegExHarvester.");
            // Parent data keys are lowercase, so the source column is lowercased for lookup.
            if (!parentData.ContainsKey(SourceColumn.ToLower()))
                throw new Exception(string.Format(null, "The parent query element of {0} does not contain a leaf with the column name {1}.", _queryElement.XmlElement, SourceColumn));

            // Only the first match is passed; the reader walks the rest with NextMatch.
            // ValueAsString(false) gives the text that is matched.
            return new RegExReader(element, Regex.Match(parentData[SourceColumn.ToLower()].ValueAsString(false), Pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline));
        }

        /// <summary>
        /// Unknown child elements are ignored.
        /// </summary>
        protected override void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode xmlNodeSub in xmlNode.ChildNodes)
            {
                // Element names are compared without case. If an element repeats, the later one
                // overwrites the earlier value.
                if (string.Compare("Pattern", xmlNodeSub.LocalName, true) == 0)
                {
                    Pattern = xmlNodeSub.InnerText;
                }
                else if (string.Compare("SourceColumn", xmlNodeSub.LocalName, true) == 0)
                {
                    SourceColumn = xmlNodeSub.InnerText;
                }
            }
        }

        public override void WriteXml(System.Xml.XmlTextWriter writer)
        {
            // Uses the same element names that LoadXml reads, so a saved harvester loads back with
            // the same pattern and column.
            writer.WriteStartElement("Marshal", "RegExHarvester", "http://schemas.vendor.example/Marshal");
            writer.WriteElementString("Marshal", "Pattern", "http://schemas.vendor.example/Marshal", Pattern);
            writer.WriteElementString("Marshal", "SourceColumn", "http://schemas.vendor.example/Marshal", SourceColumn);
            writer.WriteEndElement();
        }

        public override string Status()
        {
            return base.Status();
        }

        public override string ToString()
        {
            // Empty fields are left out. With only the default name set, the result is "Name:
            // RegEx harvester".
            List<string> strings = new List<string>();
            if (!string.IsNullOrEmpty(Name))
                strings.Add("Name: " + Name);
            if (!string.IsNullOrEmpty(Pattern))
                strings.Add("Pattern: " + Pattern);
            if (!string.IsNullOrEmpty(SourceColumn))
                strings.Add("SourceColumn: " + SourceColumn);
            return string.Join(", ", strings.ToArray());
        }

        public override bool NeedsRelation()
        {
            return false;
        }
    }
}
