/*
 * Generates an XSLT 1.0 stylesheet that turns an XML export of a structure into an HTML page of
 * its text content, for use in full text indexing, and stores it as a page named after the root.
 * The constructor drives the whole run. It writes a header comment, collects namespaces into one
 * manager, and writes the stylesheet element with an xmlns attribute for each namespace. It then
 * writes a root template whose body comes from WriteHtml, followed by a script block of URI
 * helpers. FindNamespaces must run before the stylesheet element is written, because both the
 * xmlns list and every XPath built later read their prefixes from that manager.
 */
using Marshal.Model;

namespace Marshal.Code
{
    /// <summary>
    /// Example code for XSLT to create fulltext index from xml export.
    /// </summary>
    public class XSLT_FULLTEXT : Generator
    {
        public XSLT_FULLTEXT(Structure s)
            : base(s)
        {
            WriteLine("<?xml version=" + Quote("1.0") + " encoding=" + Quote("utf-8") + "?>");
            WriteComments();
            // The fixed prefixes are registered first, so that FindNamespaces has to find another
            // prefix for any structure namespace that clashes with them; the empty prefix makes
            // XHTML the default namespace.
            NamespaceManager nsMngr = new NamespaceManager();
            nsMngr.Add("http://www.w3.org/1999/xhtml", "");
            nsMngr.Add("http://www.w3.org/1999/XSL/Transform", "xsl");
            nsMngr.Add("urn:schemas-microsoft-com:xslt", "msxsl");
            nsMngr.Add("urn:http://r2bsoftware.com/moais", "moais");
            nsMngr.Add(s.Namespace.Uri, "exp");
            // Adds the namespaces of exported elements that are not already registered, walking
            // the structure depth first.
            FindNamespaces(nsMngr, s);
            Push("<xsl:stylesheet version=" + Quote("1.0"));
            foreach (Namespace ns in nsMngr.Namespaces)
            {
                // An empty prefix gives a plain xmlns="uri" attribute; the prefix "xsl" gives
                // xmlns:xsl="uri".
                WriteLine("xmlns" + (string.IsNullOrEmpty(ns.Prefix) ? "" : ":" + ns.Prefix) + "=\"" + ns.Uri + "\"");
            }
            // Closes the stylesheet start tag that was opened above, after all the namespace
            // attributes.
            WriteLine(">");
            WriteLine("<xsl:output encoding=" + Quote("utf-8") + " method=" + Quote("html") + " indent=" + Quote("yes") + "/>");
            Push("<xsl:template match=" + Quote("/") + ">");
            // Writes the HTML5 doctype as literal text with escaping disabled, so that it appears
            // verbatim ahead of the html element.
            WriteLine("<xsl:text disable-output-escaping=" + Quote("yes") + "><![CDATA[<!DOCTYPE html>]]></xsl:text>");
            WriteHtml(nsMngr, s);
            Pop("</xsl:template>");

            // Exposes the JScript functions to stylesheet expressions under the moais prefix, as
            // moais:uriencode and so on; only processors that support msxsl:script will run them.
            Push("<msxsl:script language=\"JScript\" implements-prefix=\"moais\">");
            Push("<![CDATA[");
            Push("function uriencode(s) {");
            WriteLine("return encodeURIComponent(s);");
            Pop("}");
            Push("function uriencodepath(s) {");
            Push("if(s.lastIndexOf('file://') === 0)");
            WriteLine("return s;");
            Pop("return encodeURI(s);");
            Pop("}");
            Push("function uridecode(s) {");
            WriteLine("return decodeURIComponent(s);");
            Pop("}");
            Pop("]]>");
            Pop("</msxsl:script>");

            Pop("</xsl:stylesheet>");
            // A root named Case is stored as Case.xslt.
            _pages.Add(_root.Name + ".xslt", GetCode());
        }

        /// <summary>
        /// Adds no escaping, so a value that contains a double quote would produce a broken
        /// attribute; "1.0" becomes "\"1.0\"".
        /// </summary>
        protected string Quote(string unq)
        {
            return ("\"" + unq + "\"");
        }

        protected void WriteComments()
        {
            WriteLine("<!--");
            WriteLine("     Auto-generated example xslt code for creating full text indexes of Marshal export files.");
            WriteLine("     The purpose of the code is to exemplify how to transform your xml document to htmt");
            WriteLine("     to be used with e.g. Microsoft SQL Server fulltext indexes.");
            WriteLine("     Use the code you need in your final xslt.\r\n");
            // The "s" format with the invariant culture gives a sortable yyyy-MM-ddTHH:mm:ss stamp
            // that does not depend on locale.
            WriteLine("     Generated at " + System.DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture));
            WriteLine("     Applies to exports of namespace " + _structure.NamespaceUri);
            WriteLine("-->");
        }

