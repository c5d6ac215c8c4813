/*
 * Holds custom export header values as a name-to-text dictionary. The values are read from the
 * child elements of an XML node and written back as elements in the Marshal namespace.
 */
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Model
{
    public class ExportHeader
    {
        Dictionary<string, string> _exportHeaderCustom = new Dictionary<string, string>();

        public Dictionary<string, string> ExportHeaderCustom { get { return _exportHeaderCustom; } set { _exportHeaderCustom = value; } }

        public ExportHeader()
        {
        }

        public ExportHeader(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Each child node's local name becomes a key and its inner text the value; when a name
        /// repeats, the first occurrence is kept.
        /// </summary>
        void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode childNode in xmlNode.ChildNodes)
            {
                if (!ExportHeaderCustom.ContainsKey(childNode.LocalName))
                {
                    ExportHeaderCustom.Add(childNode.LocalName, childNode.InnerText);
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "ExportHeader", "http://www.sylebex.com/Marshal");

            foreach (KeyValuePair<string, string> kvp in ExportHeaderCustom)
            {
                // Keys that are not valid XML element names are skipped on write, so they are
                // absent on the next load.
                if (Model.Globals.IsValidXmlElementName(kvp.Key))
                {
                    writer.WriteElementString("Marshal", kvp.Key, "http://www.sylebex.com/Marshal", kvp.Value);
                }
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Joins entries as key=value pairs separated by &amp; in the dictionary's enumeration
        /// order, without escaping. An empty dictionary gives an empty string. Example: Site=North
        /// and Run=2 give Site=North&amp;Run=2.
        /// </summary>
        public override string ToString()
        {
            string strRes = "";

            foreach (KeyValuePair<string, string> kvp in ExportHeaderCustom)
            {
                strRes += (string.IsNullOrEmpty(strRes) ? "" : "&") + kvp.Key + "=" + kvp.Value;
            }

            return strRes;
        }

    }
}
