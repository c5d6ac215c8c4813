/*
 * Holds one import statement: a connection string, the statement text, and ordered lists of bound
 * input elements and named bound results. An instance is built from a connection string, copied
 * from another statement, or read from an XML node by LoadXml. WriteXml writes the same four child
 * elements that LoadXml looks for. Compare tests two statements field by field, and ToString gives
 * a one-line label.
 */
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Model
{
    /// <summary>
    /// An SQL import statement with its bound input values and named output results.
    /// </summary>
    public class ImportStatement
    {
        string _statement;
        string _connectionString;
        /// <summary>
        /// Both lists are created here and have no setters, so they are never null and callers
        /// change them only through the list itself.
        /// </summary>
        List<ImportBoundElement> _boundElements = new List<ImportBoundElement>();
        List<ImportBoundResult> _boundResults = new List<ImportBoundResult>();

        public ImportStatement(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Each bound element and result is copied into a new instance, so adding to or removing
        /// from the copy's lists leaves the source lists unchanged.
        /// </summary>
        public ImportStatement(ImportStatement copy)
        {
            ConnectionString = copy.ConnectionString;
            Statement = copy.Statement;
            foreach (ImportBoundElement be in copy.BoundElements)
            {
                BoundElements.Add(new ImportBoundElement(be));
            }
            foreach (ImportBoundResult br in copy.BoundResults)
            {
                BoundResults.Add(new ImportBoundResult(br));
            }
        }

        /// <summary>
        /// Starts from the empty lists; ConnectionString and Statement stay null when the node has
        /// no matching child.
        /// </summary>
        public ImportStatement(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Case-sensitive field-by-field equality; bound results compare only by name, and bound
        /// elements by source and element, position by position, so reordering makes them unequal.
        /// </summary>
        public bool Compare(ImportStatement compare)
        {
            // Null is never equal, and the counts are checked before the loops.
            if (compare == null)
            {
                return false;
            }

            // Compare connection string
            if (string.Compare(ConnectionString, compare.ConnectionString) != 0)
            {
                return false;
            }
            // Compare statement
            if (string.Compare(Statement, compare.Statement) != 0)
            {
                return false;
            }
            // Compare Bound Elements count
            if (BoundElements.Count != compare.BoundElements.Count)
            {
                return false;
            }
            // Compare Bound Results' count
            if (BoundResults.Count != compare.BoundResults.Count)
            {
                return false;
            }
            // Compare Bound Results
            for (int i = 0; i < BoundResults.Count; i++)
            {
                // Both counts were found equal above, so indexing compare's lists with i stays in
                // range.
                if (string.Compare(BoundResults[i].Name, compare.BoundResults[i].Name) != 0)
                {
                    return false;
                }
            }
            // Compare Bound Elements
            for (int i = 0; i < BoundElements.Count; i++)
            {
                if (BoundElements[i].Source != compare.BoundElements[i].Source)
                {
                    return false;
                }
                if (string.Compare(BoundElements[i].Element, compare.BoundElements[i].Element) != 0)
                {
                    return false;
                }
            }

            // Nothing different found, return true
            return true;
        }

        public string ConnectionString { get { return _connectionString; } set { _connectionString = value; } }
        public string Statement { get { return _statement; } set { _statement = value; } }
        public List<ImportBoundElement> BoundElements { get { return _boundElements; } }
        public List<ImportBoundResult> BoundResults { get { return _boundResults; } }

        private void LoadXml(XmlNode xmlNode)
        {
            // Child names match ignoring case, and unknown names are skipped. A repeated
            // ConnectionString or Statement node overwrites the earlier value, while repeated
            // BoundElements or BoundResults groups append to the lists.
            foreach (XmlNode curNode in xmlNode.ChildNodes)
            {
                if (string.Compare("ConnectionString", curNode.LocalName, true) == 0)
                {
                    ConnectionString = curNode.InnerText;
                }
                else if (string.Compare("Statement", curNode.LocalName, true) == 0)
                {
                    Statement = curNode.InnerText;
                }
                else if (string.Compare("BoundElements", curNode.LocalName, true) == 0)
                {
                    // Only ImportBoundElement children are taken, so whitespace, comments or other
                    // nodes in the group are ignored.
                    foreach (XmlNode elementNode in curNode.ChildNodes)
                    {
                        if (string.Compare("ImportBoundElement", elementNode.LocalName, true) == 0)
                        {
                            BoundElements.Add(new ImportBoundElement(elementNode));
                        }
                    }
                }
                else if (string.Compare("BoundResults", curNode.LocalName, true) == 0)
                {
                    foreach (XmlNode elementNode in curNode.ChildNodes)
                    {
                        if (string.Compare("ImportBoundResult", elementNode.LocalName, true) == 0)
                        {
                            BoundResults.Add(new ImportBoundResult(elementNode));
                        }
                    }
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            // Each WriteStartElement is closed in reverse order: BoundElements, then BoundResults,
            // then this outer element last.
            writer.WriteStartElement("Marshal", "ImportStatement", "http://www.sylebex.com/Marshal");

            writer.WriteElementString("Marshal", "ConnectionString", "http://www.sylebex.com/Marshal", ConnectionString);
            writer.WriteElementString("Marshal", "Statement", "http://www.sylebex.com/Marshal", Statement);
            writer.WriteStartElement("Marshal", "BoundElements", "http://www.sylebex.com/Marshal");
            foreach (ImportBoundElement be in BoundElements)
            {
                be.WriteXml(writer);
            }
            // An empty BoundElements list still produces an empty group element, which LoadXml
            // reads back as no bound elements.
            writer.WriteEndElement();
            writer.WriteStartElement("Marshal", "BoundResults", "http://www.sylebex.com/Marshal");
            foreach (ImportBoundResult br in BoundResults)
            {
                br.WriteXml(writer);
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Example: "SELECT\r\n\t*" becomes "SELECT   *" after the three character replacements,
        /// then the three-space pass gives "SELECT *".
        /// </summary>
        public override string ToString()
        {
            // Collapses line breaks, tabs and runs of spaces into single spaces for a one-line
            // label; very long runs of spaces may leave more than one.
            return string.IsNullOrEmpty(Statement) ? "NEW STATEMENT..." : (Statement ?? "NEW STATEMENT...").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Replace("    ", " ").Replace("   ", " ").Replace("  ", " ").Replace("  ", " ");
        }
    }
}
