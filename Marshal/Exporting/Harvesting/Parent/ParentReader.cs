/*
 * Exposes the parent data passed in as one row. Its columns are the element's automatic leaves,
 * numbered from 0 in the order AutoLeaves returns them.
 */
using System.Collections.Generic;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.Parent
{
    /// <summary>
    /// Reader returning a single row with the values of the parent data
    /// </summary>
    public class ParentReader : HarvesterReader
    {
        private QueryElement _element;
        private string _filter;
        private bool _done = false;
        private Dictionary<string, QryData> _parentData = new Dictionary<string, QryData>();

        private Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();

        public ParentReader(QueryElement element, Dictionary<string, QryData> parentData, string filter)
        {
            _element = element;
            _parentData = parentData;
            _filter = filter;
            foreach (Leaf leaf in _element.AutoLeaves())
                _columnIdentifier.Add(_columnIdentifier.Count, leaf);
        }

        public override int FieldCount
        {
            get { return _columnIdentifier.Count; }
        }

        /// <summary>
        /// Returns true on the first call only, so each reader yields exactly one row; later calls
        /// return false.
        /// </summary>
        public override bool Read()
        {
            if (!_done)
            {
                _done = true;
                return true;
            }
            return false;
        }

        public override object GetValue(int i)
        {
            // Looks up the parent value by the leaf's DataID; a leaf with no matching key makes
            // the dictionary indexer throw KeyNotFoundException.
            return _parentData[_columnIdentifier[i].DataID()].Value;
        }

        public override int GetValues(object[] values)
        {
            for (int i = 0; i < values.Length; ++i)
            {
                // Fills every slot of values, with one GetValue call per index.
                values[i] = GetValue(i);
            }
            return values.Length;
        }

        public override void Dispose()
        {
        }
    }
}
