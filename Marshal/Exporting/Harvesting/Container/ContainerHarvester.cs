using Marshal.Model;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Exporting.Harvesting.Container
{
  /// 
  /// One row per result of a query. 
  /// 
  public class ContainerHarvester : HarvesterWithColumns
  {
    // The node name
    public const string ColumnNodeName = "NodeName";

    // The node URI in the data model
    public const string ColumnModelPath = "NodeModelPath";

    // The node description in the data model
    public const string ColumnDescription = "NodeDescription";

    // The node namespace
    public const string ColumnNamespaceUri = "NodeNamespaceUri";

    // The namespace pre-fix
    public const string ColumnNamespacePrefix = "NodeNamespacePrefix";

    /// Creates a container harvester with its schema columns
    public ContainerHarvester(QueryElement queryElement) : base(queryElement)
    {
      Name = "Container harvester";
      Description = "The Container harvester returns one row per child container element, "+
        "i.e. one row per child query and placeholder. If applied to the root node, this in combination with conditions may "+
        "for example be used to export the result of each child container element in a separate file.";

      // Schema columns
      _columns.Add(new HarvesterColumn(ColumnNodeName, ColumnNodeName, "100", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      // The model path and description are unbounded text elements. The other schema columns are
      // length-limited attributes.
      _columns.Add(new HarvesterColumn(ColumnModelPath, ColumnModelPath, "", LeafDataType.Text, LeafXmlType.Element, true, "", true, false, false));
      _columns.Add(new HarvesterColumn(ColumnDescription, ColumnDescription, "", LeafDataType.Text, LeafXmlType.Element, true, "", true, false, false));
      _columns.Add(new HarvesterColumn(ColumnNamespaceUri, ColumnNamespaceUri, "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn(ColumnNamespacePrefix, ColumnNamespacePrefix, "10", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
    }

    /// Creates a container harvester from its XML definition
    public ContainerHarvester(QueryElement queryElement, XmlNode xmlNode) : 
      this(queryElement)
    {
      LoadXml(xmlNode);
    }

    /// Query datasource and return data reader instance
    public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
    {
      // Callback
      if (progressCallback != null) progressCallback(0, "Container harvester");

      // Return instance
      return new ContainerReader(element, parentData, filter);
    }

    /// Load harvester settings from XML
    protected override void LoadXml(XmlNode xmlNode)
    {
      // This harvester has no settings to load
    }

    /// Write harvester settings as XML
    public override void WriteXml(XmlTextWriter writer)
    {
      // Use harvester nodes for derived harvester class definition
      writer.WriteStartElement("Marshal", "ContainerHarvester", "http://www.sylebex.com/Marshal");

      // This harvester instance contain no configurations, so empty tag
      writer.WriteEndElement();
    }

    /// Harvester status
    public override string Status()
    {
      return base.Status();
    }

    /// Whether the harvester needs a relation to its parent
    public override bool NeedsRelation()
    {
      // No relation is required, because filters can reference parent values through tags instead.
      return false; // Relation can use calculation patterns
    }

    /// Summary of the harvester settings
    public override string ToString()
    {
      List<string> strings = new List<string>(); 
      if (string.IsNullOrEmpty(Name) == false) strings.Add("Name: " + Name);
      // The base summary is appended after the name. It is only included when it is non-empty.
      if (string.IsNullOrEmpty(base.ToString()) == false) strings.Add(base.ToString());

      return string.Join(", ", strings.ToArray());
    }
  }
}
