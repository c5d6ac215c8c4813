using Marshal.Exporting.Statistics;
using Marshal.Model;
using Marshal.Parsing;
using SYVAZO.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Xml;

namespace Marshal.Exporting
{
    /// <summary>
    /// Runs a model and writes its export. An export is one folder &lt;name&gt; holding either
    /// &lt;name&gt;.xml, all rows of the structure under the root element, or, when FolderNaming or
    /// FileNaming split the export into files, one file per structure row (in the folders and
    /// under the names they give) and the index &lt;name&gt;_index.xml referring to them.
    /// </summary>
    public class Export
    {
        #region Members
        /// <summary>
        /// Keys of the global data added to every row: the folder of the xml file being written
        /// and the folder of the export.
        /// </summary>
        public const string CurrentPathKey = "marshal.exporting.export.currentpath";
        public const string ExportPathKey = "marshal.exporting.export.exportpath";
        public const string HeaderNamespace = "http://www.vendor.example/Marshal/Export/Header";
        protected const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
        protected const string XlinkNamespace = "http://www.w3.org/1999/xlink";

        protected ReportProgress _progressCallback;
        protected Structure _structure;
        protected string _exportPath;
        protected string _currentPath;
        protected Dictionary<string, object> _globalData;
        #endregion

        #region Properties
        /// <summary>
        /// The filter handed to the structure's harvester, e.g. a where clause.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// The values of the filter's parameters.
        /// </summary>
        public object[] FilterParams { get; set; }

        /// <summary>
        /// Header elements added to the model's own when the model embeds a header.
        /// </summary>
        public Dictionary<string, string> ExportHeaderElements { get; set; }

        /// <summary>
        /// Pack the export folder into &lt;name&gt;.zip beside it, in place of the folder.
        /// </summary>
        public bool CreateZipPackage { get; set; }

        /// <summary>
        /// The statistics of the last run; null before any run.
        /// </summary>
        public Stats Stats { get; protected set; }
        #endregion

        #region Constructor
        public Export()
        {
        }

        public Export(ReportProgress progressCallback)
        {
            _progressCallback = progressCallback;
        }
        #endregion

        /// <summary>
        /// Exports into the folder &lt;name&gt; under the directory and returns the export file:
        /// &lt;name&gt;.xml, &lt;name&gt;_index.xml, or the .zip when CreateZipPackage is set. A failure
        /// throws an ExportException naming the folder and the file.
        /// </summary>
        public string Run(Structure structure, string directory, string name)
        {
            string exportPath = Path.Combine(directory, name);
            string exportFile = Path.Combine(exportPath, name + ".xml");
            try
            {
                Begin(structure, exportPath);
                Directory.CreateDirectory(exportPath);
                if (IsSplit(structure))
                {
                    exportFile = Path.Combine(exportPath, name + "_index.xml");
                    using (ExportWriter index = new ExportWriter(exportFile, Encoding.UTF8))
                    {
                        WriteIndex(index, structure);
                    }
                }
                else
                {
                    using (ExportWriter writer = new ExportWriter(exportFile, Encoding.UTF8))
                    {
                        WriteDocument(writer, structure);
                    }
                }

                if (CreateZipPackage)
                {
                    exportFile = Path.Combine(directory, name + ".zip");
                    ZipFile.CreateFromDirectory(exportPath, exportFile, CompressionLevel.Optimal, true);
                    BFS.InsistOnDeletingDirectory(exportPath, true);
                }
                Report(new Progress(string.Format("The export of \"{0}\" is done: {1}", structure.XmlElement, exportFile), Stats));
                return exportFile;
            }
            catch (Exception ex)
            {
                throw Fail(ex, exportPath, exportFile);
            }
        }

        /// <summary>
        /// Exports to the stream as one UTF-8 xml document and leaves the stream open. Files the
        /// export writes beside the xml go to a temporary folder that is removed afterwards. A model
        /// that splits its export into files can't be exported to a stream.
        /// </summary>
        public void Run(Structure structure, Stream stream)
        {
            string workPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                if (IsSplit(structure))
                {
                    throw new Exception("An export to a stream must result in one export file, but the model splits its export into files (folder or file naming).");
                }
                Begin(structure, workPath);
                Directory.CreateDirectory(workPath);
                // The writer is flushed, not closed, so the stream stays open for the caller.
                ExportWriter writer = new ExportWriter(new BufferedStream(stream), Encoding.UTF8);
                WriteDocument(writer, structure);
                writer.Flush();
                Report(new Progress(string.Format("The export of \"{0}\" is done.", structure.XmlElement), Stats));
            }
            catch (Exception ex)
            {
                throw Fail(ex, null, null);
            }
            finally
            {
                BFS.InsistOnDeletingDirectory(workPath, true);
            }
        }

