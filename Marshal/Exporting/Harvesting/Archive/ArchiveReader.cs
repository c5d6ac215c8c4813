/*
 * Streams the files of a zip archive out as rows for a query element. The constructor does all the
 * setup: it finds the archive bytes in the parent data, opens them read-only in memory, drops
 * folder entries, and numbers the element's auto leaves as field positions. Read advances a cursor
 * over the kept entries, and GetValue maps each field's column name to a property of the current
 * entry. Dispose closes the archive, after which entry data can no longer be opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.Archive
{
    /// <summary>
    /// Maps every auto leaf of the element to a field and reads the zip archive held in the parent
    /// row under the archive leaf: one row per file entry, folders left out.
    /// </summary>
    public class ArchiveReader : HarvesterReader
    {
        public virtual List<HarvesterColumn> Columns { get { return _columns; } }
        /// <summary>
        /// Kept as the harvester passed it in; field lookup goes through _columnIdentifier, not
        /// through this list.
        /// </summary>
        protected List<HarvesterColumn> _columns = new List<HarvesterColumn>();

        private QueryElement _element;
        private Dictionary<string, QryData> _parentData = new Dictionary<string, QryData>();
        private string _filter;
        /// <summary>
        /// Maps a field index to its leaf in AutoLeaves order, so index 0 is the first auto leaf.
        /// </summary>
        private Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();
        private string _archiveLeaf;
        private ZipArchive _archive;
        private List<ZipArchiveEntry> _entries;
        /// <summary>
        /// Starts before the first entry, so Read must be called before GetValue.
        /// </summary>
        private int _index = -1;

        public ArchiveReader(QueryElement element, Dictionary<string, QryData> parentData, string filter, List<HarvesterColumn> columns, string archiveLeaf)
        {
            _element = element;
            _parentData = parentData;
            _filter = filter;
            _columns = columns;
            _archiveLeaf = archiveLeaf;
            // Parent data keys are lowercase, so the archive leaf is lowercased for lookup.
            if (!parentData.ContainsKey(_archiveLeaf.ToLower()))
                throw new Exception(string.Format(null, "The parent query element of {0} does not contain a leaf with the column name {1}.", element.XmlElement, _archiveLeaf));
            // The parent value must be a byte array, since the cast throws on any other type; the
            // whole archive stays in memory for the reader's lifetime.
            _archive = new ZipArchive(new MemoryStream((byte[])parentData[_archiveLeaf.ToLower()].Value), ZipArchiveMode.Read);
            // A folder entry has an empty file name.
            _entries = _archive.Entries.Where(e => e.Name.Length > 0).ToList();
            foreach (Leaf leaf in _element.AutoLeaves())
            {
                // Using the current count as the key gives consecutive indexes 0, 1, 2 and so on.
                _columnIdentifier.Add(_columnIdentifier.Count, leaf);
            }
        }

        public override int FieldCount
        {
            get { return _columnIdentifier.Count; }
        }
        
        public override bool Read()
        {
            // With three file entries, the calls return true for indexes 0, 1 and 2, then false
            // once the index reaches 3; later calls keep returning false.
            return ++_index < _entries.Count;
        }

        public override object GetValue(int i)
        {
            // An unknown leaf name throws with the list of valid names.
            ZipArchiveEntry entry = _entries[_index];
            switch (_columnIdentifier[i].ColumnName)
            {
                case ArchiveHarvester.ColumnBlob:
                    // The entry is decompressed in full on every call, so asking for the blob
                    // twice reads it twice.
                    using (Stream stream = entry.Open())
                    using (MemoryStream data = new MemoryStream())
                    {
                        stream.CopyTo(data);
                        return data.ToArray();
                    }

                case ArchiveHarvester.ColumnExt:
                    // Returns the extension with its leading dot, for example ".txt" for
                    // "notes.txt", or an empty string when there is none.
                    return Path.GetExtension(entry.Name);

                case ArchiveHarvester.ColumnName:
                    return entry.Name;

                case ArchiveHarvester.ColumnPath:
                    // FullName keeps the folder path inside the archive, for example
                    // "docs/notes.txt" where Name is "notes.txt".
                    return entry.FullName;

                case ArchiveHarvester.ColumnSize:
                    // The uncompressed length in bytes, returned as a long.
                    return entry.Length;
                default:
                    throw new Exception(string.Format("ArchiveReader: Unknown column <{0}>. Valid columns are: {1}, {2}, {3}, {4} and {5}.", _columnIdentifier[i].ColumnName ?? "", ArchiveHarvester.ColumnBlob, ArchiveHarvester.ColumnExt, ArchiveHarvester.ColumnName, ArchiveHarvester.ColumnPath, ArchiveHarvester.ColumnSize));
            }
        }

        public override void Dispose() 
        {
            _archive.Dispose();
        }
    }
}
