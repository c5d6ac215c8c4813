/*
 * Builds an XML Schema document as text from a Structure model and stores it in _pages under the
 * root's Name plus ".xsd", all inside the constructor. The constructor writes the XML declaration
 * and an xs:schema element with its namespace declarations and imports, then recurses from _root
 * through WriteClass, which hands members to WriteElement and WriteAttribute and calls itself for
 * nested classes. Every tag goes through Element, which asks Open for a start tag built from
 * attributes that a callback fills. Element then either writes a self-closing tag or brackets a
 * nested writer callback between Push and Pop. DataType maps each member's LeafDataType to an XSD
 * built-in type name.
 */
using Marshal.Model;
using System.Collections.Generic;

namespace Marshal.Code
{
    public class XSD : Generator
    {
        /// <summary>
        /// Prefix groups: _xs_ are schema element names, _a_ are attribute names, _c_ are attribute
        /// values and _dt_ are built-in type names, all written verbatim into tags.
        /// </summary>
        protected static string _xs_elem = "xs:element";
        protected static string _xs_attr = "xs:attribute";
        protected static string _xs_complexT = "xs:complexType";
        protected static string _xs_simpleT = "xs:simpleType";
        protected static string _xs_simpleC = "xs:simpleContent";
        protected static string _xs_ext = "xs:extension";
        protected static string _xs_schema = "xs:schema";
        protected static string _xs_import = "xs:import";
        protected static string _xs_seq = "xs:sequence";
        protected static string _xs_any = "xs:any";
        protected static string _xs_restrict = "xs:restriction";
        protected static string _xs_maxlen = "xs:maxLength";
        protected static string _a_value = "value";
        protected static string _a_namespace = "namespace";
        protected static string _a_max = "maxOccurs";
        protected static string _a_min = "minOccurs";
        protected static string _a_nil = "nillable";
        protected static string _a_type = "type";
        protected static string _a_name = "name";
        protected static string _a_ref = "ref";
        protected static string _a_base = "base";
        protected static string _a_use = "use";
        protected static string _a_process = "processContents";
        protected static string _a_attrformdef = "attributeFormDefault";
        protected static string _a_elformdef = "elementFormDefault";
        protected static string _a_targetns = "targetNamespace";
        protected static string _a_xmlns = "xmlns";
        protected static string _a_xmlnsxs = "xmlns:xs";
        protected static string _a_xmlnsxlink = "xmlns:xlink";
        protected static string _c_skip = "skip";
        protected static string _c_unbounded = "unbounded";
        protected static string _c_optional = "optional";
        protected static string _c_required = "required";
        protected static string _c_zero = "0";
        protected static string _c_one = "1";
        protected static string _c_isnull = "Isnull";
        protected static string _c_true = "true";
        protected static string _c_uri_schema = "http://www.w3.org/2001/XMLSchema";
        protected static string _c_uri_xlink = "http://www.w3.org/1999/xlink";
        protected static string _c_qualified = "qualified";
        protected static string _c_unqualified = "unqualified";
        protected static string _dt_boolean = "xs:boolean";
        protected static string _dt_integer = "xs:integer";
        protected static string _dt_string = "xs:string";
        protected static string _dt_decimal = "xs:decimal";
        protected static string _dt_double = "xs:double";
        protected static string _dt_base64 = "xs:base64Binary";
        protected static string _dt_date = "xs:dateTime";
        protected static string _dt_uri = "xs:anyURI";

        /// <summary>
        /// The callback gets an empty dictionary to fill with attribute name/value pairs; adding
        /// the same name twice makes Dictionary.Add throw.
        /// </summary>
        protected delegate void FAttributes(Dictionary<string, string> nameValue);

