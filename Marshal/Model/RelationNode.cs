/*
 * A plain pair naming a column of this query and the parent query's column it matches;
 * VerifyRelations checks ParentColumnName against the parent's leaves, and renames rewrite it.
 */
namespace Marshal.Model
{
    public class RelationNode
    {
        private string _columnName;
        private string _parentColumnName;

        // the is the child node - example ../../columnName
        public string ColumnName
        {
            get { return this._columnName; }
            set { this._columnName = value; }
        }
        public string ParentColumnName
        {
            get { return this._parentColumnName; }
            set { this._parentColumnName = value; }
        }

        public RelationNode(string columnName, string parentColumnName)
        {
            this._columnName = columnName;
            this._parentColumnName = parentColumnName;
        }
    }
}
