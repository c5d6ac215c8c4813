/*
 * Describes how an export subfolder is named: a composite format string plus a choice of which
 * value is put into its placeholder (job or step date, job or step name, a new Guid, or none).
 * Setting Variable rewrites Format so it carries the placeholder that fits the chosen kind.
 * GetName formats the text and strips characters not allowed in file names. SubFolderNameExample
 * previews the result with the current time and sample names. The class also loads and writes
 * itself as XML and keeps a Dirty flag that Configuration.IsDirty reads through each step's
 * Folder.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace Marshal.Archiver.Database.Config
{
    public class Folder
    {
        #region Members
        /// <summary>
        /// Semicolons separate the time parts because SafeName strips colons from the formatted
        /// result.
        /// </summary>
        private const string DateFormat     = "{0:yyyy-MM-dd HH;mm;ss}";
        private const string VariableFormat = "{0}";
        private bool _dirty = true;
        private eVariable _variable;
        /// <summary>
        /// Starts with the date placeholder.
        /// </summary>
        private string _format = DateFormat;
        #endregion

        #region Properties
        [Browsable(false)]
        public bool Dirty { get { return _dirty; } set { _dirty = value; } }
        [DisplayName("Variable")]
        [Category("Export folder naming")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("You can use the job date, the job name, the step date, the step name or a guid to name the folder. Invalid folder name characters are removed!")]
        public eVariable Variable
        {
            get
            {
                return _variable;
            }
            // Writes _format directly and keeps it consistent with the new kind. Date kinds need
            // the date placeholder, None drops both placeholders, and the other kinds need the
            // plain {0}.
            set
            {
                _variable = value;
                Dirty = true;
                switch (_variable)
                {
                    case eVariable.JobDateTime:
                    case eVariable.StepDateTime:
                        if (string.IsNullOrEmpty(Format))
                        {
                            _format = DateFormat;
                        }
                        else
                        {
                            // Example: Format "Backup {0}" switched to JobDateTime loses "{0}" and
                            // becomes "Backup". That has no braces, so the date placeholder is
                            // appended, giving "Backup{0:yyyy-MM-dd HH;mm;ss}".
                            if (!_format.Contains(DateFormat))
                            {
                                _format = _format.Replace(VariableFormat, "").Trim();
                                // A format that still has braces after {0} is removed is kept as
                                // typed, for instance a custom "{0:dd-MM}", which does not contain
                                // "{0}".
                                if (!_format.Contains("{") || !_format.Contains("}"))
                                {
                                    _format += DateFormat;
                                }
                            }
                        }
                        break;
                    case eVariable.None:
                        if (!string.IsNullOrEmpty(_format))
                        {
                            // Example: "Backup {0}" becomes "Backup". GetName then formats it with
                            // no argument at all.
                            _format = _format.Replace(VariableFormat, "").Replace(DateFormat, "").Trim();
                        }
                        break;
                    default:
                        if (string.IsNullOrEmpty(_format))
                        {
                            _format = VariableFormat;
                        }
                        else
                        {
                            if (!_format.Contains(VariableFormat))
                            {
                                // Example: switching from a date kind turns "Backup{0:yyyy-MM-dd
                                // HH;mm;ss}" into "Backup", then into "Backup{0}".
                                _format = _format.Replace(DateFormat, "").Trim();
                                if (!_format.Contains("{") || !_format.Contains("}"))
                                {
                                    _format += VariableFormat;
                                }
                            }
                        }
                        break;
                }
            }
        }
        [DisplayName("Format")]
        [Category("Export folder naming")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Export folder name format. Type the name you desire and see how the name appears below. Invalid folder name characters are removed!")]
        public string Format { get { return _format; } set { _format = value; Dirty = true; } }
        [DisplayName("Export folder name example")]
        [Category("Export folder naming")]
        [Description("An example indicating how the export folder will be named. Invalid folder name characters are removed!")]
        public string SubFolderNameExample
        {
            get
            {
                try
                {
                    string name = GetName(DateTime.Now, DateTime.Now, "<job name>", "<step name>");
                    if (string.IsNullOrEmpty(name))
                    {
                        return "Error: the name is empty, this is not allowed";
                    }
                    return name;
                }
                catch (Exception e)
                {
                    return e.Message; 
                }
            }
        }
        #endregion

        #region Constructors
        public Folder()
        {
        }
        /// <summary>
        /// Assigns fields directly, so Format is not adjusted to the variable, and the object stays
        /// dirty.
        /// </summary>
        public Folder(eVariable variable, string format)
        {
            _variable = variable;
            _format   = format;
        }
        /// <summary>
        /// The copy starts dirty, like any object not built from XML.
        /// </summary>
        public Folder(Folder folder) : this(folder.Variable, folder.Format)
        {
        }
        /// <summary>
        /// Cleared after loading because the property setters that LoadXml uses set it.
        /// </summary>
        public Folder(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
            Dirty = false;
        }
        #endregion

        #region xml persistence
        /// <summary>
        /// Element order matters. If Variable comes before Format, the Variable setter adjusts the
        /// format and then the stored Format text overwrites it. If Format comes first, the
        /// Variable setter may rewrite it. WriteXml writes Variable first. Enum.Parse throws on a
        /// name it does not know.
        /// </summary>
        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (string.Compare(Globals.XML.Config.Jobs.Job.Steps.Step.Folder.Elements.Variable, node.LocalName, true) == 0)
                {
                    Variable = (eVariable)Enum.Parse(typeof(eVariable), node.InnerText);
                }
                else if (string.Compare(Globals.XML.Config.Jobs.Job.Steps.Step.Folder.Elements.Format, node.LocalName, true) == 0)
                {
                    Format = node.InnerText;
                }
           }
        }
        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Steps.Step.Folder.Name, Globals.XML.Config.NS);
            writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Steps.Step.Folder.Elements.Variable, Globals.XML.Config.NS, Variable.ToString());
            writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Steps.Step.Folder.Elements.Format, Globals.XML.Config.NS, Format);
            writer.WriteEndElement(); //Folder
            Dirty = false;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Trims first, then removes the nine characters backslash, slash, colon, asterisk,
        /// question mark, double quote, less-than, greater-than and pipe. Null or empty input comes
        /// back unchanged. Because trimming runs before removal, " x &lt;" ends as "x " with its
        /// trailing space.
        /// </summary>
        public static string SafeName(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                return fileName.Trim().Replace(@"\", "").Replace("/", "").Replace(":", "").Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "");
            }
            return fileName;
        }
        /// <summary>
        /// Passes exactly one value, chosen by Variable, into the format. For None or any other
        /// value, a non-empty format is used with no argument, and a null or empty one yields "".
        /// Example: JobName with format "Export {0}" and job "Daily/Full" gives "Export DailyFull".
        /// </summary>
        public  string GetName(string format, DateTime jobDate, DateTime stepDate, string jobName, string stepName)
        {
            switch (Variable)
            {
                case eVariable.JobDateTime: //DateTime
                    return SafeName(string.Format(format, jobDate));
                case eVariable.StepDateTime: //DateTime
                    return SafeName(string.Format(format, stepDate));
                case eVariable.JobName: //string
                    return SafeName(string.Format(format, jobName));
                case eVariable.StepName: //string
                    return SafeName(string.Format(format, stepName));
                case eVariable.Guid:
                    // A new Guid on every call, so two calls produce different names.
                    return SafeName(string.Format(format, Guid.NewGuid().ToString()));
                default:
                    if (!string.IsNullOrEmpty(format))
                    {
                        return SafeName(string.Format(format));
                    }
                    return "";
            }
        }
        /// <summary>
        /// Uses the stored Format. Both SubFolderNameExample and callers outside this class go
        /// through here.
        /// </summary>
        public string GetName(DateTime jobDate, DateTime stepDate, string jobName, string stepName)
        {
            return GetName(Format, jobDate, stepDate, jobName, stepName);
        }
        public override string ToString()
        {
            return "Variable=" + _variable.ToString()
                 + ", Format=" + _format;
        }
        #endregion
    }
}
