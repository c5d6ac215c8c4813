/*
 * Cleans a file name by running an ordered list of regex replacements, each applied to the output
 * of the one before. The rules come from a constructor that can add one default rule, from
 * RegexReplace child elements of an XML node, or from copying another cleaner. WriteXml emits the
 * same element layout that LoadXml reads, so a cleaner can be saved and restored. ToString lists
 * every rule for display.
 */
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Model
{
    public class RegexFilenameCleaner
    {
        public List<RegexReplace> Expressions { get { return _expressions; } }
        /// <summary>
        /// The property returns this same list, so callers can add or remove rules directly.
        /// </summary>
        protected List<RegexReplace> _expressions = new List<RegexReplace>();

        public RegexFilenameCleaner(bool addDefault = false)
        {
            if (addDefault)
            {
                // The default rule uses DefaultInvalidCharsRegex with DefaultReplacement "-".
                Expressions.Add(new RegexReplace());
            }
        }

        public RegexFilenameCleaner(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }

        // Copy constructor.
        public RegexFilenameCleaner(RegexFilenameCleaner copy)
        {
            foreach (var r in copy.Expressions)
            {
                // New RegexReplace objects are built from the source's strings, so editing a rule
                // on the copy leaves the original cleaner's rule unchanged.
                Expressions.Add(new RegexReplace(r.InvalidCharsRegex, r.Replacement));
            }
        }

        public string Replace(string fileName)
        {
            foreach (var r in Expressions)
            {
                // Order matters: each rule sees the result of the earlier ones. With no rules, the
                // name is returned unchanged.
                fileName = r.Replace(fileName);
            }

            return fileName;
        }

        protected virtual void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                // Matching ignores case. Loading from XML adds no default rule, so a node without
                // RegexReplace children gives a cleaner that changes nothing.
                if (0 == string.Compare("RegexReplace", node.LocalName, true))
                {
                    Expressions.Add(new RegexReplace(node));
                }
            }
        }

        public virtual void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "RegexFilenameCleaner", "http://www.sylebex.com/Marshal");

            foreach (var r in Expressions)
            {
                r.WriteXml(writer);
            }

            writer.WriteEndElement();
        }

        public override string ToString()
        {
            List<string> segments = new List<string>();

            foreach (var r in Expressions)
            {
                segments.Add(r.ToString());
            }

            return string.Join(", ", segments.ToArray());
        }

        public class RegexReplace
        {
            /// <summary>
            /// Matches any character that is neither in the listed Unicode categories (letters,
            /// letter numbers, marks, decimal digits, connector punctuation, format characters) nor
            /// a hyphen or dot. For example, "my file?.txt" becomes "my-file-.txt".
            /// </summary>
            public const string DefaultInvalidCharsRegex = @"[^\p{Lu}\p{Ll}\p{Lt}\p{Lm}\p{Lo}\p{Nl}\p{Mn}\p{Mc}\p{Nd}\p{Pc}\p{Cf}\-\.]";
            public const string DefaultReplacement = @"-";

            public string InvalidCharsRegex { get { return _invalidCharsRegex; } set { _invalidCharsRegex = value; } }
            public string Replacement { get { return _replacement; } set { _replacement = value; } }
            /// <summary>
            /// These fields start at the defaults, so an XML node lacking either child keeps the
            /// default for it.
            /// </summary>
            protected string _invalidCharsRegex = DefaultInvalidCharsRegex;
            protected string _replacement = DefaultReplacement;

            public RegexReplace()
            {
            }

            public RegexReplace(string invalidCharsRegex, string replacement)
            {
                _invalidCharsRegex = invalidCharsRegex;
                _replacement = replacement;
            }

            public RegexReplace(XmlNode xmlNode)
            {
                LoadXml(xmlNode);
            }

            public string Replace(string fileName)
            {
                // The static Regex.Replace parses the pattern on each call, so an invalid pattern
                // loaded from XML throws ArgumentException here rather than at load time. The
                // replacement string may use $ substitutions such as $1.
                return System.Text.RegularExpressions.Regex.Replace(fileName, InvalidCharsRegex, Replacement);
            }

            protected virtual void LoadXml(XmlNode xmlNode)
            {
                foreach (XmlNode node in xmlNode.ChildNodes)
                {
                    if (0 == string.Compare("InvalidCharsRegex", node.LocalName, true))
                    {
                        InvalidCharsRegex = node.InnerText;
                    }
                    else if (0 == string.Compare("Replacement", node.LocalName, true))
                    {
                        // An empty Replacement element yields an empty string, which deletes the
                        // matched characters.
                        Replacement = node.InnerText;
                    }
                }
            }

            public virtual void WriteXml(XmlTextWriter writer)
            {
                writer.WriteStartElement("Marshal", "RegexReplace", "http://www.sylebex.com/Marshal");

                writer.WriteElementString("Marshal", "InvalidCharsRegex", "http://www.sylebex.com/Marshal", InvalidCharsRegex);
                writer.WriteElementString("Marshal", "Replacement", "http://www.sylebex.com/Marshal", Replacement);

                writer.WriteEndElement();
            }

            public override string ToString()
            {
                // Renders the rule as C#-like call text, for display only.
                return string.Format(@"Regex.Replace(fileName, ""{0}"", ""{1}"")", InvalidCharsRegex, Replacement);
            }
        }
    }
}
