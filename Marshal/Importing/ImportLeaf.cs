/*
 * Turns one mapped leaf of an imported XML document into a typed value for statement parameters.
 * The constructor fixes whether the value is null. LoadData then converts one of two sources: the
 * text on the node, which NodeInnerText picks by the leaf's XML kind, or, when ReadBlob.HasBlob
 * says so, bytes read from a file beside the import or decoded from base64. For file-parsed
 * leaves, NodeInnerText returns the named file's contents instead of the node text. ReadBlob
 * resolves file names against the import's directory through ImportStructure and yields no path
 * for names with parent-directory segments.
 */
using System;
using System.Xml;
using Marshal.Model;
using System.Globalization;
using System.IO;
using Marshal.Parsing;
using System.Text;

namespace Marshal.Importing
{
    public class ImportLeaf : ImportBase
    {
        private string _name;
        /// <summary>
        /// Fixed at construction, so LoadData answers a null leaf with a typed null without reading
        /// the node or any file.
        /// </summary>
        private bool _null;

        public string Name { get { return _name; } }
        public bool Null { get { return _null; } }

        public ImportLeaf(ImportStructure structure, XmlNode node, Leaf leaf) : base(structure, node, leaf)
        {
            _name = leaf.XmlElement;
            // A missing node always means null. Element and ParentInnerText leaves are null when
            // the node carries a "true" value, in any case, in either an Isnull attribute (with
            // the leaf's prefix) or an XML Schema nil attribute. Attribute leaves are null only
            // when the attribute itself is absent, so an empty attribute still counts as a value.
            _null = (node == null) ||
                ((leaf.XmlType == LeafXmlType.Element || leaf.XmlType == LeafXmlType.ParentInnerText) ?
                    _structure.IsNullAttr(_structure.GetNullAttribute(node, leaf)) || _structure.IsNullAttr(_structure.GetNilAttribute(node)) :
                    _structure.GetAttribute(node, leaf) == null);
        }

        /// <summary>
        /// Converts node text by the leaf's data type. Only the Blob case reads bytes through
        /// ReadBlob, and it builds one without first asking HasBlob. A null leaf keeps the case's
        /// CLR type, so a null Int yields typeof(int).
        /// </summary>
        public QryData OLD_LoadData()
        {
            Leaf el = _element as Leaf;
            XmlNode node = _xmlNode;
            switch (el.DataType)
            {
                case LeafDataType.Blob:
                    return new QryData(_null ? null : new ReadBlob(_structure, el, node).Data, typeof(byte[]));
                case LeafDataType.Bool:
                    return _null ? new QryData(null, typeof(bool)) : new QryData(bool.Parse(NodeInnerText()), typeof(bool));
                case LeafDataType.Float:
                    if (_null) return new QryData(null, typeof(float));
                    try
                    {
                        // If the float parse throws, the same text is parsed again as a double and
                        // reported with typeof(double).
                        return new QryData(float.Parse(NodeInnerText(), CultureInfo.InvariantCulture), typeof(float));
                    }
                    catch (Exception)
                    {
                        return new QryData(double.Parse(NodeInnerText(), CultureInfo.InvariantCulture), typeof(double));
                    }
                case LeafDataType.DateTime:
                    if (_null) return new QryData(null, typeof(DateTime));
                    try
                    {
                        // The "s" pattern is the sortable year-month-day 'T' time form without
                        // offset; any other layout falls back to DateTime.Parse, which uses the
                        // current culture.
                        return new QryData(DateTime.ParseExact(NodeInnerText(), "s", CultureInfo.InvariantCulture), typeof(DateTime));
                    }
                    catch (Exception)
                    {
                        return new QryData(DateTime.Parse(NodeInnerText()), typeof(DateTime));
                    }
                case LeafDataType.Decimal:
                    return _null ? new QryData(null, typeof(decimal)) : new QryData(decimal.Parse(NodeInnerText(), CultureInfo.InvariantCulture), typeof(decimal));
                case LeafDataType.Int:
                    if (_null) return new QryData(null, typeof(int));
                    try
                    {
                        // Text beyond the int range, such as 3000000000, makes int.Parse throw
                        // OverflowException and is returned as a long instead.
                        return new QryData(int.Parse(NodeInnerText()), typeof(int));
                    }
                    catch (Exception)
                    {
                        return new QryData(long.Parse(NodeInnerText()), typeof(long));
                    }
                case LeafDataType.UniqueIdentifier:
                    return _null ? new QryData(null, typeof(Guid)) : new QryData(Guid.Parse(NodeInnerText()), typeof(Guid));
                default:
                    return new QryData(_null ? null : NodeInnerText(), typeof(string));
            }
        }

