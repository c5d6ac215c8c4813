/*
 * Holds the column pairs that tie a query to its parent query and lists the candidate column names
 * on both sides; its text form is produced by the owning query's harvester.
 */
using System.Collections.Generic;

namespace Marshal.Model
{
    public class Relation
    {
        private Query _queryNode;
        private List<RelationNode> _nodes = new List<RelationNode>();

        public Relation(Query qNode)
        {
            _queryNode = qNode;
        }

        [System.ComponentModel.Browsable(false)]
        public Query Query { get { return this._queryNode; } }
        public List<RelationNode> Nodes { get { return this._nodes; } }

        public override string ToString()
        {
            return this.Query.Harvester.RelationAsString(this);
        }

        #region Methods
        /// <summary>
        /// Returns leaf column names in child order, skipping leaves without one.
        /// </summary>
        private List<string> Columns(QueryElement qe)
        {
            var r = new List<string>();
            foreach (var child in qe.Leaves)
                if (!string.IsNullOrEmpty(child.ColumnName))
                    r.Add(child.ColumnName);
            return r;
        }
        public List<string> Columns(bool sort)
        {
            var r = Columns(this.Query);
            if (sort)
                r.Sort();
            return r;
        }
        /// <summary>
        /// Takes the candidate parent columns from the leaves of the nearest parent query element.
        /// </summary>
        public List<string> ParentColumns(bool sort)
        {
            var r = Columns(this.Query.FindParentQueryElement());
            if (sort)
                r.Sort();
            return r;
        }
        #endregion
    }
}