        #region Run
        protected void Begin(Structure structure, string exportPath)
        {
            _structure = structure;
            _exportPath = exportPath;
            _currentPath = exportPath;
            _globalData = new Dictionary<string, object>();
            _globalData[CurrentPathKey] = exportPath;
            _globalData[ExportPathKey] = exportPath;
            Stats = new Stats();
            for (FolderNaming folderNaming = structure.FolderNaming; folderNaming != null; folderNaming = folderNaming.Child)
            {
                folderNaming.ResetCounter();
            }
            structure.FileNaming.ResetCounter();
        }

        protected static bool IsSplit(Structure structure)
        {
            return structure.FolderNaming.Enabled || structure.FileNaming.Enabled;
        }

        protected void Report(object userState)
        {
            if (_progressCallback != null)
            {
                _progressCallback(0, userState);
            }
        }

        /// <summary>
        /// Reports the exception that stopped the export and wraps it with the folder and file. The
        /// callback may throw to abort; the export is stopped already, so that is not passed on.
        /// </summary>
        protected ExportException Fail(Exception ex, string exportPath, string exportFile)
        {
            try
            {
                Report(new Progress(ex.Message, Stats) { Exception = ex });
            }
            catch (Exception)
            {
            }
            return new ExportException(ex.Message, exportPath, exportFile, ex);
        }
        #endregion

