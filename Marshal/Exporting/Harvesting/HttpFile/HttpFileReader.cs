using Marshal.Model;
using System;
using System.Net;
using System.Collections.Generic;
using System.IO;

namespace Marshal.Exporting.Harvesting.HttpFile
{
  /// Returns the content and headers of a http response as a single row.
  public class HttpFileReader : HarvesterReader 
  {
    /// Prefix for columns that returns the whole content
    private const string ColumnContent = "Http.Content";

    /// Prefix for columns that returns all http headers
    private const string ColumnHeaders = "Http.Headers";
    
    /// Prefix for columns that returns a specific http header. Trimmed from the column name before any request for a specific header is handled.
    private const string ColumnHeader = "Http.Header.";

    /// The schema
    private QueryElement _element;

    /// Current row index
    private int? _index = null;
    
    /// The http response
    private HttpWebResponse _response;

    /// The response body, read on the first content column
    private byte[] _content;

    /// Leaves by column index
    private Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();

    /// Creates a reader for a http response
    public HttpFileReader(QueryElement element, HttpWebResponse response)
    {
      // The schema
      _element = element;

      // The http response
      _response = response;

      // Index leaves by column identifier
      foreach (Leaf leaf in _element.AutoLeaves())
      {
        // Local copy
        _columnIdentifier.Add(_columnIdentifier.Count, leaf);
      }
    }
    /// <summary>
    /// An HTTP response always yields exactly one row.
    /// </summary>
    private int RowCount
    {
      get { return 1; }
    }

    /// Returns the number of visible fields in the DataTable.
    public override int FieldCount
    {
      get { return _element.AutoLeaves().Count; }
    }

    /// Move data reader forward.
    public override bool Read()
    {
      // The index starts as null, so the first Read moves it to 0 and returns true. The second
      // Read moves it to 1 and returns false.
      _index = (_index.HasValue == true) ? _index + 1 : 0;
      return (_index.Value < RowCount);
    }

    /// Read a response stream into a byte array
    private byte[] ReadStream(Stream stream)
    {
      // The stream is copied in 32 KB chunks until Read returns 0. For example, a 70,000 byte body
      // takes three reads plus one final empty read.
      byte[] buffer = new byte[32768];
      using (MemoryStream ms = new MemoryStream())
      {
        while (true)
        {
          int read = stream.Read(buffer, 0, buffer.Length);
          if (read <= 0)
            return ms.ToArray();
          ms.Write(buffer, 0, read);
        }
      }
    }

    /// Gets the value of the specified column.
    public override object GetValue(int i)
    {
      // Init
      object value = System.DBNull.Value;

      // Custom http columns
      // Return http response stream as bytes or string
      if (string.Compare(_columnIdentifier[i].ColumnName, ColumnContent, true) == 0)
      {
        // The response stream is read once, so every content column of the row gets the body.
        if (_content == null)
          using (Stream responseStream = _response.GetResponseStream())
            _content = ReadStream(responseStream);

        // Column is byte[]
        if (_columnIdentifier[i].SystemDataType() == typeof(byte[]))
        {
          value = _content;
        }
        // Column is string, as text
        else
        {
          // Read response stream
          using (StreamReader reader = new StreamReader(new MemoryStream(_content), Marshal.Parsing.UriToTextParser.GetEncoding(_response.Headers, System.Text.Encoding.UTF8)))
          {
            // The response charset header decides the decoding, UTF-8 when it names none; a
            // byte order mark wins over both.
            value = reader.ReadToEnd();
          }
        }
      }
      else if (string.Compare(_columnIdentifier[i].ColumnName, ColumnHeaders, true) == 0)
      {
        // List http headers
        List<string> headers = new List<string>();
        foreach (string key in _response.Headers.AllKeys)
        {
          headers.Add(key + ": " + _response.Headers[key]);
        }
        // Headers are joined with CRLF as "Name: value" lines, with no trailing line break.
        value = string.Join("\r\n", headers.ToArray());
      }
      else if ((_columnIdentifier[i].ColumnName ?? "").StartsWith(ColumnHeader, StringComparison.InvariantCultureIgnoreCase) == true)
      {
        // The column prefix is matched case-insensitively, and the header name is the remainder of
        // the column name. For example, "http.header.ETag" looks up "ETag".
        string headerName = _columnIdentifier[i].ColumnName.Substring(ColumnHeader.Length);
        foreach (string key in _response.Headers.AllKeys)
        {
          if (string.Compare(key, headerName, true) == 0)
          {
            // If no header matches, the value stays DBNull.
            value = _response.Headers[key];
            break;
          }
        }
      }

      // Return value
      return value;
    }

    /// Populates an array of objects with the column values of the current row.
    public override int GetValues(object[] values)
    {
      // Only as many values as both the array and the row hold are copied.
      int count = Math.Min(values.Length, FieldCount);
      for (int i = 0; i < count; i++)
      {
        values[i] = GetValue(i);
      }

      return count;
    }

    /// Closes the http response
    public override void Dispose()
    {
      // Closing the response releases the connection. Any content stream not yet read is
      // discarded.
      _response.Close();
    }
  }
}
