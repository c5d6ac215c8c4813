/*
 * Produces an XSLT 1.0 stylesheet that turns an XML export of a Structure into JSON text, doing
 * all the work in the constructor and storing the result in _pages under the root name plus
 * ".xslt". The constructor registers fixed namespace prefixes and the structure's own namespace as
 * "exp", then walks the structure tree with FindNamespaces to add each exported element's
 * namespace. It then writes the stylesheet start tag with its xmlns declarations, the global
 * parameters, text output settings and a recursive escape-quot template. Last comes a template
 * matching "/", which WriteBody fills with a "$moais-roots" object of escaped parameter values.
 * After that object, WriteMarkup recurses through the tree, emitting JSON objects, arrays and leaf
 * values and using IsLastChild to place commas.
 */
using System;
using Marshal.Model;

namespace Marshal.Code
{
    public class XSLT_JSON : Generator
    {
        public XSLT_JSON(Structure s)
            : base(s)
        {
            // The XML declaration is written before anything else because XML allows it only at
            // the very start of the document.
            WriteLine("<?xml version=" + Quote("1.0") + " encoding=" + Quote("utf-8") + "?>");

            // Write Comments
            WriteComments();

            // initialize
            NamespaceManager nsMngr = new NamespaceManager();
            nsMngr.Add("http://www.w3.org/1999/xhtml", "");
            nsMngr.Add("http://www.w3.org/1999/XSL/Transform", "xsl");
            nsMngr.Add("urn:schemas-microsoft-com:xslt", "msxsl");
            nsMngr.AddXMLSchemaInstanceNamespace();
            nsMngr.Add("urn:http://modelvendor.example/moais", "moais");
            // The structure's own namespace gets the fixed prefix "exp", so XPath builds element
            // paths such as exp:Title and WriteBody's root for-each selects exp:Root.
            nsMngr.Add(s.Namespace.Uri, "exp");

            // find required namespaces
            FindNamespaces(nsMngr, s);

            // <xsl:stylesheet ...
            Push("<xsl:stylesheet version=" + Quote("1.0"));

            // namespaces
            foreach (Namespace nsp in nsMngr.Namespaces)
            {
                // Each namespace becomes an attribute of the still-open stylesheet start tag; an
                // empty prefix yields a plain xmlns default declaration.
                WriteLine(string.Format(
                    "xmlns{0}=\"{1}\"",
                    (string.IsNullOrEmpty(nsp.Prefix) ? "" : ":" + nsp.Prefix),
                    nsp.Uri));
            }

            // close <xsl:stylesheet ..
            WriteLine(">");

            // Params
            WriteLine("<xsl:param name=" + Quote("documentRoot") + " />");
            // Global parameters are supplied by whoever runs the transform; a parameter that is
            // not supplied evaluates to an empty string, and WriteBody echoes most of them into
            // "$moais-roots".
            WriteLine("<xsl:param name=" + Quote("encDocumentRoot") + " />");
            WriteLine("<xsl:param name=" + Quote("downloadAid") + " />");
            WriteLine("<xsl:param name=" + Quote("findingAid") + " />");
            WriteLine("<xsl:param name=" + Quote("analytics") + " />");
            WriteLine("<xsl:param name=" + Quote("moaisFormHref") + " />");
            WriteLine("<xsl:param name=" + Quote("friendlyUrls") + " />");
            WriteLine("<xsl:param name=" + Quote("friendlyNavRoot") + " />");
            WriteLine("<xsl:param name=" + Quote("friendlyViewRoot") + " />");
            WriteLine("<xsl:param name=" + Quote("friendlyApiRoot") + " />");
            WriteLine("<xsl:param name=" + Quote("friendlyMarkupRoot") + " />");
            WriteLine("<xsl:param name=" + Quote("friendlyBrowseRoot") + " />");
            WriteLine("<xsl:param name=" + Quote("encFormPath") + " />");
            WriteLine("<xsl:param name=" + Quote("formPath") + " />");
            WriteLine("<xsl:param name=" + Quote("item") + " />");
            WriteLine("<xsl:param name=" + Quote("encItem") + " />");
            WriteLine("<xsl:param name=" + Quote("itemRoot") + " />");
            WriteLine("<xsl:param name=" + Quote("encItemRoot") + " />");

            // Output
            WriteLine("<xsl:output method=\"text\" encoding=\"UTF-8\" omit-xml-declaration=\"yes\" indent=\"no\" media-type=\"application/json\" />");

            // escape-quot
            Push("<xsl:template name=\"escape-quot\">");
            // Recursive template that escapes each quote, backslash, line feed, carriage return
            // and tab for a JSON string. For example, a"b\c comes out as a\"b\\c. Each call
            // deals with one of these characters, the first of search-chars: the text before it
            // goes on to the others, the text after it to this one again.
            WriteLine("<xsl:param name=\"source-string\" />");
            // Five characters to look for, in order: double quote, backslash, line feed, carriage
            // return and tab, written as XML references inside the attribute.
            WriteLine("<xsl:param name=\"search-chars\" select=\"'&quot;\\&#10;&#13;&#9;'\" />");
            // Five two-character replacements in the same order as search-chars, which gives \" \\
            // \n \r \t in the stylesheet once the XML is parsed.
            WriteLine("<xsl:param name=\"replacements\" select=\"'\\&quot;\\\\\\n\\r\\t'\" />");
            WriteLine("<xsl:variable name=\"search-string\" select=\"substring($search-chars, 1, 1)\" />");
            // Takes the pair at the head of the list, because each replacement is two characters
            // long while each search character is one.
            WriteLine("<xsl:variable name=\"replacement-string\" select=\"substring($replacements, 1, 2)\" />");
            Push("<xsl:choose>");
            // An empty search list ends the recursion, and whatever text remains is output
            // unchanged.
            Push("<xsl:when test=\"not($search-string)\">");
            WriteLine("<xsl:value-of select=\"$source-string\" />");
            Pop("</xsl:when>");
            Push("<xsl:when test=\"contains($source-string, $search-string)\">");
            Push("<xsl:call-template name=\"escape-quot\">");
            WriteLine("<xsl:with-param name=\"source-string\" select=\"substring-before($source-string, $search-string)\" />");
            // Both lists advance by one item together (one character of search-chars, two of
            // replacements), which keeps the i-th search character matched with the i-th
            // replacement; advancing only one would shift every later mapping.
            WriteLine("<xsl:with-param name=\"search-chars\" select=\"substring($search-chars, 2)\" />");
            WriteLine("<xsl:with-param name=\"replacements\" select=\"substring($replacements, 3)\" />");
            Pop("</xsl:call-template>");
            WriteLine("<xsl:value-of select=\"$replacement-string\" />");
            Push("<xsl:call-template name=\"escape-quot\">");
            WriteLine("<xsl:with-param name=\"source-string\" select=\"substring-after($source-string, $search-string)\" />");
            WriteLine("<xsl:with-param name=\"search-chars\" select=\"$search-chars\" />");
            WriteLine("<xsl:with-param name=\"replacements\" select=\"$replacements\" />");
            Pop("</xsl:call-template>");
            Pop("</xsl:when>");
            Push("<xsl:otherwise>");
            // The current character does not occur in the text, so the text is passed on with the
            // next character. For "x<TAB>y", the quote, backslash, LF and CR steps all land here
            // before the tab step splits it into x, \t and y.
            Push("<xsl:call-template name=\"escape-quot\">");
            WriteLine("<xsl:with-param name=\"source-string\" select=\"$source-string\" />");
            WriteLine("<xsl:with-param name=\"search-chars\" select=\"substring($search-chars, 2)\" />");
            WriteLine("<xsl:with-param name=\"replacements\" select=\"substring($replacements, 3)\" />");
            Pop("</xsl:call-template>");
            Pop("</xsl:otherwise>");
            Pop("</xsl:choose>");
            Pop("</xsl:template>");

            // JSON
            Push("<xsl:template match=" + Quote("/") + ">");
            // Runs inside the template on the document node, so the top-level select expressions
            // in the generated markup are evaluated from the document node.
            WriteJson(nsMngr, s);
            Pop("</xsl:template>");

            // </xsl:stylesheet>
            Pop("</xsl:stylesheet>");

            // add to lib
            _pages.Add(_root.Name + ".xslt", GetCode());
        }

