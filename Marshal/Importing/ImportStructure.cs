/*
 * Holds the state one import run shares across its tree of ImportQuery objects: the model
 * structure, the root query, the source file path, the global variables, the ODBC timeout and the
 * callbacks. The constructor sets the file path before filling the global variables, which read
 * it. It stores the query factory before building the root query, so the root query comes from the
 * factory when one is given. The XML helpers find child elements by model namespace, attributes by
 * prefix, and the null and nil markers that ImportLeaf uses.
 */
using System;
using Marshal.Model;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace Marshal.Importing
{
    public class ImportStructure
    {
        /// <summary>
        /// Private prefix bound to each element's namespace in NSManager, so lookups ignore
        /// whatever prefix the document itself uses.
        /// </summary>
        private const string DefaultPrefix = "pxlqy";
        private ReportProgress _progressCallback;
        private NewImportQuery _newImportQueryCallback;

        public Structure Structure { get; set; }
        public ImportQuery Top { get; set; }
        public string CurrentFilePath { get; set; }

        #region GlobalVariables
        /// <summary>
        /// Keyed by the eGlobalVariables names; statements read entries by those names through
        /// bound elements.
        /// </summary>
        private Dictionary<string, IGlobalVariable> _globalVariables = new Dictionary<string, IGlobalVariable>();
        public Dictionary<string, IGlobalVariable> GlobalVariables
        {
            get
            {
                return _globalVariables;
            }
        }

        /// <summary>
        /// Environment lookups that fail yield null, so construction still succeeds.
        /// </summary>
        private string MachineName
        {
            get
            {
                try
                {
                    return System.Environment.MachineName;
                }
                catch
                {
                    return null;
                }
            }
        }
        private string UserDomainName
        {
            get
            {
                try
                {
                    return System.Environment.UserDomainName;
                }
                catch
                {
                    return null;
                }
            }
        }
        private string UserName
        {
            get
            {
                try
                {
                    return System.Environment.UserName;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Must list the same names that InitGlobalVariables registers; both hold these seventeen.
        /// </summary>
        public static List<string> GlobalVariableNames()
        {
            return new List<string>{
            eGlobalVariables.Counter.ToString(),
            eGlobalVariables.Custom1.ToString(),
            eGlobalVariables.Custom2.ToString(),
            eGlobalVariables.Custom3.ToString(),
            eGlobalVariables.CustomBinary.ToString(),
            eGlobalVariables.ExecutionDateTime.ToString(),
            eGlobalVariables.FileGuid.ToString(),
            eGlobalVariables.FileMD5.ToString(),
            eGlobalVariables.FilePath.ToString(),
            eGlobalVariables.FileURI.ToString(),
            eGlobalVariables.FulltextText.ToString(),
            eGlobalVariables.FulltextBinary.ToString(),
            eGlobalVariables.FulltextType.ToString(),
            eGlobalVariables.Guid.ToString(),
            eGlobalVariables.MachineName.ToString(),
            eGlobalVariables.UserDomainName.ToString(),
            eGlobalVariables.UserName.ToString()
        };
        }
        public static bool IsValidGlobalVariableName(string name)
        {
            foreach (string s in GlobalVariableNames())
            {
                // Comparison is case-sensitive, so "counter" is rejected while "Counter" passes.
                if (string.Compare(s, name) == 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Runs during construction after CurrentFilePath is set; a second call would throw on the
        /// duplicate keys.
        /// </summary>
        private void InitGlobalVariables()
        {
            GlobalVariables.Add(eGlobalVariables.Counter.ToString(), new GlobalCounter());
            GlobalVariables.Add(eGlobalVariables.Custom1.ToString(), new GlobalString(null));
            GlobalVariables.Add(eGlobalVariables.Custom2.ToString(), new GlobalString(null));
            GlobalVariables.Add(eGlobalVariables.Custom3.ToString(), new GlobalString(null));
            GlobalVariables.Add(eGlobalVariables.CustomBinary.ToString(), new GlobalByteArray(new byte[] { }));
            GlobalVariables.Add(eGlobalVariables.ExecutionDateTime.ToString(), new GlobalDateTime());
            GlobalVariables.Add(eGlobalVariables.FileGuid.ToString(), new GlobalString(null));
            // The MD5 value reads the whole source file once at construction; with no file path,
            // the MD5 and URI values are null.
            GlobalVariables.Add(eGlobalVariables.FileMD5.ToString(), new GlobalString(CurrentFilePath == null ? null : Globals.CalculateMD5Hash(File.ReadAllBytes(CurrentFilePath))));
            GlobalVariables.Add(eGlobalVariables.FilePath.ToString(), new GlobalString(CurrentFilePath));
            // Path.GetFullPath makes a relative path absolute before it becomes a file URI.
            GlobalVariables.Add(eGlobalVariables.FileURI.ToString(), new GlobalString(CurrentFilePath == null ? null : new Uri(Path.GetFullPath(CurrentFilePath)).AbsoluteUri));
            GlobalVariables.Add(eGlobalVariables.FulltextText.ToString(), new GlobalString(null));
            GlobalVariables.Add(eGlobalVariables.FulltextBinary.ToString(), new GlobalByteArray(new byte[] { }));
            GlobalVariables.Add(eGlobalVariables.FulltextType.ToString(), new GlobalString(null));
            GlobalVariables.Add(eGlobalVariables.Guid.ToString(), new GlobalGuid());
            GlobalVariables.Add(eGlobalVariables.MachineName.ToString(), new GlobalString(MachineName));
            GlobalVariables.Add(eGlobalVariables.UserDomainName.ToString(), new GlobalString(UserDomainName));
            GlobalVariables.Add(eGlobalVariables.UserName.ToString(), new GlobalString(UserName));
        }
        #endregion
        #region ODBC

        /// <summary>
        /// Seconds, passed to each statement's CommandTimeout; default 30.
        /// </summary>
        private int _odbcTimeout = 30;
        public int OdbcTimeout
        {
            get { return _odbcTimeout; }
            set { _odbcTimeout = value; }
        }
        #endregion

        public ReportProgress ProgressCallback
        {
            get
            {
                return _progressCallback;
            }
            set
            {
                _progressCallback = value;
            }
        }
        public NewImportQuery NewImportQueryCallback
        {
            get
            {
                return _newImportQueryCallback;
            }
        }
        public ImportStructure(Structure structure, XmlNode rootNode, string xmlFilePath, NewImportQuery newImportQuery = null)
        {
            Structure = structure;
            CurrentFilePath = xmlFilePath;
            InitGlobalVariables();
            _newImportQueryCallback = newImportQuery;
            // The root query has no parent, so Parent or ParentVariable bindings in its statements
            // throw.
            Top = InstantiateImportQuery(this, rootNode, Structure, null);
        }
        public string CurrentDirectory()
        {
            // Example: "data\f.xml" gives "data"; an empty or missing path gives "", which
            // ReadBlob.FilePath prefixes to relative names.
            return string.IsNullOrEmpty(CurrentFilePath) ? "" : Path.GetDirectoryName(CurrentFilePath).TrimEnd('/', '\\');
        }
        public void DoReportProgress(int percentProgress, object userState)
        {
            if (_progressCallback != null) _progressCallback.Invoke(percentProgress, userState);
        }
        public XmlNamespaceManager NSManager(XmlNode node, StructureElement element)
        {
            XmlNamespaceManager result = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            result.AddNamespace(DefaultPrefix, element.NamespaceUri);
            return result;
        }
        public string QualifiedName(string prefix, string name)
        {
            return (string.IsNullOrEmpty(prefix) ? "" : prefix + ":") + name;
        }
        public XmlNodeList SelectNodes(XmlNode node, StructureElement element)
        {
            // Matches only direct children whose local name is the element's XML name in the
            // element's namespace.
            return node.SelectNodes("./" + DefaultPrefix + ":" + element.XmlElement, NSManager(node, element));
        }
        public XmlNode SelectSingleNode(XmlNode node, StructureElement element)
        {
            return node.SelectSingleNode("./" + DefaultPrefix + ":" + element.XmlElement, NSManager(node, element));
        }
        public XmlAttribute GetAttribute(XmlNode node, StructureElement element)
        {
            // When the element's prefix matches the node's, with missing prefixes counted as
            // empty, the plain name is looked up; otherwise the prefixed one is. With node x:Row,
            // prefix x and name Id the key is "Id"; with prefix y it is "y:Id".
            return node.Attributes[QualifiedName(string.Compare(element.Prefix ?? "", node.Prefix ?? "") == 0 ? "" : (element.Prefix ?? ""), element.XmlElement)];
        }
        public XmlAttribute GetNilAttribute(XmlNode node)
        {
            // Found by namespace URI, so any prefix the document uses for the XML Schema instance
            // namespace works.
            return node.Attributes["nil", "http://www.w3.org/2001/XMLSchema-instance"];
        }
        public XmlAttribute GetNullAttribute(XmlNode node, StructureElement element)
        {
            // Looked up by literal qualified name "Isnull" with the element's prefix, so the
            // document must use that same prefix.
            return node.Attributes[(string.IsNullOrEmpty(element.Prefix) ? "" : element.Prefix + ":") + "Isnull"];
        }
        public bool IsNullAttr(XmlAttribute a)
        {
            // Only the text "true" in any case counts; "1", an empty value or a missing attribute
            // does not.
            return (a != null && a.InnerText != null && a.InnerText.ToLower().CompareTo("true") == 0);
        }
        public void Save()
        {
            // Saving walks the tree from the root query down.
            if (this.Top != null) this.Top.Save();
        }
        public ImportQuery InstantiateImportQuery(ImportStructure structure, XmlNode node, QueryElement query, ImportQuery parentQuery)
        {
            // The factory lets callers supply ImportQuery subclasses, whose virtual SaveMe and
            // SaveStatement can replace the ODBC saving.
            return _newImportQueryCallback == null ? new ImportQuery(structure, node, query, parentQuery) : _newImportQueryCallback.Invoke(structure, node, query, parentQuery);
        }
    }
}
