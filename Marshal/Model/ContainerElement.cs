/*
 * Models a structure element that holds child queries and placeholders, along with its own
 * namespace declarations and a condition, and offers searches and bulk updates over that tree.
 * Children join through Add or Insert. These set the parent link, hook the child's UpdateForm
 * event into this element's OnUpdateForm, and resolve the child's namespace against the
 * declarations higher up before storing the child. Most operations walk the tree the same way:
 * they handle the direct Query children here and hand PlaceHolder children the same job. Harvester
 * checks and swaps go down the tree, while SuggestConnectionString goes the other way, up the
 * parent chain.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Marshal.Exporting.Harvesting;
using Marshal.Exporting.Harvesting.OdbcDb;

namespace Marshal.Model
{
    public class ContainerElement : StructureElement
    {
        protected Condition _condition;
        protected ListEx<StructureElement> _children = new ListEx<StructureElement>();
        protected NamespaceManager _namespaceManager = new NamespaceManager();

        public ContainerElement()
        {
            // The condition is built here rather than in a field initializer because it needs this
            // element as its owner, and a field initializer cannot reference this.
            _condition = new Condition(this);
        }

        [Browsable(false)]
        public ListEx<StructureElement> Children { get { return _children; } }

        [Browsable(false)]
        public List<Query> Queries { get { return new List<Query>(Children.OfType<Query>()); } }

        [Browsable(false)]
        public List<PlaceHolder> PlaceHolders { get { return new List<PlaceHolder>(Children.OfType<PlaceHolder>()); } }

        [Browsable(false)]
        public NamespaceManager NamespaceManager
        {
            get { return _namespaceManager; }
            set
            {
                // Both setters raise OnUpdateForm with a tag naming the property, so listeners on
                // UpdateForm can refresh after the swap.
                _namespaceManager = value;
                OnUpdateForm("ContainerElement.NamespaceManager.Set", this);
            }
        }

        [Browsable(false)]
        public Condition Condition
        {
            get { return _condition; }
            set
            {
                _condition = value;
                OnUpdateForm("ContainerElement.Condition.Set", this);
            }
        }

        /// <summary>
        /// Searches depth first from el for a QueryElement whose XmlElement equals name, ignoring
        /// case, and returns the first hit or null. el itself can match. Otherwise direct queries
        /// are tried in Children order before any placeholder. With shallow set, a query is only
        /// compared by name and not entered, but placeholders are still entered. A shallow search
        /// therefore sees the queries at this level plus those reached through placeholders.
        /// </summary>
        public QueryElement FindQueryElementByName(StructureElement el, string name, bool shallow = false)
        {
            QueryElement res = null;
            if (el == null)
            {
                return res;
            }

            if (el is QueryElement && string.Compare(el.XmlElement, name, true) == 0)
            {
                res = el as QueryElement;
            }
            else if (el is ContainerElement)
            {
                ContainerElement container = el as ContainerElement;
                foreach (Query query in container.Queries)
                {
                    if (shallow)
                    {
                        if (string.Compare(query.XmlElement, name, true) == 0)
                        {
                            return query;
                        }
                        continue;
                    }
                    res = FindQueryElementByName(query, name, shallow);
                    if (res != null)
                    {
                        return res;
                    }
                }
                foreach (PlaceHolder placeHolder in container.PlaceHolders)
                {
                    res = FindQueryElementByName(placeHolder, name, shallow);
                    if (res != null)
                    {
                        return res;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Starts at this element, so this element is returned when it is a QueryElement and its
        /// own name matches.
        /// </summary>
        public QueryElement FindQueryElementByName(string name, bool shallow = false)
        {
            return FindQueryElementByName(this, name, shallow);
        }

        /// <summary>
        /// Same search as FindQueryElementByName, except the element it is called on never matches
        /// itself, so only descendants can be returned. The recursion keeps calling on this same
        /// instance, so this stays the original container throughout and only that one element is
        /// excluded.
        /// </summary>
        public QueryElement FindChildQueryElementByName(StructureElement el, string name, bool shallow = false)
        {
            QueryElement res = null;
            if (el == null)
            {
                return res;
            }

            if (el != this && el is QueryElement && string.Compare(el.XmlElement, name, true) == 0)
            {
                res = el as QueryElement;
            }
            else if (el is ContainerElement)
            {
                ContainerElement container = el as ContainerElement;
                foreach (Query query in container.Queries)
                {
                    if (shallow)
                    {
                        if (string.Compare(query.XmlElement, name, true) == 0)
                        {
                            return query;
                        }
                        continue;
                    }
                    res = FindChildQueryElementByName(query, name, shallow);
                    if (res != null)
                    {
                        return res;
                    }
                }
                foreach (PlaceHolder placeHolder in container.PlaceHolders)
                {
                    res = FindChildQueryElementByName(placeHolder, name, shallow);
                    if (res != null)
                    {
                        return res;
                    }
                }
            }
            return res;
        }

        public QueryElement FindChildQueryElementByName(string name, bool shallow = false)
        {
            return FindChildQueryElementByName(this, name, shallow);
        }

        /// <summary>
        /// Returns the first direct child in Children order whose XmlElement equals name, ignoring
        /// case, and, when ns is given, whose namespace IsMatch ns; returns null otherwise. Only
        /// one level is examined, and queries and placeholders both count.
        /// </summary>
        public virtual StructureElement FindChild(string name, Namespace ns = null)
        {
            foreach (StructureElement child in Children)
            {
                if ((ns == null || child.Namespace.IsMatch(ns)) && string.Compare(child.XmlElement, name, true) == 0)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Appends a rising counter to wantedName until no direct query or placeholder has that
        /// name, ignoring case. Example: with Order and order1 present, the first pass turns Order
        /// into Order1, the second pass collides with order1 and gives Order2, and the third pass
        /// finds nothing, so Order2 is returned.
        /// </summary>
        public string SuggestQueryElementName(string wantedName)
        {
            string name = wantedName;
            ContainerElement collision;
            int counter = 1;
            do
            {
                collision = null;
                foreach (QueryElement query in Queries)
                {
                    if (string.Compare(query.XmlElement, name, true) == 0)
                    {
                        // The counter keeps rising across passes, and each collision restarts the
                        // scan so the new name is checked against every query and placeholder
                        // again.
                        name = string.Format("{0}{1}", wantedName, counter++);
                        collision = query;
                        break;
                    }
                }
                if (collision == null)
                {
                    foreach (PlaceHolder placeHolder in PlaceHolders)
                    {
                        if (string.Compare(placeHolder.XmlElement, name, true) == 0)
                        {
                            name = string.Format("{0}{1}", wantedName, counter++);
                            collision = placeHolder;
                            break;
                        }
                    }
                }
            } while (collision != null);
            return name;
        }

        /// <summary>
        /// Resolves el's namespace against the declarations gathered by AggregateNamespaces. For a
        /// container, it then prunes the container's own declarations and repeats for each child.
        /// parentNs is what el inherits when it has no namespace. A null el or parentNs leaves
        /// everything untouched, including el's children.
        /// </summary>
        public void ImplementChildNamespaces(StructureElement el, Namespace parentNs)
        {
            if (el == null || parentNs == null)
            {
                return;
            }

            NamespaceManager aggregated = AggregateNamespaces();
            if (el.Namespace == null)
            {
                // An element without a namespace takes a clone of the inherited one instead of
                // sharing that instance.
                el.Namespace = parentNs.Clone();
            }
            else
            {
                // A uri already declared higher up wins, so el takes over that declaration and its
                // prefix.
                Namespace known = aggregated.GetNamespaceByUri(el.Namespace.Uri);
                if (known != null)
                {
                    el.Namespace = known.Clone();
                }
                else if (el is ContainerElement)
                {
                    ContainerElement container = el as ContainerElement;
                    // A container with an unknown uri declares it itself, adding it only when
                    // absent, and then points at a clone of its own declaration.
                    if (container.NamespaceManager.GetNamespaceByUri(el.Namespace.Uri) == null)
                    {
                        container.NamespaceManager.Add(el.Namespace.Uri, el.Namespace.Prefix);
                    }
                    el.Namespace = container.NamespaceManager.GetNamespaceByUri(el.Namespace.Uri).Clone();
                }
                else if (el.Parent != null)
                {
                    // Only an element without a uri takes the one its prefix is bound to higher up.
                    Namespace byPrefix = aggregated.GetNamespaceByPrefix(el.Namespace.Prefix);
                    if (byPrefix != null && string.IsNullOrEmpty(el.Namespace.Uri))
                    {
                        el.Namespace = byPrefix.Clone();
                    }
                    else
                    {
                        // Assumes Parent is a ContainerElement; any other parent type makes this
                        // cast null and the call throws. A prefix bound higher up to another uri
                        // gives way to a free one.
                        el.Namespace = (el.Parent as ContainerElement).NamespaceManager.Add(el.Namespace.Uri, aggregated.SuggestPrefix(el.Namespace.Uri, el.Namespace.Prefix)).Clone();
                    }
                }
            }

            if (el is ContainerElement)
            {
                ContainerElement container = el as ContainerElement;

                // Drop namespaces already declared higher up in the structure
                List<Namespace> redundant = new List<Namespace>();
                // Redundant declarations are collected first and removed afterwards, so the
                // namespace collection is not changed while it is being enumerated. A uri added
                // just above was not in aggregated, so it survives this pass.
                foreach (Namespace ns in container.NamespaceManager.Namespaces)
                {
                    if (aggregated.GetNamespaceByUri(ns.Uri) != null)
                    {
                        redundant.Add(ns);
                    }
                }
                foreach (Namespace ns in redundant)
                {
                    container.NamespaceManager.RemoveNamespaceByUri(ns.Uri);
                }

                foreach (StructureElement child in container.Children)
                {
                    // The call is made on the child container rather than on this element, so
                    // AggregateNamespaces runs from that level. The now-resolved el.Namespace is
                    // what the grandchildren inherit.
                    container.ImplementChildNamespaces(child, el.Namespace);
                }
            }
        }

        /// <summary>
        /// Accepts only Query and PlaceHolder children and throws for any other type; a null
        /// element is ignored.
        /// </summary>
        public virtual void Add(StructureElement el)
        {
            if (el == null)
            {
                return;
            }

            el.UpdateForm += new UpdateFormHandler(OnUpdateForm);
            if (el is Query || el is PlaceHolder)
            {
                // Parent must be set before ImplementChildNamespaces, whose last branch reads
                // el.Parent. The child is stored only after its namespace is resolved.
                el.Parent = this;
                ImplementChildNamespaces(el, this.Namespace);
                Children.Add(el);
                return;
            }
            throw new Exception("Marshal.Model.ContainerElement.Add, unsupported element type + \"" + el.GetType() + "\"");
        }

        /// <summary>
        /// Same steps as Add, but the child is placed at index in Children.
        /// </summary>
        public virtual void Insert(int index, StructureElement el)
        {
            if (el == null)
            {
                return;
            }

            el.UpdateForm += new UpdateFormHandler(OnUpdateForm);
            if (el is Query || el is PlaceHolder)
            {
                el.Parent = this;
                ImplementChildNamespaces(el, this.Namespace);
                Children.Insert(index, el);
                return;
            }
            throw new Exception("Marshal.Model.ContainerElement.Insert, unsupported element type + \"" + el.GetType() + "\"");
        }

        public virtual void Remove(StructureElement el)
        {
            if (el == null)
            {
                return;
            }

            // Reverses Add by unhooking the change event and clearing Parent before the child
            // leaves Children.
            el.UpdateForm -= new UpdateFormHandler(OnUpdateForm);
            if (el is Query || el is PlaceHolder)
            {
                el.Parent = null;
                Children.Remove(el);
                return;
            }
            throw new Exception("Marshal.Model.ContainerElement.Remove, unsupported element type + \"" + el.GetType() + "\"");
        }

        /// <summary>
        /// Walks from e up the Parent chain and returns the first non-empty connection string of an
        /// OdbcDbHarvester found on a QueryElement. It returns an empty string when the chain ends
        /// without one. The walk also ends at a parent that is not a ContainerElement, because the
        /// cast then gives null.
        /// </summary>
        public string SuggestConnectionString(ContainerElement e)
        {
            if (e == null)
            {
                return "";
            }

            QueryElement queryElement = e as QueryElement;
            if (queryElement != null)
            {
                OdbcDbHarvester harvester = queryElement.Harvester as OdbcDbHarvester;
                if (harvester != null && !string.IsNullOrEmpty(harvester.ConnectionString))
                {
                    return harvester.ConnectionString;
                }
            }
            return SuggestConnectionString(e.Parent as ContainerElement);
        }

        /// <summary>
        /// Builds a tree node tagged with this element so a selected node leads back to the model.
        /// Its subnodes are filled from the children, in order, before the node joins
        /// parentCollection.
        /// </summary>
        public override void LoadTree(TreeNodeCollection parentCollection)
        {
            TreeNode tn = new TreeNode(XmlElement);
            tn.ImageKey = NodeImage();
            tn.SelectedImageKey = NodeImage();
            tn.ToolTipText = NodeStatusToolTip();
            tn.Tag = this;
            foreach (StructureElement child in Children)
            {
                child.LoadTree(tn.Nodes);
            }
            parentCollection.Add(tn);
        }

        /// <summary>
        /// Drops relation nodes of the direct queries whose ParentColumnName equals lf's
        /// ColumnName, ignoring case. Placeholders get the same job through their own
        /// RemoveRelations.
        /// </summary>
        public override void RemoveRelations(Leaf lf)
        {
            foreach (Query query in Queries)
            {
                // Counting down keeps RemoveAt from shifting entries that are still to be checked.
                for (int i = query.Relation.Nodes.Count - 1; i >= 0; i--)
                {
                    if (string.Compare(query.Relation.Nodes[i].ParentColumnName, lf.ColumnName, true) == 0)
                    {
                        query.Relation.Nodes.RemoveAt(i);
                    }
                }
            }
            foreach (PlaceHolder placeHolder in PlaceHolders)
            {
                placeHolder.RemoveRelations(lf);
            }
        }

        /// <summary>
        /// In the direct queries' import statements, every bound element whose Source is Parent and
        /// whose Element equals oldVal gets newVal. This comparison is case-sensitive. Placeholders
        /// apply the rename through their own override.
        /// </summary>
        public override void UpdateImportStatements(string oldVal, string newVal)
        {
            foreach (Query query in Queries)
            {
                foreach (ImportStatement stmt in query.ImportRules.Statements)
                {
                    foreach (ImportBoundElement be in stmt.BoundElements)
                    {
                        if (be.Source == eSource.Parent && string.Compare(be.Element, oldVal) == 0)
                        {
                            be.Element = newVal;
                        }
                    }
                }
            }
            foreach (PlaceHolder placeHolder in PlaceHolders)
            {
                placeHolder.UpdateImportStatements(oldVal, newVal);
            }
        }

        /// <summary>
        /// Tells whether this element, or any placeholder or query below it, holds a harvester that
        /// is equivalent to compare but is not that same instance, so compare itself never counts.
        /// Placeholders are checked before queries, and the walk stops at the first hit.
        /// </summary>
        public bool HasEquivalentSubHarvesters(Harvester compare)
        {
            QueryElement queryElement = this as QueryElement;
            if (queryElement != null && queryElement.Harvester != compare && queryElement.Harvester.IsEquivalent(compare))
            {
                return true;
            }
            foreach (PlaceHolder placeHolder in PlaceHolders)
            {
                if (placeHolder.HasEquivalentSubHarvesters(compare))
                {
                    return true;
                }
            }
            foreach (Query query in Queries)
            {
                if (query.HasEquivalentSubHarvesters(compare))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static form of the instance method, with the same order and result, starting from ce.
        /// </summary>
        public static bool HasEquivalentSubHarvesters(ContainerElement ce, Harvester compare)
        {
            QueryElement queryElement = ce as QueryElement;
            if (queryElement != null && queryElement.Harvester != compare && queryElement.Harvester.IsEquivalent(compare))
            {
                return true;
            }
            foreach (PlaceHolder placeHolder in ce.PlaceHolders)
            {
                if (HasEquivalentSubHarvesters(placeHolder, compare))
                {
                    return true;
                }
            }
            foreach (Query query in ce.Queries)
            {
                if (HasEquivalentSubHarvesters(query, compare))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Throughout this element and everything below it, replaces each harvester equivalent to
        /// oldHarvester with one built by Harvester.Instantiate from newHarvester. An element
        /// already holding the newHarvester instance is left as it is.
        /// </summary>
        public void UpdateEquivalentSubHarvesters(Harvester oldHarvester, Harvester newHarvester)
        {
            QueryElement queryElement = this as QueryElement;
            if (queryElement != null && queryElement.Harvester != newHarvester && queryElement.Harvester.IsEquivalent(oldHarvester))
            {
                // The old harvester is kept in previous because the assignment overwrites the
                // property, and CopyProperties on the new instance is then given that old one.
                Harvester previous = queryElement.Harvester;
                queryElement.Harvester = Harvester.Instantiate(queryElement, newHarvester);
                queryElement.Harvester.CopyProperties(previous);
            }
            foreach (PlaceHolder placeHolder in PlaceHolders)
            {
                placeHolder.UpdateEquivalentSubHarvesters(oldHarvester, newHarvester);
            }
            foreach (Query query in Queries)
            {
                query.UpdateEquivalentSubHarvesters(oldHarvester, newHarvester);
            }
        }

        /// <summary>
        /// Static form of the instance update, with the same order and effect, starting from ce.
        /// </summary>
        public static void UpdateEquivalentSubHarvesters(ContainerElement ce, Harvester oldHarvester, Harvester newHarvester)
        {
            QueryElement queryElement = ce as QueryElement;
            if (queryElement != null && queryElement.Harvester != newHarvester && queryElement.Harvester.IsEquivalent(oldHarvester))
            {
                Harvester previous = queryElement.Harvester;
                queryElement.Harvester = Harvester.Instantiate(queryElement, newHarvester);
                queryElement.Harvester.CopyProperties(previous);
            }
            foreach (PlaceHolder placeHolder in ce.PlaceHolders)
            {
                UpdateEquivalentSubHarvesters(placeHolder, oldHarvester, newHarvester);
            }
            foreach (Query query in ce.Queries)
            {
                UpdateEquivalentSubHarvesters(query, oldHarvester, newHarvester);
            }
        }
    }
}
