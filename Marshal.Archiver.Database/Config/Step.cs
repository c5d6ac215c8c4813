/*
 * Holds the settings for one export step, tracks unsaved changes in Dirty, and reads and writes
 * them as XML. The XmlNode constructor runs LoadXml, which matches child elements by
 * case-insensitive local name, and then clears Dirty. WriteXml writes the scalar values, then
 * nests PostProcessor, Headers and Folder, and clears Dirty. The copy constructor and Copy differ
 * in which objects end up shared. The header methods set Dirty only when they find and change
 * something.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Archiver.Database.Config
{
    /// <summary>
    /// One export step: a structure name, root directory, filter, headers, folder and processing
    /// settings. A new instance is Dirty.
    /// </summary>
    public class Step
    {
        /// <summary>
        /// Starts true, so a Step built in code counts as unsaved until WriteXml succeeds. Only the
        /// XmlNode constructor clears it right after loading.
        /// </summary>
        private bool _dirty = true;

        private string _marshalStructure = "";
        private string _exportRootDirectory = "";
        private string _exportFilter = "";
        /// <summary>
        /// These field initializers give a fresh Step non-null objects. The setters still accept
        /// null, and WriteXml skips a null PostProcessor or Folder.
        /// </summary>
        private PostProcessor _postProcessor = new PostProcessor();
        private Folder _folder = new Folder();
        /// <summary>
        /// Uses the default comparer, which is case-sensitive and ordinal, so "X-Tag" and "x-tag"
        /// are two separate headers.
        /// </summary>
        private Dictionary<string, string> _customHeaders = new Dictionary<string, string>();
        private string _preprocessor = "";
        private bool _executeImportStatements = false;
        private bool _createZipArchive = false;

        public string MarshalStructure
        {
            get { return _marshalStructure; }
            set 
            { 
                _marshalStructure = value;
                this.Dirty = true;
            }
        }
        public string ExportRootDirectory
        {
            get { return _exportRootDirectory; }
            set 
            { 
                _exportRootDirectory = value;
                this.Dirty = true;
            }
        }
        /// <summary>
        /// The getter returns the live dictionary. Edits made straight on it do not set Dirty, but
        /// AddCustomHeader, EditCustomHeader, RemoveCustomHeader and ClearCustomHeaders do.
        /// </summary>
        public Dictionary<string, string> CustomHeaders
        {
            get { return _customHeaders; }
            set
            {
                _customHeaders = value;
                this.Dirty = true;
            }
        }
        public string ExportFilter 
        { 
            get { return _exportFilter; }
            set 
            { 
                _exportFilter = value;
                this.Dirty = true;
            }
        }
        public PostProcessor PostProcessor 
        { 
            get { return _postProcessor; }
            set
            {
                _postProcessor = value;
                this.Dirty = true;
            }
        }
        public Folder Folder
        {
            get { return _folder; }
            set 
            {
                _folder = value;
                this.Dirty = true;
            }
        }
        /// <summary>
        /// The setters of PreProcessor, ExecuteImportStatements and CreateZipArchive do not set
        /// Dirty, so changing only these is not flagged as unsaved.
        /// </summary>
        public string PreProcessor
        {
            get { return _preprocessor; }
            set { _preprocessor = value; }
        }
        public bool ExecuteImportStatements
        {
            get { return _executeImportStatements; }
            set { _executeImportStatements = value; }
        }
        public bool CreateZipArchive
        {
            get { return _createZipArchive; }
            set { _createZipArchive = value; }
        }
        public bool Dirty
        {
            get { return _dirty; }
            set { _dirty = value; }
        }

        public Step()
        {}

        /// <summary>
        /// Assigns the fields directly, so the protected constructors leave Dirty at its initial
        /// true value.
        /// </summary>
        protected Step(string marshalStructure, string exportRootDirectory, string exportFilter)
        {
            _marshalStructure = marshalStructure;
            _exportRootDirectory = exportRootDirectory;
            _exportFilter = exportFilter;
        }

        /// <summary>
        /// Each overload chains to the shorter one and then sets one more field, so any argument
        /// that is left out keeps its field-initializer default.
        /// </summary>
        protected Step(string marshalStructure, string exportRootDirectory, string exportFilter, 
            PostProcessor postProcessor)
            : this(marshalStructure, exportRootDirectory, exportFilter)
        {
            _postProcessor = postProcessor;
        }

        protected Step(string marshalStructure, string exportRootDirectory, string exportFilter,
            PostProcessor postProcessor, Dictionary<string, string> customHeaders)
            : this(marshalStructure, exportRootDirectory, exportFilter, postProcessor)
        {
            _customHeaders = customHeaders;
        }

        protected Step(string marshalStructure, string exportRootDirectory, string exportFilter,
            PostProcessor postProcessor, Dictionary<string, string> customHeaders, Folder folder)
            : this(marshalStructure, exportRootDirectory, exportFilter, postProcessor, customHeaders)
        {
            _folder = folder;
        }

        /// <summary>
        /// Headers and Folder are copied into new objects, but PostProcessor is the same instance
        /// as the source's.
        /// </summary>
        public Step(Step step)
            : this(
                step.MarshalStructure, 
                step.ExportRootDirectory,
                step.ExportFilter,
                step.PostProcessor)
        {
            // The chained call did not pass headers, so this is the new dictionary from the field
            // initializer. Adding the source's pairs here leaves the source unchanged.
            foreach (KeyValuePair<string, string> pair in step.CustomHeaders)
            {
                this.CustomHeaders.Add(pair.Key, pair.Value);
            }

            // If the source's Folder is null, _folder keeps its default instance, so the copy
            // never has a null Folder even when the source does.
            if (step.Folder != null)
                _folder = new Folder(step.Folder);

            // These setters leave Dirty alone, so the copy stays dirty from the initializer.
            this.PreProcessor = step.PreProcessor;
            this.ExecuteImportStatements = step.ExecuteImportStatements;
            this.CreateZipArchive = step.CreateZipArchive;
        }

        /// <summary>
        /// Any element missing from the node leaves its field at the initializer default, for
        /// example an empty string or a new Folder.
        /// </summary>
        public Step(XmlNode xmlNode)
        {
            this.LoadXml(xmlNode);
            this.Dirty = false;
        }

        /// <summary>
        /// Shares the source's header dictionary, PostProcessor and Folder rather than copying
        /// them. Later edits through either step affect both.
        /// </summary>
        public void Copy(Step step)
        {
            // Each setter that marks Dirty runs even when the value is equal, so the target is
            // always dirty after Copy.
            this.MarshalStructure = step.MarshalStructure;
            this.ExportRootDirectory = step.ExportRootDirectory;
            this.CustomHeaders = step.CustomHeaders;
            this.ExportFilter = step.ExportFilter;
            this.PostProcessor = step.PostProcessor;
            this.Folder = step.Folder;
            this.PreProcessor = step.PreProcessor;
            this.ExecuteImportStatements = step.ExecuteImportStatements;
            this.CreateZipArchive = step.CreateZipArchive;
        }

        /// <summary>
        /// Returns false on a name that already exists and keeps the old value. A null name throws
        /// ArgumentNullException from ContainsKey.
        /// </summary>
        public bool AddCustomHeader(string name, string value)
        {
            if (!this.CustomHeaders.ContainsKey(name))
            {
                this.CustomHeaders.Add(name, value);
                this.Dirty = true;
                return true;
            }

            
            return false;
        }

        /// <summary>
        /// Changes only an existing header and never adds one. It sets Dirty even when the new
        /// value equals the old.
        /// </summary>
        public bool EditCustomHeader(string name, string value)
        {
            if (this.CustomHeaders.ContainsKey(name))
            {
                this.CustomHeaders[name] = value;
                this.Dirty = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false and leaves Dirty unchanged when the name is absent.
        /// </summary>
        public bool RemoveCustomHeader(string name)
        {
            if (this.CustomHeaders.ContainsKey(name))
            {
                this.CustomHeaders.Remove(name);
                this.Dirty = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dirty is set only when there was something to clear, so clearing an empty set of headers
        /// does not flag a change.
        /// </summary>
        public void ClearCustomHeaders()
        {
            if (this.CustomHeaders.Count > 0)
                this.Dirty = true;

            this.CustomHeaders.Clear();
        }

        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                // Unknown elements are skipped. If a scalar element appears twice, the last one
                // wins. ExecuteImportStatements has no fallback, so a value that is not "true" or
                // "false" throws and aborts the load. Folder is assigned to the field, but the
                // setter for PostProcessor still sets Dirty before the constructor clears it.
                if (string.Compare("MarshalStructure", node.LocalName, true) == 0)
                    this.MarshalStructure = node.InnerText;
                else if (string.Compare("RootDirectory", node.LocalName, true) == 0)
                    this.ExportRootDirectory = node.InnerText;
                else if (string.Compare("ExportFilter", node.LocalName, true) == 0)
                    this.ExportFilter = node.InnerText;
                else if (string.Compare("PreProcessor", node.LocalName, true) == 0)
                    this.PreProcessor = node.InnerText;
                else if (string.Compare("ExecuteImportStatements", node.LocalName, true) == 0)
                    this.ExecuteImportStatements = bool.Parse(node.InnerText);
                else if (string.Compare("CreateZipArchive", node.LocalName, true) == 0)
                {
                    // An unparseable value falls back to false instead of failing the whole load.
                    try
                    {
                        this.CreateZipArchive = bool.Parse(node.InnerText);
                    }
                    catch (Exception)
                    {
                        this.CreateZipArchive = false;
                    }
                }
                else if (string.Compare("PostProcessor", node.LocalName, true) == 0)
                    this.PostProcessor = new PostProcessor(node);
                else if (string.Compare("Folder", node.LocalName, true) == 0)
                    _folder = new Folder(node);                
                else if (string.Compare("Headers", node.LocalName, true) == 0)
                {
                    // Only Header children are read. If there are several Headers elements, their
                    // headers pile up in the same dictionary.
                    foreach (XmlNode headerNode in node.ChildNodes)
                    {
                        if (string.Compare("Header", headerNode.LocalName, true) == 0)
                        {
                            // Starting empty means a Header that lacks Name or Value fails the
                            // check below and is dropped.
                            string name = "";
                            string value = "";

                            // If Name or Value appears twice in one Header, the later text
                            // replaces the earlier.
                            foreach (XmlNode headerDetails in headerNode.ChildNodes)
                            {
                                if (string.Compare("Name", headerDetails.LocalName, true) == 0)
                                    name = headerDetails.InnerText;
                                else if (string.Compare("Value", headerDetails.LocalName, true) == 0)
                                    value = headerDetails.InnerText;
                            }

                            // Headers with an empty name or empty value are dropped on load, as
                            // are repeated names, and the first one wins. AddCustomHeader accepts
                            // an empty value, so such a header does not survive a save and reload.
                            if (!(string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value) || this.CustomHeaders.ContainsKey(name)))
                                this.CustomHeaders.Add(name, value);
                        }
                    }
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            // Every element goes into the namespace under the prefix "Arc". LoadXml matches local
            // names only, so the order written here does not matter when reading back.
            writer.WriteStartElement("Arc", "Step", "http://www.archiver.example/Marshal/Archiver");

            // MarshalStructure is written as "MarshalStructure", but ExportRootDirectory is
            // written as "RootDirectory". LoadXml reads that same name.
            writer.WriteElementString("Arc", "MarshalStructure", "http://www.archiver.example/Marshal/Archiver", this.MarshalStructure);
            writer.WriteElementString("Arc", "RootDirectory", "http://www.archiver.example/Marshal/Archiver", this.ExportRootDirectory);
            writer.WriteElementString("Arc", "ExportFilter", "http://www.archiver.example/Marshal/Archiver", this.ExportFilter);
            writer.WriteElementString("Arc", "PreProcessor", "http://www.archiver.example/Marshal/Archiver", this.PreProcessor);
            // Booleans are lowercased to "true" or "false". bool.Parse reads either case back.
            writer.WriteElementString("Arc", "ExecuteImportStatements", "http://www.archiver.example/Marshal/Archiver", this.ExecuteImportStatements.ToString().ToLower());
            writer.WriteElementString("Arc", "CreateZipArchive", "http://www.archiver.example/Marshal/Archiver", this.CreateZipArchive.ToString().ToLower());

            // A skipped PostProcessor means no element on reload, so the loaded Step keeps its
            // default instance rather than null.
            if (this.PostProcessor != null)
                this.PostProcessor.WriteXml(writer);

            // The Headers element is always written, even when empty, and then holds no Header
            // children.
            writer.WriteStartElement("Arc", "Headers", "http://www.archiver.example/Marshal/Archiver");

            foreach (KeyValuePair<string, string> pair in this.CustomHeaders)
            {
                writer.WriteStartElement("Arc", "Header", "http://www.archiver.example/Marshal/Archiver");
                writer.WriteElementString("Arc", "Name", "http://www.archiver.example/Marshal/Archiver", pair.Key);
                writer.WriteElementString("Arc", "Value", "http://www.archiver.example/Marshal/Archiver", pair.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // A skipped Folder also comes back as the default instance after a reload.
            if (this.Folder != null)
                this.Folder.WriteXml(writer);

            writer.WriteEndElement();

            // Reached only if every write above succeeded. An exception from the writer leaves
            // Dirty true.
            this.Dirty = false;
        }

        public override string ToString()
        {
            // A new Step returns an empty string here, because MarshalStructure starts as "".
            return this.MarshalStructure;
        }
    }
}
