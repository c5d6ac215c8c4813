/*
 * Models one query node of the export tree. It reads its settings, child nodes, relations,
 * condition and data harvester from XML, writes them back using the same element names, and
 * reports its own validity for the tree view. Loading walks the child elements once: scalar
 * settings are assigned directly, nested Query, PlaceHolder and Leaf elements are built
 * recursively through Add, and the last harvester element seen wins. The Relation object is
 * created in the constructor, and its text form comes from the current harvester. NodeStatus,
 * NodeImage and FindErrors all hinge on NodeStatusToolTip, where a non-empty text marks the node
 * as erroneous.
 */
using System.Xml;
using Marshal.Exporting.Harvesting;
using Marshal.Exporting.Harvesting.HttpFile;
using Marshal.Exporting.Harvesting.JsonWS;
using Marshal.Exporting.Harvesting.JsonTcp;
using Marshal.Exporting.Harvesting.LanFile;
using Marshal.Exporting.Harvesting.OdbcDb;
using Marshal.Exporting.Harvesting.Parent;
using Marshal.Exporting.Harvesting.Text;
using Marshal.Exporting.Harvesting.MarshalModel;
using Marshal.Exporting.Harvesting.XmlWS;
using Marshal.Exporting.Harvesting.Void;
using Marshal.Exporting.Harvesting.Container;
using Marshal.Exporting.Harvesting.Directory;
using Marshal.Exporting.Harvesting.RegEx;
using Marshal.Exporting.Harvesting.EvtLog;
using Marshal.Exporting.Harvesting.Archive;

namespace Marshal.Model
{
    /// <summary>
    /// Summary description for CQuery.
    /// A "Query" generates one or more XML elements.
    /// </summary>
    public class Query : QueryElement
    {
        #region Constructors
        /// <summary>
        /// Every query starts with an empty relation and a default ODBC harvester assigned straight
        /// to the field, so the lazy default in the Harvester getter never runs for a Query. The
        /// list handlers are then hooked so that adding or removing children refreshes the form.
        /// </summary>
        public Query() : base()
        {
            this._relation = new Relation(this);
            this._harvester = new OdbcDbHarvester(this);
            RegisterListEventHandlers();
        }
        /// <summary>
        /// The parent is assigned before LoadXml because loading calls FindRoot and
        /// AggregateNamespaces, which walk up from this node. The parameterless constructor runs
        /// first, so loaded elements replace its defaults.
        /// </summary>
        public Query(ContainerElement parent, XmlNode xmlNode) : this()
        {
            this._parent = parent;
            LoadXml(xmlNode);
        }
        #endregion

