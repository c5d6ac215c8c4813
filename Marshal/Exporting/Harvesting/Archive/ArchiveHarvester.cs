/*
 * Configures a harvester that turns a zip archive, stored as a binary value in the parent row,
 * into rows of file data. The constructor registers the fixed output columns, and the ArchiveLeaf
 * property names the parent column that holds the archive. ExecuteReader hands that name and the
 * columns to an ArchiveReader, which does all the opening and reading. ArchiveLeaf is saved by
 * WriteXml and restored by LoadXml, so the two must agree on the element name.
 */
using System.Collections.Generic;
using System.Linq;
using Marshal.Model;
using System.ComponentModel;
using System.Xml;

namespace Marshal.Exporting.Harvesting.Archive
{
    /// <summary>
    /// Declares five fixed file columns; its reader yields one row per file in the zip archive
    /// held by the parent leaf ArchiveLeaf.
    /// </summary>
    public class ArchiveHarvester : HarvesterWithColumns
    {
        /// <summary>
        /// ArchiveReader.GetValue switches on these exact strings, so renaming one here changes
        /// which leaf column names the reader accepts.
        /// </summary>
        public const string ColumnName = "Name";
        public const string ColumnPath = "RelativePath";
        public const string ColumnBlob = "Blob";
        public const string ColumnSize = "Size";
        public const string ColumnExt = "Extension";

        /// <summary>
        /// Name of the parent column whose value holds the archive bytes; it is set through
        /// ArchiveLeaf or restored from XML.
        /// </summary>
        protected string _archiveLeaf;

        [DisplayName("Binary")]
        [Category("Parent")]
        [Description("The parent leaf containing the archive binary.")]
        public string ArchiveLeaf
        {
            get { return _archiveLeaf; }
            // Setting the value also raises the form update notification, so loading from XML
            // triggers it too.
            set { _archiveLeaf = value; QueryElement.OnUpdateForm("ArchiveHarvester.ArchiveLeaf.Set", QueryElement); }
        }

        public ArchiveHarvester(QueryElement queryElement)
            : base(queryElement)
        {
            Name = "Archive harvester";
            Description = "Harvest files from zip archives.";

            // Columns are registered as name, relative path, blob, size, extension; the blob is
            // written as an element and the other four as attributes.
            _columns.Add(new HarvesterColumn(ColumnName, ColumnName, "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            _columns.Add(new HarvesterColumn(ColumnPath, ColumnPath, "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            _columns.Add(new HarvesterColumn(ColumnBlob, ColumnBlob, "", LeafDataType.Blob, LeafXmlType.Element, true, "", true, false, false));
            _columns.Add(new HarvesterColumn(ColumnSize, ColumnSize, "", LeafDataType.Int, LeafXmlType.Attribute, true, "", true, false, false));
            _columns.Add(new HarvesterColumn(ColumnExt, ColumnExt, "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
        }

        public ArchiveHarvester(QueryElement queryElement, XmlNode xmlNode)
            : this(queryElement)
        {
            // Runs after the chained constructor has added the columns, so the loaded settings
            // only overlay ArchiveLeaf.
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Reports zero progress under the harvester name; a missing parent column or an unreadable
        /// archive fails here, inside the ArchiveReader constructor, not on a later Read.
        /// </summary>
        public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
        {
            if (progressCallback != null)
                progressCallback(0, Name);

            // The reader opens the archive held in the parent row under the archive leaf.
            return new ArchiveReader(element, parentData, filter, Columns, ArchiveLeaf);
        }

        protected override void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode xmlNodeSub in xmlNode.ChildNodes)
            {
                // The local-name match ignores case, and any other child element is skipped.
                if (string.Compare("ArchiveLeaf", xmlNodeSub.LocalName, true) == 0)
                    ArchiveLeaf = xmlNodeSub.InnerText;
            }
        }

        public override void WriteXml(System.Xml.XmlTextWriter writer)
        {
            // Writes a single ArchiveLeaf child inside an ArchiveHarvester element, the shape
            // LoadXml reads back.
            writer.WriteStartElement("Marshal", "ArchiveHarvester", "http://schemas.vendor.example/Marshal");
            writer.WriteElementString("Marshal", "ArchiveLeaf", "http://schemas.vendor.example/Marshal", ArchiveLeaf);
            writer.WriteEndElement();
        }

        public override string Status()
        {
            return base.Status();
        }

        public override bool NeedsRelation()
        {
            // No relation is required, because the archive comes straight from the parent row's
            // value.
            return false;
        }

        public override string ToString()
        {
            // Joins the name and the base text with ", ", skipping either one when it is empty.
            List<string> strings = new List<string>();
            if (!string.IsNullOrEmpty(Name))
                strings.Add("Name: " + Name);
            if (!string.IsNullOrEmpty(base.ToString()))
                strings.Add(base.ToString());
            return string.Join(", ", strings.ToArray());
        }
    }
}
