/*
 * Turns the matches of a regular expression into rows, with one field per auto leaf of the query
 * element. Each leaf's numeric column name selects a capture group. The constructor reads every
 * match from the given one onward and stores the values as strings, so Read and GetValue only walk
 * the stored table.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.RegEx
{
    public class RegExReader : HarvesterReader
    {
        private QueryElement _element;
        private int? _index = null;
        private Match _match;
        private Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();
        private List<List<string>> _result = new List<List<string>>();

        public RegExReader(QueryElement element, Match match)
        {
            _element = element;
            _match = match;
            foreach (Leaf leaf in _element.AutoLeaves())
            {
                _columnIdentifier.Add(_columnIdentifier.Count, leaf);
            }
            // Runs until a match fails; when nothing matches, no row is built and the column names
            // are never checked.
            while (match.Success)
            {
                List<string> row = new List<string>();
                for (int c = 0; c < _columnIdentifier.Count; c++)
                {
                    int i = 0;
                    // For example, a leaf named "2" takes group 2, and a leaf named "0" takes the
                    // whole match.
                    if (int.TryParse(_columnIdentifier[c].ColumnName, out i))
                    {
                        // A group that did not take part in the match is stored as null, which
                        // GetValue reports as DBNull.
                        row.Add(match.Groups[i].Success ? match.Groups[i].Value : null);
                    }
                    else
                        throw new Exception("The column names of the leaves of a query element executing a RegEx harvester must be numeric. The column name represents the group of the regular expression pattern.");
                }
                _result.Add(row);
                match = match.NextMatch();
            }
        }

        private int RowCount
        {
            get { return _result.Count; }
        }

        public override int FieldCount
        {
            get { return _columnIdentifier.Count; }
        }

        public override bool Read()
        {
            // The first call moves to row 0, and each later call moves one row on.
            if (_index == null)
                _index = 0;
            else
                _index++;
            return (_index < RowCount);
        }

        public override object GetValue(int i)
        {
            return (object)_result[(int)_index][i] ?? DBNull.Value;
        }

        public override int GetValues(object[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = GetValue(i);
            }
            return values.Length;
        }

        public override void Dispose() { }
    }
}
