/*
 * Holds an ordered list of column tests attached to a container element, checks them against one
 * row of column data, and reads and writes them as XML. Each ConditionNode pairs a column name, an
 * operator and constant text, and tests one value through QryData.CompareTo, ValueAsString or a
 * regex. Condition.Evaluate looks up each node's column value by lowercased name, passes it to
 * that node's Evaluate, and stops at the first result that decides the outcome. Whether the
 * container is a Structure decides how results combine, which XML attribute holds the column name,
 * and which separator ToString uses. Static helpers convert between operator values and display
 * names for editing and display.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;

namespace Marshal.Model
{
    /// <summary>
    /// List of column tests; at a Structure they are joined by OR, elsewhere by AND.
    /// </summary>
    public class Condition
    {
        /// <summary>
        /// Set only by the constructors, with no setter. Every container-type test in this class
        /// reads it at call time.
        /// </summary>
        ContainerElement _containerElement;
        public ContainerElement ContainerElement { get { return _containerElement; } }
        public List<ConditionNode> Nodes { get { return _nodes; } }
        /// <summary>
        /// Exposed directly through Nodes, so callers add and remove tests in place. Order matters
        /// because Evaluate walks it front to back and stops early.
        /// </summary>
        List<ConditionNode> _nodes = new List<ConditionNode>();

        protected string ColumnAttributeName
        {
            get
            {
                // The attribute name depends on the container, so XML written under one container
                // type is not readable under the other.
                return (ContainerElement is Structure ? "ColumnName" : "ParentColumnName");
            }
        }

        /// <summary>
        /// Starts with no nodes, so Evaluate returns the empty OR or AND result until nodes are
        /// added.
        /// </summary>
        public Condition(ContainerElement containerElement)
        {
            _containerElement = containerElement;
        }
        /// <summary>
        /// The copy refers to the same container but holds new ConditionNode objects, so editing a
        /// copied node leaves the source unchanged.
        /// </summary>
        public Condition(Condition clone) : this(clone.ContainerElement)
        {
            foreach (var n in clone.Nodes)
            {
                Nodes.Add(new ConditionNode(n));
            }
        }

        /// <summary>
        /// The this(...) chain sets the container before LoadXml runs; this order is required
        /// because ColumnAttributeName reads the container to pick the attribute name.
        /// </summary>
        public Condition(ContainerElement containerElement, XmlNode xmlNode) : this(containerElement)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Unlike Columns, this looks upward from the container rather than at the container
        /// itself.
        /// </summary>
        public List<string> ParentColumns(bool sort)
        {
            List<string> columns = new List<string>();
            // Columns come from the nearest enclosing query element; an empty list is returned
            // when there is none.
            QueryElement q = this.ContainerElement.FindParentQueryElement();
            if (null != q)
            {
                foreach (var l in q.Leaves)
                {
                    // Leaves with a null or empty column name are skipped; duplicate names are
                    // kept.
                    if (!string.IsNullOrEmpty(l.ColumnName))
                    {
                        columns.Add(l.ColumnName);
                    }
                }

                // List.Sort on strings uses the default comparer, which is culture-sensitive, not
                // ordinal.
                if (sort)
                {
                    columns.Sort();
                }
            }

            return columns;
        }

        public List<string> Columns(bool sort)
        {
            List<string> columns = new List<string>();
            // Only a query element contributes its own columns; any other container gives an empty
            // list.
            if (this.ContainerElement is QueryElement)
            {
                // The same leaf scan as ParentColumns, applied to this container instead of its
                // enclosing query element.
                foreach (var l in (this.ContainerElement as QueryElement).Leaves)
                {
                    if (!string.IsNullOrEmpty(l.ColumnName))
                    {
                        columns.Add(l.ColumnName);
                    }
                }

                if (sort)
                {
                    columns.Sort();
                }
            }

            return columns;
        }

        /// <summary>
        /// Example: nodes "Age &gt; 18" and "Name IsNull" give "Age &gt; 18 OR Name IsNull" under a
        /// Structure and "Age &gt; 18 AND Name IsNull" elsewhere; with no nodes the result is an
        /// empty string.
        /// </summary>
        public override string ToString()
        {
            List<string> segments = new List<string>();
            foreach (var n in Nodes)
            {
                segments.Add(n.ToString());
            }

            // The separator mirrors the OR/AND rule that Evaluate applies.
            return string.Join((this.ContainerElement is Structure ? " OR " : " AND "), segments.ToArray());
        }

        /// <summary>
        /// Keys of data must be lowercase column names; a null column name looks up the
        /// empty-string key.
        /// </summary>
        public bool Evaluate(Dictionary<string, QryData> data)
        {
            // Example outside a Structure, with nodes "x = 1" then "y = 2": if the x test fails,
            // the loop returns false and never checks that data holds a "y" key.
            foreach (var node in Nodes)
            {
                // Checked before evaluating each node, so a missing column throws even if an
                // earlier node would have decided the result. Nodes after a decisive one are never
                // checked.
                if (!data.ContainsKey((node.ColumnName ?? "").ToLower()))
                {
                    // The message names the column as stored, not in its lowercased lookup form.
                    throw (new Exception("Failed to evaluate condition at <" + _containerElement.ModelPath("/") + ">. The data for column <" + node.ColumnName + "> is missing."));
                }

                if (ContainerElement is Structure)
                {
                    // The lookup key is lowercased with the current culture, so callers must
                    // lowercase dictionary keys the same way.
                    if (node.Evaluate(data[(node.ColumnName ?? "").ToLower()]))
                    {
                        return true;
                    }
                }
                else
                {
                    if (!node.Evaluate(data[(node.ColumnName ?? "").ToLower()]))
                    {
                        return false;
                    }
                }
            }

            // With no nodes, a Structure condition is false (empty OR) and any other is true
            // (empty AND).
            if (ContainerElement is Structure)
            {
                return false;
            }

            return true;
        }

        public void WriteXml(XmlTextWriter writer)
        {
            // Elements and attributes use the "Marshal" prefix because LoadXml looks attributes up
            // by the qualified name "Marshal:...", so a different prefix would not reload.
            writer.WriteStartElement("Marshal", "Condition", "http://www.sylebex.com/Marshal");
            foreach ( var node in Nodes )
            {
                writer.WriteStartElement("Marshal", "ConditionNode", "http://www.sylebex.com/Marshal");

                // Null column or constant is written as empty text, so it reloads as an empty
                // string.
                writer.WriteAttributeString("Marshal", ColumnAttributeName, "http://www.sylebex.com/Marshal", node.ColumnName ?? "");
                // The enum member name is written, not the display name, which is the form
                // Enum.Parse in LoadXml reads back.
                writer.WriteAttributeString("Marshal", "Operator", "http://www.sylebex.com/Marshal", node.Operator.ToString());
                writer.WriteAttributeString("Marshal", "Constant", "http://www.sylebex.com/Marshal", node.Constant ?? "");

                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Appends to the existing list. Children are matched by local name, case-insensitively;
        /// other children are ignored.
        /// </summary>
        void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (0 == string.Compare("ConditionNode", node.LocalName, true))
                {
                    // Operator text must match an enum member name exactly, or Enum.Parse throws;
                    // a missing attribute means Equals.
                    ConditionOperator conditionOperator = (node.Attributes["Marshal:Operator"] != null)
                            ? (ConditionOperator)Enum.Parse(typeof(ConditionOperator), node.Attributes["Marshal:Operator"].InnerText)
                            : ConditionOperator.Equals;

                    // A missing column or Constant attribute makes the indexer return null and
                    // this line throws.
                    this.Nodes.Add(new ConditionNode(node.Attributes["Marshal:" + ColumnAttributeName].InnerText, conditionOperator, node.Attributes["Marshal:Constant"].InnerText));
                }
            }
        }
    }

    /// <summary>
    /// One mutable test of a single column value against Constant; the properties can change after
    /// construction.
    /// </summary>
    public class ConditionNode
    {
        String _columnName;
        ConditionOperator _operator;
        String _constant;

        public string ColumnName { get { return _columnName; } set { _columnName = value; } }
        public ConditionOperator Operator { get { return _operator; } set { _operator = value; } }
        public string Constant { get { return _constant; } set { _constant = value; } }

        /// <summary>
        /// No values are checked, so a null column or constant is stored as given.
        /// </summary>
        public ConditionNode(String column, ConditionOperator conditionOperator, String constant)
        {
            _columnName = column;
            _operator = conditionOperator;
            _constant = constant;
        }

        public ConditionNode(ConditionNode clone) : this(clone.ColumnName, clone.Operator, clone.Constant)
        {
        }

        /// <summary>
        /// Unknown names, including null, map to Equals.
        /// </summary>
        public static ConditionOperator OperatorByDisplayName(string displayName)
        {
            // The switch is case-sensitive, so "beginswith" or " = " falls to the default and
            // yields Equals.
            switch (displayName)
            {
                case ">": return ConditionOperator.GreaterThan;
                case "!<": return ConditionOperator.NotLessThan;
                case ">=": return ConditionOperator.GreaterThanOrEqualTo;
                case "<": return ConditionOperator.LessThan;
                case "!>": return ConditionOperator.NotGreaterThan;
                case "<=": return ConditionOperator.LessThanOrEqualTo;
                case "!=": return ConditionOperator.NotEqualTo;
                case "=": return ConditionOperator.Equals;
                case "BeginsWith": return ConditionOperator.BeginsWith;
                case "Contains": return ConditionOperator.Contains;
                case "EndsWith": return ConditionOperator.EndsWith;
                case "IsNull": return ConditionOperator.IsNull;
                case "IsNullOrEmpty": return ConditionOperator.IsNullOrEmpty;
                case "IsNullOrWhiteSpace": return ConditionOperator.IsNullOrWhiteSpace;
                case "IsNotNull": return ConditionOperator.IsNotNull;
                case "IsNotNullOrEmpty": return ConditionOperator.IsNotNullOrEmpty;
                case "IsNotNullOrWhiteSpace": return ConditionOperator.IsNotNullOrWhiteSpace;
                case "MatchRegexCaseSensitive": return ConditionOperator.MatchRegexCaseSensitive;
                case "MatchRegexCaseInsensitive": return ConditionOperator.MatchRegexCaseInsensitive;
                case "NotMatchRegexCaseSensitive": return ConditionOperator.NotMatchRegexCaseSensitive;
                case "NotMatchRegexCaseInsensitive": return ConditionOperator.NotMatchRegexCaseInsensitive;
                default: return ConditionOperator.Equals;
            }
        }

        /// <summary>
        /// Reverses OperatorByDisplayName for each named case; any other value, including Equals,
        /// gives "=".
        /// </summary>
        public static string OperatorToDisplayName(ConditionOperator op)
        {
            switch (op)
            {
                case ConditionOperator.GreaterThan: return ">";
                case ConditionOperator.NotLessThan: return "!<";
                case ConditionOperator.GreaterThanOrEqualTo: return ">=";
                case ConditionOperator.LessThan: return "<";
                case ConditionOperator.NotGreaterThan: return "!>";
                case ConditionOperator.LessThanOrEqualTo: return "<=";
                case ConditionOperator.NotEqualTo: return "!=";
                case ConditionOperator.BeginsWith: return "BeginsWith";
                case ConditionOperator.Contains: return "Contains";
                case ConditionOperator.EndsWith: return "EndsWith";
                case ConditionOperator.IsNull: return "IsNull";
                case ConditionOperator.IsNullOrEmpty: return "IsNullOrEmpty";
                case ConditionOperator.IsNullOrWhiteSpace: return "IsNullOrWhiteSpace";
                case ConditionOperator.IsNotNull: return "IsNotNull";
                case ConditionOperator.IsNotNullOrEmpty: return "IsNotNullOrEmpty";
                case ConditionOperator.IsNotNullOrWhiteSpace: return "IsNotNullOrWhiteSpace";
                case ConditionOperator.MatchRegexCaseSensitive: return "MatchRegexCaseSensitive";
                case ConditionOperator.MatchRegexCaseInsensitive: return "MatchRegexCaseInsensitive";
                case ConditionOperator.NotMatchRegexCaseSensitive: return "NotMatchRegexCaseSensitive";
                case ConditionOperator.NotMatchRegexCaseInsensitive: return "NotMatchRegexCaseInsensitive";
                case ConditionOperator.Equals:
                default: return "=";
            }
        }

        /// <summary>
        /// Lists names in display order; each entry must be accepted by OperatorByDisplayName.
        /// </summary>
        public static string[] OperatorDisplayNames()
        {
            // Builds a new array on each call, so a caller that changes the result does not affect
            // later callers.
            string[] displayNames = new string[] { "=",
                                                   "!=",
                                                   ">",
                                                   ">=",
                                                   "<",
                                                   "<=",
                                                   "!>",
                                                   "!<",
                                                   "BeginsWith",
                                                   "Contains",
                                                   "EndsWith",
                                                   "IsNull",
                                                   "IsNullOrEmpty",
                                                   "IsNullOrWhiteSpace",
                                                   "IsNotNull",
                                                   "IsNotNullOrEmpty",
                                                   "IsNotNullOrWhiteSpace",
                                                   "MatchRegexCaseSensitive",
                                                   "MatchRegexCaseInsensitive",
                                                   "NotMatchRegexCaseSensitive",
                                                   "NotMatchRegexCaseInsensitive" };
            return displayNames;
        }

        /// <summary>
        /// The six comparison operators call QryData.CompareTo(Constant) and test only the sign of
        /// the result; the other operators read Value or ValueAsString(false).
        /// </summary>
        public bool Evaluate(QryData value)
        {
            switch (this.Operator)
            {
                case ConditionOperator.Equals: return (0 == value.CompareTo(Constant));
                // Example: if CompareTo returns 3, GreaterThan, GreaterThanOrEqualTo, NotLessThan
                // and NotEqualTo are true, and the other three comparisons are false.
                case ConditionOperator.GreaterThan: return (0 < value.CompareTo(Constant));
                // NotLessThan and GreaterThanOrEqualTo are the same test, as are NotGreaterThan
                // and LessThanOrEqualTo below.
                case ConditionOperator.GreaterThanOrEqualTo:
                case ConditionOperator.NotLessThan:
                    return (0 <= value.CompareTo(Constant));
                case ConditionOperator.LessThan: return (0 > value.CompareTo(Constant));
                case ConditionOperator.LessThanOrEqualTo:
                case ConditionOperator.NotGreaterThan:
                    return (0 >= value.CompareTo(Constant));
                case ConditionOperator.NotEqualTo: return (0 != value.CompareTo(Constant));
                // DBNull is checked as well as null, so database nulls count as null.
                case ConditionOperator.IsNull: return (null == value.Value || System.DBNull.Value == value.Value);
                // Unlike IsNull, these four tests go through the string form of the value, not the
                // raw Value.
                case ConditionOperator.IsNullOrEmpty: return string.IsNullOrEmpty(value.ValueAsString(false));
                case ConditionOperator.IsNullOrWhiteSpace: return string.IsNullOrWhiteSpace(value.ValueAsString(false));
                case ConditionOperator.IsNotNull: return (null != value.Value && System.DBNull.Value != value.Value);
                case ConditionOperator.IsNotNullOrEmpty: return !string.IsNullOrEmpty(value.ValueAsString(false));
                case ConditionOperator.IsNotNullOrWhiteSpace: return !string.IsNullOrWhiteSpace(value.ValueAsString(false));
                // An empty or null value never begins with, ends with or contains anything, even
                // an empty Constant. StartsWith uses culture-sensitive comparison.
                case ConditionOperator.BeginsWith: return (!string.IsNullOrEmpty(value.ValueAsString(false)) && value.ValueAsString(false).StartsWith(Constant));
                case ConditionOperator.EndsWith: return (!string.IsNullOrEmpty(value.ValueAsString(false)) && value.ValueAsString(false).EndsWith(Constant));
                case ConditionOperator.Contains: return (!string.IsNullOrEmpty(value.ValueAsString(false)) && value.ValueAsString(false).Contains(Constant));
                // Constant is a regex pattern compiled on each call; an invalid pattern throws
                // ArgumentException here.
                case ConditionOperator.MatchRegexCaseSensitive: return (Regex.Match(value.ValueAsString(false), Constant).Success);
                // IgnoreCase applies only to matching; the pattern text in Constant is used as
                // written.
                case ConditionOperator.MatchRegexCaseInsensitive: return (Regex.Match(value.ValueAsString(false), Constant, RegexOptions.IgnoreCase).Success);
                case ConditionOperator.NotMatchRegexCaseSensitive: return (!Regex.Match(value.ValueAsString(false), Constant).Success);
                case ConditionOperator.NotMatchRegexCaseInsensitive: return (!Regex.Match(value.ValueAsString(false), Constant, RegexOptions.IgnoreCase).Success);
                // Reached only by an operator value with no case above; the test then counts as
                // failed.
                default: return false;
            }
        }

        /// <summary>
        /// Example: column "Age", GreaterThanOrEqualTo and constant "18" give "Age &gt;= 18". A
        /// null column gives an empty first segment, so "= x" is printed with a leading space.
        /// </summary>
        public override string ToString()
        {
            List<string> segments = new List<string>();
            segments.Add(ColumnName ?? "");

            switch (Operator)
            {
                // Null and empty tests take no constant, so only the column and operator are
                // shown.
                case ConditionOperator.IsNull:
                case ConditionOperator.IsNullOrEmpty:
                case ConditionOperator.IsNullOrWhiteSpace:
                case ConditionOperator.IsNotNull:
                case ConditionOperator.IsNotNullOrEmpty:
                case ConditionOperator.IsNotNullOrWhiteSpace:
                    // The operator is added in both branches; only the default branch adds
                    // Constant, printed as empty text when null.
                    segments.Add(OperatorToDisplayName(this.Operator));
                    break;
                default:
                    segments.Add(OperatorToDisplayName(this.Operator));
                    segments.Add(Constant ?? "");
                    break;
            }

            return string.Join(" ", segments.ToArray());
        }
    }
}