        /// <summary>
        /// Writes one xs:element for a class, in one of three shapes. With no inner-text member it
        /// becomes a complexType holding an optional sequence plus attributes. With inner text and
        /// attributes it becomes a simpleContent extension of the inner text's type. With inner
        /// text and no attributes the writer is null, so it is a self-closing element carrying a
        /// type attribute.
        /// </summary>
        protected void WriteClass(Class c)
        {
            // Only the first inner-text member is used; members that are neither elements nor
            // attributes are ignored.
            var innerMember = c.Members.Find((mv) => mv is Generator.ValueParentInnerText);
            var memberEl = new List<ValueElement>();
            var memberAttr = new List<ValueAttribute>();
            c.Members.ForEach((mv) => {
                if (mv is Generator.ValueElement)
                    memberEl.Add(mv as Generator.ValueElement);
                else if (mv is Generator.ValueAttribute)
                    memberAttr.Add(mv as Generator.ValueAttribute);
            });

            Element(_xs_elem, (nv) =>
            {
                //Name
                nv.Add(_a_name, c.LocalName);
                //Container limits (the top query's rows are those of the Structure, a QueryElement)
                if (c != _root && c.Container is Model.QueryElement)
                {
                    // For a non-root class in a QueryElement, any MinOccurrences other than One
                    // gives minOccurs="0", and any MaxOccurrences other than One gives
                    // maxOccurs="unbounded"; the root never gets these limits.
                    if ((c.Container as Model.QueryElement).MinOccurrences != EMinOccurrences.One)
                        nv.Add(_a_min, _c_zero);
                    if ((c.Container as Model.QueryElement).MaxOccurrences != EMaxOccurrences.One)
                        nv.Add(_a_max, _c_unbounded);
                }
                // With attributes present, the inner text's type goes into the extension base
                // instead, since a type attribute cannot coexist with an inline complexType.
                if (innerMember != null && memberAttr.Count == 0)
                    nv.Add(_a_type, DataType(innerMember));

            }, (innerMember == null ? (FCodeWriter)(() =>
            {
                Element(_xs_complexT, (() =>
                {
                    // The sequence is left out when there are no element members and no nested
                    // classes, so an attribute-only class yields a complexType with only
                    // attributes; attributes always follow the sequence, as XSD requires.
                    if (memberEl.Count > 0 || c.Classes.Count > 0)
                    {
                        Element(_xs_seq, (() =>
                        {
                            // The embedded header and structure slots are reserved only on the
                            // root and only when _index is null; each is an xs:any with
                            // processContents skip, in the namespace the export writes it in, so
                            // the embedded content is not validated.
                            if (_index == null && c == _root)
                            {
                                if (_structure.ExportEmbedHeader)
                                    Element(_xs_any, (nv) => { nv.Add(_a_namespace, Exporting.Export.HeaderNamespace); nv.Add(_a_min, _c_zero); nv.Add(_a_max, _c_one); nv.Add(_a_process, _c_skip); });
                                if (_structure.ExportEmbedStructure)
                                    Element(_xs_any, (nv) => { nv.Add(_a_namespace, "http://schemas.example/Marshal"); nv.Add(_a_min, _c_zero); nv.Add(_a_max, _c_one); nv.Add(_a_process, _c_skip); });
                            }



                            if (_structure.Ordered)
                            {
                                // Ordered mode walks the container's children so the schema keeps
                                // the original element order; a child with no matching member or
                                // class is skipped, and Find stops at the first match. The root that
                                // wraps the Structure itself (folder naming off) walks only it.
                                foreach (var se in c.Classes.Exists((ce) => ce.Container == c.Container) ? new ListEx<StructureElement> { c.Container } : c.Container.Children)
                                {
                                    // Leaves are matched to element members by Leaf, containers to
                                    // nested classes by Container; attribute members are never
                                    // written here but after the sequence.
                                    if (se is Leaf)
                                        memberEl.Find((ve) => { if (ve.Leaf == se) { WriteElement(ve); return true; } return false; });
                                    else if (se is ContainerElement)
                                        c.Classes.Find((ce) => { if (ce.Container == se) { WriteClass(ce); return true; } return false; });
                                }
                            }
                            else
                            {
                                // Unordered mode writes all element members first, then all nested
                                // classes, each in list order.
                                foreach (var mv in memberEl)
                                    WriteElement(mv);
                                foreach (var cl in c.Classes)
                                    WriteClass(cl);
                            }
 
                        }));
                    }
                    foreach (var att in memberAttr)
                        WriteAttribute(att);
                }));
            }) : (memberAttr.Count > 0 ? (FCodeWriter)(() =>
            {
                // Inner text plus attributes: the element's text gets the inner member's type as
                // extension base, and the attributes hang off that extension.
                Element(_xs_complexT, (() =>
                {
                    Element(_xs_simpleC, (() =>
                    {
                        Element(_xs_ext, (nv) => nv.Add(_a_base, DataType(innerMember)), (() =>
                        {
                            foreach (var att in memberAttr)
                                WriteAttribute(att);
                        }));
                    }));
                }));
            }) : null)));
        }

