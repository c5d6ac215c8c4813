/*
 * Reads the rows of one query element. ExecuteReader runs the element's harvester with the parent
 * row's data, filter and parameters, wraps the result in a DataReader and records the query time.
 * Callers then alternate Read and GetValues, which turns each row into a dictionary keyed by the
 * element's leaf DataIDs. When stats are given, the time from Read to the following GetValues is
 * recorded as that row's time and reported through the progress callback, and Dispose releases the
 * data reader.
 */
using Marshal.Exporting.Harvesting;
using Marshal.Exporting.Reading;
using Marshal.Exporting.Statistics;
using Marshal.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Marshal.Exporting
{
    /// <summary>
    /// Standard Connector used to read the data from the datasource
    /// </summary>
    public class Connector : IDisposable
    {
        #region Members
        protected QueryElement _el;
        protected Dictionary<string, QryData> _parentData;
        protected HarvesterReader _harvesterReader;
        protected string _filter;
        /// <summary>
        /// Never null: the constructor replaces a null params array with an empty one.
        /// </summary>
        protected object[] _filterParams = new object[0];
        /// <summary>
        /// Filled lazily by DataIds; entry i is the key used for column i of every row.
        /// </summary>
        protected List<string> _dataIds = new List<string>();
        protected ReportProgress _progressCallback;
        protected Stats _stats;
        /// <summary>
        /// Started by Read and stopped by GetValues; null between rows and whenever no stats are
        /// kept.
        /// </summary>
        protected Stopwatch _rowSw = null;
        protected Marshal.Exporting.Reading.DataReader _dataReader;
        #endregion

        #region Properties
        public List<string> DataIds
        {
            get
            {
                // Filled on first use from the auto leaves, in their order; if there are none the
                // list stays empty and is rebuilt on every access.
                if (_dataIds.Count == 0)
                {
                    foreach (Leaf l in _el.AutoLeaves())
                    {
                        _dataIds.Add(l.DataID());
                    }
                }
                return _dataIds;
            }
        }
        #endregion

        #region Constructor
        public Connector(ReportProgress progressCallback, QueryElement el, Dictionary<string, QryData> parentData, string filter, Stats stats, params object[] filterParams)
        {
            _el = el;
            _parentData = parentData;
            _filter = filter;
            _filterParams = filterParams ?? new object[0];
            _progressCallback = progressCallback;
            _stats = stats;
        }
        #endregion

        public virtual void ExecuteReader()
        {
            var execSw = Stopwatch.StartNew();
            try
            {
                // Cleared first so that a failure under Continue leaves null rather than the
                // reader from an earlier execution.
                _harvesterReader = null;
                _harvesterReader = _el.Harvester.ExecuteReader(_progressCallback, _el, _parentData, _filter, _filterParams);
            }
            catch (Exception ex)
            {
                // Under Continue the error is only reported, to the progress callback or else the
                // event log, and execution goes on; any other setting rethrows it.
                if (_el.HarvestErrorHandling == EHarvestErrorHandling.Continue)
                {
                    if (_progressCallback != null)
                    {
                        _progressCallback(0, ex.Message);
                    }
                    else
                    {
                        Globals.EventLogger.Log(ex.Message, EventLogEntryType.Warning);
                    }
                }
                else
                {
                    throw ex;
                }
            }
            // Built even when the harvester call failed under Continue, in which case it receives
            // a null harvester reader.
            _dataReader = DataReader.Instantiate(_el, _harvesterReader, _stats, null);
            execSw.Stop();
            if (_stats != null)
            {
                _stats.AddQuery(_el, execSw.Elapsed.TotalMilliseconds);
            }
        }

        public virtual bool Read()
        {
            if (_stats != null)
            {
                // The row timer only runs when statistics are kept.
                _rowSw = Stopwatch.StartNew();
            }
            return _dataReader.Read();
        }

        public virtual Dictionary<string, QryData> GetValues()
        {
            var values = new Dictionary<string, QryData>();

            var arr = _dataReader.GetValues();
            // Columns are matched to keys by position, so the reader must return no more values
            // than there are auto leaves; when two leaves share a DataID the first column's value
            // is kept.
            for (int i = 0; i < arr.Length; i++)
            {
                if (!values.ContainsKey(DataIds[i]))
                {
                    values.Add(DataIds[i], new QryData(arr[i]));
                }
            }

            if (_dataReader.Data != null)
            {
                // Extra reader data is stored under the harvester reader's type name, readers derived
                // from the xml reader under its name, where XmlHarvester looks for it; Add throws
                // if a leaf DataID already has that key.
                values.Add((_dataReader.HarvesterReader is Harvesting.XmlWS.XmlReader ? typeof(Harvesting.XmlWS.XmlReader) : _dataReader.HarvesterReader.GetType()).ToString(), new QryData(_dataReader.Data));
            }

            // Only set when Read ran with stats, so a row is timed once even if GetValues is
            // called twice for it.
            if (_rowSw != null)
            {
                _rowSw.Stop();
                if (_stats != null)
                {
                    _stats.AddRow(_el, _rowSw.Elapsed.TotalMilliseconds);
                    _progressCallback?.Invoke(0, new Progress(null, _stats));
                }
                _rowSw = null;
            }

            return values;
        }

        public virtual Dictionary<string, QryData> GetValues(Dictionary<string, object> globalData)
        {
            var dic = GetValues();
            // Global values are applied last and overwrite any row value with the same key.
            foreach (var kvp in globalData)
            {
                dic[kvp.Key] = new QryData(kvp.Value);
            }

            return dic;
        }

        /// <summary>
        /// Only the data reader is released here; a second call does nothing because the field is
        /// set to null.
        /// </summary>
        public virtual void Dispose()
        {
            if (_dataReader != null)
            {
                _dataReader.Dispose();
                _dataReader = null;
            }
        }
    }
}
