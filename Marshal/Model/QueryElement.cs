/*
 * Base class for container nodes that produce data. It holds the harvesting settings (occurrence
 * limits, error handling, execution mode, sleep time, CDATA export, import rules and the
 * harvester), limits children to queries, placeholders and leaves, and offers lookups over the
 * leaves. Every setter stores its value and then raises OnUpdateForm with a tag string. Removing a
 * leaf cascades into relations, import statements and column bindings. The Update methods pass a
 * column rename, or a deletion when the new value is null, on to the direct child queries.
 */
using Marshal.Exporting.Harvesting;
using Marshal.Exporting.Harvesting.OdbcDb;
using Marshal.Parsing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Marshal.Model
{
    [DefaultProperty("DbConnectionString")]
    public class QueryElement : ContainerElement
    {
        // Stores the limitations for data harvesting from the original source
        protected Harvester _harvester = null;
        /// <summary>
        /// Defaults until set: at least zero and unbounded occurrences, Error handling, no sleep,
        /// Static execution and no CDATA.
        /// </summary>
        protected EMinOccurrences _minOccurrences = EMinOccurrences.Zero;
        protected EMaxOccurrences _maxOccurrences = EMaxOccurrences.Unbounded;
        protected EHarvestErrorHandling _harvestErrorHandling = EHarvestErrorHandling.Error;
        protected int _sleepTimeMs = 0;
        protected EExecutionMode _executionMode = EExecutionMode.Static;
        protected bool _exportAsCdata = false;

        #region Accessors
        /// <summary>
        /// Builds a fresh list from Children on every call, in child order; changing the returned
        /// list does not change the children.
        /// </summary>
        public List<Leaf> Leaves => Children.OfType<Leaf>().ToList();
        public virtual EMinOccurrences MinOccurrences
        {
            get => _minOccurrences;
            set
            {
                _minOccurrences = value;
                OnUpdateForm("CQueryElement.MinOccueance.Set", this);
            }
        }
        public virtual EMaxOccurrences MaxOccurrences
        {
            get => _maxOccurrences;
            set
            {
                _maxOccurrences = value;
                OnUpdateForm("CQueryElement.MaxOccueance.Set", this);
            }
        }
        public virtual EHarvestErrorHandling HarvestErrorHandling
        {
            get => _harvestErrorHandling;
            set
            {
                _harvestErrorHandling = value;
                OnUpdateForm("CQueryElement.HarvestErrorHandling.Set", this);
            }
        }
        public virtual EExecutionMode ExecutionMode
        {
            get => _executionMode;
            set
            {
                _executionMode = value;
                OnUpdateForm("CQueryElement.ExecutionMode.Set", this);
            }
        }
        public bool ExportAsCData
        {
            get => _exportAsCdata;
            set
            {
                _exportAsCdata = value;
                OnUpdateForm("CQueryElement.ExportAsCData.Set", this);
            }
        }
        public int SleepTimeMs
        {
            get => _sleepTimeMs;
            set
            {
                _sleepTimeMs = value;
                OnUpdateForm("CQueryElement.SleepTimeMs.Set", this);
            }
        }
        public Harvester Harvester
        {
            get
            {
                // Lazily creates an ODBC harvester with a suggested connection string. Assigning
                // through the property raises a form update from within the getter, and the cast
                // then reads the property again, which is non-null by that point.
                if (_harvester == null)
                {
                    Harvester = new OdbcDbHarvester(this);
                    (Harvester as OdbcDbHarvester).ConnectionString = SuggestConnectionString(this);
                }
                return _harvester;
            }
            set
            {
                _harvester = value;
                OnUpdateForm("CQueryElement.Harvester.Set", this);
            }
        }
        protected ImportRules _importRules = new ImportRules();
        public ImportRules ImportRules
        {
            get => _importRules;
            set
            {
                _importRules = value;
                OnUpdateForm("CQueryElement.ImportRules.Set", this);
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Find all child leaves that are auto-calculatable
        /// </summary>
        /// <returns></returns>
        public List<Leaf> AutoLeaves()
        {
            var result = new List<Leaf>();
            foreach (var child in this.Leaves)
                if (child.Creation == eCreation.Auto)
                    result.Add(child);
            return result;
        }
        /// <summary>
        /// Used to find source columns to be used by target leafs.
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public virtual Leaf FindLeafByColumnName(string columnName)
        {
            // A null or empty name never matches; otherwise the first leaf whose ColumnName
            // matches case-insensitively is returned.
            if (!string.IsNullOrEmpty(columnName))
                foreach (Leaf child in this.Leaves)
                    if (string.Compare(child.ColumnName, columnName, true) == 0)
                        return child;
            return null;
        }
        public virtual Leaf FindLeafByName(string name)
        {
            foreach (Leaf child in this.Leaves)
                if (string.Compare(child.XmlElement, name, true) == 0)
                    return child;
            return null;
        }
        public List<Leaf> FindLeavesByName(string name)
        {
            var r = new List<Leaf>();
            foreach (Leaf child in this.Leaves)
                if (string.Compare(child.XmlElement, name, true) == 0)
                    r.Add(child);
            return r;
        }
        /// <summary>
        /// Appends an increasing counter until no leaf has the name, compared case-insensitively.
        /// If "Name" and "Name1" exist, "Name2" is returned; a name that is already free is
        /// returned unchanged.
        /// </summary>
        public virtual string SuggestLeafName(string wantedName)
        {
            string suggestedName = wantedName;
            int n = 1;
            while (FindLeafByName(suggestedName) != null)
                suggestedName = wantedName + (n++).ToString();
            return suggestedName;
        }
        #endregion

        #region Imaging
        /// <summary>
        /// Writes only the element name and export flag; the flag uses Boolean.ToString, so it
        /// appears as True or False.
        /// </summary>
        public override void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", 
                "QueryElement", "http://www.sylebex.com/Marshal");
            writer.WriteElementString("Marshal", "XmlElement",
                "http://www.sylebex.com/Marshal", this.XmlElement);
            writer.WriteElementString("Marshal", "XmlExport",
                "http://www.sylebex.com/Marshal", this.XmlExport.ToString());
            writer.WriteEndElement();
        }
        #endregion

        /// <summary>
        /// The base element counts as repeating; Query narrows this by MaxOccurrences.
        /// </summary>
        public virtual bool CardinalityMany() { return true; }

        /// <summary>
        /// Null is ignored. An accepted child gets this node as its parent and inherits its
        /// namespace before joining Children, where Query's ItemAdded handler refreshes the form.
        /// Any other type throws.
        /// </summary>
        public override void Add(StructureElement el)
        {
            if (el != null)
            {
                el.UpdateForm += new UpdateFormHandler(OnUpdateForm);
                if(el is Query || el is PlaceHolder || el is Leaf)
                {
                    el.Parent = this;
                    ImplementChildNamespaces(el, Namespace);
                    Children.Add(el);
                }
                else throw new Exception("Marshal.Model.QueryElement.Add, unsupported element type + \"" + el.GetType() + "\"");
            }
        }
        /// <summary>
        /// Follows the same rules as Add but places the element at the given index in Children.
        /// </summary>
        public override void Insert(int index, StructureElement el)
        {
            if (el != null)
            {
                el.UpdateForm += new UpdateFormHandler(OnUpdateForm);
                if (el is Query || el is PlaceHolder || el is Leaf)
                {
                    el.Parent = this;
                    ImplementChildNamespaces(el, Namespace);
                    Children.Insert(index, el);
                }
                else throw new Exception("Marshal.Model.QueryElement.Insert, unsupported element type + \"" + el.GetType() + "\"");
            }
        }
        /// <summary>
        /// Queries and placeholders are simply detached. A leaf first has its relations removed and
        /// its XmlElement and ColumnName unbound (new value null) while it is still a child, and
        /// only then is detached. Any other type throws.
        /// </summary>
        public override void Remove(StructureElement el)
        {
            if (el != null)
            {
                el.UpdateForm -= new UpdateFormHandler(OnUpdateForm);
                if(el is Query || el is PlaceHolder)
                {
                    el.Parent = null;
                    Children.Remove(el);
                }
                else if (el is Leaf)
                {
                    RemoveRelations((Leaf)el);
                    UpdateImportStatements(el.XmlElement, null);
                    UpdateColumnBindings((el as Leaf).ColumnName, null);
                    el.Parent = null;
                    Children.Remove(el);
                }
                else throw new Exception("Marshal.Model.QueryElement.Remove, unsupported element type + \"" + el.GetType() + "\"");
            }
        }
        #region Renaming Logic
        // Called if a column named "oldVal" is deleted or renamed as "newVal"
        public override void UpdateColumnBindings(string oldVal, string newVal)
        {
            // Only direct child queries are visited. Under a ParentHarvester every leaf renames
            // its column; separately, any leaf parsed by a ParentParser updates its source column,
            // so one leaf can be touched by both paths.
            foreach (var query in Queries)
            {
                if (query.Harvester != null && query.Harvester is Marshal.Exporting.Harvesting.Parent.ParentHarvester)
                {
                    foreach (var leaf in query.Leaves)
                    {
                        leaf.ChangeColumnName(oldVal, newVal);
                    }
                }

                foreach (var leaf in query.Leaves)
                {
                    if (leaf.Parser != null && (leaf.Parser) is ParentParser)
                    {
                        leaf.Parser.UpdateSourceColumn(oldVal, newVal);
                    }
                }
            }
        }
        // Called if a a column named "oldVal" is deleted or renamed as "newVal"
        public override void UpdateRelations(string oldVal, string newVal)
        {
            // Re-points child relations whose parent column matches oldVal case-insensitively; a
            // null newVal leaves them with no parent column.
            foreach (var child in this.Queries)
                foreach (RelationNode node in child.Relation.Nodes)
                    if (string.Compare(node.ParentColumnName, oldVal, true) == 0)
                        node.ParentColumnName = newVal;
        }
        // Called if a a column named "oldVal" is deleted or renamed as "newVal"
        public override void UpdateConditions(string oldVal, string newVal)
        {
            // Does the same for conditions of child queries, matching on ConditionNode.ColumnName.
            foreach (var child in this.Queries)
                foreach (ConditionNode node in child.Condition.Nodes)
                    if (string.Compare(node.ColumnName, oldVal, true) == 0)
                        node.ColumnName = newVal;
        }
        #endregion
    }
}