        /// <summary>
        /// Writes one element member. When UseXMLSchemaInstance is false, a nullable member cannot
        /// use nillable, so null is signalled by an optional boolean Isnull attribute on a
        /// simpleContent extension of the member's own type. Every other member becomes a single
        /// self-closing element.
        /// </summary>
        protected void WriteElement(MemberValue mv)
        {
            if (_structure.UseXMLSchemaInstance == false && mv.Nullable)
            {
                Element(_xs_elem, (nv) =>
                {
                    nv.Add(_a_name, mv.LocalName);
                }, (() =>
                {
                    Element(_xs_complexT, (() =>
                    {
                        Element(_xs_simpleC, (() =>
                        {
                            Element(_xs_ext, (nv) =>
                            {
                                nv.Add(_a_base, DataType(mv));
                            }, (() =>
                            {
                            Element(_xs_attr, (nv) =>
                            {
                                nv.Add(_a_name, _c_isnull);
                                nv.Add(_a_type, _dt_boolean);
                                nv.Add(_a_use, _c_optional);
                            });
                            }));
                        }));
                    }));
                }));
            }
            else
            {
                Element(_xs_elem, (nv) =>
                {
                    // A member from another prefix is not declared locally; it points by ref to
                    // the declaration under its FullName.
                    if (!OtherNamespace(mv))
                    {
                        nv.Add(_a_name, mv.LocalName);
                        nv.Add(_a_type, DataType(mv));
                    }
                    else
                        nv.Add(_a_ref, mv.FullName);

                    // Nullable members become nillable; one written by ref takes nillable from
                    // its own declaration, as a ref may not carry it.
                    if (mv.Nullable && !OtherNamespace(mv))
                        nv.Add(_a_nil, _c_true);
                });
            }
        }

        /// <summary>
        /// Writes one attribute member, choosing name and type or ref as WriteElement does;
        /// nullable means use="optional", otherwise use="required".
        /// </summary>
        protected void WriteAttribute(MemberValue mv)
        {
            Element(_xs_attr, (nv) =>
            {
                if (!OtherNamespace(mv))
                {
                    nv.Add(_a_name, mv.LocalName);
                    nv.Add(_a_type, DataType(mv));
                }
                else
                    nv.Add(_a_ref, mv.FullName);

                if (mv.Nullable)
                    nv.Add(_a_use, _c_optional);
                else
                    nv.Add(_a_use, _c_required);
            });
        }

        /// <summary>
        /// All generation happens here, so a new instance already holds its finished page; GetCode
        /// is read only after the whole schema element has been written.
        /// </summary>
        public XSD(Structure s) : base(s)
        {
            WriteLine("<?xml version=" + Quote("1.0") + " encoding=" + Quote("utf-8") + "?>");
            Element(_xs_schema, (nv) =>
            {
                // attributeFormDefault is qualified only when the structure has a non-empty
                // Prefix; elementFormDefault is always qualified.
                nv.Add(_a_attrformdef, string.IsNullOrEmpty(_structure.Prefix) ? _c_unqualified : _c_qualified);
                nv.Add(_a_elformdef, _c_qualified);
                nv.Add(_a_targetns, _structure.NamespaceUri);
                nv.Add(_a_xmlns, _structure.NamespaceUri);
                nv.Add(_a_xmlnsxs, _c_uri_schema);
                // An xmlns:prefix declaration is added for each namespace whose prefix is
                // non-empty and differs from the structure's own prefix, so that prefix's names
                // can be resolved in the schema.
                foreach (var ns in _structure.NamespaceManager.Namespaces)
                    if (string.Compare(_structure.Prefix, ns.Prefix) != 0 && !string.IsNullOrEmpty(ns.Prefix))
                        nv.Add(_a_xmlns + ":" + ns.Prefix, ns.Uri);
            }, (() =>
            {
                //Imports
                foreach (var ns in _structure.NamespaceManager.Namespaces)
                    if (string.Compare(_structure.NamespaceUri, ns.Uri) != 0)
                        Element(_xs_import, (nv) =>
                        {
                            // Each namespace whose URI differs from the target namespace gets an
                            // xs:import with only a namespace attribute and no schema location.
                            nv.Add(_a_namespace, ns.Uri);
                        });

                WriteClass(_root);
            }));

            // The page key uses the root's Name, while the schema element itself is named with
            // LocalName.
            _pages.Add(_root.Name + ".xsd", GetCode());
        }

