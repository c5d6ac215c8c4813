/*
 * Reads and writes XML for two model pieces: a reference to an element paired with an eSource
 * value, and a set of namespace declarations. ImportBoundElement and Namespace each fill
 * themselves from an XmlNode passed to their constructor and write themselves back through
 * WriteXml. NamespaceManager owns an ordered list of Namespace entries. It loads child Namespace
 * nodes through Add and writes every entry inside one Namespaces wrapper element. Add and
 * InsertFirst keep each prefix bound to at most one uri, while the prefix helpers build a free
 * prefix by appending a growing counter.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Model
{
    public class ImportBoundElement
    {
        /// <summary>
        /// Starts at the enum's zero value, which stays in place when the constructor taking an
        /// XmlNode finds no Source child.
        /// </summary>
        private eSource _source = new eSource();

        public ImportBoundElement() { }

        public ImportBoundElement(eSource source, string element)
        {
            _source = source;
            _element = element;
        }

        public ImportBoundElement(ImportBoundElement copy)
        {
            this.Source = copy.Source;
            this.Element = copy.Element;
        }

        public ImportBoundElement(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }

        public eSource Source
        {
            get { return _source; }
            set { _source = value; }
        }

        private string _element = "";
        public string Element
        {
            get { return _element; }
            set { _element = value; }
        }

        /// <summary>
        /// Matches child elements by local name, case-insensitively and regardless of namespace,
        /// and skips other children; if a name repeats, the last one read wins.
        /// </summary>
        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (string.Compare("Element", node.LocalName, true) == 0)
                {
                    this.Element = node.InnerText;
                }
                else if (string.Compare("Source", node.LocalName, true) == 0)
                {
                    try
                    {
                        // The two-argument Enum.Parse is case-sensitive, so text that differs only
                        // in case, empty text, or an unknown name all fall back to eSource.This
                        // instead of failing the load.
                        Source = (eSource)Enum.Parse(typeof(eSource), node.InnerText);
                    }
                    catch (Exception)
                    {
                        Source = eSource.This;
                    }
                }
            }
        }

        /// <summary>
        /// Source is written as the enum member name, which is the form LoadXml parses back.
        /// </summary>
        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "ImportBoundElement", "http://www.sylebex.com/Marshal");
            writer.WriteElementString("Marshal", "Element", "http://www.sylebex.com/Marshal", this.Element);
            writer.WriteElementString("Marshal", "Source", "http://www.sylebex.com/Marshal", this.Source.ToString());
            writer.WriteEndElement();
        }
    }

    public class Namespace
    {
        public Namespace() { }

        public Namespace(string uri, string prefix)
        {
            _uri = uri;
            _prefix = prefix;
        }

        public Namespace(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }

        private string _prefix = "";
        public string Prefix
        {
            // Both accessors turn null into "", so Prefix is never null and "" stands for the
            // default namespace in every comparison below.
            get { return _prefix ?? ""; }
            set { _prefix = value ?? ""; }
        }

        private string _uri = "";
        public string Uri
        {
            get { return _uri ?? ""; }
            set { _uri = value ?? ""; }
        }

        /// <summary>
        /// Unlike ImportBoundElement, reads attributes rather than child elements, matched
        /// case-insensitively by local name; a missing attribute leaves the value at "".
        /// </summary>
        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlAttribute attribute in xmlNode.Attributes)
            {
                if (string.Compare(attribute.LocalName, "Uri", true) == 0)
                {
                    this.Uri = attribute.InnerText;
                }
                else if (string.Compare(attribute.LocalName, "Prefix", true) == 0)
                {
                    this.Prefix = attribute.InnerText;
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "Namespace", "http://www.sylebex.com/Marshal");
            writer.WriteAttributeString("Marshal", "Uri", "http://www.sylebex.com/Marshal", this.Uri);
            writer.WriteAttributeString("Marshal", "Prefix", "http://www.sylebex.com/Marshal", this.Prefix);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Builds a declaration without quotes, e.g. prefix "a" and uri "u" give "xmlns:a=u", and
        /// an empty prefix gives "xmlns=u".
        /// </summary>
        public override string ToString()
        {
            return "xmlns" +
                (string.IsNullOrEmpty(this.Prefix) ? "" : ":" + this.Prefix) +
                "=" + this.Uri;
        }

        public Namespace Clone()
        {
            return new Namespace(this.Uri, this.Prefix);
        }

        /// <summary>
        /// The comparison is case-sensitive, and because Prefix and Uri are never null, a null
        /// argument never matches here, whereas the manager's lookups treat null as "".
        /// </summary>
        public bool IsMatch(string uri, string prefix)
        {
            return (string.Compare(this.Prefix, prefix) == 0) &&
                (string.Compare(this.Uri, uri) == 0);
        }

        public bool IsMatch(Namespace ns)
        {
            if (ns == null)
            {
                return false;
            }
            return IsMatch(ns.Uri, ns.Prefix);
        }

        public static Namespace Clone(Namespace ns)
        {
            return new Namespace(ns.Uri, ns.Prefix);
        }

        /// <summary>
        /// Reverses ToString: "xmlns:a=u?x=1" splits into "xmlns:a", "u?x" and "1", the prefix "a"
        /// comes from the text after a single colon, and the remaining pieces are rejoined with '='
        /// so the uri stays "u?x=1". Text with no '=' returns null, a left side without exactly one
        /// colon gives the default prefix "", and the word before the colon is not checked.
        /// </summary>
        public static Namespace FromString(string ns)
        {
            List<string> strItems = new List<string>(ns.Split('='));
            if (strItems.Count > 1)
            {
                string prefix = strItems[0].Split(':').Length == 2 ? strItems[0].Split(':')[1] : "";
                strItems.RemoveAt(0);
                return new Namespace(string.Join("=", strItems.ToArray()), prefix);
            }
            return null;
        }
    }

    public class NamespaceManager
    {
        /// <summary>
        /// The live list is exposed, so entries added to it directly skip the prefix checks in Add.
        /// </summary>
        public List<Namespace> Namespaces { get { return _namespaces; } }
        private List<Namespace> _namespaces = new List<Namespace>();

        public NamespaceManager() { }

        public NamespaceManager(string uri, string prefix)
        {
            this.Add(uri, prefix);
        }

        public NamespaceManager(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Every child goes through Add, so an exact duplicate collapses into one entry, and a
        /// prefix repeated with another uri throws while loading.
        /// </summary>
        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (string.Compare(node.LocalName, "Namespace", true) == 0)
                {
                    Namespace ns = new Namespace(node);
                    this.Add(ns.Uri, ns.Prefix);
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "Namespaces", "http://www.sylebex.com/Marshal");
            foreach (Namespace ns in this.Namespaces)
            {
                ns.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Only checks the prefix, so an "xlink" prefix already bound to a different uri is left as
        /// it is.
        /// </summary>
        public void AddXlinkNamespace()
        {
            if (this.GetNamespaceByPrefix("xlink") == null)
            {
                this.Add("http://www.w3.org/1999/xlink", "xlink");
            }
        }

        public void AddXMLSchemaInstanceNamespace()
        {
            if (this.GetNamespaceByPrefix("xsi") == null)
            {
                this.Add("http://www.w3.org/2001/XMLSchema-instance", "xsi");
            }
        }

        public void AddXMLNamespace()
        {
            if (this.GetNamespaceByPrefix("xml") == null)
            {
                this.Add("http://www.w3.org/XML/1998/namespace", "xml");
            }
        }

        /// <summary>
        /// With (u1, "a") held, Add(u1, "a") returns that entry, Add(u2, "a") throws, and Add(u1,
        /// "b") appends a second entry for u1. A null prefix is looked up and stored as "".
        /// </summary>
        public Namespace Add(string uri, string prefix)
        {
            Namespace nsByPair = this.GetNamespaceByUriAndPrefix(uri, prefix);
            Namespace nsByPrefix = this.GetNamespaceByPrefix(prefix ?? "");
            // An entry already holding this exact uri and prefix is returned as is, so repeated
            // adds are idempotent, also when the uri is held under another prefix as well.
            if ((nsByPair != null) && (nsByPrefix == nsByPair))
            {
                return nsByPair;
            }
            if (nsByPrefix != null)
            {
                throw new Exception("The namespace manager already contains the namespace prefix <" + prefix + ">.");
            }
            Namespace ns = new Namespace(uri, prefix);
            Namespaces.Add(ns);
            return ns;
        }

        /// <summary>
        /// Tries "p", then "p1", "p2" and so on, e.g. with "p" and "p1" taken it picks "p2". The
        /// uri is not checked, so a uri that is already held gets a further entry under the new
        /// prefix.
        /// </summary>
        public Namespace Add(string uri)
        {
            string prefix = "p";
            int suffix = 1;
            while (this.GetNamespaceByPrefix(prefix) != null)
            {
                prefix = "p" + suffix.ToString();
                ++suffix;
            }
            return this.Add(uri, prefix);
        }

        /// <summary>
        /// Follows the same rules as Add, but puts a new entry first, which changes the order
        /// WriteXml and ToString produce.
        /// </summary>
        public Namespace InsertFirst(string uri, string prefix)
        {
            Namespace nsByPair = this.GetNamespaceByUriAndPrefix(uri, prefix);
            Namespace nsByPrefix = this.GetNamespaceByPrefix(prefix ?? "");
            if ((nsByPair != null) && (nsByPrefix == nsByPair))
            {
                return nsByPair;
            }
            if (nsByPrefix != null)
            {
                throw new Exception("The namespace manager already contains the namespace prefix <" + prefix + ">.");
            }
            Namespace ns = new Namespace(uri, prefix);
            Namespaces.Insert(0, ns);
            return ns;
        }

        public Namespace InsertFirst(string uri)
        {
            string prefix = "p";
            int suffix = 1;
            while (this.GetNamespaceByPrefix(prefix) != null)
            {
                prefix = "p" + suffix.ToString();
                ++suffix;
            }
            return this.InsertFirst(uri, prefix);
        }

        /// <summary>
        /// Only suggests and adds nothing. The three well-known W3C uris get their usual prefix as
        /// the base and any other uri gets "p", e.g. for the schema-instance uri with "xsi" taken
        /// the result is "xsi1".
        /// </summary>
        public string SuggestAvailablePrefix(string uri)
        {
            string baseprefix = "p";
            if (string.Compare(uri, "http://www.w3.org/1999/xlink") == 0)
            {
                baseprefix = "xlink";
            }
            else if (string.Compare(uri, "http://www.w3.org/2001/XMLSchema-instance") == 0)
            {
                baseprefix = "xsi";
            }
            else if (string.Compare(uri, "http://www.w3.org/XML/1998/namespace") == 0)
            {
                baseprefix = "xml";
            }
            string prefix = baseprefix;
            int suffix = 1;
            while (this.GetNamespaceByPrefix(prefix) != null)
            {
                prefix = baseprefix + suffix.ToString();
                ++suffix;
            }
            return prefix;
        }

        /// <summary>
        /// Returns the preferred prefix unchanged when it is free, including null, which is checked
        /// as ""; otherwise falls back to a generated one.
        /// </summary>
        public string SuggestPrefix(string uri, string preferredPrefix)
        {
            if (this.GetNamespaceByPrefix(preferredPrefix) != null)
            {
                return this.SuggestAvailablePrefix(uri);
            }
            return preferredPrefix;
        }

        /// <summary>
        /// Returns the first entry in list order; null is looked up as the default prefix "".
        /// </summary>
        public Namespace GetNamespaceByPrefix(string prefix)
        {
            foreach (Namespace ns in Namespaces)
            {
                if (string.Compare(ns.Prefix, prefix ?? "") == 0)
                {
                    return ns;
                }
            }
            return null;
        }

        public Namespace GetNamespaceByUri(string uri)
        {
            foreach (Namespace ns in Namespaces)
            {
                if (string.Compare(ns.Uri, uri ?? "") == 0)
                {
                    return ns;
                }
            }
            return null;
        }

        public Namespace GetNamespaceByUriAndPrefix(string uri, string prefix)
        {
            foreach (Namespace ns in Namespaces)
            {
                if (string.Compare(ns.Uri, uri ?? "") == 0)
                {
                    if (string.Compare(ns.Prefix, prefix ?? "") == 0)
                    {
                        return ns;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Moves "xlink" to the front and puts "xsi" in second place only if an entry was already
        /// collected when it is met, so the result depends on input order. [xsi, xlink, a] gives
        /// [xlink, xsi, a], but [a, xsi, xlink] gives [xlink, a, xsi].
        /// </summary>
        public List<Namespace> GetNamespacesInBackwardCompatibleOrder()
        {
            List<Namespace> ns = new List<Namespace>();
            foreach (Namespace n in Namespaces)
            {
                if (string.Compare(n.Prefix, "xlink") == 0)
                {
                    ns.Insert(0, n);
                }
                else if ((ns.Count > 0) && (string.Compare(n.Prefix, "xsi") == 0))
                {
                    ns.Insert(1, n);
                }
                else
                {
                    ns.Add(n);
                }
            }
            return ns;
        }

        /// <summary>
        /// Copies each entry into a new manager and adds straight to its list, keeping the order
        /// and any duplicates the source holds.
        /// </summary>
        public NamespaceManager Clone()
        {
            NamespaceManager clone = new NamespaceManager();
            foreach (Namespace ns in this.Namespaces)
            {
                clone.Namespaces.Add(ns.Clone());
            }
            return clone;
        }

        /// <summary>
        /// Removes only the first entry with that prefix and returns it, or null if there was none.
        /// </summary>
        public Namespace RemoveNamespaceByPrefix(string prefix)
        {
            Namespace ns = GetNamespaceByPrefix(prefix);
            if (ns != null)
            {
                this.Namespaces.Remove(ns);
            }
            return ns;
        }

        public Namespace RemoveNamespaceByUri(string uri)
        {
            Namespace ns = GetNamespaceByUri(uri);
            if (ns != null)
            {
                this.Namespaces.Remove(ns);
            }
            return ns;
        }

        public Namespace RemoveNamespaceByUriAndPrefix(string uri, string prefix)
        {
            Namespace ns = GetNamespaceByUriAndPrefix(uri, prefix);
            if (ns != null)
            {
                this.Namespaces.Remove(ns);
            }
            return ns;
        }

        /// <summary>
        /// Joins the declarations with single spaces, e.g. "xmlns:a=u1 xmlns=u2"; an empty manager
        /// gives "".
        /// </summary>
        public override string ToString()
        {
            List<string> strItems = new List<string>();
            foreach (Namespace n in Namespaces)
            {
                strItems.Add(n.ToString());
            }
            return string.Join(" ", strItems.ToArray());
        }
    }
}