        #region helpers

        /// <summary>
        /// Puts the text verbatim between double quotes, for example Quote("1.0") gives "1.0".
        /// </summary>
        protected string Quote(string unq)
        {
            return "\"" + unq + "\"";
        }

        /// <summary>
        /// Produces "name":"value"; in WriteBody the value is an escape-quot call, so the escaped
        /// parameter text lands between the quotes at transform time.
        /// </summary>
        protected string JsonVal(string name, string value)
        {
            return string.Format("{0}:{1}", Quote(name), Quote(value));
        }

        protected void WriteComments()
        {
            WriteLine("<!--");
            WriteLine("     Auto-generated example xslt code for transforming Marshal export files to JSON.");
            WriteLine("     The purpose of the code is to exemplify how to transform your xml document to JSON.");
            WriteLine("     Copy the code you need to your final xslt.\r\n");
            // The timestamp uses the sortable "s" pattern with the invariant culture, so it reads
            // the same on any machine locale.
            WriteLine("     Generated at " + DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture));
            WriteLine("     Applies to exports of namespace " + _structure.NamespaceUri);
            WriteLine("-->");
        }

        protected void FindNamespaces(NamespaceManager nsMngr, StructureElement se)
        {
            // Elements that are not exported are skipped along with their whole subtree, because
            // the recursion below runs only for exported ones.
            if (se.XmlExport)
            {
                // A namespace already registered by URI is left as is. A new URI whose prefix is
                // already taken gets a suggested free prefix; otherwise it keeps its own prefix.
                if (nsMngr.GetNamespaceByUri(se.Namespace.Uri) == null)
                {
                    if (nsMngr.GetNamespaceByPrefix(se.Namespace.Prefix) != null)
                    {
                        nsMngr.Add(se.Namespace.Uri, nsMngr.SuggestAvailablePrefix(se.Namespace.Uri));
                    }
                    else
                    {
                        nsMngr.Add(se.Namespace.Uri, se.Namespace.Prefix);
                    }
                }

                if (se is ContainerElement)
                {
                    foreach (StructureElement child in (se as ContainerElement).Children)
                    {
                        FindNamespaces(nsMngr, child);
                    }
                }
            }
        }

