/*
 * Exposes a chunked export as three SOAP calls. Begin loads a marshal structure from the
 * repository and runs the export into a new directory named by a fresh GUID, optionally running
 * the import. It then lets ExportManager count chunks and write its state file, and returns the
 * GUID as the session. The caller passes that session to Read until EndOfExport is true, and each
 * Read reloads state from disk. End removes the session directory at any point.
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
    [WebService(Namespace = "http://sylebex.com/Marshal.Integrator.IExport/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class IExport : System.Web.Services.WebService
    {
        /// <summary>
        /// Begin's reply: the session GUID, the chunk count (the number of Read calls needed) and
        /// the export's single top-level directory name, if there is one.
        /// </summary>
        public struct exportBegin
        {
            public string Session;
            public int NumberOfChunks;
            public string RootDir;
        }

        /// <summary>
        /// Parses query-string-like text into decoded pairs, so "a=1&amp;b=x%20y" gives a→1 and
        /// b→"x y". Parts without exactly one '=' are skipped, and a repeated name makes
        /// Dictionary.Add throw.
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
                        dic.Add(HttpUtility.UrlDecode(nvPair[0], System.Text.Encoding.UTF8), HttpUtility.UrlDecode(nvPair[1], System.Text.Encoding.UTF8));
                    }
                }
            }
            return dic;
        }

        [WebMethod]
        public exportBegin Begin(string marshalStructureName, string exportFilter, string customExportHeader, int bufferLength, bool executeImport)
        {
            exportBegin exportBegin = new exportBegin();
            if (string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["ExportRootDirectory"]))
            {
                throw new Exception("Invalid export root directory");
            }
            // Trailing separators are trimmed because paths are later built by appending a
            // backslash and the session.
            string exportRootDirectory = Server.MapPath(System.Configuration.ConfigurationManager.AppSettings["ExportRootDirectory"]).TrimEnd(new char[] { '\\', '/' });
            if (!Directory.Exists(exportRootDirectory))
            {
                Directory.CreateDirectory(exportRootDirectory);
            }
            MemoryStream ms = RepositoryClient.GetMarshalStructure(marshalStructureName, "Marshal.Archiver");
            if (ms == null)
            {
                throw new Exception("Marshal structure \"" + marshalStructureName + "\" not found");
            }
            Model.Structure structure = Engine.LoadStructure(ms);
            ms.Dispose();
            exportBegin.Session = Guid.NewGuid().ToString();
            string exportDirectory = exportRootDirectory + @"\" + exportBegin.Session;
            // Created before the try so the catch can always delete it.
            Directory.CreateDirectory(exportDirectory);
            try
            {
                Globals.EventLogger.LogEvents = true;
                Exporting.Export exporter = new Exporting.Export();
                exporter.Filter = exportFilter;
                exporter.ExportHeaderElements = ResolveHeaderElements(customExportHeader);
                string exportFile = exporter.Run(structure, exportDirectory, DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture).Replace(":", ";"));
                string[] rootDirs = Directory.GetDirectories(exportDirectory);
                // RootDir is set, and the import may run, only when the export produced exactly
                // one subdirectory; otherwise RootDir stays null.
                if (rootDirs.Length == 1)
                {
                    if (executeImport && Engine.HasImportRules(structure))
                    {
                        new Importing.Import().Run(exportFile);
                    }
                    exportBegin.RootDir = rootDirs[0].Replace(exportDirectory, "").TrimStart(new char[] { '\\' }).TrimStart(new char[] { '/' });
                }
                // Must run after the export has finished writing, since it counts chunks and
                // writes the state file from the directory contents.
                ExportManager em = new ExportManager(exportRootDirectory, exportBegin.Session, bufferLength);
                exportBegin.NumberOfChunks = em.ChunksRemaining;
            }
            catch (Exception exc)
            {
                Globals.EventLogger.Log(exc.Message, System.Diagnostics.EventLogEntryType.Warning);
                // Deleting here means a failed Begin leaves no session directory behind.
                Directory.Delete(exportDirectory, true);
                throw exc;
            }
            return exportBegin;
        }

        [WebMethod]
        public exportRead Read(string session)
        {
            string exportRootDirectory = Server.MapPath(System.Configuration.ConfigurationManager.AppSettings["ExportRootDirectory"]).TrimEnd(new char[] { '\\', '/' });
            // Throws if the session is not a GUID or its state file is gone. Each successful call
            // consumes one chunk on disk.
            ExportManager em = new ExportManager(exportRootDirectory, session);
            return em.Read();
        }

        [WebMethod]
        public void End(string session)
        {
            if (string.IsNullOrEmpty(session) || !Guid.TryParse(session, out Guid guid))
            {
                throw new Exception("Invalid session");
            }
            string exportRootDirectory = Server.MapPath(System.Configuration.ConfigurationManager.AppSettings["ExportRootDirectory"]).TrimEnd(new char[] { '\\', '/' });
            string exportDirectory = exportRootDirectory + @"\" + session;
            // No error when the directory is already gone, as it is after the final Read.
            if (Directory.Exists(exportDirectory))
            {
                Directory.Delete(exportDirectory, true);
            }
        }
    }
}
