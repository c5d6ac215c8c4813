/*
 * Defines the base harvester that the query model uses to pull rows from a data source. It also
 * defines the reader that returns those rows, the column description used by column-based
 * harvesters, and an exception type carrying a message. A harvester is created for a query
 * element, either from a template harvester or from the nearest parent element's harvester, and
 * then takes on that template's settings through CopyProperties. Free-form settings live in the
 * Commands dictionary, which WriteXml saves as Command elements and LoadXml reads back. Subclasses
 * override ExecuteReader to return a reader over real data; the base versions return no rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using Marshal.Exporting.Harvesting.Archive;
using Marshal.Exporting.Harvesting.Container;
using Marshal.Exporting.Harvesting.Directory;
using Marshal.Exporting.Harvesting.EvtLog;
using Marshal.Exporting.Harvesting.HttpFile;
using Marshal.Exporting.Harvesting.JsonWS;
using Marshal.Exporting.Harvesting.JsonTcp;
using Marshal.Exporting.Harvesting.LanFile;
using Marshal.Exporting.Harvesting.MarshalModel;
using Marshal.Exporting.Harvesting.OdbcDb;
using Marshal.Exporting.Harvesting.Parent;
using Marshal.Exporting.Harvesting.RegEx;
using Marshal.Exporting.Harvesting.Text;
using Marshal.Exporting.Harvesting.Void;
using Marshal.Exporting.Harvesting.XmlWS;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting
{
    /// <summary>
    /// Base class for every harvester type; by default it yields no rows and requires a parent
    /// relation.
    /// </summary>
    public class Harvester
    {
        /// <summary>
        /// The query element this harvester belongs to; it is set once by the constructor and has
        /// no setter.
        /// </summary>
        protected QueryElement _queryElement;
        protected string _name;
        protected string _description;
        /// <summary>
        /// Key/value settings for the harvester. Keys are unique, so LoadXml keeps the first value
        /// it finds for a key.
        /// </summary>
        protected Dictionary<string, string> _commands = new Dictionary<string, string>();

        [Browsable(false)]
        public QueryElement QueryElement
        {
            get { return _queryElement; }
        }

        [DisplayName("Name"), Category("Harvester"), Description("The name of the harvester.")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DisplayName("Description"), Category("Harvester"), Description("Harvester description.")]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }


        public virtual Dictionary<string, string> Commands
        {
            get { return _commands; }
            // Replacing the whole dictionary notifies the form, but adding to the existing
            // dictionary (as LoadXml does) does not.
            set
            {
                _commands = value;
                QueryElement.OnUpdateForm("Harvester.Commands.Set", QueryElement);
            }
        }

        public Harvester(QueryElement queryElement)
        {
            _queryElement = queryElement;
        }

        /// <summary>
        /// Base version returns a reader whose Read is always false, so callers get an empty
        /// result.
        /// </summary>
        public virtual HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, Dictionary<string, QryData> parentData, String filter, params object[] filterParams)
        {
            return new HarvesterReader();
        }

        /// <summary>
        /// Expects the harvester's own element, whose children include Commands. Local names are
        /// matched case-insensitively, and prefixes and namespaces are ignored.
        /// </summary>
        protected virtual void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (String.Compare(@"Commands", node.LocalName, true) == 0)
                {
                    foreach (XmlNode commandNode in node.ChildNodes)
                    {
                        // Reset for each child, so a Command without Key or Value children leaves
                        // that field empty.
                        string key = "";
                        string val = "";
                        if (String.Compare(@"Command", commandNode.LocalName, true) == 0)
                            foreach (XmlNode fieldNode in commandNode.ChildNodes)
                            {
                                if (String.Compare(@"Key", fieldNode.LocalName, true) == 0)
                                    key = fieldNode.InnerText;
                                else if (String.Compare(@"Value", fieldNode.LocalName, true) == 0)
                                    val = fieldNode.InnerText;
                            }
                        // A command is dropped only when both fields are empty. One with only a
                        // value is stored under the empty key, and a repeated key keeps its first
                        // value.
                        if (!String.IsNullOrEmpty(key) || !String.IsNullOrEmpty(val))
                            if (!Commands.ContainsKey(key))
                                Commands.Add(key, val);
                    }
                }
            }
        }

        /// <summary>
        /// Writes Harvester &gt; Commands &gt; Command &gt; Key/Value, all under the Marshal
        /// prefix. This is the nesting that LoadXml reads back.
        /// </summary>
        public virtual void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "Harvester", "http://www.vendor.example/Marshal");

            // Commands ////////////////////////////////
            writer.WriteStartElement("Marshal", "Commands", "http://www.vendor.example/Marshal");
            foreach (KeyValuePair<string, string> kvp in Commands)
            {
                writer.WriteStartElement("Marshal", "Command", "http://www.vendor.example/Marshal");
                writer.WriteElementString("Marshal", "Key", "http://www.vendor.example/Marshal", kvp.Key);
                writer.WriteElementString("Marshal", "Value", "http://www.vendor.example/Marshal", kvp.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            ////////////////////////////////////////////

            writer.WriteEndElement(); //Harvester
        }

        /// <summary>
        /// Returns an error text only when a relation is needed, the element is a Query, and it has
        /// neither relation nodes nor condition nodes. An empty string means no problem.
        /// </summary>
        public virtual string Status()
        {
            if (NeedsRelation())
                if (QueryElement is Query)
                    if ((QueryElement as Query).Relation.Nodes.Count == 0)
                        if ((QueryElement as Query).Condition.Nodes.Count == 0)
                            return "You must enter a parent relation";
            return "";
        }

        public virtual bool NeedsRelation()
        {
            return true;
        }

        /// <summary>
        /// Joins each child/parent column pair with AND. For example, nodes (A, P) and (B, Q) give
        /// "A = P AND B = Q"; with no nodes the result is "".
        /// </summary>
        public virtual string RelationAsString(Relation relation)
        {
            List<string> relations = new List<string>();
            foreach (RelationNode rn in relation.Nodes)
                relations.Add(rn.ColumnName + " = " + rn.ParentColumnName);
            return string.Join(" AND ", relations.ToArray());
        }

        /// <summary>
        /// Builds a new harvester of the template's type for the given element. Because "is" also
        /// matches subclasses, the first matching branch decides the type.
        /// </summary>
        public static Harvester Instantiate(QueryElement queryElement, Harvester template)
        {
            Harvester harvester = null;
            // With no template, an ODBC database harvester is the default.
            if (template == null) harvester = new OdbcDbHarvester(queryElement);

            else if (template is HttpFileHarvester) harvester = new HttpFileHarvester(queryElement);
            else if (template is JsonTcpHarvester) harvester = new JsonTcpHarvester(queryElement);
            else if (template is JSONHarvester) harvester = new JSONHarvester(queryElement);
            else if (template is LanFileHarvester) harvester = new LanFileHarvester(queryElement);
            else if (template is OdbcDbHarvester) harvester = new OdbcDbHarvester(queryElement);
            else if (template is ParentHarvester) harvester = new ParentHarvester(queryElement);
            else if (template is MarshalHarvester) harvester = new MarshalHarvester(queryElement);
            else if (template is XmlHarvester) harvester = new XmlHarvester(queryElement);
            else if (template is TextRestHarvester) harvester = new TextRestHarvester(queryElement);
            else if (template is VoidHarvester) harvester = new VoidHarvester(queryElement);
            else if (template is ContainerHarvester) harvester = new ContainerHarvester(queryElement);
            else if (template is DirectoryHarvester) harvester = new DirectoryHarvester(queryElement);
            else if (template is RegExHarvester) harvester = new RegExHarvester(queryElement);
            else if (template is EvtLogHarvester) harvester = new EvtLogHarvester(queryElement);
            else if (template is ArchiveHarvester) harvester = new ArchiveHarvester(queryElement);
            // A template of any type not listed above also falls back to an ODBC database
            // harvester.
            if (harvester == null)
                harvester = new OdbcDbHarvester(queryElement);
            // Called even when the template is null, so overrides of CopyProperties receive
            // whatever template was passed.
            harvester.CopyProperties(template);

            return harvester;
        }

        /// <summary>
        /// Uses the nearest parent element's harvester as the template, or none when the element
        /// has no parent.
        /// </summary>
        public static Harvester Instantiate(QueryElement queryElement)
        {
            QueryElement parentQueryElement = queryElement.FindParentQueryElement();
            Harvester template = parentQueryElement != null ? parentQueryElement.Harvester : null;
            return Instantiate(queryElement, template);
        }

        /// <summary>
        /// Base does nothing; subclasses copy their own settings from the template here.
        /// </summary>
        public virtual void CopyProperties(Harvester template)
        {
        }

        /// <summary>
        /// True only for the exact same runtime type, so a subclass is not equivalent to its base.
        /// </summary>
        public virtual bool IsEquivalent(Harvester compare)
        {
            return GetType() == compare.GetType();
        }

        /// <summary>
        /// Copies from the nearest ancestor whose harvester has this element's harvester type, or
        /// passes null when there is none.
        /// </summary>
        public void CopyAncestorProperties()
        {
            CopyProperties(FindSimilarHarvesterOfAncestor(QueryElement));
        }

        /// <summary>
        /// The element's own harvester only gives the type to look for. The search starts at its
        /// parent and returns the closest ancestor harvester of exactly that runtime type.
        /// </summary>
        public static Harvester FindSimilarHarvesterOfAncestor(QueryElement queryElement)
        {
            Harvester harvesterToCopyFrom = queryElement.Harvester;
            while ((queryElement = queryElement.FindParentQueryElement()) != null)
            {
                if (queryElement.Harvester.GetType() == harvesterToCopyFrom.GetType())
                    return queryElement.Harvester;
            }
            return null;
        }

        /// <summary>
        /// Lists the commands as "key = value" joined by ", ". For example, {a: 1, b: 2} gives "a =
        /// 1, b = 2".
        /// </summary>
        public override string ToString()
        {
            List<String> commandList = new List<string>();
            foreach (KeyValuePair<string, string> kvp in Commands)
            {
                commandList.Add(kvp.Key + " = " + kvp.Value);
            }
            return string.Join(", ", commandList.ToArray());
        }

        /// <summary>
        /// Prefixes a fresh GUID string before Base64 and encryption, so the same input gives
        /// different output on each call.
        /// </summary>
        protected string Encode(string s)
        {
            return new Encryption(@"<ENCRYPTION_KEY>", @"<ENCRYPTION_IV>").Encrypt(Encryption.ToBase64(Guid.NewGuid().ToString() + s));
        }

        protected string Decode(string s)
        {
            // Reverses Encode: it decrypts, decodes the Base64, then drops as many leading
            // characters as a GUID string has (36 in the default format), which removes the random
            // prefix.
            return Encryption.FromBase64(new Encryption(@"<ENCRYPTION_KEY>", @"<ENCRYPTION_IV>").Decrypt(s)).Substring(Guid.NewGuid().ToString().Length);
        }


    }

    public class HarvesterContinueException : Exception
    {
        public HarvesterContinueException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Row cursor returned by ExecuteReader; the base version has no fields and no rows.
    /// </summary>
    public class HarvesterReader : IDisposable
    {
        public virtual int FieldCount { get { return 0; } }

        public virtual object Data { get { return null; } }
        public virtual bool Read()
        {
            return false;
        }

        public virtual object GetValue(int i)
        {
            return null;
        }
        /// <summary>
        /// Fills every slot of the array by calling GetValue with each index and returns the array
        /// length, whatever FieldCount says.
        /// </summary>
        public virtual int GetValues(object[] values)
        {
            for (int ii = 0; ii < values.Length; ii++)
                values[ii] = GetValue(ii);
            return values.Length;
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// Describes one output column: its name, XML element and type, size, default value and
    /// key/nullability flags.
    /// </summary>
    public class HarvesterColumn
    {
        private string _columnName = "";
        private bool _xmlExport = true;
        private string _xmlElement = "";
        private string _columnSize = "50";
        private Marshal.Model.LeafDataType _dataType = Marshal.Model.LeafDataType.String;
        private string _defaultValue = "";
        private bool _nullable = true;
        private bool _isUnique = false;
        private bool _primaryKey = false;
        private LeafXmlType _xmlType;

        public string ColumnName { get { return _columnName; } set { _columnName = value; } }

        public bool XmlExport { get { return _xmlExport; } set { _xmlExport = value; } }

        public string XmlElement { get { return _xmlElement; } set { _xmlElement = value; } }

        public string ColumnSize { get { return _columnSize; } set { _columnSize = value; } }

        public Marshal.Model.LeafDataType DataType { get { return _dataType; } set { _dataType = value; } }

        public string DefaultValue { get { return _defaultValue; } set { _defaultValue = value; } }

        public bool Nullable { get { return _nullable; } set { _nullable = value; } }

        public bool IsUnique { get { return _isUnique; } set { _isUnique = value; } }

        public bool PrimaryKey { get { return _primaryKey; } set { _primaryKey = value; } }

        public LeafXmlType XmlType { get { return _xmlType; } set { _xmlType = value; } }


        public HarvesterColumn(string xmlElement, string columnName, string columnSize, Marshal.Model.LeafDataType dataType, LeafXmlType xmlType, bool xmlExport = true,
            string defaultValue = "", bool nullable = true, bool isUnique = false, bool primaryKey = false)
        {
            _xmlElement = xmlElement;
            _columnName = columnName;
            // Size is kept only for String and Decimal columns. For example, an integer column
            // given "10" stores "".
            _columnSize = ((dataType == Marshal.Model.LeafDataType.String) || (dataType == Marshal.Model.LeafDataType.Decimal)) ? columnSize : "";
            _dataType = dataType;
            _xmlType = xmlType;
            _xmlExport = xmlExport;
            _defaultValue = defaultValue;
            _nullable = nullable;
            _isUnique = isUnique;
            _primaryKey = primaryKey;
        }

        /// <summary>
        /// Copies every column setting from a model leaf, including its size, without the
        /// String/Decimal rule above.
        /// </summary>
        public HarvesterColumn(Leaf leaf)
        {
            _columnName = leaf.ColumnName;
            _columnSize = leaf.ColumnSize;
            _dataType = leaf.DataType;
            _defaultValue = leaf.DefaultValue;
            _isUnique = leaf.IsUnique;
            _nullable = leaf.Nullable;
            _primaryKey = leaf.PrimaryKey;
            _xmlElement = leaf.XmlElement;
            _xmlExport = leaf.XmlExport;
            _xmlType = leaf.XmlType;
        }
    }

    /// <summary>
    /// Base for harvesters that expose a fixed list of output columns.
    /// </summary>
    public class HarvesterWithColumns : Harvester
    {
        protected List<HarvesterColumn> _columns = new List<HarvesterColumn>();

        public virtual List<HarvesterColumn> Columns
        {
            get { return _columns; }
        }

        public HarvesterWithColumns(QueryElement queryElement)
            : base(queryElement)
        {
        }

        /// <summary>
        /// Case-insensitive lookup that returns the first column with that name, or null when none
        /// matches.
        /// </summary>
        public HarvesterColumn GetColumnByName(string name)
        {
            foreach (HarvesterColumn column in Columns)
                if (String.Compare(column.ColumnName, name, true) == 0)
                    return column;
            return null;
        }
    }
}
