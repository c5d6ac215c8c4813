/*
 * Reads rows from the pages of a JSON web service and serves them through a data-reader interface.
 * The constructor maps column ordinals to leaf column names and decodes the first page.
 * PrepareData picks the data element by a slash-separated path and counts its rows: one for an
 * object, or the item count for an array. Read steps through those rows and, once a page is used
 * up, calls Next to fetch the next page and reset the index. Each row is passed to the harvester's
 * Extend before Data and GetValue expose it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Marshal.Model;
using R2B.JSON;

namespace Marshal.Exporting.Harvesting.JsonWS
{
  public class JSONReader : HarvesterReader
  {
    private QueryElement _element = null;
    private Object _json = null;
    private object _data = null;
    private JSONObject _row = null;
    private Nullable<int> _index = null;
    private JSONHarvester _harvester = null;
    private string _uri = null;
    private int _rowCount = 0;

    /// <summary>
    /// Ordinal-to-column-name map in AutoLeaves order, used by GetValue to resolve a field ordinal
    /// to its path.
    /// </summary>
    private Dictionary<int, string> _columnIdentifier = new Dictionary<int, string>();

    public override object Data
    {
      get { return _row; }
    }

    private int RowCount
    {
      get { return _rowCount; }
    }

    public JSONReader(JSONHarvester harvester, QueryElement element, string jsonString, string uri = null)
    {
      _harvester = harvester;
      _element = element;
      _uri = uri;
      foreach (Leaf leaf in _element.AutoLeaves())
        _columnIdentifier.Add(_columnIdentifier.Count, leaf.ColumnName);

      PrepareData(jsonString, _harvester.DataElement);
    }

    protected void PrepareData(string jsonString, string dataElement)
    {
      _json = string.IsNullOrWhiteSpace(jsonString) ? null : JSONParser.JsonDecode(JSONParser.CleanJs(jsonString));

      // A page that decodes to nothing leaves no data, not the previous page's.
      _data = null;
      if (_json != null)
        _data = string.IsNullOrWhiteSpace(dataElement) ? _json : (_json is JSONObject) ? (_json as JSONObject).Opt(dataElement.Split('/')) : (_json is JSONArray) ? (_json as JSONArray).Opt(dataElement.Split('/')) : null;

      // A null or scalar data value counts as zero rows, so Read returns false at once.
      _rowCount = (_data == null) ? 0 : ((_data is JSONObject) ? 1 : ((_data is JSONArray) ? (_data as JSONArray).Count : 0));
    }

    protected bool Next()
    {
      if(_json != null && !string.IsNullOrWhiteSpace(_harvester.Next))
      {
        // The next-page value is read by its path from the whole decoded page, not from the data
        // element.
        string next = (_json is JSONObject ? (_json as JSONObject).OptString(_harvester.Next.Split('/')) : (_json as JSONArray).OptString(_harvester.Next.Split('/')));
        if (!string.IsNullOrWhiteSpace(next))
        {
          // A failure while fetching the next page ends the paging under Continue handling, and
          // is thrown otherwise, as in Extend.
          try
          {
            // For example, a NextBaseUri of "?page=" and a next value of "2" give "?page=2", which
            // AbsoluteUri resolves against the current uri.
            string nextUri = JSONHarvester.AbsoluteUri(_uri, string.Format("{0}{1}",_harvester.NextBaseUri, next));
            string jsonString = _harvester.HarvestData(JSONHarvester.AbsoluteUri(_uri, nextUri), _element, new Dictionary<string, QryData>(), "");
            if (!string.IsNullOrWhiteSpace(jsonString))
            {
              PrepareData(jsonString, _harvester.DataElement);
              // Clearing the index makes Read start the new page at row 0.
              _index = null;
              return true;
            }
          }
          catch (Exception)
          {
            if (_element.HarvestErrorHandling != EHarvestErrorHandling.Continue)
              throw;
          }
        }
      }
      
      return false;
    }

    public override bool Read()
    {
      _row = null;

      if (RowCount == 0)
        return false;
      
      // if we are not initialized the initial value should be 0 - otherwise the index should be increased by 1
      if (_index.HasValue)
      {
        // A single object is only one row, so any later Read moves to the next page; an array
        // moves on only after its last index.
        if (_data is JSONObject || ((_data is JSONArray) && ((_index.Value + 1) >= RowCount)))
          Next();
      }
      
      // An object page whose index is still set means Next found no further page, so reading ends.
      if(RowCount == 0 || (_data is JSONObject && _index.HasValue))
        return false;
      
      if (_index.HasValue)
        _index++;
      else
        _index = 0;
      
      if (_index.Value < RowCount)
      {
        if(_data is JSONObject)
          _row = new JSONObject((_data as JSONObject).ToString());
        else
          if(_data is JSONArray)
          {
            if((_data as JSONArray)[_index.Value] is JSONObject)
              _row = new JSONObject(((_data as JSONArray)[_index.Value] as JSONObject).ToString());
            else
              _row = new JSONObject().Put(_element.XmlElement, (_data as JSONArray)[_index.Value] == null ? null : (_data as JSONArray)[_index.Value].ToString());
          }

        _harvester.Extend(_row, _element, _uri);
        return true;
      }
      else
        return false;
    }
    
    public override object GetValue(int i)
    {
      // A path missing from the row gives DBNull instead of null.
      if (_row.Opt(_columnIdentifier[i].Split('/')) == null)
        return System.DBNull.Value;

      return _row.Get(_columnIdentifier[i].Split('/'));
    }

    public override int GetValues(object[] values)
    {
      // Fills ordinals 0 to values.Length - 1 and returns that count.
      for (int i = 0; i < values.Length; i++)
        values[i] = this.GetValue(i);

      return values.Length;
    }
    public override int FieldCount
    {
      // Counted from AutoLeaves on every call, matching the size of the ordinal map.
      get { return _element.AutoLeaves().Count; }
    }

    public override void Dispose()
    {
      _data = null;
      _element = null;
      _columnIdentifier.Clear();
    }
  }
}
