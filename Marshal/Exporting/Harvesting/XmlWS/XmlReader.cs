using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Marshal.Model;
using Marshal.Utilities;

namespace Marshal.Exporting.Harvesting.XmlWS
{
    /// <summary>
    /// Reads rows and leaf values from an xml document using XPath expressions
    /// </summary>
    public class XmlReader : HarvesterReader
    {
        protected XmlHarvester _harvester;
        protected QueryElement _element;
        protected int? _index = null;
        protected XmlNamespaceManager _nsMngr;
        protected object _data;
        protected XmlNode _row;

        #region HarvesterReader members

        public override object Data
        {
            get { return _row; }
        }

        #endregion

        /// <summary>
        /// Maps ordinal to leaf in AutoLeaves order; GetValue uses the ordinal as the key, so
        /// callers must pass ordinals in that order.
        /// </summary>
        protected Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();

        #region Construction
        protected XmlReader(XmlHarvester harvester, QueryElement element)
        {
            _harvester = harvester;
            _element = element;
            foreach (Leaf leaf in _element.AutoLeaves())
                _columnIdentifier.Add(_columnIdentifier.Count, leaf);
        }

        /// <summary>
        /// Xml supplied from string
        /// </summary>
        public XmlReader(XmlHarvester harvester, QueryElement element, string xml, string xpath) : this(harvester, element)
        {
            // A null xml is replaced by an empty string for the bytes, but SuggestXMLEncoding is
            // called on the original value first.
            byte[] data = xml.SuggestXMLEncoding().GetBytes(xml ?? "");
            using (MemoryStream ms = new MemoryStream(data))
            {
                if (!string.IsNullOrWhiteSpace(harvester.Xslt))
                {
                    // The stylesheet is read as UTF-8; ApplyXml runs on the transformed stream
                    // from the callback rather than on the raw input.
                    using (MemoryStream mst = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(harvester.Xslt)))
                        Transform.TransformXml.Transform(ms, mst, null, (MemoryStream m) => ApplyXml(m, xpath));
                }
                else ApplyXml(ms, xpath);
            }
        }

        /// <summary>
        /// Xml supplied from a node
        /// </summary>
        public XmlReader(XmlHarvester harvester, QueryElement element, XmlNode xml, string xpath) : this(harvester, element)
        {
            // Namespaces come from the owning document plus all namespaces aggregated from the
            // harvester chain.
            _nsMngr = new Importing.NSLoader(xml is XmlDocument ? xml as XmlDocument : xml.OwnerDocument, _harvester.AggregateNamespaces(), true).NsMngr;
            // Without an xpath a document is one row, and so is any other node, as a list of itself.
            if (!string.IsNullOrEmpty(xpath))
                _data = _nsMngr != null ? xml.SelectNodes(xpath, _nsMngr) : xml.SelectNodes(xpath);
            else _data = xml is XmlDocument ? xml : (object)xml.SelectNodes(".");
        }

        #endregion

        /// <summary>
        /// Supplement Xml load (from Xslt transform)
        /// </summary>
        protected void ApplyXml(Stream s, string xpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(s);
            // Only builds the namespace manager when none exists, so a manager set earlier is
            // kept.
            if (_nsMngr == null)
                _nsMngr = new Importing.NSLoader(doc, _harvester.AggregateNamespaces(), true).NsMngr;
            if (!string.IsNullOrEmpty(xpath))
                _data = _nsMngr != null ? doc.SelectNodes(xpath, _nsMngr) : doc.SelectNodes(xpath);
            else _data = doc;
            // Resets iteration so the next Read starts at the first row of the newly loaded data.
            _index = null;
        }

        /// <summary>
        /// Number of available dataset rows
        /// </summary>
        private int RowCount
        {
            get
            {
                if (_data != null)
                {
                    if (_data is XmlDocument) return 1;
                    else if (_data is XmlNodeList) return (_data as XmlNodeList).Count;
                    return 0;
                }
                return 0;
            }
        }

        #region HarvesterReader members

        public override int FieldCount
        {
            get { return _element.AutoLeaves().Count; }
        }

        /// <summary>
        /// Moves to the next record. 
        /// </summary>
        /// <returns>true if there are more rows; otherwise, false.</returns>
        public override bool Read()
        {
            _row = null;
            // A document yields its root element once: after the first Read the index has a value
            // and reading stops.
            if (RowCount == 0 || (_data is XmlDocument && _index.HasValue)) return false;
            _index = _index.HasValue ? _index + 1 : 0;
            if (_index.Value < RowCount)
            {
                _row = _data is XmlDocument ? (_data as XmlDocument).DocumentElement : (_data as XmlNodeList)[_index.Value];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the value of a column specified by its ordinal.
        /// </summary>
        public override object GetValue(int i)
        {
            // The leaf's column name is evaluated as XPath relative to the current row; only the
            // first matching node is used, and no match gives DBNull.
            XmlNodeList nodes = _nsMngr != null ? _row.SelectNodes(_columnIdentifier[i].ColumnName, _nsMngr) : _row.SelectNodes(_columnIdentifier[i].ColumnName);
            if (nodes.Count > 0)
            {
                switch (_harvester.LeafDataSet)
                {
                    case XmlHarvester.NodeDataSet.InnerText:
                        return nodes[0].InnerText;
                    case XmlHarvester.NodeDataSet.InnerXml:
                        return nodes[0].InnerXml;
                    case XmlHarvester.NodeDataSet.OuterXml:
                        return nodes[0].OuterXml;
                }
            }
            return DBNull.Value;
        }

        /// <summary>
        /// Gets all the attribute columns in the current row.
        /// </summary>
        public override int GetValues(object[] values)
        {
            // Only as many values as both the array and the row hold are copied.
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; ++i)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public override void Dispose()
        {
        }
        #endregion
    }
}
