/*
 * Supplies a harvester whose columns and row come from the enclosing query element. Columns
 * mirrors the parent's leaves, and ExecuteReader hands the caller's parent data to a ParentReader,
 * which yields it as a single row. Commands are the only saved setting. LoadXml reads them from
 * the same Commands/Command/Key/Value shape that WriteXml writes, so saving and then loading
 * restores them.
 */
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.Parent
{
    /// <summary>
    /// The parent harvester harvests data from the parent query element, making it easy to build complex element structures
    /// </summary>
    public class ParentHarvester : HarvesterWithColumns
    {
        #region Public properties
        /// <summary>
        /// ParentHarvester has no special commands
        /// </summary>
        [Browsable(false)]
        public override Dictionary<string, string> Commands { get { return _commands; } set { _commands = value; _queryElement.OnUpdateForm("ParentHarvester.Commands.Set", _queryElement); } }


        /// <summary>
        /// Every time Columns is requested, the columns are refetched from _queryElement
        /// </summary>
        public override List<HarvesterColumn> Columns
        {
            get
            {
                // The same list instance is cleared and refilled on every read, so a caller
                // holding an earlier result sees it change. With no parent query element the list
                // comes back empty.
                _columns.Clear();
                QueryElement parent = _queryElement.FindParentQueryElement();
                if (parent != null)
                    foreach (Leaf leaf in parent.Leaves)
                        _columns.Add(new HarvesterColumn(leaf));
                return _columns;
            }
        }
        #endregion

        #region Construction


        public ParentHarvester(QueryElement queryElement) : base(queryElement)
        {
            Name = "Parent harvester";
            Description = "The Marshal Parent harvester is used to harvest data from the parent query element.\r\nYou can use this harvester to build complex elements, e.g. for creating a file element with a name attribute, a size attribute and an MD5 attribite.";
        }

        /// <summary>
        /// Runs the basic constructor first so Name and Description are set, then applies the
        /// settings saved in the XML node.
        /// </summary>
        public ParentHarvester(QueryElement queryElement, XmlNode xmlNode) : this(queryElement)
        {
            LoadXml(xmlNode);
        }
        #endregion

        #region Harvesting
        public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
        {
            // The progress message names this element and its parent's XML element, using an empty
            // string when there is no parent.
            if (progressCallback != null) progressCallback(0, string.Format("Parent harvester: {0} harvesting {1}", element.XmlElement, element.FindParentQueryElement()?.XmlElement ?? ""));
            // No query is run here; the reader only exposes values already present in parentData.
            return new ParentReader(element, parentData, filter);
        }
        #endregion

        protected override void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode nd in xmlNode.ChildNodes)
            {
                // Only a Commands child is read, with names compared case-insensitively; any other
                // child is ignored.
                if (string.Compare("Commands", nd.LocalName, true) == 0)
                {
                    foreach (XmlNode commandNode in nd.ChildNodes)
                    {
                        string key = "";
                        string value = "";

                        if (string.Compare("Command", commandNode.LocalName, true) == 0)
                        {
                            foreach (XmlNode commandChildNode in commandNode.ChildNodes)
                            {
                                if (string.Compare("Key", commandChildNode.LocalName, true) == 0)
                                {
                                    key = commandChildNode.InnerText;
                                }
                                else if (string.Compare("Value", commandChildNode.LocalName, true) == 0)
                                {
                                    value = commandChildNode.InnerText;
                                }
                            }

                            // A command is kept if either its key or its value is non-empty, so an
                            // entry with only a value is stored under the empty key. When a key
                            // repeats, the first occurrence wins. Entries are added to the
                            // existing dictionary rather than replacing it, so the Commands setter
                            // and its form notification are not triggered.
                            if (!string.IsNullOrEmpty(key) || !string.IsNullOrEmpty(value))
                            {
                                if (!Commands.ContainsKey(key))
                                    Commands.Add(key, value);
                            }
                        }
                    }
                }
            }
        }

        public override void WriteXml(XmlTextWriter writer)
        {
            // Writes the nested Commands/Command/Key/Value elements that LoadXml looks for.
            writer.WriteStartElement("Marshal", "ParentHarvester", "http://www.sylebex.com/Marshal");

            writer.WriteStartElement("Marshal", "Commands", "http://www.sylebex.com/Marshal");
            foreach (KeyValuePair<string, string> kvp in Commands)
            {
                writer.WriteStartElement("Marshal", "Command", "http://www.sylebex.com/Marshal");
                writer.WriteElementString("Marshal", "Key", "http://www.sylebex.com/Marshal", kvp.Key);
                writer.WriteElementString("Marshal", "Value", "http://www.sylebex.com/Marshal", kvp.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override string Status()
        {
            return base.Status();
        }

        public override bool NeedsRelation()
        {
            // Values come straight from the parent's row data, so no relation between the two
            // elements is required.
            return false;
        }
        public override string ToString()
        {
            List<string> result = new List<string>();
            // Builds a comma-separated summary, leaving out the name or the base text when either
            // is empty.
            if (!string.IsNullOrEmpty(Name))
                result.Add("Name: " + Name);
            if (!string.IsNullOrEmpty(base.ToString()))
                result.Add(base.ToString());
            return string.Join(", ", result.ToArray()); ;
        }
    }
}
