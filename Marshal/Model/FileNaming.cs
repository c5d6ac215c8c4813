/*
 * Builds XML file names for structure nodes from the configurable format, and falls back to the
 * node's own name when naming is disabled. It relies on NamingBase for character cleanup, the
 * per-path counter and the shared settings. It writes those settings wrapped in a FileNaming
 * element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Model
{
    public class FileNaming : NamingBase
    {
        #region Constructor

        public FileNaming(Structure structure)
            : base(structure)
        {
        }

        public FileNaming(FileNaming fileNaming)
            : base(fileNaming)
        {
        }

        public FileNaming(Structure structure, System.Xml.XmlNode xmlNode)
            : base(structure)
        {
            LoadXml(xmlNode);
        }

        #endregion

        public string FileName(string path, Dictionary<string, QryData> data)
        {
            if (Enabled)
            {
                // The lookup uses the lowercased column name; an empty ColumnName or a missing
                // column gives an empty {0}.
                var columnValue = (!string.IsNullOrEmpty(ColumnName) && data.ContainsKey(ColumnName.ToLower())) ? HtmlDecode(data[ColumnName.ToLower()].ValueAsString(true)) : "";
                var maxNameLength = (MaxNameLength > 0) ? MaxNameLength : 32;
                // The counter for this path is incremented only when NameFormat contains the exact
                // text {1}; otherwise its current value is used (1 for an unseen path). An empty
                // result falls back to DefaultColumnValue, or to "Object" when that is empty.
                var name = CustomSafeName(String.Format(NameFormat, columnValue, GetCounter(path, System.Text.RegularExpressions.Regex.Match(NameFormat, @"\{1\}").Success), DateTime.Now, Guid.NewGuid().ToString()), !string.IsNullOrEmpty(DefaultColumnValue) ? DefaultColumnValue : "Object", NamingMode.File);
                // With MaxNameLength at 0 the limit is 32, so a 50-character name keeps its first
                // 32 characters before ".xml" is added.
                if (name.Length > maxNameLength)
                    name = SafeName(name.Substring(0, maxNameLength).Trim(), null, NamingMode.File, true);
                return String.Format("{0}.xml", name);
            }

            // If not enabled
            var defaultName = "Object.xml";
            if (!string.IsNullOrEmpty(path))
            {
                // Get the name of the node
                var names = path.Split(new[] { '\\' });
                // Only the backslash splits segments, e.g. "Root\Orders\Order" gives "Order.xml".
                defaultName = names[names.Length - 1] + ".xml";
            }
            return defaultName;
        }

        #region IExportBase Members

        public override void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "FileNaming", "http://www.sylebex.com/Marshal");

            base.WriteXml(writer);

            writer.WriteEndElement();
        }

        #endregion

        #region Tests

        public override string DisplayName()
        {
            try
            {
                // The preview puts ColumnName itself where the column value would go and uses 1 as
                // the counter; a malformed NameFormat throws and yields the empty string.
                if (Enabled)
                    return String.Format(NameFormat, ColumnName, 1, DateTime.Now, Guid.NewGuid().ToString());
                return "Default naming convention";
            }
            catch (Exception)
            {
            }

            return "";
        }
        #endregion

    }
}
