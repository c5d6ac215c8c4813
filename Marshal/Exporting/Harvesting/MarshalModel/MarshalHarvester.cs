/*
 * Configures, saves and reloads a harvester that runs a Marshal model export and then reads XML
 * rows from the export's output. ExecuteReader expands the export directory, name and filter from
 * the caller's filter and the parent row's data. It then picks a base directory from the parent's
 * export path values and passes everything to MarshalReader, which runs the export. The inherited
 * XML settings, the export settings and the embedded model go out through WriteXml and come back
 * through LoadXml under matching element names. Each export property setter notifies QueryElement
 * through OnUpdateForm, so an open edit form can refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using Marshal.Exporting.Harvesting.XmlWS;

namespace Marshal.Exporting.Harvesting.MarshalModel
{
    /// <summary>
    /// Derives from XmlHarvester, so the XML settings it loads, writes and copies come from that
    /// base. These include the data element, leaf data set, namespaces and commands.
    /// </summary>
    public class MarshalHarvester : Marshal.Exporting.Harvesting.XmlWS.XmlHarvester
    {
        #region Instance Fields
        /// <summary>
        /// Namespace URI that WriteXml puts on every element it writes, always with the prefix
        /// "Marshal".
        /// </summary>
        private const string MarshalNamespaceUri = "http://www.vendor.example/Marshal";
        /// <summary>
        /// The three export settings start as empty strings. ExecuteReader still guards each with
        /// ?? "" in case a caller assigns null.
        /// </summary>
        private string _exportName = "";
        private string _exportDirectory = "";
        private string _exportFilter = "";
        /// <summary>
        /// Defaults to true, so a harvester built without XML exports into a MemoryStream and
        /// writes no files.
        /// </summary>
        private bool _runInMemory = true;
        /// <summary>
        /// Stays null until it is assigned or loaded from a Model element. While it is null,
        /// WriteXml writes no Model element.
        /// </summary>
        private Marshal.Model.Structure _model;
        #endregion

        #region Properties

        [DisplayName("Marshal Model")]
        [Category("Marshal")]
        [Description("The Marshal model to execute.")]
        public Marshal.Model.Structure Model
        {
            get { return _model; }
            set
            {
                // Stores the value first and then raises OnUpdateForm with a key for this setting,
                // so a form that reads the property sees the new value.
                _model = value;
                this.QueryElement.OnUpdateForm("MarshalHarvester.Model.Set", this.QueryElement);
            }
        }

        [DisplayName("Export name")]
        [Category("Marshal")]
        [Description("The name of the export. Only enter a name if you wish for the export to persist.")]
        public string ExportName
        {
            get { return _exportName; }
            set
            {
                _exportName = value;
                this.QueryElement.OnUpdateForm("MarshalHarvester.NameSourceColumn.Set", this.QueryElement);
            }
        }

        [DisplayName("Export directory")]
        [Category("Marshal")]
        [Description("A path, relative or absolute, to the directory where you wish to create the export. Only enter a name if you wish for the export to persist.")]
        public string ExportDirectory
        {
            get { return _exportDirectory; }
            set
            {
                _exportDirectory = value;
                this.QueryElement.OnUpdateForm("MarshalHarvester.DirectorySourceColumn.Set", this.QueryElement);
            }
        }

        [DisplayName("Export filter")]
        [Category("Marshal")]
        [Description("The export filter to pass to the Marshal model.")]
        public string ExportFilter
        {
            get { return _exportFilter; }
            set
            {
                _exportFilter = value;
                this.QueryElement.OnUpdateForm("MarshalHarvester.FilterSourceColumn.Set", this.QueryElement);
            }
        }

        [DisplayName("Run In Memory")]
        [Category("Marshal")]
        [Description("The Marshal export is executed in memory, i.e. no files are saved to disk. If true, the export must result in one export file.")]
        public bool RunInMemory
        {
            get { return _runInMemory; }
            set
            {
                _runInMemory = value;
                this.QueryElement.OnUpdateForm("MarshalHarvester.RunInMemory.Set", this.QueryElement);
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Sets only the display Name and Description. Every other setting keeps its field default
        /// until it is assigned or loaded.
        /// </summary>
        public MarshalHarvester(Marshal.Model.QueryElement queryElement)
            : base(queryElement)
        {
            this.Name = "Marshal harvester";
            this.Description = "The Marshal harvester executes a Marshal model and harvests data from the the resulting export.";

        }

        /// <summary>
        /// Chains to the first constructor, so Name and Description are set before LoadXml runs.
        /// LoadXml reads no Name element, so the XML cannot replace them. Loaded export settings go
        /// through their setters, so OnUpdateForm fires for each one.
        /// </summary>
        public MarshalHarvester(Marshal.Model.QueryElement queryElement, System.Xml.XmlNode xmlNode)
            : this(queryElement)
        {
            this.LoadXml(xmlNode);
        }
        #endregion

        #region Methods

        /// <summary>
        /// The export runs inside the MarshalReader constructor. A failed export therefore surfaces
        /// as an exception from this call rather than from a later Read.
        /// </summary>
        public override HarvesterReader ExecuteReader(ReportProgress progressCallback, Marshal.Model.QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
        {
            // Parent keys are stored lower-cased, as the Export path keys are. At least one export
            // path key must be present, or the relative-directory base below could not be
            // resolved.
            if (!parentData.ContainsKey(Export.CurrentPathKey) && !parentData.ContainsKey(Export.ExportPathKey))
                throw new Exception("MarshalHarvester.ExecuteReader -> Cannot resolve export path.");

            // Each export setting is expanded in two passes. ApplyPattern receives the setting,
            // FilterTag with every "." escaped as "\.", and the caller's filter. Its result then
            // goes through ApplyParentPatterns with parentData.
            var exportDir = HttpHarvester.ApplyParentPatterns(HttpHarvester.ApplyPattern(this.ExportDirectory ?? "", FilterTag.Replace(".", "\\."), filter), parentData);
            var exportName = HttpHarvester.ApplyParentPatterns(HttpHarvester.ApplyPattern(this.ExportName ?? "", FilterTag.Replace(".", "\\."), filter), parentData);
            var exportFilter = HttpHarvester.ApplyParentPatterns(HttpHarvester.ApplyPattern(this.ExportFilter ?? "", FilterTag.Replace(".", "\\."), filter), parentData);

            // Only the filter is logged in memory mode, because MarshalReader then writes nothing
            // to a directory and does not use the expanded directory or name.
            if (this._runInMemory)
            {
                progressCallback?.Invoke(0, $"MarshalHarvester.ExecuteReader -> RunInMemory, ExportFilter=\"{exportFilter}\".");
            }
            else
            {
                progressCallback?.Invoke(0, $"MarshalHarvester.ExecuteReader -> ExportDirectory=\"{exportDir ?? ""}\" ExportName=\"{exportName ?? ""}\" ExportFilter=\"{exportFilter ?? ""}\".");
            }

            // This is the base for a relative ExportDirectory. CurrentPath is used when that key
            // exists and its value is non-blank; otherwise ExportPath is used.
            return new MarshalReader(
                this,
                element,
                this.Model,
                parentData.ContainsKey(Export.CurrentPathKey) && !String.IsNullOrWhiteSpace(parentData[Export.CurrentPathKey].ValueAsString(false)) ? new DirectoryInfo(parentData[Export.CurrentPathKey].ValueAsString(false)) : new DirectoryInfo(parentData[Export.ExportPathKey].ValueAsString(false)),
                exportDir,
                exportName,
                exportFilter,
                this._runInMemory,
                progressCallback);
        }

        /// <summary>
        /// Matches child elements by local name, ignoring case, so the prefix and namespace do not
        /// matter. Elements with other names are skipped, and a repeated element overwrites the
        /// earlier value, except inside Commands.
        /// </summary>
        protected override void LoadXml(System.Xml.XmlNode xmlNode)
        {
            foreach (System.Xml.XmlNode node in xmlNode.ChildNodes)
            {
                if (String.Compare("Uri", node.LocalName, true) == 0)
                {
                    this.Uri = node.InnerText;
                }
                else if (String.Compare("QueryString", node.LocalName, true) == 0)
                {
                    this.QueryString = node.InnerText;
                }
                else if (String.Compare("Method", node.LocalName, true) == 0)
                {
                    // Enum.Parse is case-sensitive here and throws on a name that HttpMethods
                    // lacks. LeafDataSet below behaves the same way with NodeDataSet.
                    this.Method = (HttpMethods)Enum.Parse(typeof(HttpMethods), node.InnerText);
                }
                else if (String.Compare("ContentType", node.LocalName, true) == 0)
                {
                    this.ContentType = node.InnerText;
                }
                else if (String.Compare("Accept", node.LocalName, true) == 0)
                {
                    this.Accept = node.InnerText;
                }
                else if (String.Compare("AcceptCharset", node.LocalName, true) == 0)
                {
                    this.AcceptCharset = node.InnerText;
                }
                else if (String.Compare("DataElement", node.LocalName, true) == 0)
                {
                    this.DataElement = node.InnerText;
                }
                else if (String.Compare("LeafDataSet", node.LocalName, true) == 0)
                {
                    this.LeafDataSet = (NodeDataSet)Enum.Parse(typeof(NodeDataSet), node.InnerText);
                }
                else if (String.Compare("DataColumn", node.LocalName, true) == 0)
                {
                    this.DataColumn = node.InnerText;
                }
                else if (String.Compare("Namespaces", node.LocalName, true) == 0)
                {
                    this.NamespaceManager = new Marshal.Model.NamespaceManager(node);
                }
                else if (String.Compare("UserID", node.LocalName, true) == 0)
                {
                    this.UserID = node.InnerText;
                }
                else if (String.Compare("Password", node.LocalName, true) == 0)
                {
                    // The stored text goes through Decode, the counterpart of the Encode call
                    // WriteXml makes on the same element.
                    this.Password = this.Decode(node.InnerText);
                }
                else if (String.Compare("Xslt", node.LocalName, true) == 0)
                {
                    this.Xslt = node.InnerText;
                }
                else if (String.Compare("ExportDirectory", node.LocalName, true) == 0)
                {
                    this.ExportDirectory = node.InnerText;
                }
                else if (String.Compare("ExportName", node.LocalName, true) == 0)
                {
                    this.ExportName = node.InnerText;
                }
                else if (String.Compare("ExportFilter", node.LocalName, true) == 0)
                {
                    this.ExportFilter = node.InnerText;
                }
                else if (String.Compare("RunInMemory", node.LocalName, true) == 0)
                {
                    // Boolean.Parse accepts "true" or "false" in any letter case, which covers
                    // WriteXml's lower-case output. Any other text throws.
                    this.RunInMemory = Boolean.Parse(node.InnerText);
                }
                else if (String.Compare("Model", node.LocalName, true) == 0)
                {
                    // The model's serialized text is turned back into UTF-8 bytes so
                    // Engine.LoadStructure can read it as a stream. This mirrors the UTF-8
                    // decoding in WriteXml.
                    using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(node.InnerText)))
                        this.Model = Marshal.Exporting.Engine.LoadStructure(ms);
                }
                else if (String.Compare("Commands", node.LocalName, true) == 0)
                {
                    foreach (XmlNode commandNode in node.ChildNodes)
                    {
                        // Key and value are reset for each child of Commands, so a Command with no
                        // Key child ends up with the key "".
                        string key = "", value = "";
                        if (String.Compare("Command", commandNode.LocalName, true) == 0)
                        {
                            foreach (XmlNode commandChildNode in commandNode.ChildNodes)
                            {
                                if (String.Compare("Key", commandChildNode.LocalName, true) == 0)
                                {
                                    key = commandChildNode.InnerText;
                                }
                                else if (String.Compare("Value", commandChildNode.LocalName, true) == 0)
                                {
                                    value = commandChildNode.InnerText;
                                }
                            }
                            // A Command whose key and value are both empty is dropped, while one
                            // with only a value is kept under the key "". When a key repeats, the
                            // first occurrence wins, because existing keys are never overwritten
                            // here.
                            if (!String.IsNullOrEmpty(key) || !String.IsNullOrEmpty(value))
                            {
                                if (!this.Commands.ContainsKey(key))
                                    this.Commands.Add(key, value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one MarshalHarvester element whose child names are the ones LoadXml looks for, so
        /// the output reloads into the same settings.
        /// </summary>
        public override void WriteXml(System.Xml.XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "MarshalHarvester", MarshalNamespaceUri);

            writer.WriteElementString("Marshal", "Uri", MarshalNamespaceUri, this.Uri);
            writer.WriteElementString("Marshal", "QueryString", MarshalNamespaceUri, this.QueryString);
            writer.WriteElementString("Marshal", "Method", MarshalNamespaceUri, this.Method.ToString());
            writer.WriteElementString("Marshal", "ContentType", MarshalNamespaceUri, this.ContentType);
            writer.WriteElementString("Marshal", "Accept", MarshalNamespaceUri, this.Accept);
            writer.WriteElementString("Marshal", "AcceptCharset", MarshalNamespaceUri, this.AcceptCharset);
            writer.WriteElementString("Marshal", "DataElement", MarshalNamespaceUri, this.DataElement);
            writer.WriteElementString("Marshal", "UserID", MarshalNamespaceUri, this.UserID);
            writer.WriteElementString("Marshal", "Password", MarshalNamespaceUri, this.Encode(this.Password));
            writer.WriteElementString("Marshal", "LeafDataSet", MarshalNamespaceUri, this.LeafDataSet.ToString());
            writer.WriteElementString("Marshal", "DataColumn", MarshalNamespaceUri, this.DataColumn);
            writer.WriteElementString("Marshal", "Xslt", MarshalNamespaceUri, this.Xslt);
            writer.WriteElementString("Marshal", "ExportDirectory", MarshalNamespaceUri, this.ExportDirectory);
            writer.WriteElementString("Marshal", "ExportName", MarshalNamespaceUri, this.ExportName);
            writer.WriteElementString("Marshal", "ExportFilter", MarshalNamespaceUri, this.ExportFilter);
            // Lower-cased so the XML holds "true" or "false", both of which Boolean.Parse reads
            // back.
            writer.WriteElementString("Marshal", "RunInMemory", MarshalNamespaceUri, this.RunInMemory.ToString().ToLower());

            if (this.Model != null)
            {
                // SaveStructure passes the serialized model to the callback as a stream. The
                // callback decodes its bytes as UTF-8 and writes them as element text, which the
                // writer escapes, so LoadXml gets the same text back through InnerText.
                Marshal.Exporting.Engine.SaveStructure(this.Model, (ms) =>
                {
                    writer.WriteElementString("Marshal", "Model", MarshalNamespaceUri, System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                });
            }

            this.NamespaceManager.WriteXml(writer);

            // The Commands wrapper is written even when there are no commands. Each pair becomes a
            // Command element with Key and Value children.
            writer.WriteStartElement("Marshal", "Commands", MarshalNamespaceUri);
            foreach (KeyValuePair<string, string> pair in this.Commands)
            {
                writer.WriteStartElement("Marshal", "Command", MarshalNamespaceUri);
                writer.WriteElementString("Marshal", "Key", MarshalNamespaceUri, pair.Key);
                writer.WriteElementString("Marshal", "Value", MarshalNamespaceUri, pair.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override string Status()
        {
            // Adds nothing to the base status.
            return base.Status();
        }

        /// <summary>
        /// Copies connection settings from an XML or JSON harvester template and leaves the export
        /// settings and Model untouched. A null template or any other type changes nothing. A
        /// MarshalHarvester template takes the first branch because it is an XmlHarvester.
        /// </summary>
        public override void CopyProperties(Harvester template)
        {
            if (template != null && template is XmlHarvester)
            {
                var t = template as XmlHarvester;
                this.UserID = t.UserID;
                this.Password = t.Password;
                this.Uri = t.Uri;
                // FilterTag is stripped from the copied query string, so the template's filter
                // placeholder is not carried over.
                this.QueryString = t.QueryString.Replace(FilterTag, "");
                this.Method = t.Method;
                this.ContentType = t.ContentType;
                this.Accept = t.Accept;
                this.AcceptCharset = t.AcceptCharset;
                this.LeafDataSet = t.LeafDataSet;
                foreach (KeyValuePair<string, string> pair in t.Commands)
                {
                    // A template's command key replaces the same key of this harvester.
                    this.Commands[pair.Key] = pair.Value;
                }
            }
            else if (template is Marshal.Exporting.Harvesting.JsonWS.JSONHarvester)
            {
                // Same copy as above, except that LeafDataSet is not taken from a JSON template.
                var t = template as Marshal.Exporting.Harvesting.JsonWS.JSONHarvester;
                this.UserID = t.UserID;
                this.Password = t.Password;
                this.Uri = t.Uri;
                this.QueryString = t.QueryString.Replace(FilterTag, "");
                this.Method = t.Method;
                this.ContentType = t.ContentType;
                this.Accept = t.Accept;
                this.AcceptCharset = t.AcceptCharset;
                foreach (KeyValuePair<string, string> pair in t.Commands)
                {
                    // Merges as in the XML branch: template entries overwrite matching keys, and
                    // this harvester's other commands stay.
                    this.Commands[pair.Key] = pair.Value;
                }
            }
        }

        public override string ToString()
        {
            // Builds a summary joined with ", ". Method is always included, the other parts only
            // when they are non-empty, and base.ToString() is appended last when it is non-empty.
            System.Collections.Generic.List<string> labels = new System.Collections.Generic.List<string>();
            if (!String.IsNullOrEmpty(this.Name))
                labels.Add("Name: " + this.Name);
            labels.Add("Method: " + this.Method.ToString());
            if (!String.IsNullOrEmpty(this.DataElement))
                labels.Add("Data element: " + this.DataElement);
            if (!String.IsNullOrEmpty(this.Uri))
                labels.Add("Uri: " + this.Uri);
            if (!String.IsNullOrEmpty(this.ContentType))
                labels.Add("Content-type: " + this.ContentType);
            if (!String.IsNullOrEmpty(this.Accept))
                labels.Add("Accept: " + this.Accept);
            if (!String.IsNullOrEmpty(this.AcceptCharset))
                labels.Add("Accept-Charset: " + this.AcceptCharset);
            if (!String.IsNullOrEmpty(base.ToString()))
                labels.Add(base.ToString());

            return String.Join(", ", labels.ToArray());
        }
        #endregion
    }
}
