/*
 * Describes one stored model file: its file name, original path, description, last edit time and
 * editor. It also holds the Service entries that tie the file to a license GUID and seat. An
 * instance is built either from values or from a Marshal XML element. WriteXml emits the same
 * element names that LoadXml matches, and dates on both sides use the invariant "s" format.
 * Lookups match text without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace Marshal.Repository.Database
{
    public class MarshalStructure
    {
        public string File
        {
            get
            {
                return _file;
            }
            set
            {
                _file = value;
            }
        }
        public string FileOrigPath
        {
            get
            {
                return _fileOrigPath;
            }
            set
            {
                _fileOrigPath = value;
            }
        }
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }
        public DateTime? LastEdited
        {
            get
            {
                return _lastEdited;
            }
            set
            {
                _lastEdited = value;
            }
        }
        public string EditedBy
        {
            get
            {
                return _editedBy;
            }
            set
            {
                _editedBy = value;
            }
        }
        public List<Service> Services
        {
            get
            {
                return _services;
            }
        }

        private string _file = "";
        private string _fileOrigPath = "";
        private string _description = "";
        private DateTime? _lastEdited;
        private string _editedBy = "";
        private List<Service> _services = new List<Service>();

        /// <summary>
        /// This constructor leaves Services empty, so callers add the service links afterwards
        /// through the Services list.
        /// </summary>
        public MarshalStructure(string file, string fileOrigPath, string description, DateTime? lastEdited, string editedBy)
        {
            File = file;
            FileOrigPath = fileOrigPath;
            Description = description;
            LastEdited = lastEdited;
            EditedBy = editedBy;
        }

        public MarshalStructure(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }

        public Service FindService(string licenseGuid, string licenseSeat)
        {
            foreach (Service s in Services)
            {
                // Both the license GUID and the seat must match, ignoring case. The first such
                // service is returned, or null if there is none.
                if (String.Compare(s.LicenseGuid, licenseGuid, true) == 0 && String.Compare(s.LicenseSeat, licenseSeat, true) == 0)
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Element names are compared by local name without regard to case, so the namespace prefix
        /// does not matter. Unknown children are ignored, and a repeated scalar element keeps the
        /// last value seen.
        /// </summary>
        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode c in xmlNode.ChildNodes)
            {
                if (String.Compare("File", c.LocalName, true) == 0)
                {
                    File = c.InnerText;
                }
                else if (String.Compare("FileOrigPath", c.LocalName, true) == 0)
                {
                    FileOrigPath = c.InnerText;
                }
                else if (String.Compare("Description", c.LocalName, true) == 0)
                {
                    Description = c.InnerText;
                }
                else if (String.Compare("LastEdited", c.LocalName, true) == 0)
                {
                    // Empty text leaves LastEdited null. A value that is not in the sortable "s"
                    // form, such as 2021-05-04T13:45:00, throws a FormatException.
                    LastEdited = String.IsNullOrEmpty(c.InnerText) ? (DateTime?)null : DateTime.ParseExact(c.InnerText, "s", System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (String.Compare("EditedBy", c.LocalName, true) == 0)
                {
                    EditedBy = c.InnerText;
                }
                else if (String.Compare("Services", c.LocalName, true) == 0)
                {
                    foreach (XmlNode cc in c.ChildNodes)
                    {
                        if (String.Compare("Service", cc.LocalName, true) == 0)
                        {
                            // Each Service child is parsed by the Service constructor and appended
                            // in document order. Other children under Services are skipped.
                            Services.Add(new Service(cc));
                        }
                    }
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            // The element name Marshal is what XMLRepository.LoadXml looks for inside
            // MarshalModels, so renaming it here breaks reloading.
            writer.WriteStartElement("Rep", "Marshal", "http://www.sylebex.com/Marshal/Repository");
            writer.WriteElementString("Rep", "File", "http://www.sylebex.com/Marshal/Repository", File);
            writer.WriteElementString("Rep", "FileOrigPath", "http://www.sylebex.com/Marshal/Repository", FileOrigPath);
            writer.WriteElementString("Rep", "Description", "http://www.sylebex.com/Marshal/Repository", Description);
            // A null LastEdited becomes an element with no text, which LoadXml turns back into
            // null.
            writer.WriteElementString("Rep", "LastEdited", "http://www.sylebex.com/Marshal/Repository", LastEdited == null ? null : LastEdited.Value.ToString("s", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("Rep", "EditedBy", "http://www.sylebex.com/Marshal/Repository", EditedBy);
            writer.WriteStartElement("Rep", "Services", "http://www.sylebex.com/Marshal/Repository");
            foreach (Service service in Services)
            {
                service.WriteXml(writer);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }
}
