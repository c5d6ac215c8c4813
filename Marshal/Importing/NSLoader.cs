/*
 * Builds a map from namespace URI to prefix for an XML document and registers each pair with an
 * XmlNamespaceManager over the document's name table, so prefixed XPath queries can run against
 * it. The map is seeded from supplied mappings, filled by walking every element and collecting its
 * xmlns declarations, or both, with each URI getting a unique prefix. GetPrefix and GetNamespace
 * look a mapping up in either direction.
 */
using System.Collections.Generic;
using System.Xml;
using Marshal.Model;

namespace Marshal.Importing
{
    public class NSLoader
    {
        public const string DefaultPrefix = "p";

        /// <summary>
        /// Keys are URIs and values are prefixes; both are kept unique.
        /// </summary>
        Dictionary<string, string> _ns = new Dictionary<string, string>();

        public Dictionary<string, string> NameSpaces
        {
            get
            {
                return _ns;
            }
        }

        XmlNamespaceManager _nsMngr;
        public XmlNamespaceManager NsMngr
        {
            get
            {
                return _nsMngr;
            }
        }

        public string GetNamespace(string prefix)
        {
            foreach (var ns in NameSpaces)
            {
                // Linear scan over the values with a case-sensitive comparison; returns null when
                // no URI uses the prefix.
                if (string.Compare(ns.Value, prefix) == 0)
                {
                    return ns.Key;
                }
            }
            return null;
        }

        public string GetPrefix(string ns)
        {
            if (!NameSpaces.ContainsKey(ns))
            {
                return null;
            }

            return NameSpaces[ns];
        }

        public NSLoader(XmlDocument doc)
        {
            // With no document or root element the map stays empty and NsMngr stays null.
            if (doc == null || doc.DocumentElement == null) return;

            FindNS(doc.DocumentElement);

            _nsMngr = new XmlNamespaceManager(doc.NameTable);
            foreach (var pair in _ns)
            {
                _nsMngr.AddNamespace(pair.Value, pair.Key);
            }
        }

        public NSLoader(XmlDocument doc, NamespaceManager mngr, bool shallow = false)
        {
            if (doc == null || doc.DocumentElement == null) return;

            _nsMngr = new XmlNamespaceManager(doc.NameTable);
            foreach (var ns in mngr.Namespaces)
            {
                // A seed is skipped when its URI or its prefix is already taken, so the first one
                // wins.
                if (!_ns.ContainsKey(ns.Uri) && !_ns.ContainsValue(ns.Prefix))
                {
                    _ns.Add(ns.Uri, ns.Prefix);
                }
            }

            // The document is scanned unless shallow was requested and seeds exist, and then only
            // when the root element itself has a namespace URI.
            if (_ns.Count == 0 || !shallow)
            {
                if (!string.IsNullOrWhiteSpace(doc.DocumentElement.NamespaceURI))
                {
                    FindNS(doc.DocumentElement);
                }
            }

            foreach (var pair in _ns)
            {
                _nsMngr.AddNamespace(pair.Value, pair.Key);
            }
        }

        public NSLoader(XmlDocument doc, Dictionary<string, string> ns, bool shallow = false)
        {
            if (doc == null || doc.DocumentElement == null) return;

            _nsMngr = new XmlNamespaceManager(doc.NameTable);
            foreach (var n in ns)
            {
                if (!_ns.ContainsKey(n.Key) && !_ns.ContainsValue(n.Value))
                {
                    _ns.Add(n.Key, n.Value);
                }
            }

            if (_ns.Count == 0 || !shallow)
            {
                if (!string.IsNullOrWhiteSpace(doc.DocumentElement.NamespaceURI))
                {
                    FindNS(doc.DocumentElement);
                }
            }
            foreach (var pair in _ns)
            {
                _nsMngr.AddNamespace(pair.Value, pair.Key);
            }
        }

        private void AddNS(string uri, string preferredPrefix)
        {
            if (!string.IsNullOrWhiteSpace(uri) && !_ns.ContainsKey(uri))
            {
                // Clashing prefixes get a counter suffix: a first default namespace becomes p, the
                // next p1, then p2.
                string prefix = (string.IsNullOrEmpty(preferredPrefix)) ? DefaultPrefix : preferredPrefix;
                string basePrefix = prefix;
                int i = 1;
				while (_ns.ContainsValue(prefix))
				{
                    prefix = basePrefix + i++;
				}
                _ns.Add(uri, prefix);
            }
        }

        private void AddNS(XmlAttribute node)
        {
            // A default declaration xmlns="..." has local name xmlns and an empty prefix, so it
            // falls back to p; a declaration xmlns:a="..." suggests a.
            if (string.Compare(node.LocalName, "xmlns", true) == 0)
            {
                AddNS(node.Value, node.Prefix);
            }
            else if (string.Compare(node.Prefix, "xmlns", true) == 0)
            {
                AddNS(node.Value, node.LocalName);
            }
        }

        private void FindNS(XmlElement el)
        {
            // Depth first, attributes before children, so prefixes are handed out in document
            // order and a URI keeps the prefix of its first declaration.
            if (el.HasAttributes)
            {
                foreach (XmlAttribute attribute in el.Attributes)
                {
                    AddNS(attribute);
                }
            }
            foreach (XmlNode node in el.ChildNodes)
            {
                if (node is XmlElement)
                {
                    FindNS(node as XmlElement);
                }
            }
        }
    }


}
