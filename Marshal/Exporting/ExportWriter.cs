/*
 * An XmlTextWriter for export output that writes to a file path, memory stream or buffered stream,
 * and adds a four-argument attribute writer that leaves out the namespace when no prefix is given.
 */
using System.Xml;
using System.IO;

namespace Marshal.Exporting
{
    public class ExportWriter : XmlTextWriter
    {
        /// <summary>
        /// With no prefix the attribute is written without a namespace, and ns is ignored.
        /// </summary>
        public void WriteAttributeString(string prefix, string localName, string ns, string value)
        {
            if (string.IsNullOrEmpty(prefix))
                base.WriteAttributeString(localName, value);
            else
                base.WriteAttributeString(prefix, localName, ns, value);
        }
        /// <summary>
        /// XmlTextWriter opens the file at path itself, overwriting any existing file.
        /// </summary>
        public ExportWriter(string path, System.Text.Encoding enc) : base(path, enc)
        {
        }
        public ExportWriter(MemoryStream ms, System.Text.Encoding enc) : base(ms, enc)
        {
        }
        public ExportWriter(BufferedStream bs, System.Text.Encoding enc) : base(bs, enc)
        {
        }
    }
}
