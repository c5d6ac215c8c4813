/*
 * Imports one query element. The constructor wraps each of its leaves as an ImportLeaf and builds
 * child imports with itself as their parent, and Save runs this query's statements before saving
 * the children. Each statement opens its own ODBC connection and binds one parameter per bound
 * element, in order. Values come from global variables, leaves of this or the parent query, XPath
 * matches under this node, or result variables. The values of bound result columns are stored in
 * _qryResult, so because a parent saves before its children, the children's ParentVariable
 * bindings can read the parent's results.
 */
using System;
using System.Collections.Generic;
using Marshal.Model;
using System.Xml;
using System.Data.Odbc;

namespace Marshal.Importing
{
    public class ImportQuery : ImportBase
    {
        protected ImportRules _importRules;
        /// <summary>
        /// One entry per leaf in model order; FindColumn searches them by name.
        /// </summary>
        protected List<ImportLeaf> _columns = new List<ImportLeaf>();
        protected ImportQuery _parentQuery;
        /// <summary>
        /// Result values of this query's statements keyed by bound result name; filled only by
        /// SaveStatement and read by this query's later statements and by child queries.
        /// </summary>
        protected Dictionary<string, QryData> _qryResult = new Dictionary<string, QryData>();
        public ImportQuery(ImportStructure structure, XmlNode node, QueryElement query, ImportQuery parentQuery) : base(structure, node, query)
        {
            _importRules = query.ImportRules;
            _parentQuery = parentQuery;

            foreach (Leaf l in query.Leaves)
            {
                // Element leaves get their own child node, or null when it is absent, which makes
                // the leaf null; other leaves read the query node itself.
                if (l.XmlType == LeafXmlType.Element)
                {
                    _columns.Add(new ImportLeaf(_structure, _structure.SelectSingleNode(node, l), l));
                }
                else
                {
                    _columns.Add(new ImportLeaf(_structure, node, l));
                }
            }
            // Passing this makes the new children's parent bindings resolve against this query.
            LoadSubs(node, query, this);
        }
        public override void Save()
        {
            // Own statements first, so _qryResult is filled before any child reads it.
            SaveMe();
            foreach (ImportBase ib in _sub)
            {
                ib.Save();
            }
        }
        /// <summary>
        /// Find a column under current query, by name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ImportLeaf FindColumn(string name)
        {
            // Case-insensitive match returning the first hit, so "ID" finds a leaf named "Id";
            // null when none matches.
            foreach (ImportLeaf ic in _columns)
            {
                if (String.Compare(ic.Name, name, true) == 0)
                {
                    return ic;
                }
            }
            return null;
        }
        public Dictionary<string, QryData> QryResult
        {
            get
            {
                return _qryResult;
            }
        }
        /// <summary>
        /// Builds the values of a statement's bound elements in their order, as SaveStatement binds
        /// them, but without a database. XPath sources are not handled here and reach the default
        /// branch, which throws; a missing column or variable throws as well.
        /// </summary>
        public List<QryData> QryInput(ImportStatement iStmt)
        {
            List<QryData> result = new List<QryData>();
            iStmt.BoundElements.ForEach((ibe =>
            {
                switch (ibe.Source)
                {
                    case eSource.GlobalVariable:
                        {
                            result.Add(new QryData(_structure.GlobalVariables[ibe.Element].Value));
                            break;
                        }
                    case eSource.Parent:
                        {
                            result.Add(_parentQuery.FindColumn(ibe.Element).LoadData());
                            break;
                        }
                    case eSource.ParentVariable:
                        {
                            result.Add(_parentQuery.QryResult[ibe.Element]);
                            break;
                        }
                    case eSource.This:
                        {
                            result.Add(FindColumn(ibe.Element).LoadData());
                            break;
                        }
                    case eSource.ThisVariable:
                        {
                            result.Add(QryResult[ibe.Element]);
                            break;
                        }
                    default:
                        {
                            throw new Exception(@"Unknown element source");
                        }
                }
            }));
            return result;
        }
        protected virtual void SaveStatement(ImportStatement iStmt)
        {
            // A fresh connection per statement, closed at the end of the method.
            OdbcConnection conn = new OdbcConnection(iStmt.ConnectionString);
            conn.Open();
            OdbcCommand com = conn.CreateCommand();
            com.CommandTimeout = _structure.OdbcTimeout;
            com.CommandText = iStmt.Statement;

            _structure.DoReportProgress(0, "Executing statement: " + iStmt.Statement);
            // Parameters are named p1, p2 and so on in bound-element order; ODBC binds by
            // position, so the order of BoundElements must match the placeholders in the statement
            // text.
            int paramn = 0;
            foreach (ImportBoundElement ibe in iStmt.BoundElements)
            {
                paramn++;
                if (ibe.Source == eSource.GlobalVariable)
                {
                    // Global variables supply both their own type and their current value.
                    com.Parameters.Add("p" + paramn.ToString(), _structure.GlobalVariables[ibe.Element].Type);
                    com.Parameters["p" + paramn.ToString()].Value = _structure.GlobalVariables[ibe.Element].Value;
                    continue;
                }
                //Check if Parent element is available.
                if ((ibe.Source == eSource.Parent) || (ibe.Source == eSource.ParentVariable))
                {
                    // Parent and parent-variable bindings need a parent query; the top query has
                    // none.
                    if (_parentQuery == null)
                    {
                        throw new Exception(@"ImportQuery.SaveMe: Parent query not found");
                    }
                }

                ImportQuery toSearch = null;
                // This, ThisVariable and XPath read from this query; Parent and ParentVariable
                // read from the parent.
                if ((ibe.Source == eSource.This) || (ibe.Source == eSource.ThisVariable) || (ibe.Source == eSource.XPath))
                {
                    toSearch = this;
                }
                else
                {
                    toSearch = _parentQuery;
                }
                if ((ibe.Source == eSource.This) || (ibe.Source == eSource.Parent))
                {
                    ImportLeaf il = toSearch.FindColumn(ibe.Element);
                    if (il == null)
                    {
                        throw new Exception(string.Format(@"ImportQuery.SaveMe: Leaf not found ({0}.{1})", toSearch._element.XmlElement, ibe.Element));
                    }
                    // The parameter type comes from the QryData that LoadData built, so it follows
                    // the CLR type chosen there.
                    QryData data = il.LoadData();
                    com.Parameters.Add("p" + paramn.ToString(), data.GetOdbcType());
                    if (data.GetOdbcType() == OdbcType.DateTime) com.Parameters["p" + paramn.ToString()].Scale = 3; //avoids SQL conversion error from datetime to char.
                    com.Parameters["p" + paramn.ToString()].Value = data.DBValue;
                }
                else if (ibe.Source == eSource.XPath)
                {
                    // The prefix p is bound to the root element's namespace unless the element's
                    // aggregated namespaces define p themselves; every aggregated prefix is then
                    // added, so the expression can use them.
                    XmlNamespaceManager nsm = new XmlNamespaceManager(toSearch._xmlNode.OwnerDocument.NameTable);
                    NamespaceManager ns = toSearch._element.AggregateNamespaces();
                    if (ns.GetNamespaceByPrefix("p") == null)
                    {
                        nsm.AddNamespace("p", toSearch._element.FindRoot().Namespace.Uri);
                    }

                    foreach (Namespace n in ns.Namespaces)
                    {

                        nsm.AddNamespace(n.Prefix, n.Uri);
                    }
                    XmlNodeList xnl = toSearch._xmlNode.SelectNodes(ibe.Element, nsm);
                    // More than one match throws; no match binds a null string value, and one
                    // match binds its inner text as a string.
                    if (xnl.Count > 1)
                    {
                        throw new Exception(string.Format("The expression {0} in the import statement for \"{1}\" resulted in {2} nodes. It must not result in more than one node.", ibe.Element, toSearch._element.ModelPath("/"), xnl.Count));
                    }
                    QryData data = new QryData(xnl.Count == 0 ? null : xnl[0].InnerText, typeof(string));
                    com.Parameters.Add("p" + paramn.ToString(), data.GetOdbcType());
                    if (data.GetOdbcType() == OdbcType.DateTime) com.Parameters["p" + paramn.ToString()].Scale = 3; //avoids SQL conversion error from datetime to char.
                    com.Parameters["p" + paramn.ToString()].Value = data.DBValue;
                }
                else
                {
                    // Variables exist only once a statement of that query has returned the bound
                    // result, so an earlier statement or the parent's save must produce it.
                    if (!(toSearch._qryResult.ContainsKey(ibe.Element)))
                    {
                        throw new Exception(string.Format(@"ImportQuery.SaveMe: Variable not found ({0}.{1})", ibe.Source.ToString(), ibe.Element));
                    }
                    QryData data = toSearch._qryResult[ibe.Element];
                    com.Parameters.Add("p" + paramn.ToString(), data.GetOdbcType());
                    if (data.GetOdbcType() == OdbcType.DateTime) com.Parameters["p" + paramn.ToString()].Scale = 3; //avoids SQL conversion error from datetime to char.
                    com.Parameters["p" + paramn.ToString()].Value = data.DBValue;
                }
            }
            OdbcDataReader rslt = com.ExecuteReader();
            // Without bound results the reader is not read at all.
            if (iStmt.BoundResults.Count > 0)
            {
                while (rslt.Read())
                {
                    for (int fieldN = 0; fieldN < rslt.FieldCount; fieldN++)
                    {
                        if (iStmt.BoundResults.Count > fieldN)
                        {
                            // Result column n is stored under the nth bound result name, and
                            // columns past the bound list are skipped. A name already stored keeps
                            // its first value, so with several rows only the first row counts, and
                            // a name set by an earlier statement is not overwritten.
                            if (!(_qryResult.ContainsKey(iStmt.BoundResults[fieldN].Name)))
                            {
                                _qryResult.Add(iStmt.BoundResults[fieldN].Name, new QryData(rslt[fieldN]));
                            }
                        }
                    }
                }
            }
            rslt.Close();
            rslt.Dispose();
            com.Dispose();
            conn.Close();
            conn.Dispose();
        }
        protected virtual void SaveMe()
        {
            // A query without import rules only passes Save on to its children.
            if (_importRules == null) return;
            foreach (ImportStatement iStmt in _importRules.Statements)
            {
                SaveStatement(iStmt);
            }
        }
    }
}
