/*
 * Lists the container elements directly under a query element as rows. Each auto leaf whose column
 * name is one of the container harvester's five known names becomes a field. The constructor
 * collects rows and fields in child order; Read then takes rows from the front of the list, and
 * GetValue reads the chosen property from the current container. The reader is single-pass,
 * because each row is removed as it is read.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.Container
{
    public class ContainerReader : HarvesterReader
    {
        private ContainerElement _currentRow = null;
        public List<string> Columns { get { return _columns; } }
        /// <summary>
        /// These are the allowed column names; a leaf with any other name is left out of the fields
        /// rather than rejected.
        /// </summary>
        private List<string> _columns = new List<string>(new string[] { ContainerHarvester.ColumnNodeName, ContainerHarvester.ColumnModelPath, ContainerHarvester.ColumnDescription, ContainerHarvester.ColumnNamespaceUri, ContainerHarvester.ColumnNamespacePrefix});
        private Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();
        private List<ContainerElement> _rows = new List<ContainerElement>();

        public ContainerReader(QueryElement element, Dictionary<string, QryData> parentData, string filter)
        {
            foreach (StructureElement child in element.Children)
            {
                if (child is ContainerElement)
                {
                    _rows.Add(child as ContainerElement);
                }
                else if (child is Leaf && (child as Leaf).Creation == eCreation.Auto && _columns.Contains((child as Leaf).ColumnName))
                {
                    _columnIdentifier.Add(_columnIdentifier.Count, child as Leaf);
                }
            }
        }

        public override bool Read()
        {
            if (_rows.Count > 0)
            {
                _currentRow = _rows[0];
                // Because the row is removed, a second pass over the same reader yields nothing.
                _rows.RemoveAt(0);
                return true;
            }
            // Cleared so that a GetValue after the last Read fails instead of returning the final
            // row again.
            _currentRow = null;
            return false;
        }

        public override int FieldCount
        {
            get { return _columnIdentifier.Count; }
        }

        public override object GetValue(int i)
        {
            switch (_columnIdentifier[i].ColumnName)
            {
                case ContainerHarvester.ColumnNodeName:
                    // The node name is the container's XmlElement value.
                    return _currentRow.XmlElement;
                case ContainerHarvester.ColumnModelPath:
                    // The model path uses "/" as its separator.
                    return _currentRow.ModelPath("/");
                case ContainerHarvester.ColumnDescription:
                    return _currentRow.Description;
                case ContainerHarvester.ColumnNamespaceUri:
                    return _currentRow.Namespace.Uri;
                case ContainerHarvester.ColumnNamespacePrefix:
                    return _currentRow.Namespace.Prefix;
                default:
                    throw new Exception("Container reader: invalid column index.");
            }
        }

        public override int GetValues(object[] values)
        {
            // Fills one value per array slot, so the array should be no longer than FieldCount.
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = GetValue(i);
            }
            return values.Length;
        }

        public override void Dispose() { }
    }
}