        #region EventHandlers
        private void RegisterListEventHandlers()
        {
            // Both additions and removals in Children go through OnUpdateForm; changes made inside
            // a child are routed separately by Add subscribing to the child's UpdateForm.
            this.Children.ItemAdded += new UpdateFormHandler(OnUpdateForm);
            this.Children.ItemRemoved += new UpdateFormHandler(OnUpdateForm);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Element names are matched case-insensitively, and unknown elements are ignored. Numeric,
        /// Boolean and enum values go through Convert.ToInt32, Boolean.Parse and Enum.Parse, so
        /// malformed text throws and aborts the load; this Enum.Parse overload is case-sensitive.
        /// </summary>
        private void LoadXml(XmlNode xmlNode)
        {
            // These hold the loose Db* settings only for the harvester rebuild at the end; any
            // setting that is absent stays null.
            string whereValue = null;
            string groupByValue = null;
            ComposedStmt composedStatement = null;
            string connectionString = null;
            string orderBy = null;

            foreach(XmlNode node in xmlNode.ChildNodes)
            {
                if(string.Compare("XmlElement", node.LocalName, true) == 0)
                    this.XmlElement = node.InnerText;
                else if(string.Compare("Description", node.LocalName, true) == 0)
                    this.Description = node.InnerText;
                else if(string.Compare("SleepTimeMs", node.LocalName, true) == 0)
                    this.SleepTimeMs = System.Convert.ToInt32(node.InnerText);
                else if(string.Compare("XmlExport", node.LocalName, true) == 0)
                    this.XmlExport = System.Boolean.Parse(node.InnerText);
                else if(string.Compare("ExportAsCData", node.LocalName, true) == 0)
                    this.ExportAsCData = System.Boolean.Parse(node.InnerText);
                else if(string.Compare("Creation", node.LocalName, true) == 0)
                    this.Creation = (eCreation)System.Enum.Parse(typeof(eCreation), node.InnerText);
                else if(string.Compare("ExecutionMode", node.LocalName, true) == 0)
                    this.ExecutionMode = (EExecutionMode)System.Enum.Parse(typeof(EExecutionMode), node.InnerText);
                else if (string.Compare("MinOccurrences", node.LocalName, true) == 0)
                    this.MinOccurrences = (EMinOccurrences)System.Enum.Parse(typeof(EMinOccurrences), node.InnerText);
                else if (string.Compare("MaxOccurrences", node.LocalName, true) == 0)
                    this.MaxOccurrences = (EMaxOccurrences)System.Enum.Parse(typeof(EMaxOccurrences), node.InnerText);
                else if (string.Compare("HarvestErrorHandling", node.LocalName, true) == 0)
                    this.HarvestErrorHandling = (EHarvestErrorHandling)System.Enum.Parse(typeof(EHarvestErrorHandling), node.InnerText);
                // OdbcDbHarvester
                else if (string.Compare("DbConnectionString", node.LocalName, true) == 0)
                    connectionString = node.InnerText;
                else if(string.Compare("DbOrderBy", node.LocalName, true) == 0)
                    orderBy = node.InnerText;
                else if(string.Compare("DbGroupBy", node.LocalName, true) == 0)
                    groupByValue = node.InnerText;
                else if(string.Compare("DbTableName", node.LocalName, true) == 0)
                    composedStatement = new ComposedStmt(node.InnerText);
                else if(string.Compare("ComposedStatement", node.LocalName, true) == 0)
                    composedStatement = new ComposedStmt(node);

                // Namespace processing
                else if (string.Compare("Prefix", node.LocalName, true) == 0)
                {
                    // ComposedStatement is after Prefix. Therefore, we do not have to insert tableName in the query
                    if (Namespace == null)
                    {
                        // An empty Prefix falls back to the root's prefix. If no aggregated
                        // namespace has that prefix, an empty Namespace is set so later code still
                        // has an object. A Prefix is ignored once Namespace is already set, while
                        // a later Namespace element overwrites it unconditionally.
                        var ns = AggregateNamespaces().GetNamespaceByPrefix(
                            string.IsNullOrEmpty(node.InnerText) ? FindRoot().Prefix : node.InnerText);
                        Namespace = ns ?? new Namespace();
                    }
                }

                else if(string.Compare("DbWhere", node.LocalName, true) == 0)
                    whereValue = node.InnerText;
                else if(string.Compare("Query", node.LocalName, true) == 0)
                    this.Add(new Query(this, node));
                else if(string.Compare("PlaceHolder", node.LocalName, true) == 0)
                    this.Add(new PlaceHolder(this, node));
                else if(string.Compare("Leaf", node.LocalName, true) == 0)
                    this.Add(new Leaf(this, node));
                else if(string.Compare("ImportRules", node.LocalName, true) == 0)
                    this.ImportRules = new ImportRules(node);
                else if(string.Compare("Relation", node.LocalName, true) == 0)
                {
                    // A missing NodeName or ParentNodeName child leaves an empty string rather
                    // than null. Each Relation element adds one node, so repeated elements build a
                    // multi-column relation; for example, two Relation elements give two
                    // RelationNodes in file order.
                    string nodeName = "", parentNodeName = "";
                    foreach(XmlNode child in node.ChildNodes)
                    {
                        if(string.Compare("NodeName", child.LocalName, true) == 0)
                            nodeName = child.InnerText;
                        else if(string.Compare("ParentNodeName", child.LocalName, true) == 0)
                            parentNodeName = child.InnerText;
                    }
                    this._relation.Nodes.Add(new RelationNode(
                        nodeName, parentNodeName));
                }
                else if(string.Compare("Condition", node.LocalName, true) == 0)
                    this.Condition = new Condition(this, node);
                else if(string.Compare("HttpFileHarvester", node.LocalName, true) == 0)
                    this.Harvester = new HttpFileHarvester(this, node);
                else if (string.Compare("JSONHarvester", node.LocalName, true) == 0)
                    this.Harvester = new JSONHarvester(this, node);
                else if(string.Compare("LanFileHarvester", node.LocalName, true) == 0)
                    this.Harvester = new LanFileHarvester(this, node);
                else if(string.Compare("OdbcDbHarvester", node.LocalName, true) == 0)
                    this.Harvester = new OdbcDbHarvester(this, node);
                else if(string.Compare("ParentHarvester", node.LocalName, true) == 0)
                    this.Harvester = new ParentHarvester(this, node);
                else if(string.Compare("TextReSTHarvester", node.LocalName, true) == 0)
                    this.Harvester = new TextRestHarvester(this, node);
                else if(string.Compare("MarshalHarvester", node.LocalName, true) == 0)
                    this.Harvester = new MarshalHarvester(this, node);
                else if(string.Compare("XmlHarvester", node.LocalName, true) == 0)
                    this.Harvester = new XmlHarvester(this, node);
                else if(string.Compare("JsonTcpHarvester", node.LocalName, true) == 0)
                    this.Harvester = new JsonTcpHarvester(this, node);
                else if(string.Compare("VoidHarvester", node.LocalName, true) == 0)
                    this.Harvester = new VoidHarvester(this, node);
                else if (string.Compare("ContainerHarvester", node.LocalName, true) == 0)
                    this.Harvester = new ContainerHarvester(this, node);
                else if (string.Compare("DirectoryHarvester", node.LocalName, true) == 0)
                    this.Harvester = new DirectoryHarvester(this, node);
                else if (string.Compare("RegExHarvester", node.LocalName, true) == 0)
                    this.Harvester = new RegExHarvester(this, node);
                else if (string.Compare("EvtLogHarvester", node.LocalName, true) == 0)
                    this.Harvester = new EvtLogHarvester(this, node);
                else if (string.Compare("ArchiveHarvester", node.LocalName, true) == 0)
                    this.Harvester = new ArchiveHarvester(this, node);
                else if(string.Compare("Namespace", node.LocalName, true) == 0)
                    this.Namespace = new Namespace(node);            
                else if(string.Compare("Namespaces", node.LocalName, true) == 0)
                    this.NamespaceManager = new NamespaceManager(node);            
            }

            // Fix old files
            if (
                FindRoot() != null &&
                Globals.ShouldUpdateHarvesters(FindRoot().LoadedModelVersion)
                )
            {
                // When Globals.ShouldUpdateHarvesters accepts the root's LoadedModelVersion, any
                // harvester element read above is replaced by a new ODBC harvester built from the
                // DbWhere, DbGroupBy, DbConnectionString and DbOrderBy values and the table
                // statement. DbTableName and ComposedStatement fill the same slot, so whichever
                // comes later wins. A null root skips this step.
                var harvester = new OdbcDbHarvester(this);

                // The new OdbcDb harvester should get these parameters
                harvester.Where = whereValue;
                harvester.GroupBy = groupByValue;
                harvester.ComposedStatement = composedStatement;
                harvester.ConnectionString =  connectionString;
                harvester.OrderBy = orderBy;

                // Assigning through the property raises the same form update as any other
                // harvester change.
                this.Harvester = harvester;
            }
        }

        // this is a convenience function
        public Relation Relation
        {
            get {return this._relation;}
            // Replacing the whole relation notifies the form; editing its Nodes list in place does
            // not.
            set 
            {
                this._relation = value;
                OnUpdateForm("CQuery.Relation.Set", this);
            }
        }

        /// <summary>
        /// Writes the element names that LoadXml reads, under the Marshal prefix and namespace, so
        /// a written query reloads with the same settings. Booleans are lowercased, and enums are
        /// written by name, which Enum.Parse accepts back. NamespaceManager, Namespace,
        /// ImportRules, Harvester and Condition are called without checks, so each must be non-null
        /// here.
        /// </summary>
        public override void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", 
                "Query", "http://www.sylebex.com/Marshal");
            writer.WriteElementString("Marshal", "XmlElement",
                "http://www.sylebex.com/Marshal", this.XmlElement);
            writer.WriteElementString("Marshal", "XmlExport",
                "http://www.sylebex.com/Marshal", this.XmlExport.ToString().ToLower());
            writer.WriteElementString("Marshal", "ExportAsCData",
                "http://www.sylebex.com/Marshal", this.ExportAsCData.ToString().ToLower());
            writer.WriteElementString("Marshal", "Creation",
                "http://www.sylebex.com/Marshal", this.Creation.ToString());
            writer.WriteElementString("Marshal", "MinOccurrences",
                "http://www.sylebex.com/Marshal", this.MinOccurrences.ToString());
            writer.WriteElementString("Marshal", "MaxOccurrences",
                "http://www.sylebex.com/Marshal", this.MaxOccurrences.ToString());
            writer.WriteElementString("Marshal", "HarvestErrorHandling",
                "http://www.sylebex.com/Marshal", this.HarvestErrorHandling.ToString());
            writer.WriteElementString("Marshal", "Description",
                "http://www.sylebex.com/Marshal", this.Description);
            writer.WriteElementString("Marshal", "SleepTimeMs",
                "http://www.sylebex.com/Marshal", this.SleepTimeMs.ToString());
            writer.WriteElementString("Marshal", "ExecutionMode",
                "http://www.sylebex.com/Marshal", this.ExecutionMode.ToString());

