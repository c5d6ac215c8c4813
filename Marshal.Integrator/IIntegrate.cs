/*
 * Runs an export synchronously and returns its single XML file as a string in one SOAP call. It
 * fetches the structure from the repository and exports into a temporary GUID-named directory,
 * optionally running the import. It then reads the file as UTF-8 and deletes the directory on both
 * success and failure. Exports that produce anything other than exactly one file, matching *.xml,
 * are rejected.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Text;
using Marshal.Exporting;

namespace Marshal.Integrator
{
    [WebService(Namespace = "http://sylebex.com/Marshal.Integrator.IIntegrate/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class IIntegrate : System.Web.Services.WebService
    {
        /// <summary>
        /// Same name=value&amp;... parsing as IExport, but UrlDecode is called without an encoding
        /// argument. Pairs without exactly one '=' are skipped, and a duplicate name throws.
        /// </summary>
        private Dictionary<string, string> ResolveHeaderElements(string headerElements)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(headerElements))
            {
                foreach (string headerElement in headerElements.Split(new char[] { '&' }))
                {
                    string[] nvPair = headerElement.Split(new char[] { '=' });
                    if (nvPair.Length == 2)
                    {
                        dic.Add(HttpUtility.UrlDecode(nvPair[0]), HttpUtility.UrlDecode(nvPair[1]));
                    }
                }
            }
            return dic;
        }

        [WebMethod]
        public string Read(string marshalStructureName, string exportFilter, string customExportHeader, bool executeImport)
        {
            string exportedXml = string.Empty;
            if (string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["ExportRootDirectory"]))
            {
                throw new Exception("Invalid export root directory");
            }
            string exportRootDirectory = Server.MapPath(System.Configuration.ConfigurationManager.AppSettings["ExportRootDirectory"]).TrimEnd(new char[] { '\\', '/' });
            if (!Directory.Exists(exportRootDirectory))
            {
                Directory.CreateDirectory(exportRootDirectory);
            }
            // Requested under the service name Marshal.Integrator, whereas IExport asks for
            // Marshal.Archiver.
            MemoryStream ms = RepositoryClient.GetMarshalStructure(marshalStructureName, "Marshal.Integrator");
            if (ms == null)
            {
                throw new Exception("Marshal structure \"" + marshalStructureName + "\" not found");
            }
            Model.Structure structure = Engine.LoadStructure(ms);
            ms.Dispose();
            // The GUID only names the temporary directory; unlike in IExport it is never returned.
            string session = Guid.NewGuid().ToString();
            string exportDirectory = exportRootDirectory + @"\" + session;
            Directory.CreateDirectory(exportDirectory);
            try
            {
                Globals.EventLogger.LogEvents = true;
                Exporting.Export exporter = new Exporting.Export();
                exporter.Filter = exportFilter;
                exporter.ExportHeaderElements = ResolveHeaderElements(customExportHeader);
                string exportFile = exporter.Run(structure, exportDirectory, DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture).Replace(":", ";"));
                // Both searches include subdirectories. Together they require exactly one file in
                // the whole tree, and that file must match *.xml.
                string[] allFiles = Directory.GetFiles(exportDirectory, "*", SearchOption.AllDirectories);
                string[] xmlFiles = Directory.GetFiles(exportDirectory, "*.xml", SearchOption.AllDirectories);
                if (allFiles.Length == 1 && xmlFiles.Length == 1)
                {
                    if (executeImport && Engine.HasImportRules(structure))
                    {
                        // The import runs on the path returned by Run, before the XML is read.
                        new Importing.Import().Run(exportFile);
                    }
                    exportedXml = File.ReadAllText(xmlFiles[0], System.Text.Encoding.UTF8);
                }
                else
                {
                    string err = "The export job did not result in exactly one export file. Use the IExport interface to retrieve export jobs of any size.";
                    Globals.EventLogger.Log(err, System.Diagnostics.EventLogEntryType.Warning);
                    throw new Exception(err);
                }
                // Cleanup on the success path; the catch below does the same for failures,
                // including the one thrown just above.
                Directory.Delete(exportDirectory, true);
            }
            catch (Exception exc)
            {
                Globals.EventLogger.Log(exc.Message, System.Diagnostics.EventLogEntryType.Warning);
                Directory.Delete(exportDirectory, true);
                throw exc;
            }
            return exportedXml;
        }
    }
}
