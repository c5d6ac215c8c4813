using System.Collections.Generic;
using Marshal.Model;
using System.DirectoryServices;

namespace Marshal.Exporting.Harvesting.Directory
{
  /// 
  /// Items that match all of the defined conditions in the queryElement are harvested from an ADSI database. 
  /// 
  public class DirectoryReader : HarvesterReader
  {
    /// The owning directory harvester
    private DirectoryHarvester _directoryHarvester;

    /// The schema
    private QueryElement _element;

    /// The execution filter
    private string _filter;
    
    /// The directory entry
    private DirectoryEntry _de = null;

    /// The directory searcher
    private DirectorySearcher _ds = null;

    /// The search result
    private SearchResultCollection _src;    

    /// Number of rows read
    private int _rowsRead = 0;

    /// Parent data
    private Dictionary<string, QryData> _parentData = new System.Collections.Generic.Dictionary<string, QryData>();

    /// Leaves by column index
    private Dictionary<int, Leaf> _columnIdentifier = new System.Collections.Generic.Dictionary<int, Leaf>();

    /// Runs the directory search
    public DirectoryReader(DirectoryHarvester directoryHarvester, QueryElement element, 
      Dictionary<string, QryData> parentData, string filter)
    {
      // Directory harvester
      _directoryHarvester = directoryHarvester;

      // The schema
      _element = element;

      // Parent data used to substitute condition variables and parent record attributes with
      _parentData = parentData;

      // The filter
      _filter = filter;

      // Init directory      
      _de = new DirectoryEntry(_directoryHarvester.DirectoryPath());

      // Init query
      _ds = new DirectorySearcher(_de);

      // Init query
      foreach (Leaf leaf in _element.AutoLeaves())
      {
        // Include leaf in column identifier
        _columnIdentifier.Add(_columnIdentifier.Count, leaf);

        // Include leaf in the query 
        _ds.PropertiesToLoad.Add(leaf.ColumnName);
      }

      // LDAP query filter + substitute filter patterns
      _ds.Filter = _directoryHarvester.GetFilter(element, parentData, filter);

      // Set sort
      if (string.IsNullOrWhiteSpace(_directoryHarvester.Sort) == false)
        _ds.Sort = new SortOption(_directoryHarvester.Sort, SortDirection.Ascending);
      
      // The search runs in the constructor. A bad path or filter throws from construction, and all
      // results are held until disposal.
      _src = _ds.FindAll();
    }

    /// Returns the number of visible fields in the DataTable.
    public override int FieldCount
    {
      get { return _columnIdentifier.Count; }
    }

    /// Move data reader forward.
    public override bool Read()
    {
      // The post-increment leaves _rowsRead as one past the current row, so GetValue reads index
      // _rowsRead minus 1.
      return (_rowsRead++ < _src.Count);
    }

    /// Gets the value of the specified column.
    public override object GetValue(int i)
    {
      // Must be blank if no value is returned from any source (happens in items with related items)
      List<string> attributeValues = new List<string>(); 

      // Has data been returned from query
      if (_src[_rowsRead -1].Properties.Contains(_columnIdentifier[i].ColumnName) == true && _src[_rowsRead - 1].Properties[_columnIdentifier[i].ColumnName].Count > 0)
      {
        // For each value of an attribute value array
        for (int ii = 0; ii < _src[_rowsRead - 1].Properties[_columnIdentifier[i].ColumnName].Count; ii++)
        {
          // Each value of a multi-valued attribute is converted with ToString and then joined with
          // the array delimiter.
          attributeValues.Add(_src[_rowsRead - 1].Properties[_columnIdentifier[i].ColumnName][ii].ToString());
        }
      }

      // Exiting data rows
      if (attributeValues.Count <= 0) return null;

      // Return string array as string, separated with "_directoryHarvester.ArrayDelimiter"
      return string.Join(_directoryHarvester.ArrayDelimiter, attributeValues.ToArray());
    }

    /// Populates an array of objects with the column values of the current row.
    public override int GetValues(object[] values)
    {
      for (int i = 0; i < values.Length; i++)
      {
        values[i] = GetValue(i);
      }

      return values.Length;
    }

    /// Releases the directory searcher and entry
    public override void Dispose()
    {
      // Dispose search result
      if (_src != null)
      {
        _src.Dispose();
        _src = null;
      }

      // Dispose searcher
      if (_ds != null)
      {
        // The searcher is disposed before the entry it searches.
        _ds.Dispose();
        _ds = null;
      }

      // Dispose directory entry
      if (_de != null)
      {
        _de.Dispose();
        _de = null;
      }
    }
  }
}