        protected void WriteJson(NamespaceManager nsMngr, Structure se)
        {
            // Write Markup
            WriteBody(nsMngr, se);
        }

        protected string CssClass(string baseName)
        {
            return SafeName.SafeCSS(baseName).ToLower();
        }

        /// <summary>
        /// With recursive set, the class name is built from the model path joined by hyphens
        /// instead of the element name alone, and is then made CSS-safe and lower-cased.
        /// </summary>
        protected string CssClass(StructureElement se, bool recursive = false)
        {
            return CssClass(recursive ? se.ModelPath("-") : se.XmlElement);
        }

        protected string XPath(NamespaceManager nsMngr, StructureElement se)
        {
            // Looks the prefix up by URI in the manager, so it uses the prefix actually
            // registered, which may differ from the element's own prefix after a collision.
            Namespace ns = nsMngr.GetNamespaceByUri(se.Namespace.Uri);

            if (ns != null)
            {
                // Containers and non-attribute leaves select child elements with their registered
                // prefix, for example exp:Title.
                if (se is ContainerElement || (se is Leaf && (se as Leaf).XmlType != LeafXmlType.Attribute))
                {
                    return ns.Prefix + ":" + se.XmlElement;
                }
                else
                {
                    // Attributes in the structure's own namespace are selected without a prefix,
                    // such as @Id, while attributes from any other registered namespace get their
                    // prefix, such as @p:Id.
                    return "@" + (string.Compare(ns.Uri, _structure.Namespace.Uri) == 0 ? "" : ns.Prefix + ":") + se.XmlElement;
                }
            }

            // An unregistered namespace yields an empty path.
            return "";
        }

