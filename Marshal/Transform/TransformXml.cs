using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Marshal.Transform
{
    /// <summary>
    /// Runs an XSLT stylesheet on an xml document.
    /// </summary>
    public static class TransformXml
    {
        /// <summary>
        /// Transforms the xml with the stylesheet and hands the result, positioned at its start,
        /// to the callback. Neither document may load a DTD or external resources.
        /// </summary>
        public static void Transform(Stream xml, Stream xslt, XsltArgumentList arguments, Action<MemoryStream> result)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;

            XslCompiledTransform transform = new XslCompiledTransform();
            using (XmlReader xsltReader = XmlReader.Create(xslt, settings))
            {
                transform.Load(xsltReader, XsltSettings.Default, null);
            }

            using (XmlReader xmlReader = XmlReader.Create(xml, settings))
            using (MemoryStream output = new MemoryStream())
            {
                transform.Transform(xmlReader, arguments, output);
                output.Position = 0;
                result(output);
            }
        }
    }
}
