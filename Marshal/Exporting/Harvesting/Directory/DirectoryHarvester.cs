using Marshal.Model;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.DirectoryServices;
using System.Text.RegularExpressions;

namespace Marshal.Exporting.Harvesting.Directory
{
  /// 
  /// Items that match all of the defined conditions in the queryElement are harvested from a directory. 
  /// 
  public class DirectoryHarvester : HarvesterWithColumns
  {
    /// Pattern substituted by the supplied execution filter
    public const string FilterTag = "<param.filter>";

    // Filter clause for the directory query
    private string _filter;

    /// ADSI directory path
    [DisplayName("Path"), Category("Directory"), Description("LDAP path for the directory to harvest. If omitted, the default directory is used.")]
    public string Path { get { return _path; } set { _path = value; QueryElement.OnUpdateForm("DirectoryHarvester.Path.Set", QueryElement); } }

    /// Optional filter clause
    [DisplayName("Filter"), Category("Directory"), Description("Optional filter clause for the query. For the root node, the default value is <param.filter>. "+
      "At runtime, <param.filter> is substituted by the supplied execution filter.")]
    public string Filter { get { return _filter; } set { _filter = value; QueryElement.OnUpdateForm("DirectoryHarvester.Where.Set", QueryElement); } }

    /// Attribute to sort the result by
    private string _sort;
    [DisplayName("Sort"), Category("Directory"), Description("Select an attribute to sort the result by.")]
    public string Sort { get { return _sort; } set { _sort = value; QueryElement.OnUpdateForm("DirectoryHarvester.OrderBy.Set", QueryElement); } }

    /// Delimiter for array values
    [DisplayName("Array delimiter"), Category("Result"), 
     Description("If a result column contains an array of values, the values are separated using the specified delimiter.")]
    public string ArrayDelimiter { get { return _arrayDelimiter; } set { _arrayDelimiter = value; QueryElement.OnUpdateForm("DirectoryHarvester.ArrayDelimiter.Set", QueryElement); } }

    // Directory path
    private string _path = DefaultDirectoryPath();

    // Delimiter that separates array of values into a string representation
    private string _arrayDelimiter = ", ";