        public QryData LoadData()
        {
            Leaf el = _element as Leaf;
            XmlNode node = _xmlNode;
            // Checked before HasBlob so a null leaf never touches the file system or decodes
            // base64.
            if (_null) return new QryData(null, el.SystemDataType());
            QryData val;
            // HasBlob is true for every base64 leaf of the three XML kinds and for file leaves
            // whose file exists. In that case the bytes are loaded once here and each typed case
            // below converts them; otherwise the node text is parsed.
            ReadBlob blob = ReadBlob.HasBlob(_structure, el, node) ? new ReadBlob(_structure, el, node) : null;

            switch (el.DataType)
            {
                case LeafDataType.Blob:
                    // With no blob the result is a typed null, not an empty byte array.
                    return blob == null ? new QryData(null, el.SystemDataType()) : new QryData(blob.Data, typeof(byte[]));
                case LeafDataType.Bool:
                    return blob == null ? new QryData(bool.Parse(NodeInnerText()), typeof(bool)) : new QryData(blob.DataAsBool, typeof(bool));
                case LeafDataType.Float:
                    // One try covers both sources: if the float conversion throws, the same source
                    // is read again as a double.
                    try
                    {
                        val = blob == null ?
                            (new QryData(float.Parse(NodeInnerText(), CultureInfo.InvariantCulture), typeof(float))) :
                            (new QryData(blob.DataAsFloat, typeof(float)));
                    }
                    catch (Exception)
                    {
                        val = blob == null ?
                            (new QryData(double.Parse(NodeInnerText(), CultureInfo.InvariantCulture), typeof(double))) :
                            (new QryData(blob.DataAsDouble, typeof(double)));
                    }
                    break;
                case LeafDataType.DateTime:
                    if (blob == null)
                    {
                        try
                        {
                            val = new QryData(DateTime.ParseExact(NodeInnerText(), "s", CultureInfo.InvariantCulture), typeof(DateTime));
                        }
                        catch (Exception)
                        {
                            val = new QryData(DateTime.Parse(NodeInnerText()), typeof(DateTime));
                        }
                    }
                    else
                    {
                        // Blob dates go through DataAsDateTime, which tries the same "s" pattern
                        // and current-culture fallback as the text path.
                        val = new QryData(blob.DataAsDateTime, typeof(DateTime));
                    }
                    break;
                case LeafDataType.Decimal:
                    return blob == null ? new QryData(decimal.Parse(NodeInnerText(), CultureInfo.InvariantCulture), typeof(decimal)) : new QryData(blob.DataAsDecimal, typeof(decimal));
                case LeafDataType.Int:
                    if (blob == null)
                    {
                        try
                        {
                            val = new QryData(int.Parse(NodeInnerText()), typeof(int));
                        }
                        catch (Exception)
                        {
                            val = new QryData(long.Parse(NodeInnerText()), typeof(long));
                        }
                    }
                    else
                    {
                        // Convert.ToInt32 throws OverflowException on out-of-range text, so large
                        // values in the blob come back as Int64, matching the text path.
                        try
                        {
                            val = new QryData(blob.DataAsInt32, typeof(int));
                        }
                        catch (Exception)
                        {
                            val = new QryData(blob.DataAsInt64, typeof(long));
                        }
                    }
                    break;
                case LeafDataType.UniqueIdentifier:
                    return blob == null ? new QryData(Guid.Parse(NodeInnerText()), typeof(Guid)) : new QryData(blob.DataAsGuid, typeof(Guid));
                default:
                    // Covers the string type and any data type not listed; blob text is the UTF-8
                    // decoding with a leading byte-order mark removed.
                    return blob == null ? new QryData(NodeInnerText(), typeof(string)) : new QryData(blob.DataAsText, typeof(string));
            }
            // Only the Float, DateTime and Int cases break out here, and each assigns val on every
            // path.
            return val;
        }