        /// <summary>
        /// Recursion stops at any element that is not exported, so nothing beneath it adds a
        /// namespace. A URI that is already registered is skipped, and if the element's own prefix
        /// is taken, the manager suggests a free one instead.
        /// </summary>
        protected void FindNamespaces(NamespaceManager nsMngr, StructureElement se)
        {
            if (se.XmlExport)
            {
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

        protected void WriteHtml(NamespaceManager nsMngr, StructureElement se)
        {
            Push("<html lang=\"sv\">");
            WriteHead(nsMngr, se);
            WriteBody(nsMngr, se);
            Pop("</html>");
        }

        protected void WriteHead(NamespaceManager nsMngr, StructureElement se)
        {
            Push("<head>");
            WriteLine(@"<meta charset=""utf-8"" />");
            WriteLine(@"<meta name=""generator"" content=""Marshal OAIS - http://www.vendor.example"" />");
            WriteLine("<title>" + _root.Name + "</title>");
            Pop("</head>");
        }

        protected string CssClass(string baseName)
        {
            return SafeName.SafeCSS(baseName).ToLower();
        }

        protected string CssClass(StructureElement se, bool recursive = false)
        {
            // With recursive set, the name is the element's model path joined by "-" instead of
            // just its XML element name; both are passed through SafeCSS and lowercased.
            return CssClass(recursive ? se.ModelPath("-") : se.XmlElement);
        }

        protected string XPath(NamespaceManager nsMngr, StructureElement se)
        {
            Namespace ns = nsMngr.GetNamespaceByUri(se.Namespace.Uri);
            if (ns != null)
            {
                if (se is ContainerElement || (se is Leaf && (se as Leaf).XmlType != LeafXmlType.Attribute))
                {
                    return ns.Prefix + ":" + se.XmlElement;
                }
                else
                {
                    return "@" + ((string.Compare(ns.Uri, _structure.Namespace.Uri) == 0) ? "" : (ns.Prefix + ":")) + se.XmlElement;
                }
            }
            return "";
        }

        protected void WriteMarkup(NamespaceManager nsMngr, StructureElement se)
        {
            // Each exported container becomes a for-each over its matching nodes, wrapping a div
            // that holds its children's markup. Each exported leaf is wrapped in an xsl:if that
            // tests both that the node exists and that it is not empty.
            if (se.XmlExport)
            {
                if (se is ContainerElement)
                {
                    Push("<xsl:for-each select=\"" + XPath(nsMngr, se) + "\">");
                    Push("<div>");
                    foreach (StructureElement child in (se as ContainerElement).Children)
                    {
                        WriteMarkup(nsMngr, child);
                    }
                    Pop("</div>");
                    Pop("</xsl:for-each>");
                }
                else if (se is Leaf)
                {
                    Push("<xsl:if test=\"" + XPath(nsMngr, se) + " and " + XPath(nsMngr, se) + " != ''\">");
                    // An xlink:href attribute prints only the text after "./", so "./files/a.pdf"
                    // becomes "files/a.pdf".
                    if ((se as Leaf).XmlType == LeafXmlType.Attribute && string.Compare(se.XmlElement, "href") == 0 && string.Compare(se.Namespace.Prefix, "xlink") == 0)
                    {
                        WriteLine("<p><xsl:value-of select=\"substring-after(@xlink:href, './')\"/></p>");
                    }
                    else if ((se as Leaf).DataType == LeafDataType.Bool)
                    {
                        // For a boolean, the element name itself is written when the value is
                        // 'true', and nothing is written otherwise; the indexed text therefore
                        // carries the field name as a keyword.
                        Push("<p>");
                        Push("<xsl:choose>");
                        Push(string.Format("<xsl:when test=\"{0} = 'true'\">", XPath(nsMngr, se)));
                        WriteLine(string.Format("{0}", se.XmlElement));
                        Pop("</xsl:when>");
                        WriteLine("<xsl:otherwise>");
                        WriteLine("</xsl:otherwise>");
                        Pop("</xsl:choose>");
                        Pop("</p>");
                    }
                    else if ((se as Leaf).DataType == LeafDataType.DateTime)
                    {
                        // Keeps the first ten characters, which is the yyyy-MM-dd date part of an
                        // xs:dateTime value.
                        WriteLine("<p><xsl:value-of select=\"substring(" + XPath(nsMngr, se) + ", 1, 10)\"/></p>");
                    }
                    else if ((se as Leaf).DataType == LeafDataType.String || (se as Leaf).DataType == LeafDataType.Text)
                    {
                        WriteLine("<p><xsl:value-of select=\"" + XPath(nsMngr, se) + "\"/></p>");
                    }
                    else
                    {
                        // Other data types are still emitted, but inside an XML comment, so they
                        // stay in the stylesheet as examples without producing output.
                        Push("<!--");
                        WriteLine("<p><xsl:value-of select=\"" + XPath(nsMngr, se) + "\"/></p>");
                        Pop("-->");
                    }
                    Pop("</xsl:if>");
                }
            }
        }

        protected void WriteBody(NamespaceManager nsMngr, StructureElement se)
        {
            Push("<body>");
            // When a root element name is set, the markup is nested in a for-each over
            // prefix:root, so the XPaths inside are relative to that root element.
            if (!string.IsNullOrEmpty(_structure.XmlRootElement))
            {
                Namespace ns = nsMngr.GetNamespaceByUri(_structure.Namespace.Uri);
                Push("<xsl:for-each select=\"" + ns.Prefix + ":" + _structure.XmlRootElement + "\">");
            }
            WriteMarkup(nsMngr, se);
            if (!string.IsNullOrEmpty(_structure.XmlRootElement))
            {
                Pop("</xsl:for-each>");
            }
            Pop("</body>");
        }
    }
}
