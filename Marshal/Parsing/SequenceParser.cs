/*
 * Holds an ordered list of child data processors and runs them one after another against the same
 * pair of data dictionaries. Children are built from XML child elements, or taken as clones of
 * another list, and are written back out nested inside a single SequenceParser element. Loading
 * compares each child element's local name, ignoring case, against a fixed set of parser type
 * names and constructs the matching parser with this sequence's leaf. A SequenceParser element is
 * itself one of those names, so sequences can nest. Execution and source-column renames are passed
 * down to every child in list order.
 */
using Marshal.Model;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace Marshal.Parsing
{
    public class SequenceParser : Parser
    {
        #region private variables

        /// <summary>
        /// Namespace URI given to WriteStartElement with the Marshal prefix; LoadXml matches
        /// children only by local name, so reading does not check this namespace.
        /// </summary>
        private const string MarshalNamespace = "http://www.marshal-schemas.example/Marshal";

        /// <summary>
        /// Child processors in execution order. The list is created here so the chained
        /// constructors and LoadXml can append to it right away.
        /// </summary>
        private List<Parser> _parsers = new List<Parser>();

        #endregion private variables

        #region constructors

        /// <summary>
        /// Every other constructor chains here, so name and description are always set and _parsers
        /// is an empty list before any children are added.
        /// </summary>
        public SequenceParser(Leaf leaf) : base(leaf)
        {
            _name = "Sequence";
            _description = "Add any number of data processors. The procesors will execute in sequence.";
        }

        /// <summary>
        /// Stores what each parser's Clone returns, not the passed instances. An empty list gives
        /// an empty sequence; a null list throws at the foreach.
        /// </summary>
        public SequenceParser(Leaf leaf, List<Parser> parsers) : this(leaf)
        {
            foreach (Parser parser in parsers)
            {
                _parsers.Add(parser.Clone());
            }
        }

        /// <summary>
        /// this(leaf) runs first, so LoadXml appends to an empty list.
        /// </summary>
        public SequenceParser(Leaf leaf, XmlNode xmlNode) : this(leaf)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Passes copy.Parsers through the list constructor, so the new sequence gets clones of the
        /// copy's children and shares its leaf.
        /// </summary>
        public SequenceParser(SequenceParser copy) : this(copy._leaf, copy.Parsers)
        {
        }

        #endregion constructors

        #region public properties

        /// <summary>
        /// The setter replaces the whole list and then notifies the leaf with the key
        /// "SequenceParser.Parsers.Set"; adding to or removing from the returned list does not
        /// raise that notification.
        /// </summary>
        [DisplayName("Data processots")]
        [Category("Settings")]
        [Description("A list of data processors that will execute in sequence.")]
        public List<Parser> Parsers
        {
            get { return _parsers; }
            set { _parsers = value; _leaf.OnUpdateForm("SequenceParser" + ".Parsers" + ".Set", _leaf); }
        }

        #endregion public properties

        #region protected methods

        /// <summary>
        /// Walks the direct child nodes in document order, so XML order becomes execution order.
        /// string.Compare with ignoreCase true returns 0 on a match, so "sequenceparser" or
        /// "SEQUENCEPARSER" still matches. Nodes matching no name, such as text, comments or
        /// unlisted elements, are skipped without error. Existing entries in _parsers are kept and
        /// new ones are appended.
        /// </summary>
        protected override void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode child in xmlNode.ChildNodes)
            {
                if (string.Compare("ConstantParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new ConstantParser(_leaf, child));
                }
                else if (string.Compare("CounterParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new CounterParser(_leaf, child));
                }
                else if (string.Compare("CustomParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new CustomParser(_leaf, child));
                }
                else if (string.Compare("DateTimeParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new DateTimeParser(_leaf, child));
                }
                else if (string.Compare("EmbedBase64Parser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new EmbedBase64Parser(_leaf, child));
                }
                else if (string.Compare("LanFileParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new LanFileParser(_leaf, child));
                }
                else if (string.Compare("MD5SumParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new MD5SumParser(_leaf, child));
                }
                else if (string.Compare("RegExParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new RegExParser(_leaf, child));
                }
                else if (string.Compare("SaveAsFileParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new SaveAsFileParser(_leaf, child));
                }
                else if (string.Compare("SizeParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new SizeParser(_leaf, child));
                }
                else if (string.Compare("XPathParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new XPathParser(_leaf, child));
                }
                else if (string.Compare("ExternalParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new ExternalParser(_leaf, child));
                }
                else if (string.Compare("SHA1SumParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new SHA1SumParser(_leaf, child));
                }
                else if (string.Compare("SHA256SumParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new SHA256SumParser(_leaf, child));
                }
                else if (string.Compare("SHA384SumParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new SHA384SumParser(_leaf, child));
                }
                else if (string.Compare("SHA512SumParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new SHA512SumParser(_leaf, child));
                }
                else if (string.Compare("GuidParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new GuidParser(_leaf, child));
                }
                else if (string.Compare("ParentParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new ParentParser(_leaf, child));
                }
                else if (string.Compare("FormatParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new FormatParser(_leaf, child));
                }
                else if (string.Compare("RegExReplaceParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new RegExReplaceParser(_leaf, child));
                }
                else if (string.Compare("EmbedXmlParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new EmbedXmlParser(_leaf, child));
                }
                else if (string.Compare("VoidParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new VoidParser(_leaf, child));
                }
                else if (string.Compare("MapXmlParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new MapXmlParser(_leaf, child));
                }
                else if (string.Compare("MapListParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new MapListParser(_leaf, child));
                }
                else if (string.Compare("TextToBinaryParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new TextToBinaryParser(_leaf, child));
                }
                else if (string.Compare("ImageParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new ImageParser(_leaf, child));
                }
                else if (string.Compare("ExifParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new ExifParser(_leaf, child));
                }
                else if (string.Compare("DateTimeValidationParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new DateTimeValidationParser(_leaf, child));
                }
                else if (string.Compare("PatternValidationParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new PatternValidationParser(_leaf, child));
                }
                else if (string.Compare("BalancingParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new BalancingParser(_leaf, child));
                }
                else if (string.Compare("OdbcParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new OdbcParser(_leaf, child));
                }
                else if (string.Compare("UrlEncodingParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new UrlEncodingParser(_leaf, child));
                }
                else if (string.Compare("SequenceParser", child.LocalName, true) == 0)
                {
                    // The new SequenceParser runs its own LoadXml on this child, so nesting depth
                    // in the XML becomes nesting depth in the parser tree.
                    _parsers.Add(new SequenceParser(_leaf, child));
                }
                else if (string.Compare("UriToTextParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new UriToTextParser(_leaf, child));
                }
                else if (string.Compare("BinaryToTextParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new BinaryToTextParser(_leaf, child));
                }
                else if (string.Compare("FindFileParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new FindFileParser(_leaf, child));
                }
                else if (string.Compare("TransformParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new TransformParser(_leaf, child));
                }
                else if (string.Compare("Base64EncodeParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new Base64EncodeParser(_leaf, child));
                }
                else if (string.Compare("BinHexEncodeParser", child.LocalName, true) == 0)
                {
                    _parsers.Add(new BinHexEncodeParser(_leaf, child));
                }
            }
        }

        #endregion protected methods

        #region public methods

        /// <summary>
        /// Writes one element in the Marshal namespace and lets each child write its own XML inside
        /// it, in list order; WriteEndElement must follow the loop so the children stay nested.
        /// </summary>
        public override void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "SequenceParser", MarshalNamespace);
            foreach (Parser p in Parsers)
            {
                p.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Children run in list order with the same two dictionaries, so a later child sees entries
        /// an earlier one added or changed. The loop has no try block, so if a child throws, the
        /// remaining children and AfterExecute do not run.
        /// </summary>
        public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
        {
            BeforeExecute(data, parentData);
            foreach (Parser p in Parsers)
            {
                p.Execute(data, parentData);
            }
            AfterExecute(data, parentData);
        }

        public override string ToString()
        {
            // With a count of 1 this gives "containing 1 data processor."; with 0 or 3 the suffix
            // "s" makes it plural.
            return string.Format("Sequence data processor containing {0} data processor{1}.", Parsers.Count, Parsers.Count != 1 ? "s" : "");
        }

        /// <summary>
        /// Only forwards the rename to each child; a nested sequence forwards it again, so the
        /// rename reaches every level of the tree.
        /// </summary>
        public override void UpdateSourceColumn(string oldVal, string newVal)
        {
            foreach (Parser p in Parsers)
            {
                p.UpdateSourceColumn(oldVal, newVal);
            }
        }

        #endregion public methods
    }
}