        protected string Open(string elem)
        {
            return Open(elem, null);
        }

        protected string Open(string elem, FAttributes attrCb)
        {
            return Open(elem, attrCb, false);
        }

        /// <summary>
        /// Builds a start tag, skipping null values. For example, Open("xs:element", nv =&gt;
        /// nv.Add("name", "Id"), true) gives &lt;xs:element name="Id"/&gt;; a null NamespaceUri
        /// likewise drops targetNamespace and xmlns from the schema tag.
        /// </summary>
        protected string Open(string elem, FAttributes attrCb, bool close)
        {
            Dictionary<string, string> attr = new Dictionary<string, string>();
            if (attrCb != null)
                attrCb(attr);

            string line = $"<{elem}";
            foreach (KeyValuePair<string, string> pair in attr)
                if (pair.Value != null)
                    line += $" {pair.Key}={Quote(pair.Value)}";

            return line + (close ? "/>" : ">");
        }

        protected string Close(string elem)
        {
            return $"</{elem}>";
        }

        protected void Element(string elem, FAttributes attrCb)
        {
            Element(elem, attrCb, null);
        }

        protected void Element(string elem, FCodeWriter writer)
        {
            Element(elem, null, writer);
        }

        /// <summary>
        /// With a writer, Push emits the start tag, the writer's output follows, and Pop emits the
        /// end tag. Without one, a single self-closing tag is written, so a callback cannot add
        /// children to an element whose writer is null.
        /// </summary>
        protected void Element(string elem, FAttributes attrCb, FCodeWriter writer)
        {
            if (writer != null)
            {
                Push(Open(elem, attrCb));
                writer();
                Pop(Close(elem));
            }
            else
                WriteLine(Open(elem, attrCb, true));
        }

        /// <summary>
        /// True only when the member's prefix is non-empty and differs from the structure's. For
        /// example, with structure prefix "a", member prefix "b" gives true, while "a" or an empty
        /// prefix gives false.
        /// </summary>
        protected bool OtherNamespace(MemberValue mv)
        {
            return !string.IsNullOrEmpty(mv.Prefix) && (string.Compare(mv.Prefix, _structure.Prefix) != 0);
        }

        /// <summary>
        /// Any LeafDataType not listed falls through to xs:string. Blob depends on the leaf's
        /// parser: EmbedBase64Parser gives xs:base64Binary, FileParser gives xs:anyURI, and any
        /// other parser breaks out to xs:string.
        /// </summary>
        protected string DataType(MemberValue mv)
        {
            switch (mv.DataType)
            {
                case LeafDataType.Bool: return _dt_boolean;

                case LeafDataType.String:
                case LeafDataType.Text:
                case LeafDataType.UniqueIdentifier: return _dt_string;

                case LeafDataType.Int: return _dt_integer;

                case LeafDataType.Float: return _dt_double;

                case LeafDataType.Decimal: return _dt_decimal;

                case LeafDataType.DateTime: return _dt_date;

                case LeafDataType.Blob:
                    if (mv.Leaf.Parser is Parsing.EmbedBase64Parser) return _dt_base64;
                    else if (mv.Leaf.Parser is Parsing.FileParser) return _dt_uri;
                    break;
            }
            return _dt_string;
        }

        /// <summary>
        /// Wraps the value in double quotes exactly as given; Open and the XML declaration use it
        /// for every attribute value.
        /// </summary>
        protected string Quote(string unq) { return "\"" + unq + "\""; }
    }
}