            this.NamespaceManager.WriteXml(writer);
            this.Namespace.WriteXml(writer);

            // Query, PlaceHolders and Leaves
            foreach(StructureElement child in this.Children)
                child.WriteXml(writer);
            
            // Relation
            // there is more than one node
            foreach(RelationNode node in this._relation.Nodes)
            {
                // One Relation element is written per node. ColumnName becomes NodeName and
                // ParentColumnName becomes ParentNodeName, which matches how LoadXml builds
                // RelationNode(nodeName, parentNodeName).
                writer.WriteStartElement("Marshal", 
                    "Relation", "http://www.sylebex.com/Marshal");
                writer.WriteElementString("Marshal", "NodeName", 
                    "http://www.sylebex.com/Marshal", node.ColumnName);
                writer.WriteElementString("Marshal", "ParentNodeName", 
                    "http://www.sylebex.com/Marshal", node.ParentColumnName);
                writer.WriteEndElement();
            }

            // ImportRules
            this.ImportRules.WriteXml(writer);

            // Harvester
            this.Harvester.WriteXml(writer);

            // Condition
            this.Condition.WriteXml(writer);

            writer.WriteEndElement();  // Query
        }

        /// <summary>
        /// Checks each relation against the nearest QueryElement ancestor. The first node whose
        /// ParentColumnName matches no leaf column there (compared case-insensitively) produces a
        /// message and stops the scan. An empty result means every node matched or there is no such
        /// ancestor; an empty ParentColumnName always fails because FindLeafByColumnName returns
        /// null for it.
        /// </summary>
        private string VerifyRelations()
        {
            string errorMessage = "";
            var parentNode = (QueryElement)FindFirstParent(typeof(QueryElement));
            if (parentNode != null)
            {
                foreach (RelationNode node in this.Relation.Nodes)
                {
                    if (parentNode.FindLeafByColumnName(node.ParentColumnName) == null)
                    {
                        errorMessage = "The relation \"" + node.ToString() +
                            "\" is not valid. The parent does not return the database column \"" +
                            node.ParentColumnName + "\"";
                        break;
                    }
                }
            }
            return errorMessage;
        }
        #endregion

