/*
 * Holds child imports under a placeholder node, handing them the enclosing query as parent; saving
 * runs no statements and just saves each child in order.
 */
using System.Xml;
using Marshal.Model;

namespace Marshal.Importing
{
    public class ImportPlaceholder : ImportBase
    {
        public ImportPlaceholder(ImportStructure structure, XmlNode node, PlaceHolder placeholder, ImportQuery parentQuery) : base(structure, node, placeholder)
        {
            LoadSubs(node, placeholder, parentQuery);
        }
        public override void Save()
        {
            foreach (ImportBase ib in _sub)
            {
                ib.Save();
            }
        }
    }
}
