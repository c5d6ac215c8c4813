/*
 * Builds an in-memory tree of class descriptors from a Model.Structure, which a subclass can walk
 * to emit source pages into the dictionary exposed by Files. The constructor creates a root
 * ClassElement whose init recursively adds a child ClassElement for each exported Query and
 * PlaceHolder. It turns each exported Leaf into a member typed by its XmlType. When FolderNaming
 * is enabled, a separate ClassIndex is also created beside the tree. AllClasses flattens the tree,
 * Namespace and Class.Path derive dotted names from the structure's NamespaceUri, and SafeName
 * turns arbitrary XML names into identifier-safe or CSS-safe strings.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Marshal.Code
{
    /// <summary>
    /// "Generator._root" object represents the parent Query in the structure to export. If export of structure is disabled, this will be the first root Leaf.
    ///     "Generator._root._Classes" list represents all other sub-Queries and PlaceHolders in "Generator._root" parent. Each item is a "Generator.ClassElement" object.
    ///         "Generator.ClassElement" object can itself contain "ClassElement._Classes" list object which works in the same way, and
	///             a list of "ClassElement.Members" object which is the collection of Leaf objects enclosed in the Query or PlaceHolder.
    /// (Please note that a PlaceHolder is not directly represented by a C# class, but its contents are exported within the current Query /Class/Member structure. Therefore this object will also be a "Generator.ClassElement" object.)
    /// </summary>
    public class Generator : CodeContainer
    {
        protected Model.Structure _structure;
        /// <summary>
        /// Tree root built in the constructor; depending on FolderNaming it is either the structure
        /// itself or a wrapper whose single child is the structure.
        /// </summary>
        protected ClassElement _root;
        /// <summary>
        /// Set only when FolderNaming is enabled, otherwise null, so users must check it before
        /// use.
        /// </summary>
        protected ClassIndex _index;
        /// <summary>
        /// Returns classes in post-order, children before their parent. With no argument it starts
        /// at _root and appends _index last; for root R with children A (holding A1) and B the
        /// result is A1, A, B, R, then the index.
        /// </summary>
        protected List<Class> AllClasses(ClassElement ce = null)
        {
            List<Class> list = new List<Class>();
            if (ce != null)
            {
                foreach (ClassElement c in ce.Classes)
                {
                    list.AddRange(AllClasses(c));
                    list.Add(c);
                }
            }
            else
            {
                if (_root != null)
                {
                    list.AddRange(AllClasses(_root));
                    list.Add(_root);
                }
                if (_index != null)
                    list.Add(_index);
            }
            return list;
        }
        /// <summary>
        /// Recurses up Parent links so the outermost element comes first, capitalising each
        /// segment's first character: "order" under "shop" gives "Shop.Order". An empty XmlElement
        /// makes Substring throw.
        /// </summary>
        protected static string Path(Model.StructureElement se)
        {
            return (se.Parent != null ? Path(se.Parent) + "." : "") + SafeName.Safe(se.XmlElement.Substring(0, 1).ToUpper() + se.XmlElement.Substring(1));
        }
        /// <summary>
        /// Hands out the same dictionary instance, so changes made by callers are seen in _pages.
        /// </summary>
        public Dictionary<string, string> Files
        {
            get
            {
                return _pages;
            }
        }
        protected Dictionary<string, string> _pages = new Dictionary<string, string>();
        public Generator(Model.Structure s)
        {
            _structure = s;
            _root = new ClassElement(_structure);
            //Index
            if (s.FolderNaming.Enabled)
                _index = new ClassIndex(_structure);
        }
        /// <summary>
        /// The pattern matches any string: the optional first group takes a scheme and the last
        /// group takes the rest. Each '/' segment is split on '.', and its parts are prepended in
        /// turn, reversing host notation. If the text after the scheme is "a.b/c" and secure
        /// returns its input, the result is "b.a.c".
        /// </summary>
        protected static string Namespace(Model.Structure structure, FSecureName secure)
        {
            Match match = Regex.Match(structure.NamespaceUri, @"(.*://)?(.*$)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string HostPath = match.Groups[match.Groups.Count - 1].Value.Trim('/');

                List<string> names = new List<string>();
                //Work going up in URI path:
                foreach (string part in HostPath.Split('/'))
                {
                    string nameSpaceLineage = string.Empty;
                    //Work going down in URI host (reverse notation):
                    foreach (string sub in part.Split('.'))
                    {
                        // Empty parts, as from "a..b" or "a//b", give an empty safe name and are
                        // skipped, so no empty namespace segment appears.
                        if (!string.IsNullOrEmpty(SafeName.Safe(sub)))
                            nameSpaceLineage = secure(SafeName.Safe(sub)) + (!string.IsNullOrEmpty(nameSpaceLineage) ? "." : "") + nameSpaceLineage;
                    }
                    if (!string.IsNullOrEmpty(nameSpaceLineage))
                        names.Add(nameSpaceLineage);
                }
                // An empty URI leaves names empty, so control falls through to the default
                // namespace.
                if(names.Count > 0)
                    return string.Join(".", names.ToArray());
            }
            //Default values
            return _defaultNS;
        }
        protected static string _defaultNS = "MyExport";
        /// <summary>
        /// Used by XPathPrefix so that XPath steps always carry a prefix, even for unprefixed
        /// elements.
        /// </summary>
        protected static string _defaultXPathPrefix = "dp";

        /// <summary>
        /// Common base that copies prefix, names and namespace from a StructureElement when
        /// constructed; afterwards only SetNames changes the names.
        /// </summary>
        public abstract class Node
        {
            protected ClassElement _parent;
            protected Model.StructureElement _sel;
            protected string _prefix;
            protected string _namespaceURI;
            protected string _localName;
            protected string _fullName;
            public ClassElement Parent
            {
                get
                {
                    return _parent;
                }
            }
            public string Prefix
            {
                get
                {
                    return _prefix;
                }
            }
            public string NamespaceURI
            {
                get
                {
                    return _namespaceURI;
                }
            }
            public string LocalName
            {
                get
                {
                    return _localName;
                }
            }
            public string FullName
            {
                get
                {
                    return _fullName;
                }
            }
            public string XPathPrefix
            {
                get
                {
                    // With no prefix and local name "item", XPathPrefixed yields "dp:item".
                    return !string.IsNullOrEmpty(_prefix) ? _prefix : _defaultXPathPrefix;
                }
            }
            public string XPathPrefixed
            {
                get {
                    return XPathPrefix + ":" + _localName;
                }
            }
            public bool IsRoot
            {
                get
                {
                    // Only the root ClassElement and ClassIndex are created with a null parent.
                    return _parent == null;
                }
            }
            public bool HasPrefix
            {
                get
                {
                    return !string.IsNullOrEmpty(_prefix);
                }
            }
            public override string ToString()
            {
                return _localName;
            }
            /// <summary>
            /// Relies on _prefix already being set, which is why the constructor assigns _prefix
            /// before calling this; prefix "x" and "item" give "x:item".
            /// </summary>
            protected void SetNames(string localName)
            {
                _localName = localName;
                _fullName = !string.IsNullOrEmpty(_prefix) ? _prefix + ":" + localName : localName;
            }
            public Node(ClassElement parent, Model.StructureElement structEl)
            {
                _parent = parent;
                _sel = structEl;
                _prefix = structEl.Prefix;
                SetNames(structEl.XmlElement);
                _namespaceURI = structEl.NamespaceUri;
            }
        }
        /// <summary>
        /// Describes one generated class: its capitalised, identifier-safe Name, nested classes and
        /// value members.
        /// </summary>
        public class Class : Node
        {
            /// <summary>
            /// True only for QueryElements whose MaxOccurrences is Unbounded, as set in
            /// ClassElement.init.
            /// </summary>
            protected bool _vector;
            protected string _name;
            protected ClassElement _index;
            public bool Vector {
                get
                {
                    return _vector;
                }
            }
            public string Name {
                get
                {
                    return _name;
                }
            }
            /// <summary>
            /// Lower-cases the first character of Name, so "Order" gives "order"; an empty name
            /// makes Substring throw.
            /// </summary>
            public string Accessor
            {
                get
                {
                    return SafeName.Safe(_name.Substring(0, 1).ToLower() + _name.Substring(1));
                }
            }
            public Model.ContainerElement Container {
                get {
                    return _sel as Model.ContainerElement;
                }
            }
            /// <summary>
            /// A list of Sub-Queries and PlaceHolders in the parent structure.
            /// </summary>
            protected List<ClassElement> _classes = new List<ClassElement>();
            public List<ClassElement> Classes
            {
                get
                {
                    return _classes;
                }
            }
            /// <summary>
            /// A collection of Leaf value elements and attributes enclosed in the current Query or PlaceHolder structure.
            /// </summary>
            protected List<MemberValue> _members = new List<MemberValue>();
            public List<MemberValue> Members
            {
                get
                {
                    return _members;
                }
            }
            /// <summary>
            /// Builds a new list of the non-nullable members, kept in member order.
            /// </summary>
            public List<MemberValue> Mandatory()
            {
                List<MemberValue> mandatories = new List<MemberValue>();
                _members.ForEach((MemberValue mv) =>
                {
                    if (!mv.Nullable)
                        mandatories.Add(mv);
                });
                return mandatories;
            }
            /// <summary>
            /// Recurses to the root, which takes its prefix from Namespace of its container. secure
            /// is applied to every class name: namespace "b.a.c", root "Shop" and child "Order"
            /// give "b.a.c.Shop.Order" with an identity secure.
            /// </summary>
            public static string Path(Class ce, FSecureName secure)
            {
                return (ce.Parent != null ? Path(ce.Parent, secure) : Namespace(ce.Container as Model.Structure, secure)) + "." + secure(ce.Name);
            }
            public Class(ClassElement parent, Model.ContainerElement container) : base(parent, container)
            {
                _name = SafeName.Safe(_sel.XmlElement.Substring(0, 1).ToUpper() + _sel.XmlElement.Substring(1));
            }
        }
        /// <summary>
        /// A root-level descriptor without nested classes or members, named after the structure
        /// plus "Index", so "Shop" becomes "ShopIndex".
        /// </summary>
        public class ClassIndex : Class
        {
            public ClassIndex(Model.Structure structure) : base(null, structure)
            {
                //Instance name
                _name += "Index";
            }
        }
        public class ClassElement : Class
        {
            /// <summary>
            /// The base constructor first names the node after structure.XmlElement. Without folder
            /// naming, the name is replaced with XmlRootElement and the structure itself becomes
            /// the only child, so its queries and leaves sit one level down.
            /// </summary>
            public ClassElement(Model.Structure structure) : base(null, structure)
            {
                if(!structure.FolderNaming.Enabled)
                {
                    //Instance name
                    _name = SafeName.Safe(structure.XmlRootElement.Substring(0, 1).ToUpper() + structure.XmlRootElement.Substring(1));
                    // Renames only the local and full names; the prefix and namespace still come
                    // from the structure.
                    SetNames(structure.XmlRootElement);
                    //Add root Query wrapper
                    _classes.Add(new ClassElement(this, structure));
                }
                else
                {
                    init(structure);
                }
            }
            public ClassElement(ClassElement parent, Model.ContainerElement container) : base(parent, container)
            {
                init(container);
            }
            /// <summary>
            /// Queries are added before PlaceHolders, so in Classes every query precedes every
            /// placeholder. Non-exported items are skipped together with their whole subtree.
            /// </summary>
            protected void init(Model.ContainerElement container)
            {
                // Containers that are not QueryElements keep _vector false.
                if (container is Model.QueryElement)
                    _vector = (container as Model.QueryElement).MaxOccurrences == Model.EMaxOccurrences.Unbounded;
                //Sub-Queries
                foreach (Model.Query query in container.Queries)
                {
                    if (query.XmlExport)
                        _classes.Add(new ClassElement(this, query));
                }
                //PlaceHolders
                foreach (Model.PlaceHolder phl in container.PlaceHolders)
                {
                    if (phl.XmlExport)
                        _classes.Add(new ClassElement(this, phl));
                }
                //Leaf values and attributes are not added to classes, but to a collection of "Members".
                //Members
                if (container is Model.QueryElement)
                {
                    foreach (Model.Leaf leaf in (container as Model.QueryElement).Leaves)
                    {
                        if (leaf.XmlExport)
                        {
                            // A leaf whose XmlType is none of the three listed kinds is dropped
                            // without notice.
                            if (leaf.XmlType == Model.LeafXmlType.Attribute)
                                _members.Add(new ValueAttribute(this, leaf));
                            else if (leaf.XmlType == Model.LeafXmlType.Element)
                                _members.Add(new ValueElement(this, leaf));
                            else if (leaf.XmlType == Model.LeafXmlType.ParentInnerText)
                                _members.Add(new ValueParentInnerText(this, leaf));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Wraps one exported Leaf; the subclass type records whether it maps to an attribute, a
        /// child element or the parent's inner text.
        /// </summary>
        public class MemberValue : Node
        {
            public Model.Leaf Leaf { get { return _sel as Model.Leaf; } }
            public bool Nullable { get { return (_sel as Model.Leaf).Nullable; } }
            public Model.LeafDataType DataType { get { return (_sel as Model.Leaf).DataType; } }

            /// <summary>
            /// Linearly searches the parent's Members, skipping itself by reference. It returns
            /// null when the sibling leaf was not exported or is not in this parent.
            /// </summary>
            public MemberValue FindSibling(Model.Leaf siblingLeaf)
            {
                foreach (MemberValue m in Parent.Members)
                {
                    if (m != this && m.Leaf == siblingLeaf)
                        return m;
                }
                return null;
            }
            public string Name()
            {
                return Name("");
            }
            /// <summary>
            /// Without a prefix the name is camel-cased, so "Price" gives "price"; with prefix "_"
            /// it gives "_Price". The prefix itself is not made safe.
            /// </summary>
            public string Name(string prepend)
            {
                if(string.IsNullOrEmpty(prepend))
                    return SafeName.Safe(_sel.XmlElement.Substring(0, 1).ToLower() + _sel.XmlElement.Substring(1));
                else
                    return prepend + SafeName.Safe(_sel.XmlElement.Substring(0, 1).ToUpper() + _sel.XmlElement.Substring(1));
            }
            public MemberValue(ClassElement parent, Model.Leaf leaf) : base(parent, leaf) { }
        }
        public class ValueElement : MemberValue
        {
            public ValueElement(ClassElement parent, Model.Leaf leaf) : base(parent, leaf) { }
        }
        public class ValueAttribute : MemberValue
        {
            public ValueAttribute(ClassElement parent, Model.Leaf leaf) : base(parent, leaf) { }
        }
        public class ValueParentInnerText : MemberValue
        {
            public ValueParentInnerText(ClassElement parent, Model.Leaf leaf) : base(parent, leaf) { }
        }
        /// <summary>
        /// Replaces each disallowed character with one replacement character, so the result is as
        /// long as the input.
        /// </summary>
        public class SafeName
        {
            /// <summary>
            /// Allowed first characters are letters and letter numbers only, so a leading
            /// underscore (a connector punctuation) is also replaced, though the result is again
            /// "_".
            /// </summary>
            private static string invalidFirst = @"[^\p{Lu}\p{Ll}\p{Lt}\p{Lm}\p{Lo}\p{Nl}]";
            private static string invalidRest = @"[^\p{Lu}\p{Ll}\p{Lt}\p{Lm}\p{Lo}\p{Nl}\p{Mn}\p{Mc}\p{Nd}\p{Pc}\p{Cf}]";
            public static string Safe(string unSafe)
            {
                // The first character is checked against the stricter identifier-start set, so a
                // leading digit becomes "_" ("1abc" gives "_abc"); null or empty input returns an
                // empty string.
                return Regex.Replace((unSafe != null && unSafe.Length > 0) ? unSafe.Substring(0, 1) : string.Empty, invalidFirst, "_") +
                    Regex.Replace((unSafe != null && unSafe.Length > 1) ? unSafe.Substring(1) : string.Empty, invalidRest, "_");
            }
            /// <summary>
            /// Hyphenates disallowed characters, underscores and dots, then collapses hyphen runs.
            /// "a_b..c" gives "a_b--c", then "a-b--c", then "a-b-c".
            /// </summary>
            public static string SafeCSS(string unSafe)
            {
                return (new Regex(@"\-+")).Replace((Regex.Replace((unSafe != null && unSafe.Length > 0) ? unSafe.Substring(0, 1) : string.Empty, invalidFirst, "-") +
                    Regex.Replace((unSafe != null && unSafe.Length > 1) ? unSafe.Substring(1) : string.Empty, invalidRest, "-")).Replace("_", "-").Replace(".", "-"), "-");
            }
        }

        /// <summary>
        /// Hook applied by Namespace to each namespace part and by Class.Path to each class name.
        /// </summary>
        public delegate string FSecureName(string name);
    }
}