        /// <summary>
        /// Attribute leaves read the named attribute of the leaf's node and give null when it is
        /// absent. Element and ParentInnerText leaves take that node's whole inner text.
        /// ImportQuery builds Element leaves with their own child element and other leaves with the
        /// query node.
        /// </summary>
        public string NodeInnerText()
        {
            string val = null;
            switch ((_element as Leaf).XmlType)
            {
                case LeafXmlType.Attribute:
                    XmlAttribute attribute = _structure.GetAttribute(_xmlNode, _element as Leaf);
                    val = attribute == null ? null : attribute.InnerText;
                    break;
                case LeafXmlType.Element:
                    val = _xmlNode.InnerText;
                    break;
                case LeafXmlType.ParentInnerText:
                    val = _xmlNode.InnerText;
                    break;
            }

            //Check for FileParser.
            if ((_element as Leaf).Parser is FileParser)
            {
                //Check for full file path
                string filename = ReadBlob.FilePath(_structure, (val ?? "").TrimStart('.', '/', '\\'));
                // Leading dots and slashes are stripped before resolving, so "./in/a.txt" becomes
                // the import directory plus \in\a.txt. A ".." segment makes FilePath return null,
                // which File.Exists treats as missing. A missing file gives null instead of the
                // raw text.
                if (File.Exists(filename))
                {
                    return File.ReadAllText(filename, new UTF8EncodingWithoutPreamble());
                }
                return null;
            }
            return val;
        }

        /// <summary>
        /// Bytes for one leaf, loaded once in the constructor; every typed getter parses
        /// DataAsText, and LoadData only builds one after HasBlob succeeds.
        /// </summary>
        protected class ReadBlob
        {
            private byte[] _data;
            private ImportStructure _structure;
            private Leaf _leaf;

