/*
 * Holds one name and round-trips it through XML, reading a child Name element from a node and
 * writing it back as a namespaced element.
 */
using System.Xml;

namespace Marshal.Model
{
    public class ImportBoundResult
    {
        private string _name;

        public ImportBoundResult(string name)
        {
            Name = name;
        }

        public ImportBoundResult(ImportBoundResult copy)
        {
            Name = copy.Name;
        }

        /// <summary>
        /// If the node has no Name child, Name stays null.
        /// </summary>
        public ImportBoundResult(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode childNode in xmlNode.ChildNodes)
            {
                // Matching ignores case and prefix, and the last matching child wins.
                if (string.Compare("Name", childNode.LocalName, true) == 0)
                {
                    Name = childNode.InnerText;
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            // The written local name Name is the one LoadXml looks for.
            writer.WriteStartElement("Marshal", "ImportBoundResult", "http://schemas.example/Marshal");

            writer.WriteElementString("Marshal", "Name", "http://schemas.example/Marshal", Name);

            writer.WriteEndElement();
        }
    }
}
