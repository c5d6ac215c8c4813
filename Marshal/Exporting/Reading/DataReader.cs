using Marshal.Exporting.Harvesting;
using Marshal.Exporting.Statistics;
using Marshal.Model;
using System;

namespace Marshal.Exporting.Reading
{
    /// <summary>
    /// Reads the rows of a harvester reader for a connector. A missing harvester reader, as left by
    /// an error handled with Continue, reads no rows.
    /// </summary>
    public class DataReader : IDisposable
    {
        protected QueryElement _element;
        protected HarvesterReader _harvesterReader;
        protected Stats _stats;
        protected int? _fieldCount;
        protected int _rowCount = 0;

        public HarvesterReader HarvesterReader
        {
            get { return _harvesterReader; }
        }

        /// <summary>
        /// The harvester reader's extra data of the current row, e.g. the xml node of the row.
        /// </summary>
        public object Data
        {
            get { return _harvesterReader != null ? _harvesterReader.Data : null; }
        }

        protected DataReader(QueryElement element, HarvesterReader harvesterReader, Stats stats, int? fieldCount)
        {
            _element = element;
            _harvesterReader = harvesterReader;
            _stats = stats;
            _fieldCount = fieldCount;
        }

        /// <summary>
        /// fieldCount is the number of values GetValues returns; null takes the harvester reader's
        /// FieldCount.
        /// </summary>
        public static DataReader Instantiate(QueryElement element, HarvesterReader harvesterReader, Stats stats, int? fieldCount)
        {
            return new DataReader(element, harvesterReader, stats, fieldCount);
        }

        /// <summary>
        /// Moves to the next row. When the rows of the top element run out, their number becomes
        /// the statistics' TotalCount.
        /// </summary>
        public virtual bool Read()
        {
            if (_harvesterReader != null && _harvesterReader.Read())
            {
                _rowCount++;
                return true;
            }
            if (_stats != null && _element is Structure)
            {
                _stats.TotalCount = _rowCount;
            }
            return false;
        }

        public virtual object[] GetValues()
        {
            object[] values = new object[_fieldCount ?? _harvesterReader.FieldCount];
            _harvesterReader.GetValues(values);
            return values;
        }

        public virtual void Dispose()
        {
            if (_harvesterReader != null)
            {
                _harvesterReader.Dispose();
                _harvesterReader = null;
            }
        }
    }
}