            public ReadBlob(ImportStructure structure, Leaf leaf, XmlNode node)
            {
                _structure = structure;
                _leaf = leaf;
                _data = LoadBlob(structure, leaf, node);
            }
            /// <summary>
            /// File leaves give the bytes of the named file, or null when it does not exist. Base64
            /// leaves decode the attribute or node text; a missing attribute decodes as an empty
            /// array and invalid base64 throws FormatException. Any other parser gives null.
            /// </summary>
            public static byte[] LoadBlob(ImportStructure structure, Leaf leaf, XmlNode node)
            {
                byte[] result = null;
                if (leaf.Parser is FileParser) //FileParser
                {
                    switch (leaf.XmlType)
                    {
                        case LeafXmlType.Attribute:
                            try
                            {

                                string path = FilePath(structure, AttributeStringValue(structure.GetAttribute(node, leaf)));
                                if (File.Exists(path))
                                {
                                    result = File.ReadAllBytes(path);
                                }
                            }
                            catch (Exception)
                            {

                                throw;
                            }
                            break;
                        case LeafXmlType.Element:
                            try
                            {
                                string path = FilePath(structure, node.InnerText);
                                if (File.Exists(path))
                                {
                                    result = File.ReadAllBytes(path);
                                }
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                            break;
                        case LeafXmlType.ParentInnerText:
                            try
                            {
                                string path = FilePath(structure, node.InnerText);
                                if (File.Exists(path))
                                {
                                    result = File.ReadAllBytes(path);
                                }
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                            break;
                    }
                }
                else if (leaf.Parser is EmbedBase64Parser)
                {
                    switch (leaf.XmlType)
                    {
                        case LeafXmlType.Attribute:
                            return Convert.FromBase64String(AttributeStringValue(structure.GetAttribute(node, leaf)) ?? "");
                        case LeafXmlType.Element:
                            return Convert.FromBase64String(node.InnerText);
                        case LeafXmlType.ParentInnerText:
                            return Convert.FromBase64String(node.InnerText);
                    }
                }
                return result;
            }

            /// <summary>
            /// Makes the same choice as LoadBlob without reading: base64 leaves always count as a
            /// blob, even with an absent attribute, while file leaves count only when the resolved
            /// file exists.
            /// </summary>
            public static bool HasBlob(ImportStructure structure, Leaf leaf, XmlNode node)
            {
                if (leaf.Parser is FileParser) //FileParser
                {
                    switch (leaf.XmlType)
                    {
                        case LeafXmlType.Attribute:
                            {
                                if (File.Exists(FilePath(structure, AttributeStringValue(structure.GetAttribute(node, leaf)))))
                                {
                                    return true;
                                }
                                break;
                            }
                        case LeafXmlType.Element:
                            {
                                if (File.Exists(FilePath(structure, node.InnerText)))
                                {
                                    return true;
                                }
                                break;
                            }
                        case LeafXmlType.ParentInnerText:
                            {
                                if (File.Exists(FilePath(structure, node.InnerText)))
                                {
                                    return true;
                                }
                                break;
                            }
                    }
                }
                else if (leaf.Parser is EmbedBase64Parser)
                {
                    switch (leaf.XmlType)
                    {
                        case LeafXmlType.Attribute:
                            {
                                return true;
                            }
                        case LeafXmlType.Element:
                            {
                                return true;
                            }
                        case LeafXmlType.ParentInnerText:
                            {
                                return true;
                            }
                    }
                }
                return false;
            }

            /// <summary>
            /// The file a value names inside the import's directory; null when a parent-directory
            /// segment would lead out of it.
            /// </summary>
            public static string FilePath(ImportStructure structure, string value)
            {
                string relative = (value ?? "").TrimStart('/', '\\');
                // Example: "/sub/x.bin" loses its leading slash and becomes the import directory
                // plus \sub\x.bin, with forward slashes turned into backslashes; "a/../b" contains
                // a ".." segment and yields null.
                return Array.IndexOf(relative.Split('/', '\\'), "..") >= 0 ? null : (structure.CurrentDirectory() + "\\" + relative).Replace('/', '\\');
            }

            public static string AttributeStringValue(XmlAttribute a)
            {
                if (a == null) return null;
                return a.InnerText;
            }

            public byte[] Data { get { return _data; } }
            /// <summary>
            /// The byte-order mark is trimmed because Encoding.UTF8.GetString keeps it as a leading
            /// character, so the text would not start with the value itself.
            /// </summary>
            public string DataAsText { get { return _data == null ? null : Encoding.UTF8.GetString(_data).TrimStart('\uFEFF'); } }
            /// <summary>
            /// DataAsBool accepts "True" or "False" in any case. The Int getters parse with the
            /// current culture, while the decimal, float and double getters use the invariant
            /// culture, so "1.5" always needs a dot there.
            /// </summary>
            public bool DataAsBool { get { return Convert.ToBoolean(this.DataAsText); } }
            public Int32 DataAsInt32 { get { return Convert.ToInt32(this.DataAsText); } }
            public Int64 DataAsInt64 { get { return Convert.ToInt64(this.DataAsText); } }
            public decimal DataAsDecimal { get { return decimal.Parse(this.DataAsText, CultureInfo.InvariantCulture); } }
            public float DataAsFloat { get { return float.Parse(this.DataAsText, CultureInfo.InvariantCulture); } }
            public double DataAsDouble { get { return double.Parse(this.DataAsText, CultureInfo.InvariantCulture); } }
            public Guid DataAsGuid { get { return Guid.Parse(this.DataAsText); } }
            public DateTime DataAsDateTime
            {
                get
                {
                    try
                    {
                        // Tries the sortable "s" pattern first and falls back to a current-culture
                        // parse on any exception.
                        return DateTime.ParseExact(this.DataAsText, "s", CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        return DateTime.Parse(this.DataAsText);
                    }
                }
            }
        }
    }
}
