using System;
using System.Collections.Generic;
using System.Linq;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.Archive
{
    /// <summary>
    /// Maps every auto leaf of the element to a field, but Read always returns false, so the export
    /// receives no rows.
    /// </summary>
    public class ArchiveReader : HarvesterReader
    {
        public virtual List<HarvesterColumn> Columns { get { return _columns; } }
        protected List<HarvesterColumn> _columns = new List<HarvesterColumn>();

        private QueryElement _element;
        private Dictionary<string, QryData> _parentData = new Dictionary<string, QryData>();
        private string _filter;
        private Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();

        public ArchiveReader(QueryElement element, Dictionary<string, QryData> parentData, string filter, List<HarvesterColumn> columns, string archiveLeaf)
        {
            _element = element;
            _parentData = parentData;
            _filter = filter;
            _columns = columns;
            // Field i is the i-th auto leaf in AutoLeaves order.
            foreach (Leaf leaf in _element.AutoLeaves())
            {
                _columnIdentifier.Add(_columnIdentifier.Count, leaf);
            }
        }

        public override int FieldCount
        {
            get { return _columnIdentifier.Count; }
        }
        
        public override bool Read()
        {
            return false;
        }

        public override object GetValue(int i)
        {
            // Every known column yields null; an unknown leaf name throws with the list of valid
            // names.
            switch (_columnIdentifier[i].ColumnName)
            {
                case ArchiveHarvester.ColumnBlob:
                    return null;

                case ArchiveHarvester.ColumnExt:
                    return null;

                case ArchiveHarvester.ColumnName:
                    return null;

                case ArchiveHarvester.ColumnPath:
                    return null;

                case ArchiveHarvester.ColumnSize:
                    return null;
                default:
                    throw new Exception(string.Format("ArchiveReader: Unknown column <{0}>. Valid columns are: {1}, {2}, {3}, {4} and {5}.", _columnIdentifier[i].ColumnName ?? "", ArchiveHarvester.ColumnBlob, ArchiveHarvester.ColumnExt, ArchiveHarvester.ColumnName, ArchiveHarvester.ColumnPath, ArchiveHarvester.ColumnSize));
            }
        }

        public override void Dispose() 
        {
        }
    }
}
