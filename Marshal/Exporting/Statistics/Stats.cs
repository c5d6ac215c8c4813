using Marshal.Model;
using System.Collections.Generic;
using System.Text;

namespace Marshal.Exporting.Statistics
{
    /// <summary>
    /// Execution statistics of one export: per query element the number of queries and rows and
    /// the time they took.
    /// </summary>
    public class Stats
    {
        /// <summary>
        /// Counts and times of one query element.
        /// </summary>
        public class Counter
        {
            public int QueryCount { get; set; }
            public double QueryMs { get; set; }
            public int RowCount { get; set; }
            public double RowMs { get; set; }
        }

        private Dictionary<QueryElement, Counter> _counters = new Dictionary<QueryElement, Counter>();

        /// <summary>
        /// One counter per query element that has run, in the order they first ran.
        /// </summary>
        public Dictionary<QueryElement, Counter> Counters
        {
            get { return _counters; }
        }

        /// <summary>
        /// The number of top-level rows of the export, once they have all been read.
        /// </summary>
        public int? TotalCount { get; set; }

        private Counter CounterOf(QueryElement el)
        {
            Counter counter;
            if (!_counters.TryGetValue(el, out counter))
            {
                counter = new Counter();
                _counters.Add(el, counter);
            }
            return counter;
        }

        public void AddQuery(QueryElement el, double ms)
        {
            Counter counter = CounterOf(el);
            counter.QueryCount++;
            counter.QueryMs += ms;
        }

        public void AddRow(QueryElement el, double ms)
        {
            Counter counter = CounterOf(el);
            counter.RowCount++;
            counter.RowMs += ms;
        }

        /// <summary>
        /// One line per query element, e.g. "Orders/Order: 1 queries in 12 ms, 250 rows in 40 ms".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<QueryElement, Counter> kvp in _counters)
            {
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: {1} queries in {2:0} ms, {3} rows in {4:0} ms",
                    kvp.Key.ModelPath("/"), kvp.Value.QueryCount, kvp.Value.QueryMs, kvp.Value.RowCount, kvp.Value.RowMs));
            }
            if (TotalCount.HasValue)
            {
                sb.AppendLine(string.Format("Total: {0} rows", TotalCount.Value));
            }
            return sb.ToString();
        }
    }
}