        #region Presentation
        /// <summary>
        /// An invalid XmlElement name takes precedence. Otherwise the harvester's status counts
        /// only when Creation is Auto. An empty result means no error, and NodeStatus, NodeImage
        /// and FindErrors all rely on that.
        /// </summary>
        public override string NodeStatusToolTip()
        {
            if (!Globals.IsValidXmlElementName(this.XmlElement))
                return "The element name is not valid";
            else if(this.Creation == eCreation.Auto
                && !string.IsNullOrEmpty(this.Harvester.Status()))
                return this.Harvester.Status();
            return "";
        }
        // is the node enabled or not
        public override eNodeStatus NodeStatus()
        {
            // A disabled export overrides every other state, so a disabled query with errors still
            // shows Red. Otherwise errors give Yellow, non-Auto creation gives Blue, and the rest
            // give Green.
            if(XmlExport == false) return eNodeStatus.Red;
            if(!string.IsNullOrEmpty(NodeStatusToolTip()))
                return eNodeStatus.Yellow;
            else if(this.Creation != eCreation.Auto)
                return eNodeStatus.Blue;
            return eNodeStatus.Green;
        }
        // the small images in the tree view of the form
        public override string NodeImage()
        {
            // The colour follows the same precedence as NodeStatus, except that XmlExport does not
            // override it; a disabled export selects the _error variant instead. For example, a
            // valid Auto query with XmlExport false shows query2_green_error.png while its status
            // is Red.
            if(!string.IsNullOrEmpty(NodeStatusToolTip()))
                if(XmlExport == false)
                    return "query2_yellow_error.png";
                else        
                    return "query2_yellow.png";
            else if(this.Creation != eCreation.Auto)
                if(XmlExport == false)
                    return "query2_blue_error.png";
                else        
                    return "query2_blue.png";
            else
                if(XmlExport == false)
                    return "query2_green_error.png";
                else        
                    return "query2_green.png";
        }
        #endregion
        #region Service
        /// <summary>
        /// Depth-first search that returns the first node with a non-empty tooltip. It checks this
        /// node first, then leaves, then nested queries, then placeholders, so the order is by kind
        /// rather than by position in Children. Null means no node in the subtree has an error.
        /// </summary>
        public override StructureElement FindErrors()
        {
            if(!string.IsNullOrEmpty(NodeStatusToolTip()))
                return this;
            foreach(Leaf child in this.Leaves)
            {
                StructureElement temp = child.FindErrors();
                if(temp != null) return temp;
            }
            foreach(Query child in this.Queries)
            {
                StructureElement temp = child.FindErrors();
                if(temp != null) return temp;
            }
            foreach(PlaceHolder child in PlaceHolders)
            {
                StructureElement temp = child.FindErrors();
                if(temp != null) return temp;
            }
            return null;
        }
        /// <summary>
        /// Only One counts as single; Unbounded or any other maximum counts as many.
        /// </summary>
        public override bool CardinalityMany() { return this.MaxOccurrences != EMaxOccurrences.One; }
        #endregion

        #region Class CRelation
        /// <summary>
        /// Database elements can have relations
        /// </summary>
        private Relation _relation;
        #endregion
    }
}
