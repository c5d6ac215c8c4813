/*
 * Serves a list of file paths as rows, one per file, in the order the harvester found them.
 * Columns follow the query element's auto leaves. Each value is read from the file system only
 * when GetValue asks for it, chosen by the leaf's column name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Marshal.Exporting.Harvesting.LanFile
{
    public class LanFileReader : HarvesterReader
    {
        Marshal.Model.QueryElement _element = null;
        /// <summary>
        /// Null until the first Read, which moves it to row 0.
        /// </summary>
        int? _index = null;
        string[] _files = new string[] { };

        /// <summary>
        /// Maps each field ordinal to its leaf, in AutoLeaves order at construction.
        /// </summary>
        Dictionary<int, Model.Leaf> _columnIdentifier = new Dictionary<int, Model.Leaf>();
        
        public LanFileReader(Marshal.Model.QueryElement element, string[] files)
        {
            _element = element;
            foreach (Marshal.Model.Leaf l in _element.AutoLeaves())
            {
                _columnIdentifier.Add(_columnIdentifier.Count, l);
            }
            _files = files;
        }

        private int RowCount
        {
            get { return _files.Length; }
        }

        public override int FieldCount 
        {
            get { return _element.AutoLeaves().Count; }
        }

        public override bool Read()
        {
            // With two files, Read returns true at index 0, true at 1, then false at 2.
            _index = _index.HasValue ? _index.Value + 1 : 0;
            return _index.Value < RowCount;
        }

        public override object GetValue(int i)
        {
            try
            {

                // Before the first Read _index has no value, so this throws, and the catch handles
                // it like any other failure.
                FileInfo data = new FileInfo(_files[_index.Value]);

                switch (_columnIdentifier[i].ColumnName ?? "" )
                {
                    case Exporting.Harvesting.LanFile.LanFileHarvester.ColumnContent:
                        // String and Text leaves get the content decoded as UTF-8; any other leaf
                        // type gets the raw bytes.
                        if (_columnIdentifier[i].DataType == Model.LeafDataType.String || _columnIdentifier[i].DataType == Model.LeafDataType.Text)
                        {
                            return File.ReadAllText(data.FullName, System.Text.Encoding.UTF8);
                        }
                        return File.ReadAllBytes(data.FullName);
                    case Exporting.Harvesting.LanFile.LanFileHarvester.ColumnSize:
                        return data.Length;
                    case Exporting.Harvesting.LanFile.LanFileHarvester.ColumnName:
                        return data.Name;
                    case Exporting.Harvesting.LanFile.LanFileHarvester.ColumnFullName:
                        return data.FullName;
                    case Exporting.Harvesting.LanFile.LanFileHarvester.ColumnCreationTime:
                        return data.CreationTime;
                    case Exporting.Harvesting.LanFile.LanFileHarvester.ColumnCreationTimeUtc:
                        return data.CreationTimeUtc;
                    case Exporting.Harvesting.LanFile.LanFileHarvester.ColumnExtension:
                        return data.Extension;
                    case Exporting.Harvesting.LanFile.LanFileHarvester.ColumnURI:
                        return new Uri(data.FullName).AbsoluteUri;
                    case LanFileHarvester.ColumnFileDirectoryName:
                        return data.Directory.Name;
                    case LanFileHarvester.ColumnFileDirectoryFullName:
                        return data.Directory.FullName ;
                }

                // A leaf whose column name matches none of the harvester's columns reads as
                // DBNull.
                return DBNull.Value;
            }
            catch (Exception ex)
            {
                // Under Continue handling, a failing value, such as a deleted or unreadable file,
                // becomes DBNull; otherwise the exception is rethrown.
                if (_element.HarvestErrorHandling == Marshal.Model.EHarvestErrorHandling.Continue)
                {
                    return DBNull.Value;
                }
                throw ex;
            }

        }

        public override int GetValues(object[] values)
        {
            // Only as many values as both the array and the row hold are copied.
            int count = Math.Min(values.Length, FieldCount);
            for (int x = 0; x < count; x++)
            {
                values[x] = GetValue(x);
            }
            return count;
        }

        /// <summary>
        /// There is nothing to release, because each content read opens and closes its file within
        /// the call.
        /// </summary>
        public override void Dispose()
        {
            return;
        }

    }
}