        protected void WriteMarkup(NamespaceManager nsMngr, StructureElement se)
        {
            // Non-exported elements write nothing, and neither does anything beneath them.
            if (se.XmlExport)
            {
                if (se is ContainerElement)
                {
                    // query - used with elements and attributes
                    if (se is QueryElement)
                    {
                        // additional markup
                        if ((se as QueryElement).MaxOccurrences == EMaxOccurrences.Unbounded)
                        {
                            // array
                            Push(string.Format(
                                "{0}: [",
                                Quote(se.XmlElement)
                            ));

                            // repeater
                            Push(string.Format(
                                "<xsl:for-each select=\"{0}\">",
                                XPath(nsMngr, se)
                            ));
                        }
                        else
                        {
                            // apply-templates
                            Push(string.Format(
                                "<xsl:for-each select=\"{0}\">",
                                XPath(nsMngr, se)
                            ));

                            // object
                            Push(string.Format(
                                "{0}: {1}",
                                Quote(se.XmlElement),
                                "{"
                            ));
                        }

                        // This comes after the for-each is opened, so each repeated node gets its
                        // own braces within the array.
                        if ((se as QueryElement).MaxOccurrences == EMaxOccurrences.Unbounded)
                        {
                            // object
                            Push("{");
                        }

                        // children
                        foreach (StructureElement child in (se as QueryElement).Children)
                        {
                            WriteMarkup(nsMngr, child);
                        }

                        // additional markup
                        if ((se as QueryElement).MaxOccurrences == EMaxOccurrences.Unbounded)
                        {
                            // object
                            Pop(string.Format(
                                "{0}{1}",
                                "}<xsl:if test=\"position() != last()\">, </xsl:if>",
                                ""
                            ));
                        }

                        // additional markup
                        if ((se as QueryElement).MaxOccurrences == EMaxOccurrences.Unbounded)
                        {
                            // repeater
                            Pop("</xsl:for-each>");

                            // array
                            Pop(string.Format(
                                "{0}{1}",
                                "]",
                                IsLastChild(se) ? "" : ", "
                            ));
                        }
                        else
                        {
                            // object
                            Pop(string.Format(
                                "{0}{1}",
                                "}",
                                IsLastChild(se) ? "" : ", "
                            ));

                            // apply-templates
                            Pop("</xsl:for-each>");
                        }
                    }
                    // placeholder
                    else if (se is PlaceHolder)
                    {
                        // object
                        Push(string.Format(
                            "{0}: {1}",
                            Quote(se.XmlElement),
                            "{"
                        ));

                        // apply-templates
                        Push(string.Format(
                            "<xsl:for-each select=\"{0}\">",
                            XPath(nsMngr, se)
                        ));

                        // children
                        foreach (StructureElement child in (se as PlaceHolder).Children)
                        {
                            WriteMarkup(nsMngr, child);
                        }

                        // apply-templates
                        Pop("</xsl:for-each>");

                        // object
                        Pop(string.Format(
                            "{0}{1}",
                            "}",
                            IsLastChild(se) ? "" : ", "
                        ));
                    }
                }
                else if (se is Leaf)
                {
                    // A leaf becomes "name": "escaped text", or null when the node is missing. For
                    // elements, an xsi:nil='true' attribute also gives null. Attributes cannot carry xsi:nil,
                    // so no filter is added for them. An empty existing element gives "".
                    WriteLine(string.Format(
                        "{0}: <xsl:choose><xsl:when test=\"{1}{4}\">\"<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"{2}\" /></xsl:call-template>\"</xsl:when><xsl:otherwise>null</xsl:otherwise></xsl:choose>{3}",
                        Quote(se.XmlElement),
                        XPath(nsMngr, se),
                        XPath(nsMngr, se),
                        IsLastChild(se) ? "" : ", ",
                        (se as Leaf).XmlType == LeafXmlType.Attribute ? "" : "[not(@xsi:nil='true')]"
                    ));
                }
            }
        }

