/*
 * Keeps a list of key/value parameters, each optionally mandatory, built either empty or from the
 * child elements of an XML node, and writes them back as namespaced elements that the XML
 * constructor can read. Element names are matched case-insensitively and unrelated children are
 * skipped. A missing or unparseable Mandatory leaves the flag false. AreAllNodesValid and
 * HasParameter query the list, and ToString joins each parameter's own text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Marshal.Model
{
    public class ModelParameters
    {
        public List<ModelParameter> ModelParameterList { get; set; } = new List<ModelParameter>();

        public ModelParameters()
        {
        }

        public ModelParameters(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                // The third argument makes the comparison ignore case, so "modelparameter" also
                // matches; any other child element is ignored.
                if (0 == string.Compare("ModelParameter", node.LocalName, true))
                {
                    string key = null;
                    string value = null;
                    bool mandatory = false;

                    foreach (XmlNode parameterNode in node.ChildNodes)
                    {
                        if (0 == string.Compare("Key", parameterNode.LocalName, true))
                        {
                            key = parameterNode.InnerText;
                        }
                        else if (0 == string.Compare("Value", parameterNode.LocalName, true))
                        {
                            value = parameterNode.InnerText;
                        }
                        else if (0 == string.Compare("Mandatory", parameterNode.LocalName, true))
                        {
                            try
                            {
                                // bool.Parse accepts only "true" or "false" in any case, with
                                // surrounding whitespace; any other text throws, the exception is
                                // swallowed, and the flag keeps its previous value.
                                mandatory = bool.Parse(parameterNode.InnerText);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // An entry is added even when no Key child was present, leaving a null key
                    // that IsValid then reports as invalid.
                    ModelParameterList.Add(new ModelParameter(key, value, mandatory));
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "ModelParameters", "http://www.sylebex.com/Marshal");
            foreach (var m in ModelParameterList)
            {
                writer.WriteStartElement("Marshal", "ModelParameter", "http://www.sylebex.com/Marshal");
                // A null key or value is written as an empty element, so reading it back yields an
                // empty string rather than null.
                writer.WriteElementString("Marshal", "Key", "http://www.sylebex.com/Marshal", m.Key ?? "");
                writer.WriteElementString("Marshal", "Value", "http://www.sylebex.com/Marshal", m.Value ?? "");
                // bool.ToString gives "True" or "False"; lowercasing writes "true" or "false",
                // which bool.Parse reads back.
                writer.WriteElementString("Marshal", "Mandatory", "http://www.sylebex.com/Marshal", m.Mandatory.ToString().ToLower());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        public bool AreAllNodesValid()
        {
            // True when no parameter is invalid, including when the list is empty.
            return null == ModelParameterList.FirstOrDefault(parameter => { return !parameter.IsValid; });
        }

        public bool HasParameter(string key)
        {
            // string.Compare here is case-sensitive, and two nulls compare equal, so a null key
            // matches a parameter whose Key is null.
            return ModelParameterList.FirstOrDefault(parameter => { return 0 == string.Compare(parameter.Key, key); }) != null;
        }

        public override string ToString()
        {
            List<string> nodes = new List<string>();
            ModelParameterList.ForEach(parameter => { nodes.Add(parameter.ToString()); });
            return string.Join(", ", nodes.ToArray());
        }
    }

    public class ModelParameter
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public bool Mandatory { get; set; }

        /// <summary>
        /// A key must have non-blank text; a value is required only when Mandatory is set, so Key
        /// "a", Mandatory true, Value " " is invalid.
        /// </summary>
        public bool IsValid { get { return !string.IsNullOrWhiteSpace(Key) && (!Mandatory || !string.IsNullOrWhiteSpace(Value)); } }

        public ModelParameter(string key, string value = null, bool mandatory = false)
        {
            Key = key;
            Value = value;
            Mandatory = mandatory;
        }

        public override string ToString()
        {
            // For example, Key "a", Value "1", Mandatory true gives a="1" (Mandatory).
            return string.Format(@"{0}=""{1}"" ({2})", Key ?? "null", Value ?? "null", Mandatory ? "Mandatory" : "Optional");
        }
    }
}
