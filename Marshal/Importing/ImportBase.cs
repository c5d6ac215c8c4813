using System.Collections.Generic;
using System.Xml;
using Marshal.Model;

namespace Marshal.Importing
{
    /// <summary>
    /// Creates the ImportQuery for a query node; lets a caller of ImportStructure supply its own ImportQuery subclass.
    /// </summary>
    public delegate ImportQuery NewImportQuery(ImportStructure structure, XmlNode node, QueryElement query, ImportQuery parentQuery);

    /// <summary>
    /// An exported XML node together with the model element it was written from.
    /// </summary>
    public class ImportBase
    {
        protected ImportStructure _structure;
        protected XmlNode _xmlNode;
        protected StructureElement _element;
        protected List<ImportBase> _sub = new List<ImportBase>();

        public ImportBase(ImportStructure structure, XmlNode node, StructureElement element)
        {
            _structure = structure;
            _xmlNode = node;
            _element = element;
        }

        public virtual void Save()
        {
        }

        /// <summary>
        /// Creates the child queries (one per exported node) and placeholders of a container, in model order.
        /// Queries inside a placeholder keep the enclosing query as their parent.
        /// </summary>
        protected void LoadSubs(XmlNode node, ContainerElement container, ImportQuery parentQuery)
        {
            foreach (StructureElement se in container.Children)
            {
                if (se is QueryElement)
                {
                    foreach (XmlNode xn in _structure.SelectNodes(node, se))
                    {
                        _sub.Add(_structure.InstantiateImportQuery(_structure, xn, se as QueryElement, parentQuery));
                    }
                }
                else if (se is PlaceHolder)
                {
                    XmlNode xn = _structure.SelectSingleNode(node, se);
                    if (xn != null)
                    {
                        _sub.Add(new ImportPlaceholder(_structure, xn, se as PlaceHolder, parentQuery));
                    }
                }
            }
        }
    }
}
