/*
 * Holds a step's post-processor settings: an executable path and an ordered list of argument
 * strings. AddStandardArguments makes sure the standard argument tokens are in the list, mostly at
 * its front. ArgumentString joins the list into one quoted command-line string. IsStandardArgument
 * tells whether a string is one of those tokens. Like the other config classes, it loads and
 * writes an XML element and keeps a Dirty flag that Configuration.IsDirty checks.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Archiver.Database.Config
{
    public class PostProcessor
    {
        #region Members
        /// <summary>
        /// Starts true, so a post-processor built in code counts as unsaved.
        /// </summary>
        private bool _dirty = true;

        private string _executable = "";
        private List<string> _arguments = new List<string>();
        #endregion

        #region Properties
        public bool Dirty { get { return _dirty; } set { _dirty = value; } }
        public string Executable { get { return _executable; } set { _executable = value; Dirty = true; } }
        /// <summary>
        /// The setter stores the given list itself, not a copy. Edits made in place through the
        /// getter do not set Dirty.
        /// </summary>
        public List<string> Arguments { get { return _arguments; } set { _arguments = value; Dirty = true; } }
        #endregion

        #region Constructors
        public PostProcessor()
        {
        }
        public PostProcessor(string executable)
        {
            Executable = executable;
        }
        /// <summary>
        /// Keeps the caller's list as its own, so later changes to that list show up here.
        /// </summary>
        public PostProcessor(string executable, List<string> arguments) : this(executable)
        {
            Arguments = arguments;
        }
        /// <summary>
        /// Copies each argument into this object's own list, unlike the two-argument constructor.
        /// </summary>
        public PostProcessor(PostProcessor postProcessor) : this(postProcessor.Executable)
        {
            foreach (string argument in postProcessor.Arguments)
            {
                _arguments.Add(argument);
            }
        }
        /// <summary>
        /// Cleared after loading because the Executable setter used by LoadXml sets it.
        /// </summary>
        public PostProcessor(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
            Dirty = false;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Refills this object's existing list in place. Assigning Executable always marks the
        /// object dirty, which also covers the argument change.
        /// </summary>
        public void Copy(PostProcessor postProcessor)
        {
            Executable = postProcessor.Executable;
            Arguments.Clear();
            foreach (string argument in postProcessor.Arguments)
            {
                _arguments.Add(argument);
            }
        }
        /// <summary>
        /// Inserts each missing token at index 0, so for an empty list the result is export root
        /// file, export directory, job name, model name, step name, and any custom arguments stay
        /// after them. A structure-name token is replaced in place by the model-name token, which
        /// then keeps that position. List.Contains matches case-sensitively. Dirty is set only when
        /// the count grows, so a lone replacement leaves the flag as it was.
        /// </summary>
        public void AddStandardArguments()
        {
            int argumentCount = Arguments.Count;
            if (!Arguments.Contains(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.StepName))
            {
                Arguments.Insert(0, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.StepName);
            }
            if (Arguments.Contains(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.MarshalStructureName))
            {
                Arguments[Arguments.IndexOf(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.MarshalStructureName)] = Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.MarshalModelName;
            }
            if (!Arguments.Contains(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.MarshalModelName))
            {
                Arguments.Insert(0, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.MarshalModelName);
            }
            if (!Arguments.Contains(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.JobName))
            {
                Arguments.Insert(0, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.JobName);
            }
            if (!Arguments.Contains(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.ExportDirectory))
            {
                Arguments.Insert(0, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.ExportDirectory);
            }
            if (!Arguments.Contains(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.ExportRootFile))
            {
                Arguments.Insert(0, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.ExportRootFile);
            }
            if (Arguments.Count != argumentCount)
            {
                Dirty = true;
            }
        }
        /// <summary>
        /// Wraps each argument in double quotes and joins them with single spaces; quotes inside an
        /// argument are copied as they are. Example: [a, b c] gives "a" "b c". An empty list gives
        /// "".
        /// </summary>
        public string ArgumentString()
        {
            string text = "";
            foreach (string argument in Arguments)
            {
                text += (string.IsNullOrEmpty(text) ? "" : " ") +"\"" + argument + "\"";
            }
            return text;
        }
        /// <summary>
        /// Compares case-insensitively against six tokens, including the structure-name token that
        /// AddStandardArguments replaces. A null argument matches none of them.
        /// </summary>
        public static bool IsStandardArgument(string argument)
        {
            if (string.Compare(argument, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.ExportRootFile, true) == 0)
            {
                return true;
            }
            if (string.Compare(argument, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.ExportDirectory, true) == 0)
            {
                return true;
            }
            if (string.Compare(argument, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.JobName, true) == 0)
            {
                return true;
            }
            if (string.Compare(argument, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.MarshalStructureName, true) == 0)
            {
                return true;
            }
            if (string.Compare(argument, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.MarshalModelName, true) == 0)
            {
                return true;
            }
            if (string.Compare(argument, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.StandardArguments.StepName, true) == 0)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region xml persistence
        /// <summary>
        /// Arguments are appended in document order to the existing list, and unknown elements are
        /// ignored.
        /// </summary>
        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (string.Compare(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Elements.Executable, node.LocalName, true) == 0)
                {
                    Executable = node.InnerText;
                }
                else if (string.Compare(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.Name, node.LocalName, true) == 0)
                {
                    foreach (XmlNode argumentNode in node.ChildNodes)
                    {
                        if (string.Compare(Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.Elements.Argument, argumentNode.LocalName, true) == 0)
                        {
                            Arguments.Add(argumentNode.InnerText);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes each argument as its own element, in list order, which LoadXml reads back in the
        /// same order.
        /// </summary>
        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Name, Globals.XML.Config.NS);
            writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Elements.Executable, Globals.XML.Config.NS, Executable);
            writer.WriteStartElement(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.Name, Globals.XML.Config.NS);
            {
                foreach (string argument in Arguments)
                {
                    writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Steps.Step.PostProcessor.Arguments.Elements.Argument, Globals.XML.Config.NS, argument);
                }
            }
            writer.WriteEndElement(); //Arguments
            writer.WriteEndElement(); //PostProcessor
            Dirty = false;
        }
        #endregion
    }
}