    /// Creates a directory harvester with the basic directory schema
    public DirectoryHarvester(QueryElement queryElement) : base(queryElement)
    {
      Name = "Directory harvester";
      Description = "Harvest an AD or LDAP directory.";

      // Only a Structure element defaults its filter to the filter tag, so the execution filter is
      // substituted at runtime.
      if (queryElement is Structure) Filter = FilterTag;

      // Basic directory schema        
      _columns.Add(new HarvesterColumn("cn", "cn", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      // Every default column is a 255-character string attribute. Multi-valued attributes are
      // flattened later with ArrayDelimiter.
      _columns.Add(new HarvesterColumn("co", "co", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("mail", "mail", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("sn", "sn", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("company", "company", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("manager", "manager", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("name", "name", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("displayNamePrintable", "displayNamePrintable", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("distinguishedName", "distinguishedName", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("givenName", "givenName", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("initials", "initials", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));      
      _columns.Add(new HarvesterColumn("department", "department", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("division", "division", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("description", "description", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("objectCategory", "objectCategory", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("title", "title", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
      _columns.Add(new HarvesterColumn("userPrincipalName", "userPrincipalName", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
    }

    /// Creates a directory harvester from its XML definition
    public DirectoryHarvester(QueryElement queryElement, XmlNode xmlNode) : 
      this(queryElement)
    {
      LoadXml(xmlNode);
    }

    /// Query datasource and return data reader instance
    public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, 
      Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
    {
      // Callback
      if (progressCallback != null) progressCallback(0, GetQuerySummary(GetFilter(element, parentData, filter)));

      // Return instance
      return new DirectoryReader(this, element, parentData, filter); 
    }

    /// Load harvester settings from XML
    protected override void LoadXml(XmlNode xmlNode)
    {
      foreach (XmlNode xmlElementRoot in xmlNode.ChildNodes)
      {
        if (string.Compare("Path", xmlElementRoot.LocalName, true) == 0)
        {
          Path = xmlElementRoot.InnerText;
        }
        else if (string.Compare("Sort", xmlElementRoot.LocalName, true) == 0)
        {
          Sort = xmlElementRoot.InnerText;
        }
        else if (string.Compare("Filter", xmlElementRoot.LocalName, true) == 0)
        {
          Filter = xmlElementRoot.InnerText;
        }
        else if (string.Compare("ArrayDelimiter", xmlElementRoot.LocalName, true) == 0)
        {
          ArrayDelimiter = xmlElementRoot.InnerText;
        }
      }
    }

    /// Write harvester settings as XML
    public override void WriteXml(XmlTextWriter writer)
    {
      // Use harvester nodes for derived harvester class definition
      writer.WriteStartElement("Marshal", "DirectoryHarvester", "http://www.sylebex.com/Marshal");

      // Write ADSI database
      writer.WriteElementString("Marshal", "Path", "http://www.sylebex.com/Marshal", Path);

      // Write ADSI sorting
      writer.WriteElementString("Marshal", "Sort", "http://www.sylebex.com/Marshal", Sort);

      // Write ADSI where clause
      writer.WriteElementString("Marshal", "Filter", "http://www.sylebex.com/Marshal", Filter);

      // Write array string delimiter
      writer.WriteElementString("Marshal", "ArrayDelimiter", "http://www.sylebex.com/Marshal", ArrayDelimiter.ToString());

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
      return false; // Relation can use calculation patterns
    }

    /// Copy settings from another directory harvester
    public override void CopyProperties(Harvester template)
    {
      if (template == null || template is DirectoryHarvester == false) return;
      DirectoryHarvester directoryHarvester = template as DirectoryHarvester;
      Path = directoryHarvester.Path;
      // The filter tag is stripped when copying, so a copied filter no longer picks up the
      // execution filter.
      Filter = (directoryHarvester.Filter ?? "").Replace(FilterTag, "");
      Sort = directoryHarvester.Sort;
      ArrayDelimiter = directoryHarvester.ArrayDelimiter;
    }

    /// Path of the default naming context, or empty if not available
    public static string DefaultDirectoryPath()
    {
      try
      {
        // The global catalog's RootDSE supplies the default naming context. Any failure, such as
        // no reachable domain, yields an empty path rather than an exception.
        using (DirectoryEntry root = new DirectoryEntry("GC://RootDSE"))
          // The naming context comes from the global catalog but is returned as an LDAP path.
          return "LDAP://" + (string)root.Properties["defaultNamingContext"][0];
      }
      catch (Exception)
      {
        return "";
      }
    }

    /// The configured path, or the default directory path
    public string DirectoryPath()
    {
      // A whitespace-only path counts as not set. In that case the default is recomputed on each
      // call, which queries the directory again.
      if (string.IsNullOrWhiteSpace(Path) == false) return Path;
      return DefaultDirectoryPath();
    }
    #region - Calculation patterns

    /// Escapes special characters in an LDAP filter value
    protected static string EscapeFilterValue(string value)
    {
      // Null and empty strings are returned as they are.
      if (string.IsNullOrEmpty(value)) return value;
      StringBuilder sb = new StringBuilder();
      foreach (char c in value)
      {
        switch (c)
        {
          // The backslash is escaped along with the other four characters, so each special
          // character becomes a backslash plus its two-digit hex code. For example, "a*b" becomes
          // "a\2ab".
          case '\\': sb.Append(@"\5c"); break;
          case '*': sb.Append(@"\2a"); break;
          case '(': sb.Append(@"\28"); break;
          case ')': sb.Append(@"\29"); break;
          case '\0': sb.Append(@"\00"); break;
          default: sb.Append(c); break;
        }
      }
      return sb.ToString();
    }

    /// Substitutes parent patterns with values from the parent data
    protected static string ApplyParentPatterns(string src, Dictionary<string, QryData> data)
    {
      Dictionary<string, string> variables = new Dictionary<string, string>();
      // Each "<parent.x>" tag is looked up by the lowercased x in the parent data. Unknown names
      // become an empty string, and found values are escaped for LDAP.
      for (Match m = Regex.Match(src, @"<parent\.[^>]*>", RegexOptions.IgnoreCase); m.Success == true; m = m.NextMatch())
      {
        // Skip match if its already added to variables
        if (variables.ContainsKey(m.Value)) continue;

        // Add match
        variables.Add(m.Value, data.ContainsKey(m.Value.Substring("<parent.".Length).TrimEnd('>').ToLower()) == true ? 
          EscapeFilterValue(data[m.Value.Substring("<parent.".Length).TrimEnd('>').ToLower()].ValueAsString(false)) : "");
      }

      foreach (KeyValuePair<string, string> pair in variables)
      {
        // Replace is case-sensitive and exact. Tags differing only in case are collected as
        // separate keys, so each is replaced separately.
        src = src.Replace(pair.Key, pair.Value);
      }

      // As string
      return src;
    }

    /// Substitutes every match of the pattern with the value
    protected static string ApplyPattern(string src, string pattern, string value)
    {
      Dictionary<string, string> variables = new Dictionary<string, string>();
      // The pattern is a regular expression, not literal text, so callers escape dots before
      // passing it in.
      for (Match m = Regex.Match(src, pattern, RegexOptions.IgnoreCase); m.Success == true; m = m.NextMatch())
      {
        // Skip match if its already added to variables
        if (variables.ContainsKey(m.Value)) continue;

        // Add match
        variables.Add(m.Value, (value == null ? "" : value));
      }

      foreach (KeyValuePair<string, string> pair in variables)
      {
        // The execution filter is inserted unescaped, unlike the parent values.
        src = src.Replace(pair.Key, pair.Value);
      }

      // As string
      return src;
    }
    #endregion

    /// Builds the LDAP filter for the query
    public string GetFilter(QueryElement element, Dictionary<string, QryData> parentData, string filter)
    {
      // Init
      string strFilterClause = "";

      // Filter clause
      if (string.IsNullOrEmpty(Filter) == false) strFilterClause = "(" + Filter + ")";

      // For queries, add relations as filter
      if (element is Query)
      {
        // For each relation requirement
        foreach (RelationNode node in (element as Query).Relation.Nodes)
        {
          // Empty filter?
          if (string.IsNullOrEmpty(strFilterClause) == true)
            strFilterClause = "(" + node.ColumnName + "=" + EscapeFilterValue(parentData[node.ParentColumnName.ToLower()].ValueAsString(false)) + ")";
          else
            strFilterClause = "(&" + strFilterClause + "(" + node.ColumnName + "=" + EscapeFilterValue(parentData[node.ParentColumnName.ToLower()].ValueAsString(false)) + "))";
        }
      }

      // If filter clause have requirement for filter, substitute the pattern with the query condition
      return ApplyParentPatterns(ApplyPattern(strFilterClause, FilterTag.Replace(".", @"\."), filter), parentData);
    }

    /// Summary of the query for progress reporting
    protected string GetQuerySummary(string filter)
    {
       List<string> clauses = new List<string>();
      if (QueryElement.AutoLeaves().Count > 0) 
      {
        List<string> visibleColumns = new List<string>();
        foreach (Leaf leaf in QueryElement.AutoLeaves())
        {
          visibleColumns.Add(leaf.ColumnName);
        }
        clauses.Add("SELECT " + string.Join(", ", visibleColumns.ToArray()));
      }

      if (string.IsNullOrEmpty(DirectoryPath()) == false) clauses.Add("FROM " + DirectoryPath());
      if (string.IsNullOrEmpty(filter) == false) clauses.Add("WHERE " + filter);
      if (string.IsNullOrEmpty(Sort) == false) clauses.Add("ORDER BY " + Sort);

      return string.Join(" ", clauses.ToArray());
    }

    /// Summary of the harvester settings with the given filter
    protected string ToString(string filter)
    {
      List<string> strings = new List<string>();
      if (string.IsNullOrEmpty(Name) == false) strings.Add("Name: " + Name);
      if (string.IsNullOrEmpty(Path) == false) strings.Add("Path: " + Path);
      if (QueryElement.AutoLeaves().Count > 0)
      {  
        List<string> columnAliases = new List<string>();
        foreach (Leaf leaf in QueryElement.AutoLeaves())
        {
          columnAliases.Add(leaf.ColumnName);
        }
        strings.Add("Select: " + string.Join(", ", columnAliases.ToArray()));
      }
      if (string.IsNullOrEmpty(filter) == false) strings.Add("Filter: " + filter);
      if (string.IsNullOrEmpty(Sort) == false) strings.Add("Sort: " + Sort);
      if (string.IsNullOrEmpty(ArrayDelimiter) == false) strings.Add("Array delimiter: <" + ArrayDelimiter + ">");

      return string.Join(", ", strings.ToArray());
    }

    /// Summary of the harvester settings
    public override string ToString()
    {
      // The configured filter is used, unsubstituted, so the summary can still show the filter
      // tag.
      return ToString(Filter);
    }
  }
}
