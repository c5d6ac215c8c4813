/*
 * Produces rows from all matches of a pattern in a text, with one field per auto leaf whose
 * numeric column name picks the capture group. It keeps the match collection and reads groups on
 * demand rather than copying them. The first Read starts at the harvester's skip count.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.Text
{
    public class TextReSTReader : HarvesterReader
    {
        private TextRestHarvester _harvester;
        private QueryElement _element;
        private int? _index = null;
        private MatchCollection _matches;
        private Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();

        public TextReSTReader(TextRestHarvester harvester, QueryElement element, string text, string pattern)
        {
            _harvester = harvester;
            _element = element;
            foreach (Leaf leaf in _element.AutoLeaves())
            {
                _columnIdentifier.Add(_columnIdentifier.Count, leaf);
            }
            // Multiline lets ^ and $ match at each line, so a per-line pattern yields one row per
            // line; matching also ignores case.
            _matches = Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        public int RowCount
        {
            get { return _matches != null ? _matches.Count : 0; }
        }

        public override int FieldCount
        {
            get { return _columnIdentifier.Count; }
        }

        public override bool Read()
        {
            if (_index == null)
                _index = _harvester.SkipFirstNMatches;
            else
                _index++;

            return (_index < RowCount);
        }

        public override object GetValue(int i)
        {
            try
            {
                // A group that did not take part in the match gives an empty string here, not
                // DBNull.
                return (object)_matches[(int)_index].Groups[int.Parse(_columnIdentifier[i].ColumnName)].Value ?? DBNull.Value;
            }
            catch (Exception e)
            {
                // Any failure reading the value, including a non-numeric column name, is rethrown
                // with this message and the original as the inner exception.
                throw new Exception("The column names of the leaves of a query element executing a TextReSTHarverter must be numeric. Each match of your reglar expression represents a row and each expression group represents a column. The column name of the leaf represents the group of the regular expression pattern, from which the column/leaf gets its value.",e);
            }
        }

        public override int GetValues(object[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = GetValue(i);
            }
            // Reports at most FieldCount values.
            return Math.Min(values.Length,FieldCount);
        }
    }
}
