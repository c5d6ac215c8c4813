/*
 * Constant strings for where the archiver's configuration file lives and what its XML elements are
 * called. Engine.ConfigurationFilePath joins the three AppData names into the file path, and
 * Engine.LoadConfiguration compares Config.Name with the document's top-level nodes to pick the
 * root to load. The nested classes group names under the element group they belong to; a group
 * typically pairs a Name for its container element with an inner class for each entry, as Jobs
 * holds Job and Steps holds Step.
 */
namespace Marshal.Archiver.Database
{
    /// <summary>
    /// Names used for the folders, the file and every XML element. Changing a value makes existing
    /// files unreadable for that element, since loading matches on these names.
    /// </summary>
    public class Globals
    {
        /// <summary>
        /// ConfigurationFilePath appends these under CommonApplicationData with backslashes,
        /// creating the vendor and product folders if absent. Marshal.Repository.Engine declares
        /// its own vendor folder constant with the same text, so both products share one vendor
        /// folder only while the two strings stay equal.
        /// </summary>
        public class AppData
        {
            public const string VendorDirectory  = "RISE to Galletia Software";
            public const string ProductDirectory = "Marshal.Archiver";
            /// <summary>
            /// Renaming the file makes the existing one invisible: File.OpenRead throws on the new
            /// name, the Engine constructor catches it and writes a fresh default Configuration
            /// there, leaving the old settings untouched beside it.
            /// </summary>
            public const string FileName = "MarshalArchiver.xml";
        }
        public class XML
        {
            public class Config
            {
                /// <summary>
                /// All elements are written with this namespace and prefix, but loading matches
                /// only local names, so files using another namespace still load.
                /// </summary>
                public const string NS     = "http://www.risetobloome.com/Marshal/Archiver";
                /// <summary>
                /// Loading finds the root by LocalName only, so whichever prefix a file uses has no
                /// effect on whether it is found.
                /// </summary>
                public const string Prefix = "Arc";
                /// <summary>
                /// Searched only among the document's top-level nodes, ignoring case, and the first
                /// match wins. For example, a root written as arc:configuration matches, since its
                /// local name "configuration" equals "Configuration" ignoring case; a Configuration
                /// nested under another root is not found, LoadConfiguration throws, and the Engine
                /// constructor then overwrites that file with an empty Configuration.
                /// </summary>
                public const string Name   = "Configuration";

                public class Elements
                {
                    public const string RepositoryLocation = "RepositoryLocation";

                    public class StandardElementValues
                    {
                        /// <summary>
                        /// Default RepositoryLocation of a new Configuration.
                        /// </summary>
                        public const string LocalRepository = "LocalRepository";
                    }
                }
                public class Jobs
                {
                    public const string Name = "Jobs";

                    public class Job
                    {
                        public const string Name = "Job";

                        /// <summary>
                        /// The job's own setting elements, kept apart from the Steps and Schedules
                        /// containers. General.Name is the element holding the job's name and is
                        /// unrelated to the Name constants of the enclosing classes, which name
                        /// container elements.
                        /// </summary>
                        public class General
                        {
                            public const string Name        = "Name";
                            public const string Description = "Description";
                            public const string Enabled     = "Enabled";
                            public const string OnDemand    = "OnDemand";
                            public const string LogLevel    = "LogLevel";
                        }
                        public class Steps
                        {
                            public const string Name        = "Steps";

                            public class Step
                            {
                                public const string Name = "Step";

                                public class Elements
                                {
                                    /// <summary>
                                    /// The element names of a single step's settings;
                                    /// RootDirectory, ExportFilter and the rest each appear as a
                                    /// child element of Step.
                                    /// </summary>
                                    public const string MarshalStructure        = "MarshalStructure";
                                    public const string RootDirectory           = "RootDirectory";
                                    public const string ExportFilter            = "ExportFilter";
                                    public const string PreProcessor            = "PreProcessor";
                                    public const string ExecuteImportStatements = "ExecuteImportStatements";
                                    public const string CreateZipArchive        = "CreateZipArchive";
                                }
                                public class Folder
                                {
                                    public const string Name = "Folder";

                                    public class Elements
                                    {
                                        public const string Variable = "Variable";
                                        public const string Format   = "Format";
                                    }
                                }
                                /// <summary>
                                /// Each Header pairs a Name element with a Value element. The same
                                /// two strings recur under Header and JobParameter, so only the
                                /// enclosing element tells which list a Name or Value belongs to.
                                /// </summary>
                                public class Headers
                                {
                                    public const string Name = "Headers";

                                    public class Header
                                    {
                                        public const string Name = "Header";

                                        public class Elements
                                        {
                                            public const string Name  = "Name";
                                            public const string Value = "Value";
                                        }
                                    }
                                }
                                /// <summary>
                                /// Executable names the program to run, and Arguments holds its
                                /// command line as a list of Argument elements, which may include
                                /// the standard placeholders below.
                                /// </summary>
                                public class PostProcessor
                                {
                                    public const string Name = "PostProcessor";

                                    public class Elements
                                    {
                                        public const string Executable = "Executable";
                                    }
                                    public class Arguments
                                    {
                                        public const string Name = "Arguments";

                                        public class Elements
                                        {
                                            public const string Argument = "Argument";
                                        }
                                        /// <summary>
                                        /// Placeholder arguments stored as literal text in the
                                        /// argument list; IsStandardArgument compares them
                                        /// case-insensitively.
                                        /// </summary>
                                        public class StandardArguments
                                        {
                                            public const string ExportRootFile       = "<export root file>";
                                            public const string ExportDirectory      = "<export directory>";
                                            public const string JobName              = "<job name>";
                                            public const string StepName             = "<step name>";
                                            /// <summary>
                                            /// AddStandardArguments replaces this one with
                                            /// MarshalModelName.
                                            /// </summary>
                                            public const string MarshalStructureName = "<marshal structure>";
                                            public const string MarshalModelName     = "<marshal model>";
                                        }
                                    }
                                }
                            }
                        }
                        public class Schedules
                        {
                            public const string Name = "Schedules";
                            /// <summary>
                            /// Schedules sit under Job beside Steps; each Schedule carries a
                            /// StartDate, an optional Repeater interval and its own JobParameters.
                            /// </summary>
                            public class Schedule
                            {
                                public const string Name = "Schedule";

                                public class Elements
                                {
                                    public const string StartDate = "StartDate";
                                }
                                public class Repeater
                                {
                                    public const string Name = "Repeater";

                                    public class Elements
                                    {
                                        /// <summary>
                                        /// Repeater interval parts; each is written as its own
                                        /// child element of Repeater.
                                        /// </summary>
                                        public const string Years   = "Years";
                                        public const string Months  = "Months";
                                        public const string Weeks   = "Weeks";
                                        public const string Days    = "Days";
                                        public const string Hours   = "Hours";
                                        public const string Minutes = "Minutes";
                                    }
                                }
                                /// <summary>
                                /// Key and Value pairs attached to one schedule rather than to the
                                /// job, so two schedules of the same job can pass different
                                /// parameters.
                                /// </summary>
                                public class JobParameters
                                {
                                    public const string Name = "JobParameters";

                                    public class JobParameter
                                    {
                                        public const string Name = "JobParameter";

                                        public class Elements
                                        {
                                            public const string Key   = "Key";
                                            public const string Value = "Value";
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
