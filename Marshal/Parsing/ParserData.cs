/*
 * Wraps one row's data dictionary, its parent row's dictionary, the current leaf, a format string
 * and a list of source column names, so custom logic can read and write values by column name or
 * by index. Index-based reads go through the filtered SourceColumns list to a name, and then to
 * the row dictionary. GetData and GetParentData return flattened copies in which DBNull becomes
 * null, while the setters write straight into the shared dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Marshal.Model;

namespace Marshal.Parsing
{
    /// <summary>
    /// Gives custom logic access to the row and parent dictionaries. The dictionaries are held by
    /// reference, so SetValue calls change the caller's data.
    /// </summary>
    public class ParserData : IParserData
    {
        public Dictionary<string, QryData> Data { get; }

        public Dictionary<string, QryData> ParentData { get; }

        public Dictionary<string, object> GetData()
        {
            Dictionary<string, object> data = new Dictionary<string, object>();

            foreach (KeyValuePair<string, QryData> kvp in Data)
                data.Add(kvp.Key, kvp.Value?.Value == DBNull.Value ? null : kvp.Value?.Value);

            return data;
        }

        public Dictionary<string, object> GetParentData()
        {
            Dictionary<string, object> data = new Dictionary<string, object>();

            foreach (KeyValuePair<string, QryData> kvp in ParentData)
                data.Add(kvp.Key, kvp.Value?.Value == DBNull.Value ? null : kvp.Value?.Value);

            return data;
        }

        public Marshal.Model.Leaf Leaf { get; }

        public string Format { get; }

        public string[] SourceColumns { get; }

        /// <summary>
        /// Returns the same array instance as SourceColumns, not a copy.
        /// </summary>
        public string[] SourceColumnNames { get { return SourceColumns; } }

        /// <summary>
        /// Indexes count only the non-empty names kept by the constructor. An index past the end
        /// throws IndexOutOfRangeException.
        /// </summary>
        public string SourceColumnName(int index)
        {
            return SourceColumns[index];
        }

        public ParserData(
            Marshal.Model.Leaf leaf, 
            Dictionary<string, QryData> data, 
            Dictionary<string, QryData> parentData, 
            string format, 
            params string[] sourceColumns)
        {
            Leaf = leaf;

            Data = data;

            ParentData = parentData;

            Format = format;

            // Empty names are dropped, so indexes refer to the shortened list. With columns ("a",
            // "", "c"), index 1 is "c".
            SourceColumns = new List<String>(
                from s
                in sourceColumns
                where !string.IsNullOrEmpty(s)
                select s).ToArray();
        }

        public object GetValue(string dataKey)
        {
            // Keys are stored lowercased. A null key throws here, unlike GetParentValue.
            if (!Data.ContainsKey(dataKey.ToLower()))
                return null;
            else
                return Data[dataKey.ToLower()].Value;
        }

        public object GetValue(int sourceColumnIndex)
        {
            // With columns ("a", "", "c"), index 2 throws because the shortened list holds only
            // two names.
            return GetValue(SourceColumns[sourceColumnIndex]);
        }

        public object GetSourceColumnValue(int sourceColumnIndex)
        {
            return GetValue(sourceColumnIndex);
        }

        public object GetValue()
        {
            // The leaf's DataID is passed through GetValue(string), which lowercases it before the
            // lookup.
            return GetValue(Leaf.DataID());
        }

        public object GetParentValue(string parentDataKey)
        {
            // A null key is treated as an empty string instead of throwing.
            if (!ParentData.ContainsKey((parentDataKey ?? "").ToLower()))
                return null;
            else
                return ParentData[(parentDataKey ?? "").ToLower()].Value;
        }

        public void SetValue(object data)
        {
            // The indexer replaces any existing entry under the leaf's key, and adds the key when
            // it is absent.
            Data[Leaf.DataID()] = new QryData(data);
        }

        public void SetValue(string dataKey, object data)
        {
            // Lowercasing the key matches GetValue's lookup, so a value set under "Name" reads
            // back through GetValue("NAME").
            Data[dataKey.ToLower()] = new QryData(data);
        }

        public void SetParentValue(string parentDataKey, object data)
        {
            // Writes into the parent dictionary shared with the caller. A null key throws here,
            // unlike GetParentValue.
            ParentData[parentDataKey.ToLower()] = new QryData(data);
        }

        public object[] GetValues()
        {
            List<object> values = new List<object>();

            // Values keep SourceColumns order, and a column absent from the row yields null at its
            // position.
            foreach (string sourceColumn in SourceColumns)
                values.Add(GetValue(sourceColumn));

            return values.ToArray();
        }

        public object[] GetSourceColumnValues()
        {
            return GetValues();
        }

        public override string ToString()
        {
            // The placeholders {0}, {1}… in Format match the shortened SourceColumns list.
            return string.Format(Format, GetValues());
        }
    }
}
