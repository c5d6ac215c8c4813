/*
 * Holds four optional strings, Name, Pubid, Sysid and Subset, linked to a Structure, and saves
 * them as prefixed attributes on a single XmlDocType element. The getters turn blank values into
 * null, so WriteXml, Expose and ToString deal only with parts that have content. The XML
 * constructor reads the same attributes back through AttVal, which treats missing or blank
 * attributes as null.
 */
using System;
using System.Collections.Generic;
using System.Xml;



namespace Marshal.Model
{
    public class XmlDocType
    {
        String _name = null;
        String _pubid = null;
        String _sysid = null;
        String _subset = null;

        /// <summary>
        /// The setter stores the raw text, but the getter returns null for null, empty or
        /// whitespace-only values.
        /// </summary>
        public string Name { get { return !string.IsNullOrWhiteSpace(_name) ? _name : null; } set { _name = value; } }
        public string Pubid { get { return !string.IsNullOrWhiteSpace(_pubid) ? _pubid : null; } set { _pubid = value; } }
        public string Sysid { get { return !string.IsNullOrWhiteSpace(_sysid) ? _sysid : null; } set { _sysid = value; } }
        public string Subset { get { return !string.IsNullOrWhiteSpace(_subset) ? _subset : null; } set { _subset = value; } }

        [System.ComponentModel.Browsable(false)]
        public bool Expose { get { return null != Name || null != Pubid || null != Sysid || null != Subset; } }

        Structure _structure;
        [System.ComponentModel.Browsable(false)]
        public Structure Structure { get { return _structure; } }

        public XmlDocType(Structure structure) { _structure = structure; }
        /// <summary>
        /// Copies through the getters, so blank parts become null. The clone shares the same
        /// Structure reference.
        /// </summary>
        public XmlDocType(XmlDocType clone) : this(clone.Structure)
        {
            _name = clone.Name;
            _pubid = clone.Pubid;
            _sysid = clone.Sysid;
            _subset = clone.Subset;
        }

        public XmlDocType(Structure structure, XmlNode xmlNode) : this(structure)
        {
            LoadXml(xmlNode);
        }

        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "XmlDocType", "http://www.sylebex.com/Marshal");

            // Null parts are left out entirely instead of being written as empty attributes.
            if (null != Name) writer.WriteAttributeString("Marshal", "Name", "http://www.sylebex.com/Marshal", Name);
            if (null != Pubid) writer.WriteAttributeString("Marshal", "Pubid", "http://www.sylebex.com/Marshal", Pubid);
            if (null != Sysid) writer.WriteAttributeString("Marshal", "Sysid", "http://www.sylebex.com/Marshal", Sysid);
            if (null != Subset) writer.WriteAttributeString("Marshal", "Subset", "http://www.sylebex.com/Marshal", Subset);

            writer.WriteEndElement();
        }

        public string Att(string localName)
        {
            // Builds the qualified name, e.g. "Marshal:Name". Attributes are found by this exact
            // prefix, so another prefix bound to the same namespace would not match.
            return string.Format("{0}:{1}", "Marshal", localName);
        }

        public string AttVal(XmlNode node, string localName)
        {
            try
            {
                // Returns null when the attribute is absent or blank. The catch also covers nodes
                // whose Attributes collection is null.
                return (node.Attributes[Att(localName)] != null) ? (string.IsNullOrWhiteSpace(node.Attributes[Att(localName)].InnerText) ? null : node.Attributes[Att(localName)].InnerText) : null;
            }
            catch (Exception)
            {

            }

            return null;
        }

        void LoadXml(XmlNode xmlNode)
        {
            // Each of the four parts is overwritten, so an attribute missing from the node becomes
            // null.
            _name = AttVal(xmlNode, "Name");
            _pubid = AttVal(xmlNode, "Pubid");
            _sysid = AttVal(xmlNode, "Sysid");
            _subset = AttVal(xmlNode, "Subset");
        }

        public override string ToString()
        {
            List<string> segments = new List<string>();
            
            // For example, with Name "html" and the other parts blank, the result is "Name=html".
            // With every part blank, it is an empty string.
            if (!string.IsNullOrWhiteSpace(Name)) segments.Add(string.Format("Name={0}", Name));
            if (!string.IsNullOrWhiteSpace(Pubid)) segments.Add(string.Format("Pubid={0}", Pubid));
            if (!string.IsNullOrWhiteSpace(Sysid)) segments.Add(string.Format("Sysid={0}", Sysid));
            if (!string.IsNullOrWhiteSpace(Subset)) segments.Add(string.Format("Subset={0}", Subset));

            return string.Join(", ", segments.ToArray());
        }
    }
}
