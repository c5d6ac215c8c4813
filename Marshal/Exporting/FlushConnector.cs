/*
 * Reads an element's whole result set up front into a temporary file in the export directory, then
 * serves rows from that file, so the harvester's reader is closed before any row is processed.
 * ExecuteReader runs the harvester, copies every row into a TmpTable and disposes the harvester
 * reader. Read and GetValues then walk the file a line at a time, mapping columns to the element's
 * auto leaves by position. Dispose closes the file and deletes it.
 */
using Marshal.Exporting.Harvesting;
using Marshal.Exporting.Statistics;
using Marshal.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Marshal.Exporting
{
    /// <summary>
    /// Read all data first, then read it from disk
    /// </summary>
    public class FlushConnector : Connector
    {
        protected string _exportDir;
        protected TmpTable _tmpTable;

        public FlushConnector(ReportProgress progressCallback, QueryElement el, Dictionary<string, QryData> parentData, string filter, Stats stats, string exportDir, params object[] filterParams) 
            : base(progressCallback, el, parentData, filter, stats, filterParams)
        {
            _exportDir = exportDir;
        }

        public override void ExecuteReader()
        {
            try
            {
                var sw = new Stopwatch();
                sw.Start();
                _harvesterReader = null;
                _harvesterReader = _el.Harvester.ExecuteReader(_progressCallback, _el, _parentData, _filter, _filterParams);
                sw.Stop();
                if (_stats != null)
                {
                    _stats.AddQuery(_el, sw.Elapsed.TotalMilliseconds);
                }

                // The file name joins the element's safe directory name with a new GUID, so each
                // connector writes its own file.
                _tmpTable = new TmpTable(Path.Combine(_exportDir, string.Format("{0}_{1}.csv", NamingBase.SafeName(_el.XmlElement, null, NamingMode.Directory, true), Guid.NewGuid().ToString())), _harvesterReader, _stats);
                // All rows are on disk at this point, so the source reader can be released before
                // reading starts.
                _harvesterReader.Dispose();
                _harvesterReader = null;
            }
            catch (Exception ex)
            {
                // Under Continue the error is reported and _tmpTable stays null, so Read returns
                // false and the element yields no rows.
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
        }

        public override bool Read()
        {
            if (_tmpTable == null)
            {
                return false;
            }

            return _tmpTable.Read();
        }

        /// <summary>
        /// Unlike the base version, no extra reader data is added and no row time is recorded.
        /// </summary>
        public override Dictionary<string, QryData> GetValues()
        {
            var values = new Dictionary<string, QryData>();

            var arr = _tmpTable.GetValues();
            var autoLeaves = _el.AutoLeaves();
            for (int i = 0; i < arr.Length; i++)
            {
                // Column i maps to the i-th auto leaf; a duplicate DataID keeps the first column's
                // value.
                if (!values.ContainsKey(autoLeaves[i].DataID()))
                {
                    values.Add(autoLeaves[i].DataID(), new QryData(arr[i]));
                }

            }
            return values;
        }

        public override void Dispose()
        {
            if (_harvesterReader != null)
            {
                _harvesterReader.Dispose();
                _harvesterReader = null;
            }

            if (_tmpTable != null)
            {
                _tmpTable.Dispose();
                _tmpTable = null;
            }
        }

        /// <summary>
        /// Stores rows in a text file, one line per row: each field is serialized with
        /// BinaryFormatter and Base64 encoded, fields are joined by commas and null is written as a
        /// tab. Base64 output contains neither a comma nor a tab, so a line splits back into its
        /// fields unambiguously.
        /// </summary>
        public class TmpTable : IDisposable
        {
            public const long CacheSize = 10 * 1024 * 1024; //10Mb are buffered in memory until they are dumped to the cache file
            public const string NullValue = "\t";
            string _fileName;
            public string FileName
            {
                get { return _fileName; }
            }
            StreamReader _file;
            /// <summary>
            /// While writing it buffers pending lines; while reading it holds only the current
            /// line.
            /// </summary>
            List<string> _rowCache = new List<string>();
            Stats _stats;

            public TmpTable(string fileName, HarvesterReader reader, Stats stats)
            {
                _fileName = fileName;
                _stats = stats;

                if (reader != null)
                {
                    // Counts encoded characters, not bytes, across the rows buffered since the
                    // last flush.
                    long size = 0;
                    while (reader.Read())
                    {
                        List<string> lst = new List<string>();
                        object[] arrTmp = new object[reader.FieldCount];
                        reader.GetValues(arrTmp);
                        foreach (object o in arrTmp)
                        {
                            lst.Add(o == null ? NullValue : Convert.ToBase64String(ObjectToByteArray(o)));
                            size += lst[lst.Count - 1].Length;
                        }
                        _rowCache.Add(string.Join(",", lst.ToArray()));
                        // Once more than CacheSize characters are buffered the lines are appended
                        // to the file and the count restarts; whatever remains is written after
                        // the loop.
                        if (size > CacheSize)
                        {
                            File.AppendAllLines(_fileName, _rowCache.ToArray(), Encoding.UTF8);
                            _rowCache.Clear();
                            size = 0;
                        }
                    }
                    if (_rowCache.Count > 0)
                    {
                        File.AppendAllLines(_fileName, _rowCache.ToArray(), Encoding.UTF8);
                        _rowCache.Clear();
                    }
                }

                // If the reader produced no rows, no file is written, _file stays null and Read
                // returns false at once.
                if (File.Exists(_fileName))
                {
                    _file = new StreamReader(fileName, Encoding.UTF8);
                }
            }

            public virtual void Dispose()
            {
                if (_file != null)
                {
                    _file.Close();
                    _file.Dispose();
                    _file = null;
                }

                // Removes the temporary file once reading is over.
                if (!string.IsNullOrEmpty(_fileName) && File.Exists(_fileName))
                {
                    File.Delete(_fileName);
                    _fileName = null;
                }
            }

            public bool Read()
            {
                // Clearing first leaves the cache empty at end of file, which makes this return
                // false.
                _rowCache.Clear();
                if (_file != null)
                {
                    var line = _file.ReadLine();
                    if (line != null)
                    {
                        _rowCache.Add(line);
                    }
                }
                return _rowCache.Count > 0;
            }

            public object[] GetValues()
            {
                // Needs a preceding Read that returned true; otherwise the cache is empty and
                // indexing it throws.
                var arr = _rowCache[0].Split(',');
                var ret = new object[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                {
                    if (string.CompareOrdinal(arr[i], NullValue) == 0)
                    {
                        ret[i] = null;
                    }
                    else
                    {
                        ret[i] = ByteArrayToObject(Convert.FromBase64String(arr[i]));
                    }
                }
                return ret;
            }

            private static byte[] ObjectToByteArray(object obj)
            {
                using (var ms = new MemoryStream())
                {
                    var bf = new BinaryFormatter();
                    bf.Serialize(ms, obj);
                    return ms.ToArray();
                }
            }

            private static object ByteArrayToObject(byte[] arrBytes)
            {
                using (var ms = new MemoryStream(arrBytes))
                {
                    var bf = new BinaryFormatter();
                    return bf.Deserialize(ms);
                }
            }
        }
    }
}