        // used to add commas between xml properties
        protected bool IsLastChild(StructureElement se)
        {
            // An element with no parent is treated as last, so it never gets a trailing comma.
            if (se.Parent == null)
            {
                return true;
            }

            // Scans the siblings from the end to find the last exported one, because non-exported
            // siblings write nothing and a comma before them would be left dangling. With children
            // A and B exported and C not, B counts as last and A gets a comma.
            for (int i = (se.Parent as ContainerElement).Children.Count - 1; i >= 0; i--)
            {
                if ((se.Parent as ContainerElement).Children[i].XmlExport)
                {
                    return (se.Parent as ContainerElement).Children[i] == se ? true : false;
                }
            }

            // Reached only when no sibling is exported.
            return true;
        }

        protected void WriteBody(NamespaceManager nsMngr, Structure se)
        {
            // begin
            Push("{");

            // moaisRoots...
            Push(string.Format(
                "{0}: {1}",
                Quote("$moais-roots"),
                "{"
            ));

            // Each parameter value goes through escape-quot at transform time, so quotes,
            // backslashes and control characters in it cannot break the JSON string; every entry
            // but the last carries a trailing comma.
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$documentRoot",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$documentRoot\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$encDocumentRoot",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$encDocumentRoot\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$moaisFormHref",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$moaisFormHref\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$friendlyNavRoot",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$friendlyNavRoot\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$friendlyViewRoot",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$friendlyViewRoot\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$friendlyApiRoot",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$friendlyApiRoot\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$friendlyMarkupRoot",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$friendlyMarkupRoot\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$friendlyBrowseRoot",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$friendlyBrowseRoot\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$encFormPath",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$encFormPath\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$formPath",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$formPath\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$item",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$item\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$encItem",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$encItem\" /></xsl:call-template>"
                )
            ));
            WriteLine(string.Format(
                "{0},",
                JsonVal(
                    "$itemRoot",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$itemRoot\" /></xsl:call-template>"
                )
            ));
            // The final entry has no comma so that the object closes validly.
            WriteLine(string.Format(
                "{0}",
                JsonVal(
                    "$encItemRoot",
                    "<xsl:call-template name=\"escape-quot\"><xsl:with-param name=\"source-string\" select=\"$encItemRoot\" /></xsl:call-template>"
                )
            ));

            // The comma after the closing brace separates "$moais-roots" from the markup that
            // WriteMarkup writes next.
            Pop("}, ");

            // When a root element name is set, the for-each moves the context from the document
            // node to that root element, for example exp:Root, so that the child paths built by
            // XPath resolve beneath it.
            if (!string.IsNullOrEmpty(_structure.XmlRootElement))
            {
                // The structure namespace was registered under "exp" in the constructor, so this
                // lookup finds that prefix.
                Namespace ns = nsMngr.GetNamespaceByUri(_structure.Namespace.Uri);

                Push(string.Format(
                    "<xsl:for-each select=\"{0}\">",
                    ns.Prefix + ":" + _structure.XmlRootElement
                ));
            }

            WriteMarkup(nsMngr, se);

            // Uses the same condition as the opening for-each, so the tag is closed only when it
            // was opened.
            if (!string.IsNullOrEmpty(_structure.XmlRootElement))
            {
                Pop("</xsl:for-each>");
            }

            // end
            Pop("}");
        }

        #endregion
    }
}
