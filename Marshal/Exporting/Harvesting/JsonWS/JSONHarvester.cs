/*
 * Configures and runs harvesting of JSON over HTTP for a query element. Its properties hold the
 * request and parsing settings; LoadXml and WriteXml persist them as XML, and CopyProperties takes
 * them over from another JSON or XML harvester. ExecuteReader picks the JSON text from a parent
 * column, from a parent reader's document or from a fresh request, and passes it to a JSONReader.
 * The reader walks the rows at DataElement, calls Extend on each row to merge in the object behind
 * ExtendDataElement, and follows the Next link to further pages. Relative links are resolved with
 * AbsoluteUri against the request uri.
 */
using Marshal.Model;
using R2B.JSON;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace Marshal.Exporting.Harvesting.JsonWS
{
  /// <summary>
  /// Holds the settings that JSONReader reads while it walks a response: DataElement for the rows,
  /// ExtendDataElement for per-row detail links, and Next with NextBaseUri for paging.
  /// </summary>
  public class JSONHarvester : HttpHarvester
  {
    #region Properties

    /// <summary>
    /// Empty by default, so Extend sends no detail request until a property name is set.
    /// </summary>
    private string _extendDataElement = "";

    [DisplayName("Custom headers"),
    Category("Web request"),
    Description("Optional additional request headers")]
    public override Dictionary<string, string> Commands
    {
      get
      {
        return _commands;
      }
      set
      {
        _commands = value;
        // Each setter in this region first stores the value and then passes a key naming the
        // property, together with the owning QueryElement, to OnUpdateForm.
        QueryElement.OnUpdateForm("JSONHarvester.Commands.Set", QueryElement);
      }
    }
    [DisplayName("Data Element"),
    Category("Web request"),
    Description("Identifies the Json object/array of objects to retrieve values from")]
    public override string DataElement
    {
      get
      {
        return _dataElement;
      }
      set
      {
        _dataElement = value; 
        QueryElement.OnUpdateForm("JSONHarvester.DataElement.Set", QueryElement);
      }
    }
    [DisplayName("JSON Column"),
    Category("Web request"),
    Description("You may select a parent column containing the JSON document to harvest. If you have selected a parent column, the Url property will be ignored.")]
    public override string DataColumn
    {
      get
      {
        return _dataColumn;
      }
      set
      {
        _dataColumn = value;
        QueryElement.OnUpdateForm("JSONHarvester.DataColumn.Set", QueryElement);
      }
    }
    [DisplayName("Extend Element"),
    Category("Web request"),
    Description("Specifies a property that contains a Url to the object details")]
    public string ExtendDataElement
    {
      get { return _extendDataElement; }
      set
      {
        _extendDataElement = value;
        QueryElement.OnUpdateForm("JSONHarvester.ExtendDataElement.Set", QueryElement);
      }
    }
    /// <summary>
    /// Empty by default; JSONReader only looks for a further page when this holds a path, split on
    /// '/', to a string in the response.
    /// </summary>
    private string _next = "";
    [DisplayName("Next"),
    Category("Web request"),
    Description("Specifies a property containing the url to the next result page.")]
    public string Next
    {
      get { return _next; }
      set 
      {
        _next = value;
        QueryElement.OnUpdateForm("JSONHarvester.Next.Set", QueryElement);
      }
    }
    /// <summary>
    /// Joined to the Next value by plain string concatenation with no separator. For example,
    /// "/api" and "?page=2" give "/api?page=2", which AbsoluteUri then resolves against the request
    /// uri.
    /// </summary>
    private string _nextBaseUri = "";
    [DisplayName("Next base"),
     Category("Web request"),
     Description("The specified base will be prepended to the \"Next\"-url.")]
    public string NextBaseUri
    {
      get{ return _nextBaseUri; }
      set
      {
        _nextBaseUri = value;
        QueryElement.OnUpdateForm("JSONHarvester.NextBaseUri.Set", QueryElement);
      }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Sets JSON defaults for content type and accept headers and leaves Uri empty; LoadXml or
    /// CopyProperties may overwrite these afterwards.
    /// </summary>
    public JSONHarvester(QueryElement queryElement)
      : base(queryElement)
    {
      Name = "JSON ReST harvester";
      Description = "The JSON ReST harvester connects to a ReST web service using http, and harvests data from the returned JSON object.\r\n\r\nIf you want to retrieve data from the root JSON object, \"Data Element\" should be left empty. Otherwise \"Data Element\" should contain the path to the JSON object or array of JSON objects you want to retrieve data from, e.g. myObject/myArray.\r\n\r\nThe Column Name field of the leaves should contain the name of the JSON object member to retrieve data from.";
      Uri = "";
      ContentType = ContentTypeJSON;
      Accept = HeaderAcceptJSON;
      AcceptCharset = HeaderAcceptCharset;
      // Structure elements start with the filter tag as their query string.
      if(queryElement is Structure)
        QueryString = FilterTag;
    }

    /// <summary>
    /// LoadXml runs after the defaults are set, so elements present in the XML replace them and
    /// absent ones keep the defaults.
    /// </summary>
    public JSONHarvester(QueryElement queryElement, XmlNode xmlNode)
      : this(queryElement)
    {
      LoadXml(xmlNode);
    }

    /// <summary>
    /// Returns a reader over one of three JSON sources, checked in order: the parent column named
    /// by DataColumn, the document a parent JSONReader left in parentData when no uri is built, or
    /// the body fetched from the built uri.
    /// </summary>
    public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
    {
      // A parent column holding the JSON document takes precedence, and Url and query string are
      // then never used.
      if(!string.IsNullOrWhiteSpace(DataColumn))
      {
        // Parent data keys are looked up in lower case, so DataColumn is matched regardless of its
        // casing.
        if(!parentData.ContainsKey(DataColumn.ToLower()))
          throw new Exception(string.Format("The specified parent column {0} could not be found.", DataColumn));

        // Byte array values are decoded as UTF-8; any other type goes through ValueAsString.
        return new JSONReader(this, element, parentData[DataColumn.ToLower()].DataType == typeof(byte[]) ? System.Text.Encoding.UTF8.GetString(parentData[DataColumn.ToLower()].Value as Byte[]) : parentData[DataColumn.ToLower()].ValueAsString(true));
      }
      else
      {
        // The result decides between the second and third route: an empty uri with a parent
        // document avoids any request.
        string uri = ConstructUri(element, parentData, filter);

        // With no uri of its own, the reader re-reads the JSON document a parent JSONReader put
        // into parentData under this type's name, so a child element can harvest a nested part of
        // the parent's response without another request.
        if(string.IsNullOrWhiteSpace(uri) && parentData.ContainsKey(typeof(JSONReader).ToString()))
        {
          if(progressCallback != null)
            progressCallback(0, string.IsNullOrWhiteSpace(DataElement) ? "JSONHarvester.ExecuteReader.Continue" : string.Format("JSONHarvester.DataElement: {0}", DataElement));

          return new JSONReader(this, element, parentData[typeof(JSONReader).ToString()].Value.ToString(), uri);
        }
        else
        {
          if(progressCallback != null)
            progressCallback(0, uri);

          // The uri is passed on so that the reader can resolve relative Next and Extend links
          // against it.
          return new JSONReader(this, element, HarvestData(uri, element, parentData, filter), uri);
        }
      }
    }

    public static string AbsoluteUri(string baseUri, string uri)
    {
      if(!string.IsNullOrWhiteSpace(baseUri) && !uri.ToLower().StartsWith("http://") && !uri.ToLower().StartsWith("https://") && !uri.ToLower().StartsWith("file://"))
      {
        System.Uri baseUriObj = new System.Uri(baseUri);
        // A base that does not parse as absolute leaves uri as it is.
        if(baseUriObj.IsAbsoluteUri)
          return new System.Uri(baseUriObj, uri.Split('#')[0].Trim()).AbsoluteUri;
      }
      return uri;
    }

    /// <summary>
    /// Fetches the JSON object at uri and merges its members into obj in place, so the reader's
    /// current row gains the detail fields.
    /// </summary>
    public void Extend(JSONObject obj, QueryElement element, string baseUri, string uri)
    {
      if(!string.IsNullOrWhiteSpace(uri))
      {
        try
        {
          // The detail request gets no parent data and no filter, so it depends only on the link
          // and the harvester's settings.
          JSONObject json = new JSONObject(HarvestData(AbsoluteUri(baseUri, uri), element, new Dictionary<string, QryData>(), ""));
          foreach (string key in json.Keys)
          {
            // Members already in the row win over the detail response; only new keys are copied
            // in.
            if(!obj.Has(key))
              obj[key] = json[key];
          }
        }
        catch(Exception e)
        {
          // With Continue handling, a failed detail request leaves the row as it was.
          if(element.HarvestErrorHandling != EHarvestErrorHandling.Continue)
            throw e;
        }
      }
    }

    /// <summary>
    /// When baseUri is left null, AbsoluteUri returns the extend link unchanged, so only absolute
    /// links can be fetched.
    /// </summary>
    public void Extend(JSONObject obj, QueryElement element, string baseUri = null)
    {
      // OptString is checked first so that rows lacking the extend property are passed through
      // without a request.
      if(!string.IsNullOrWhiteSpace(ExtendDataElement) && !string.IsNullOrWhiteSpace(obj.OptString(ExtendDataElement)))
        Extend(obj, element, baseUri, obj.GetString(ExtendDataElement));
    }

    /// <summary>
    /// Reads back what WriteXml writes, in any element order. Enum.Parse and Convert.ToInt32 throw
    /// when Method or TimeoutMs hold text they cannot parse.
    /// </summary>
    protected override void LoadXml(XmlNode xmlNode)
    {
      // Element names are matched case-insensitively, and unknown elements are ignored.
      foreach(XmlNode node in xmlNode.ChildNodes)
      {
        if(string.Compare("Uri", node.LocalName, true) == 0)
          Uri = node.InnerText;
        else
          if(string.Compare("QueryString", node.LocalName, true) == 0)
            QueryString = node.InnerText;
          else
            if(string.Compare("Method", node.LocalName, true) == 0)
              Method = (HttpMethods)Enum.Parse(typeof(HttpMethods), node.InnerText);
            else
              if(string.Compare("TimeoutMs", node.LocalName, true) == 0)
                TimeoutMs = Convert.ToInt32(node.InnerText);
              else
                if(string.Compare("ContentType", node.LocalName, true) == 0)
                  ContentType = node.InnerText;
                else
                  if(string.Compare("Accept", node.LocalName, true) == 0)
                    Accept = node.InnerText;
                  else
                    if(string.Compare("AcceptCharset", node.LocalName, true) == 0)
                      AcceptCharset = node.InnerText;
                    else
                      if(string.Compare("DataElement", node.LocalName, true) == 0)
                        DataElement = node.InnerText;
                      else
                        if(string.Compare("ExtendDataElement", node.LocalName, true) == 0)
                          ExtendDataElement = node.InnerText;
                        else
                          if(string.Compare("Next", node.LocalName, true) == 0)
                            Next = node.InnerText;
                          else
                            if(string.Compare("NextBaseUri", node.LocalName, true) == 0)
                              NextBaseUri = node.InnerText;
                            else
                              if(string.Compare("DataColumn", node.LocalName, true) == 0)
                                DataColumn = node.InnerText;
                              else
                                if(string.Compare("UserID", node.LocalName, true) == 0)
                                  UserID = node.InnerText;
                                else
                                  if(string.Compare("Password", node.LocalName, true) == 0)
                                    Password = string.IsNullOrWhiteSpace(node.InnerText) ? "" : Decode(node.InnerText);
                                  else
                                    if(string.Compare("Commands", node.LocalName, true) == 0)
                                    {
                                      // Commands are added to the current dictionary rather than
                                      // replacing it.
                                      foreach(XmlNode cmdNode in node.ChildNodes)
                                      {
                                        // Reset for every Command, so a Command lacking Key or
                                        // Value gets an empty string for it.
                                        string key = "";
                                        string value = "";

                                        // Child nodes other than Command, such as whitespace or
                                        // comments, are skipped. Within a Command, a repeated Key
                                        // or Value keeps the last one read.
                                        if(string.Compare("Command", cmdNode.LocalName, true) == 0)
                                        {
                                          foreach(XmlNode cmdChildNode in cmdNode.ChildNodes)
                                          {
                                            if(string.Compare("Key", cmdChildNode.LocalName, true) == 0)
                                              key = cmdChildNode.InnerText;
                                            else
                                              if(string.Compare("Value", cmdChildNode.LocalName, true) == 0)
                                                value = cmdChildNode.InnerText;
                                          }

                                          // A command is skipped only when both key and value are
                                          // empty; an empty key with a value is still added.
                                          if(!((string.IsNullOrEmpty(key)) && (string.IsNullOrEmpty(value))))
                                          {
                                            // Keys already present are kept, so loading over
                                            // existing commands adds no duplicates and throws no
                                            // exception.
                                            if(!Commands.ContainsKey(key))
                                              Commands.Add(key, value);
                                          }
                                        }
                                      }
                                    }
      }
    }

    /// <summary>
    /// Writes every persisted property, including Next, NextBaseUri and ExtendDataElement, as one
    /// child element each, followed by a Commands element holding one Command per header.
    /// </summary>
    public override void WriteXml(XmlTextWriter writer)
    {
      // Every element is written in the Marshal namespace; LoadXml matches by local name only, so
      // the prefix and namespace are not checked when reading.
      writer.WriteStartElement("Marshal", "JSONHarvester", "http://www.sylebex.com/Marshal");

      writer.WriteElementString("Marshal", "Uri", "http://www.sylebex.com/Marshal", Uri);
      writer.WriteElementString("Marshal", "QueryString", "http://www.sylebex.com/Marshal", QueryString);
      writer.WriteElementString("Marshal", "Method", "http://www.sylebex.com/Marshal", Method.ToString());
      writer.WriteElementString("Marshal", "TimeoutMs", "http://www.sylebex.com/Marshal", TimeoutMs.ToString());
      writer.WriteElementString("Marshal", "ContentType", "http://www.sylebex.com/Marshal", ContentType);
      writer.WriteElementString("Marshal", "Accept", "http://www.sylebex.com/Marshal", Accept);
      writer.WriteElementString("Marshal", "AcceptCharset", "http://www.sylebex.com/Marshal", AcceptCharset);
      writer.WriteElementString("Marshal", "DataElement", "http://www.sylebex.com/Marshal", DataElement);
      writer.WriteElementString("Marshal", "ExtendDataElement", "http://www.sylebex.com/Marshal", ExtendDataElement);
      writer.WriteElementString("Marshal", "Next", "http://www.sylebex.com/Marshal", Next);
      writer.WriteElementString("Marshal", "NextBaseUri", "http://www.sylebex.com/Marshal", NextBaseUri);
      writer.WriteElementString("Marshal", "UserID", "http://www.sylebex.com/Marshal", UserID);
      // Password is written through Encode, which LoadXml reverses with Decode.
      writer.WriteElementString("Marshal", "Password", "http://www.sylebex.com/Marshal", Encode(Password));
      writer.WriteElementString("Marshal", "DataColumn", "http://www.sylebex.com/Marshal", DataColumn);

      // Each header becomes a Command with Key and Value children, the shape LoadXml expects.
      writer.WriteStartElement("Marshal", "Commands", "http://www.sylebex.com/Marshal");
      foreach(KeyValuePair<string, string> command in Commands)
      {
        writer.WriteStartElement("Marshal", "Command", "http://www.sylebex.com/Marshal");
        writer.WriteElementString("Marshal", "Key", "http://www.sylebex.com/Marshal", command.Key);
        writer.WriteElementString("Marshal", "Value", "http://www.sylebex.com/Marshal", command.Value);
        writer.WriteEndElement();
      }

      // The first end closes Commands and the second closes JSONHarvester, so the order must
      // follow the start calls.
      writer.WriteEndElement();
      writer.WriteEndElement();

    }

    public override string Status()
    {
      return base.Status();
    }

    /// <summary>
    /// Copies only credentials, Uri, QueryString, Method and the content headers, plus headers.
    /// DataElement, ExtendDataElement, Next, NextBaseUri, DataColumn and TimeoutMs keep their own
    /// values. A null template, or one of another type, changes nothing.
    /// </summary>
    public override void CopyProperties(Harvester template)
    {
      if(template != null && template is JSONHarvester)
      {
        JSONHarvester from = template as JSONHarvester;
        UserID = from.UserID;
        Password = from.Password;
        Uri = from.Uri;
        // The filter tag is stripped from the copied query string; the constructor inserts it for
        // Structure elements.
        QueryString = from.QueryString.Replace(FilterTag, "");
        Method = from.Method;
        ContentType = from.ContentType;
        Accept = from.Accept;
        AcceptCharset = from.AcceptCharset;
        // A key copied from the template replaces the same key already present.
        foreach(KeyValuePair<string, string> command in from.Commands)
          Commands[command.Key] = command.Value;
      }
      else
        if(template is Marshal.Exporting.Harvesting.XmlWS.XmlHarvester)
        {
          // Takes over the same set of settings from an XML harvester, stripping the filter tag
          // from the query string in the same way.
          Marshal.Exporting.Harvesting.XmlWS.XmlHarvester from = template as Marshal.Exporting.Harvesting.XmlWS.XmlHarvester;
          UserID = from.UserID;
          Password = from.Password;
          Uri = from.Uri;
          QueryString = from.QueryString.Replace(FilterTag, "");
          Method = from.Method;
          ContentType = from.ContentType;
          Accept = from.Accept;
          AcceptCharset = from.AcceptCharset;
          foreach(KeyValuePair<string, string> command in from.Commands)
            Commands[command.Key] = command.Value;
        }
    }

    /// <summary>
    /// Builds a summary joined with ", ", leaving out empty values except Method, which is always
    /// listed. For example, an empty Name and DataElement with only Uri set give "Method: …, Uri:
    /// …", followed by the base summary when it is not empty.
    /// </summary>
    public override string ToString()
    {
      List<string> parts = new List<string>();

      if (!string.IsNullOrEmpty(Name))
        parts.Add("Name: " + Name);

      parts.Add("Method: " + Method.ToString());

      if (!string.IsNullOrEmpty(DataElement))
        parts.Add("Data element: " + DataElement);
      
      if (!string.IsNullOrEmpty(Uri))
        parts.Add("Uri: " + Uri);

      if (!string.IsNullOrEmpty(ContentType))
        parts.Add("Content-type: " + ContentType);

      if (!string.IsNullOrEmpty(Accept))
        parts.Add("Accept: " + Accept);

      if (!string.IsNullOrEmpty(AcceptCharset))
        parts.Add("Accept-Charset: " + AcceptCharset);

      // The base summary is added last, so these JSON-specific fields come first.
      if (!string.IsNullOrEmpty(base.ToString()))
        parts.Add(base.ToString());
      
      return string.Join(", ", parts.ToArray());
    }
    #endregion
  }
}
