/*
 * Finds, loads and saves the configuration file. ConfigurationFilePath builds a path under the
 * machine-wide application data folder and creates the vendor and product directories as needed.
 * The constructor loads the file there, and on any failure it writes a new empty configuration in
 * its place. The static overloads work on a file path or a MemoryStream: they parse with
 * XmlDocument and hand the root element to Configuration, or write indented UTF-8 XML through
 * Configuration.WriteXml.
 */
using System;
using System.IO;
using System.Xml;
using Marshal.Archiver.Database.Config;

namespace Marshal.Archiver.Database
{
    /// <summary>
    /// Handles all configuration in and out of memory as well as its persistance to and from file.
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the directories exist by the
        /// time loading starts.
        /// </summary>
        private string _configurationPath = ConfigurationFilePath();
        public string ConfigurationPath { get { return _configurationPath; } }
        private Configuration _configuration;
        public Configuration Configuration { get { return _configuration; } }

        public Engine()
        {
            // The path is never empty as built by ConfigurationFilePath, so the throw below only
            // guards a changed path source.
            if (!String.IsNullOrEmpty(_configurationPath))
            {
                try
                {
                    _configuration = LoadConfiguration(_configurationPath);
                }
                catch (Exception)
                {
                    // Any failure, including a missing file, a parse error or an unreadable value,
                    // overwrites the file with an empty configuration. Whatever was at that path
                    // before is replaced.
                    _configuration = new Configuration();
                    SaveConfiguration(_configurationPath, _configuration);
                }
            }
            else
            {
                throw new Exception("Marshal.Archiver.Admin.Engine: Marshal.Archiver is not properly installed. The configuration path is not specified in the registry.");
            }
        }
        /// <summary>
        /// Both checks pass in normal use, since the constructor sets the path and the
        /// configuration.
        /// </summary>
        public void Save()
        {
            if (String.IsNullOrEmpty(ConfigurationPath))
            {
                throw new Exception("Marshal.Archiver.Admin.Engine.Save: Marshal.Archiver is not properly installed. The configuration path is not specified in the registry.");
            }
            if (Configuration == null)
            {
                throw new Exception("Marshal.Archiver.Admin.Engine.Save: The engine contains no Configuration");
            }
            SaveConfiguration(ConfigurationPath, Configuration);
        }
        public static string ConfigurationFilePath()
        {
            // TrimEnd drops a trailing backslash so the joined path has exactly one separator. The
            // directories are checked and created on every call.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).TrimEnd(new char[] { '\\' }) + @"\" + Globals.AppData.VendorDirectory;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path += @"\" + Globals.AppData.ProductDirectory;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The result has the form common application data, then vendor directory, product
            // directory and file name.
            return path + @"\" + Globals.AppData.FileName;
        }
        public static Configuration LoadConfiguration()
        {
            return LoadConfiguration(ConfigurationFilePath());
        }
        /// <summary>
        /// A null XmlResolver stops the document from fetching external DTDs or entities. Only
        /// top-level nodes are checked, the first whose name matches case-insensitively is used,
        /// and the method throws if none matches. File and parse errors go to the caller.
        /// </summary>
        public static Configuration LoadConfiguration(string path)
        {
            Configuration config = null;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            using (FileStream fileStream = File.OpenRead(path))
            {
                xmlDoc.Load(fileStream);
            }
            foreach (XmlNode xmlNode in xmlDoc.ChildNodes)
            {
                if (String.Compare(Globals.XML.Config.Name, xmlNode.LocalName, true) == 0)
                {
                    config = new Configuration(xmlNode);
                    break;
                }
            }
            if (config == null)
            {
                throw new Exception("Marshal.Archiver.Admin.LoadConfiguration: " + path + " does not contain valid Marshal.Archiver.Configuration.");
            }
            return config;
        }
        public static Configuration LoadConfiguration(MemoryStream memoryStream)
        {
            Configuration config = null;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            // Reads from the stream's current position, so a stream just written must be rewound
            // first.
            xmlDoc.Load(memoryStream);
            foreach (XmlNode xmlNode in xmlDoc.ChildNodes)
            {
                if (String.Compare(Globals.XML.Config.Name, xmlNode.LocalName, true) == 0)
                {
                    config = new Configuration(xmlNode);
                    break;
                }
            }
            if (config == null)
            {
                throw new Exception("Marshal.Archiver.Admin.LoadConfiguration: The supplied MemoryStream does not contain valid Marshal.Archiver.Configuration.");
            }
            return config;
        }

        /// <summary>
        /// Creates or overwrites the file at path. Configuration.WriteXml clears the dirty flags it
        /// owns.
        /// </summary>
        public static void SaveConfiguration(string path, Configuration config)
        {
            XmlTextWriter xmlWriter = new XmlTextWriter(path, System.Text.Encoding.UTF8);
            xmlWriter.Formatting = Formatting.Indented;
            xmlWriter.WriteStartDocument();
            config.WriteXml(xmlWriter);
            xmlWriter.WriteEndDocument();
            xmlWriter.Flush();
            xmlWriter.Close();
        }
        /// <summary>
        /// Flushes but does not close the writer, so the stream stays open and its position ends
        /// after the written XML.
        /// </summary>
        public static void SaveConfiguration(MemoryStream memoryStream, Configuration config)
        {
            XmlTextWriter xmlWriter = new XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
            xmlWriter.Formatting = Formatting.Indented;
            xmlWriter.WriteStartDocument();
            config.WriteXml(xmlWriter);
            xmlWriter.WriteEndDocument();
            xmlWriter.Flush();
        }
    }
}