        #region Documents
        /// <summary>
        /// One document: the root element holding the header, the structure and all structure rows.
        /// </summary>
        protected void WriteDocument(ExportWriter writer, Structure structure)
        {
            WriteStart(writer, structure, structure.XmlRootElement);
            WriteRows(structure, (row) => WriteRow(writer, structure, row, false));
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        /// <summary>
        /// The index holds the header, the structure and one element per structure row, whose
        /// xlink:href refers to the row's own document, relative to the export folder.
        /// </summary>
        protected void WriteIndex(ExportWriter index, Structure structure)
        {
            WriteStart(index, structure, structure.XmlElement + "Index");
            WriteRows(structure, (row) =>
            {
                _currentPath = structure.FolderNaming.CreateFolder(_exportPath, row);
                // The file name is taken from what FileNaming gives, which without file naming is
                // the folder path plus ".xml".
                string file = Path.Combine(_currentPath, Path.GetFileName(structure.FileNaming.FileName(_currentPath, row)));
                _globalData[CurrentPathKey] = _currentPath;
                row[CurrentPathKey] = new QryData(_currentPath);
                using (ExportWriter writer = new ExportWriter(file, Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    WriteDocType(writer, structure, structure.XmlElement);
                    WriteRow(writer, structure, row, true);
                    writer.WriteEndDocument();
                }
                index.WriteStartElement(structure.Prefix, structure.XmlElement, structure.NamespaceUri);
                index.WriteAttributeString("xlink", "href", XlinkNamespace, "./" + file.Substring(_exportPath.Length).TrimStart('\\', '/').Replace('\\', '/'));
                index.WriteEndElement();
            });
            _currentPath = _exportPath;
            _globalData[CurrentPathKey] = _exportPath;
            index.WriteEndElement();
            index.WriteEndDocument();
        }

        protected void WriteStart(ExportWriter writer, Structure structure, string rootElement)
        {
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            WriteDocType(writer, structure, rootElement);
            writer.WriteStartElement(structure.Prefix, rootElement, structure.NamespaceUri);
            WriteNamespaces(writer, structure);
            if (structure.ExportEmbedHeader)
            {
                WriteHeader(writer, structure);
            }
            if (structure.ExportEmbedStructure)
            {
                structure.WriteXml(writer);
            }
        }

        protected void WriteDocType(ExportWriter writer, Structure structure, string rootElement)
        {
            if (structure.XmlDocType != null && structure.XmlDocType.Expose)
            {
                writer.WriteDocType(structure.XmlDocType.Name ?? rootElement, structure.XmlDocType.Pubid, structure.XmlDocType.Sysid, structure.XmlDocType.Subset);
            }
        }

        /// <summary>
        /// Declares the model's namespaces, and xsi when nulls are written as xsi:nil.
        /// </summary>
        protected void WriteNamespaces(ExportWriter writer, Structure structure)
        {
            foreach (Namespace ns in structure.NamespaceManager.Namespaces)
            {
                if (!string.IsNullOrEmpty(ns.Prefix) && string.Compare(ns.Prefix, structure.Prefix) != 0)
                {
                    writer.WriteAttributeString("xmlns", ns.Prefix, null, ns.Uri);
                }
            }
            if (structure.UseXMLSchemaInstance && structure.NamespaceManager.GetNamespaceByPrefix("xsi") == null)
            {
                writer.WriteAttributeString("xmlns", "xsi", null, XsiNamespace);
            }
        }

        /// <summary>
        /// The header: when the export was made, its filter, and the model's header elements with
        /// ExportHeaderElements over them. Names that aren't valid element names are left out.
        /// </summary>
        protected void WriteHeader(ExportWriter writer, Structure structure)
        {
            Dictionary<string, string> elements = new Dictionary<string, string>();
            elements["Created"] = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.RoundtripKind);
            if (!string.IsNullOrEmpty(Filter))
            {
                elements["Filter"] = Filter;
            }
            foreach (Dictionary<string, string> custom in new Dictionary<string, string>[] { structure.ExportHeader.ExportHeaderCustom, ExportHeaderElements })
            {
                if (custom != null)
                {
                    foreach (KeyValuePair<string, string> kvp in custom)
                    {
                        elements[kvp.Key] = kvp.Value;
                    }
                }
            }

            writer.WriteStartElement("", "Header", HeaderNamespace);
            foreach (KeyValuePair<string, string> kvp in elements)
            {
                if (Globals.IsValidXmlElementName(kvp.Key))
                {
                    writer.WriteElementString(kvp.Key, HeaderNamespace, kvp.Value);
                }
            }
            writer.WriteEndElement();
        }
        #endregion

        #region Rows
        /// <summary>
        /// Reads the structure's rows with the export's filter; with conditions, only rows meeting
        /// one of them are written.
        /// </summary>
        protected void WriteRows(Structure structure, Action<Dictionary<string, QryData>> write)
        {
            Dictionary<string, QryData> parentData = new Dictionary<string, QryData>();
            foreach (KeyValuePair<string, object> kvp in _globalData)
            {
                parentData[kvp.Key] = new QryData(kvp.Value);
            }
            ReadRows(structure, parentData, Filter, FilterParams, (row) =>
            {
                if (structure.Condition.Nodes.Count == 0 || structure.Condition.Evaluate(row))
                {
                    write(row);
                }
            });
        }

        /// <summary>
        /// Runs the element's harvester with the parent row as parent data, through the connector
        /// its execution mode calls for. Each row gets the global data, then each leaf's data
        /// processor runs on it in order before the row is handed on.
        /// </summary>
        protected void ReadRows(QueryElement el, Dictionary<string, QryData> parentData, string filter, object[] filterParams, Action<Dictionary<string, QryData>> each)
        {
            using (Connector connector = el.ExecutionMode == EExecutionMode.Static
                ? new Connector(_progressCallback, el, parentData, filter, Stats, filterParams)
                : new FlushConnector(_progressCallback, el, parentData, filter, Stats, _exportPath, filterParams))
            {
                connector.ExecuteReader();
                while (connector.Read())
                {
                    Dictionary<string, QryData> row = connector.GetValues(_globalData);
                    foreach (Leaf leaf in el.Leaves)
                    {
                        leaf.Parser.Execute(row, parentData);
                    }
                    each(row);
                    if (el.SleepTimeMs > 0)
                    {
                        Thread.Sleep(el.SleepTimeMs);
                    }
                    if (el.MaxOccurrences == EMaxOccurrences.One)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// One row as the element of its query: attribute leaves, the inner text leaf, then the
        /// element leaves, queries and placeholders.
        /// </summary>
        protected void WriteRow(ExportWriter writer, QueryElement el, Dictionary<string, QryData> row, bool documentElement)
        {
            writer.WriteStartElement(el.Prefix, el.XmlElement, el.NamespaceUri);
            if (documentElement)
            {
                WriteNamespaces(writer, _structure);
            }
            foreach (Leaf leaf in el.Leaves)
            {
                if (leaf.XmlExport && leaf.XmlType == LeafXmlType.Attribute)
                {
                    string value = LeafValue(leaf, row);
                    if (value != null && !(leaf.ExcludeIfEmpty && value.Length == 0))
                    {
                        writer.WriteAttributeString(leaf.AttributePrefix(), leaf.XmlElement, leaf.NamespaceUri, value);
                    }
                }
            }
            foreach (Leaf leaf in el.Leaves)
            {
                if (leaf.XmlExport && leaf.XmlType == LeafXmlType.ParentInnerText)
                {
                    string value = LeafValue(leaf, row);
                    if (value != null)
                    {
                        WriteText(writer, leaf, value);
                    }
                }
            }
            WriteChildren(writer, el, row);
            writer.WriteEndElement();
        }

        /// <summary>
        /// The children in model order when the structure is Ordered, else the element leaves,
        /// then the queries, then the placeholders. row is the row of the enclosing query.
        /// </summary>
        protected void WriteChildren(ExportWriter writer, ContainerElement container, Dictionary<string, QryData> row)
        {
            if (_structure.Ordered)
            {
                foreach (StructureElement child in container.Children)
                {
                    WriteChild(writer, child, row);
                }
            }
            else
            {
                if (container is QueryElement)
                {
                    foreach (Leaf leaf in (container as QueryElement).Leaves)
                    {
                        WriteChild(writer, leaf, row);
                    }
                }
                foreach (Query query in container.Queries)
                {
                    WriteChild(writer, query, row);
                }
                foreach (PlaceHolder placeHolder in container.PlaceHolders)
                {
                    WriteChild(writer, placeHolder, row);
                }
            }
        }

        /// <summary>
        /// A query runs, and a placeholder is written, only when exported and when its condition
        /// holds for the row of the enclosing query.
        /// </summary>
        protected void WriteChild(ExportWriter writer, StructureElement child, Dictionary<string, QryData> row)
        {
            if (!child.XmlExport)
            {
                return;
            }
            if (child is Leaf)
            {
                if ((child as Leaf).XmlType == LeafXmlType.Element)
                {
                    WriteLeafElement(writer, child as Leaf, row);
                }
            }
            else if (child is Query)
            {
                Query query = child as Query;
                if (query.Condition.Evaluate(row))
                {
                    ReadRows(query, row, null, null, (childRow) => WriteRow(writer, query, childRow, false));
                }
            }
            else if (child is PlaceHolder)
            {
                PlaceHolder placeHolder = child as PlaceHolder;
                if (placeHolder.Condition.Evaluate(row))
                {
                    writer.WriteStartElement(placeHolder.Prefix, placeHolder.XmlElement, placeHolder.NamespaceUri);
                    WriteChildren(writer, placeHolder, row);
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// A null value is written as an empty element with xsi:nil="true", or Isnull="true" when
        /// the structure doesn't use XMLSchema-instance.
        /// </summary>
        protected void WriteLeafElement(ExportWriter writer, Leaf leaf, Dictionary<string, QryData> row)
        {
            string value = LeafValue(leaf, row);
            if (leaf.ExcludeIfEmpty && string.IsNullOrEmpty(value))
            {
                return;
            }
            writer.WriteStartElement(leaf.Prefix, leaf.XmlElement, leaf.NamespaceUri);
            if (value == null)
            {
                if (_structure.UseXMLSchemaInstance)
                {
                    writer.WriteAttributeString("xsi", "nil", XsiNamespace, "true");
                }
                else
                {
                    writer.WriteAttributeString(leaf.Prefix, "Isnull", leaf.NamespaceUri, "true");
                }
            }
            else
            {
                WriteText(writer, leaf, value);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// The xml a leaf's EmbedXmlParser took is written as it is, other text escaped or, when its
        /// query says so, as CDATA.
        /// </summary>
        protected void WriteText(ExportWriter writer, Leaf leaf, string value)
        {
            if (leaf.Parser is EmbedXmlParser)
            {
                writer.WriteRaw(value);
            }
            else if (leaf.Parent is QueryElement && (leaf.Parent as QueryElement).ExportAsCData)
            {
                writer.WriteCData(value);
            }
            else
            {
                writer.WriteString(value);
            }
        }

        /// <summary>
        /// The leaf's value as xml text, or null. A leaf whose data processor saves files is
        /// written as the name of its file, relative to the folder of the xml.
        /// </summary>
        protected string LeafValue(Leaf leaf, Dictionary<string, QryData> row)
        {
            if (leaf.Parser is FileParser)
            {
                return (leaf.Parser as FileParser).SaveFile(row, _currentPath);
            }
            QryData data;
            if (!row.TryGetValue(leaf.DataID(), out data) || data == null)
            {
                return null;
            }
            return XmlText(data.Value);
        }

        /// <summary>
        /// Values in the form of the xml schema types: binaries in Base64, dates as xs:dateTime,
        /// numbers and booleans culture-invariant.
        /// </summary>
        protected static string XmlText(object value)
        {
            if (value == null || value == DBNull.Value)
                return null;
            if (value is string)
                return (string)value;
            if (value is byte[])
                return Convert.ToBase64String((byte[])value);
            if (value is DateTime)
                return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            if (value is DateTimeOffset)
                return XmlConvert.ToString((DateTimeOffset)value);
            if (value is bool)
                return XmlConvert.ToString((bool)value);
            if (value is double)
                return XmlConvert.ToString((double)value);
            if (value is float)
                return XmlConvert.ToString((float)value);
            if (value is IFormattable)
                return (value as IFormattable).ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }
        #endregion
    }
}
