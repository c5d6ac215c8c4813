/*
 * Validates one row value against a regular expression and writes the outcome under the current
 * leaf's key. The source value comes from the configured column, or from the leaf's own entry when
 * no column is set. A match stores the matched text, a blank value with AllowEmptyEntries stores
 * null, and anything else throws. Settings are assigned through setters that raise a form update
 * on the leaf, and LoadXml and WriteXml store them as child elements in one namespace.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using System.Text.RegularExpressions;

using Marshal.Model;

namespace Marshal.Parsing
{
    /// <summary>
    /// Checks a column value against a regular expression. On success it stores the matched text.
    /// On failure it throws, which ends the export.
    /// </summary>
    public class PatternValidationParser : Parser
    {
        /// <summary>
        /// Lowercased to form the row key in Execute, and compared case-insensitively in
        /// UpdateSourceColumn.
        /// </summary>
        protected string _sourceColumn;

        [DisplayName("Source column")]
        [Category("Settings")]
        [Description("The column to validate.")]
        public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("PatternValidationParser.SourceColumn.Set", Leaf); } }

        /// <summary>
        /// An invalid expression is not rejected when set. Regex.Match throws ArgumentException for
        /// it during Execute.
        /// </summary>
        protected string _pattern;

        [DisplayName("Pattern")]
        [Category("Settings")]
        [Description("The regular expression pattern the value of the source column must conform to, e.g. you can use the pattern ^[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}$ to verify that the source column contains a well formed e-mail address.")]
        public string Pattern { get { return _pattern; } set { _pattern = value; Leaf.OnUpdateForm("PatternValidationParser.Pattern.Set", Leaf); } }

        /// <summary>
        /// Consulted only after a failed match. A value that is empty or only whitespace counts as
        /// empty.
        /// </summary>
        protected bool _allowEmptyEntries;

        [DisplayName("Allow empty entries")]
        [Category("Settings")]
        [Description("If true, empty entries of the source column will not generate exceptions even if the pattern is not matched.")]
        public bool AllowEmptyEntries { get { return _allowEmptyEntries; } set { _allowEmptyEntries = value; Leaf.OnUpdateForm("PatternValidationParser.AllowEmptyEntries.Set", Leaf); } }

        protected bool _ignoreCase;

        [DisplayName("Ignore case")]
        [Category("Settings")]
        [Description("If true, the pattern match is case insensitive.")]
        public bool IgnoreCase { get { return _ignoreCase; } set { _ignoreCase = value; Leaf.OnUpdateForm("PatternValidationParser.IgnoreCase.Set", Leaf); } }

        /// <summary>
        /// Throws if the leaf has no enclosing query element. The result is null when no leaf is
        /// bound to the column.
        /// </summary>
        [Browsable(false)]
        public Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }

        /// <summary>
        /// SourceLeaf is evaluated twice here, once for the null test and once for the name, so the
        /// parent lookup runs twice.
        /// </summary>
        [Browsable(false)]
        public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

        public PatternValidationParser(Marshal.Model.Leaf leaf)
            : base(leaf)
        {
            _name = "Pattern validation";
            _description = "Vaildates that the string value of the source column conforms to the specified regular expression pattern. "
                + "If the source column does not validate, the processor will throw an exception terminating the export.";
        }

        /// <summary>
        /// Each assignment goes through a setter, so each one raises its own form update on the
        /// leaf.
        /// </summary>
        public PatternValidationParser(Marshal.Model.Leaf leaf, string sourceColumn, string pattern, bool allowEmptyEntries, bool ignoreCase)
            : this(leaf)
        {
            SourceColumn = sourceColumn;

            Pattern = pattern;

            AllowEmptyEntries = allowEmptyEntries;

            IgnoreCase = ignoreCase;
        }

        /// <summary>
        /// Elements missing from the node leave the defaults: no source column, no pattern, and
        /// both flags false.
        /// </summary>
        public PatternValidationParser(Marshal.Model.Leaf leaf, XmlNode xmlNode)
            : this(leaf)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// The copy goes through the setters, so each assignment raises a form update on the shared
        /// leaf.
        /// </summary>
        public PatternValidationParser(PatternValidationParser copy)
            : this(copy._leaf, copy.SourceColumn, copy.Pattern, copy.AllowEmptyEntries, copy.IgnoreCase)
        {
        }

        /// <summary>
        /// bool.Parse accepts only "true" or "false" in any case. Any other text makes loading
        /// throw.
        /// </summary>
        protected override void LoadXml(XmlNode xmlNode)
        {
            // Unknown child elements are ignored, and for a repeated element the last one wins.
            foreach (XmlNode xmlsubNode in xmlNode.ChildNodes)
            {
                if (string.Compare("SourceColumn", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn = xmlsubNode.InnerText;
                }
                if (string.Compare("Pattern", xmlsubNode.LocalName, true) == 0)
                {
                    Pattern = xmlsubNode.InnerText;
                }
                if (string.Compare("AllowEmptyEntries", xmlsubNode.LocalName, true) == 0)
                {
                    AllowEmptyEntries = bool.Parse(xmlsubNode.InnerText);
                }
                if (string.Compare("IgnoreCase", xmlsubNode.LocalName, true) == 0)
                {
                    IgnoreCase = bool.Parse(xmlsubNode.InnerText);
                }
            }
        }

        public override void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "PatternValidationParser", "http://www.sylebex.com/Marshal");

            // A null SourceColumn is written as an empty element and loads back as an empty
            // string, which Execute treats the same as null.
            writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
            writer.WriteElementString("Marshal", "Pattern", "http://www.sylebex.com/Marshal", Pattern);
            // Booleans are written in lowercase, which bool.Parse reads back.
            writer.WriteElementString("Marshal", "AllowEmptyEntries", "http://www.sylebex.com/Marshal", AllowEmptyEntries.ToString().ToLower());
            writer.WriteElementString("Marshal", "IgnoreCase", "http://www.sylebex.com/Marshal", IgnoreCase.ToString().ToLower());

            writer.WriteEndElement();
        }


        public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
        {
            // With no source column set, the leaf validates its own current value.
            string sourceDataKey = (string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower());

            // These checks run before BeforeExecute, so a missing source value or pattern fails
            // before the before hook runs.
            if (!data.ContainsKey(sourceDataKey))
                throw new Exception("PatternValidationParser: Source data missing for source column \"" + sourceDataKey + "\"");

            // The source check runs first, so when both the source value and the pattern are
            // missing, the error names the source column.
            if (string.IsNullOrEmpty(Pattern))
                throw new Exception("PatternValidationParser: No validation pattern supplied");

            BeforeExecute(data, parentData);

            // Regex.Match finds the first match anywhere in the value unless the pattern is
            // anchored, and only the matched part is stored. For example, the pattern \d+ on
            // "ab12cd" passes and stores "12".
            Match match = Regex.Match(data[sourceDataKey].ValueAsString(false), Pattern, IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            // With the anchored pattern ^\d+$, "123" passes and stores "123", while "12a" fails.
            if (match.Success)
            {
                // An existing entry keeps its QryData object and only its Value is changed, so any
                // other reference to that object sees the matched text.
                if (!data.ContainsKey(_leaf.DataID()))
                    data.Add(_leaf.DataID(), new QryData(match.Value));
                else
                    data[_leaf.DataID()].Value = match.Value;
            }
            else if (AllowEmptyEntries && string.IsNullOrWhiteSpace(data[sourceDataKey].ValueAsString(false)))
            {
                // Reached only after a failed match. The pattern \d+ on "  " with
                // AllowEmptyEntries stores null. A pattern that can match nothing, such as \d*,
                // succeeds on an empty value and stores "" instead.
                if (!data.ContainsKey(_leaf.DataID()))
                    data.Add(_leaf.DataID(), new QryData(null));
                else
                    data[_leaf.DataID()].Value = null;
            }
            else
                throw new Exception(string.Format("PatternValidationParser: The source column value <{0}> does not conform to the specified pattern {1}.",
                    data[sourceDataKey] == null ? "" : 
                    data[sourceDataKey].ValueAsString(false).Substring(0, Math.Min(100, data[sourceDataKey].ValueAsString(false).Length)),
                    Pattern));

            // A failed validation throws before this call, so the after hook runs only for stored
            // results.
            AfterExecute(data, parentData);
        }

        public override string ToString()
        {
            List<string> s = new List<string>();
            s.Add(Name);
            if (!string.IsNullOrEmpty(SourceColumn))
                s.Add(SourceColumn);
            if (!string.IsNullOrEmpty(Pattern))
                s.Add(Pattern);
            // The summary always includes the empty-entries flag, but not IgnoreCase.
            s.Add("Allow emty entries = " + AllowEmptyEntries.ToString().ToLower());
            return string.Join(", ", s.ToArray());
        }

        public override void UpdateSourceColumn(string oldVal, string newVal)
        {
            // The comparison ignores case, so oldVal "Email" renames a slot holding "EMAIL". The
            // new name is stored exactly as given.
            if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0)
                SourceColumn = newVal;
        }
    }
}
