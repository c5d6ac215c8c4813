using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Marshal.Model;

namespace Marshal.Importing
{
    /// <summary>
    /// Reads an export back and runs the import statements of the model it was made with. The model is the
    /// structure embedded in the export (ExportEmbedStructure); an export without one can't be imported.
    /// </summary>
    public class Import
    {
        public Import()
        {
        }

        /// <summary>
        /// Imports an export on disk: its XML file (&lt;name&gt;\&lt;name&gt;.xml), its index (&lt;name&gt;\&lt;name&gt;_index.xml)
        /// or the .zip holding the export folder.
        /// </summary>
        public void Run(string exportFile)
        {
            if (string.Compare(Path.GetExtension(exportFile), ".zip", true) == 0)
            {
                string name = Path.GetFileNameWithoutExtension(exportFile);
                string tmpDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                try
                {
                    ZipFile.ExtractToDirectory(exportFile, tmpDir);
                    string[] files = Directory.GetFiles(tmpDir, name + "_index.xml", SearchOption.AllDirectories);
                    if (files.Length == 0)
                    {
                        files = Directory.GetFiles(tmpDir, name + ".xml", SearchOption.AllDirectories);
                    }
                    if (files.Length == 0)
                    {
                        throw new Exception(string.Format("The archive \"{0}\" holds no export file \"{1}.xml\" or \"{1}_index.xml\".", exportFile, name));
                    }
                    Run(files[0]);
                }
                finally
                {
                    if (Directory.Exists(tmpDir))
                    {
                        Directory.Delete(tmpDir, true);
                    }
                }
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(exportFile);
            Structure structure = EmbeddedStructure(doc);
            if (Path.GetFileName(exportFile).EndsWith("_index.xml", StringComparison.OrdinalIgnoreCase))
            {
                // Each index entry refers by xlink:href to the document of one structure row, relative to the export folder.
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (IsTop(node, structure))
                    {
                        string file = Path.Combine(Path.GetDirectoryName(exportFile), node.Attributes["href", "http://www.w3.org/1999/xlink"].Value);
                        XmlDocument recordDoc = new XmlDocument();
                        recordDoc.Load(file);
                        Save(structure, recordDoc, file);
                    }
                }
            }
            else
            {
                Save(structure, doc, exportFile);
            }
        }

        /// <summary>
        /// Imports an export held in memory (Export.Run to a stream). File-valued leaves have no folder to be read from.
        /// </summary>
        public void RunInMemory(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // Text decoded from the export's UTF-8 bytes starts with the byte-order mark, which LoadXml refuses.
            doc.LoadXml(xml.TrimStart('\uFEFF'));
            Save(EmbeddedStructure(doc), doc, null);
        }

        /// <summary>
        /// The model embedded in the export: the Structure element under the document element.
        /// </summary>
        private static Structure EmbeddedStructure(XmlDocument doc)
        {
            XmlNode node = doc.DocumentElement.SelectSingleNode("*[local-name()='Structure'][*[local-name()='MarshalLibrary']]");
            if (node == null)
            {
                throw new Exception("The export holds no embedded structure (ExportEmbedStructure), so its import statements are unknown.");
            }
            return new Structure(node);
        }

        /// <summary>
        /// Runs the import statements once per exported top element: the document element itself, or each
        /// of its children written for the structure's top query.
        /// </summary>
        private static void Save(Structure structure, XmlDocument doc, string xmlFilePath)
        {
            if (IsTop(doc.DocumentElement, structure))
            {
                new ImportStructure(structure, doc.DocumentElement, xmlFilePath).Save();
                return;
            }
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (IsTop(node, structure))
                {
                    new ImportStructure(structure, node, xmlFilePath).Save();
                }
            }
        }

        private static bool IsTop(XmlNode node, Structure structure)
        {
            return node.NodeType == XmlNodeType.Element && node.LocalName == structure.XmlElement && node.NamespaceURI == (structure.NamespaceUri ?? "");
        }
    }
}
