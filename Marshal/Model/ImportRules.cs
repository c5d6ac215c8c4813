/*
 * Holds a connection string and an ordered list of import statements. Both are loaded from and
 * written to an ImportRules element whose Statements child holds one ImportStatement element per
 * statement.
 */
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Model
{
    public class ImportRules
    {
        string _connectionString;
        List<ImportStatement> _statements = new List<ImportStatement>();

        public ImportRules()
        {
        }

        public ImportRules(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public ImportRules(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }

        public ImportRules(ImportRules copy)
        {
            // Builds a new ImportStatement from each source statement, so adding to or removing
            // from either list leaves the other unchanged.
            this.ConnectionString = copy.ConnectionString;
            foreach (ImportStatement stmt in copy.Statements)
            {
                this.Statements.Add(new ImportStatement(stmt));
            }
        }

        private void LoadXml(XmlNode xmlNode)
        {
            // Unknown child elements are ignored, and inside Statements only ImportStatement
            // elements are read, in document order.
            foreach (XmlNode curNode in xmlNode.ChildNodes)
            {
                if (string.Compare("ConnectionString", curNode.LocalName, true) == 0)
                {
                    ConnectionString = curNode.InnerText;
                }
                else if (string.Compare("Statements", curNode.LocalName, true) == 0)
                {
                    foreach (XmlNode statementNode in curNode.ChildNodes)
                    {
                        if (string.Compare("ImportStatement", statementNode.LocalName, true) == 0)
                        {
                            this.Statements.Add(new ImportStatement(statementNode));
                        }
                    }
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "ImportRules", "http://www.sylebex.com/Marshal");

            writer.WriteElementString("Marshal", "ConnectionString", "http://www.sylebex.com/Marshal", ConnectionString);
            writer.WriteStartElement("Marshal", "Statements", "http://www.sylebex.com/Marshal");
            // Statements are written in list order, and GetBoundResults depends on that order
            // surviving a save and reload.
            foreach (ImportStatement stmt in Statements)
            {
                stmt.WriteXml(writer);
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public string ConnectionString { get { return _connectionString; } set { _connectionString = value; } }
        public List<ImportStatement> Statements { get { return _statements; } }

        public override string ToString()
        {
            // Only a count of exactly one uses the singular; zero gives 0 statements.
            if (_statements.Count == 1)
            {
                return "1 statement";
            }
            return _statements.Count.ToString() + " statements";
        }

        /// <summary>
        /// Collects, in list order, the bound results of every statement that comes before
        /// beforeStatement, matched by reference. For statements A, B and C with beforeStatement C,
        /// it returns A's results and then B's. A null or absent beforeStatement returns the
        /// results of all statements.
        /// </summary>
        public List<ImportBoundResult> GetBoundResults(ImportStatement beforeStatement)
        {
            List<ImportBoundResult> res = new List<ImportBoundResult>();
            foreach (ImportStatement stmt in Statements)
            {
                if (stmt == beforeStatement) { break; }

                foreach (ImportBoundResult boundResult in stmt.BoundResults)
                {
                    res.Add(boundResult);
                }
            }
            return res;
        }

    }
}
