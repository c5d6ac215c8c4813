using Marshal.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;
using System.Xml;

namespace Marshal.Exporting.Harvesting.HttpFile
{
  /// Harvests content and headers using http
  public class HttpFileHarvester : HttpHarvester
  {
    /// Optional additional request headers
    [DisplayName("Custom headers"), Category("Web request"), Description("Optional additional request headers")]
    public override Dictionary<string, string> Commands
    {
      get { return _commands; }
      // Every assignment raises the form update event, including the replacement of the whole
      // dictionary. Callers that add entries to the existing dictionary never raise it.
      set { _commands = value; QueryElement.OnUpdateForm("HttpFileHarvester.Commands.Set", QueryElement); }
    }

    /// Creates a http file harvester with default settings
    public HttpFileHarvester(QueryElement queryElement) : base(queryElement)
    {
      Name = "Http file harvester";
      Description = "The Http file harvester harvests content using http. Enter the url to the content you want to harvest.\r\n\r\n" +
        "You can use any of the following column names for your leaves to retrieve data:\r\n" +
        "Http.Header.\"The name of the header you are interested in\"\r\n" +
        "Http.Headers - Will return all http headers separated with CRLF.\r\n" +
        "Http.Content - Will return a byte array if the leaf is of type Blob, otherwise as a string.";

      // Defaults are POST with a URL-encoded content type and XML accept headers. Loading from XML
      // afterwards overrides any of them that are present.
      Method = HttpMethods.POST;
      ContentType = ContentTypeURL;
      Accept = HeaderAcceptXML;
      AcceptCharset = HeaderAcceptCharset;
      // Only a Structure element gets the filter tag as its query string. Other element kinds keep
      // whatever query string the base class sets.
      if (queryElement is Structure) QueryString = FilterTag;
    }

    /// Creates a http file harvester from its XML definition
    public HttpFileHarvester(QueryElement queryElement, XmlNode xmlNode) : 
      this(queryElement)
    {
      LoadXml(xmlNode);
    }

    /// Query datasource and return data reader instance
    public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element,
      Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
    {
      //--// Parse
      // Create harvest string
      string strHarvestUri = ConstructUri(element, parentData, filter);

      // Show progress
      if (progressCallback != null) progressCallback(0, strHarvestUri);

      //--// Create http web request
      // Create http web request
      HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(strHarvestUri);

      // Set request timeout
      httpWebRequest.Timeout = TimeoutMs;

      // Set credentials
      if (string.IsNullOrEmpty(UserID) == true)
      {
        // With no user id the password is ignored and the current Windows identity is sent
        // instead.
        httpWebRequest.UseDefaultCredentials = true;
      }
      else
      {
        httpWebRequest.Credentials = new NetworkCredential(UserID, Password);
      }

      // Set HTTP cache policy
      httpWebRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);

      // Set request method
      httpWebRequest.Method = Method.ToString();

      // Set user agent
      httpWebRequest.UserAgent = Name;

      // Accept always used for http GET or POST
      if (string.IsNullOrEmpty(Accept) == false) httpWebRequest.Accept = Accept;

      // Accept-charset
      if (string.IsNullOrEmpty(AcceptCharset) == false)
        httpWebRequest.Headers.Add(AcceptCharsetKey + ":" + AcceptCharset);

      // Set additional request headers
      foreach (KeyValuePair<string, string> entry in Commands)
        httpWebRequest.Headers.Add(entry.Key + ":" + entry.Value);

      // Set request stream for http POST
      if (Method == HttpMethods.POST)
      {
        // Content-type for http GET is undefined, so set only for http POST
        if (string.IsNullOrEmpty(ContentType) == false) httpWebRequest.ContentType = ContentType;

        // Set request content length
        byte[] requestBody = RequestBody(element, parentData, filter);
        // ContentLength must be set before GetRequestStream is called. The body bytes are built
        // first so that the length and the written bytes always match.
        httpWebRequest.ContentLength = requestBody.Length;

        // Send request stream
        // The request stream is closed before GetResponse because the request is not sent until
        // the declared body length has been written and the stream closed.
        using (var httpRequestStream = httpWebRequest.GetRequestStream())
          httpRequestStream.Write(requestBody, 0, requestBody.Length);
      }

      //--// Init
      // Return HTTP file reader
      return new HttpFileReader(element, (HttpWebResponse)httpWebRequest.GetResponse());
    }

    /// Load harvester settings from XML
    protected override void LoadXml(XmlNode xmlNode)
    {
      // Element names are matched case-insensitively and unknown elements are skipped. A setting
      // missing from the XML keeps its constructor default.
      foreach (XmlNode xmlElementRoot in xmlNode.ChildNodes)
      {
        if (string.Compare("Uri", xmlElementRoot.LocalName, true) == 0)
        {
          Uri = xmlElementRoot.InnerText;
        }
        else if (string.Compare("QueryString", xmlElementRoot.LocalName, true) == 0)
        {
          QueryString = xmlElementRoot.InnerText;
        }
        else if (string.Compare("Method", xmlElementRoot.LocalName, true) == 0)
        {
          // Enum.Parse is case-sensitive here and throws on an unknown method name, so loading
          // fails for a bad Method element.
          Method = (HttpMethods)Enum.Parse(typeof(HttpMethods), xmlElementRoot.InnerText);
        }
        else if (string.Compare("ContentType", xmlElementRoot.LocalName, true) == 0)
        {
          ContentType = xmlElementRoot.InnerText;
        }
        else if (string.Compare("Accept", xmlElementRoot.LocalName, true) == 0)
        {
          Accept = xmlElementRoot.InnerText;
        }
        else if (string.Compare("AcceptCharset", xmlElementRoot.LocalName, true) == 0)
        {
          AcceptCharset = xmlElementRoot.InnerText;
        }
        else if (string.Compare("UserID", xmlElementRoot.LocalName, true) == 0)
        {
          UserID = xmlElementRoot.InnerText;
        }
        else if (string.Compare("Password", xmlElementRoot.LocalName, true) == 0)
        {
          // The password is stored encoded and is decoded here. WriteXml applies Encode, so both
          // sides must stay paired.
          Password = Decode(xmlElementRoot.InnerText);
        }
        else if (string.Compare("Commands", xmlElementRoot.LocalName, true) == 0)
        {
          foreach (XmlNode xmlElementContainer in xmlElementRoot.ChildNodes)
          {
            // Key and value are reset for each Command element. Without this, a command lacking a
            // Key would inherit the previous command's key.
            string strKey = "";
            string strValue = "";

            if (string.Compare("Command", xmlElementContainer.LocalName, true) == 0)
            {
              foreach (XmlNode xmlElementLeaf in xmlElementContainer.ChildNodes)
              {
                if (string.Compare("Key", xmlElementLeaf.LocalName, true) == 0)
                {
                  strKey = xmlElementLeaf.InnerText;
                }
                else if (string.Compare("Value", xmlElementLeaf.LocalName, true) == 0)
                {
                  strValue = xmlElementLeaf.InnerText;
                }
              }

              // A command is kept if its key is non-empty, as it becomes a request header.
              if (string.IsNullOrEmpty(strKey) == false)
              {
                // The first occurrence of a duplicate key wins, and later ones are ignored.
                // Entries already present in Commands are also kept.
                if (Commands.ContainsKey(strKey) == false) Commands.Add(strKey, strValue);
              }
            }
          }
        }
      }
    }

    /// Write harvester settings as XML
    public override void WriteXml(XmlTextWriter writer)
    {
      // Use harvester nodes for derived harvester class definition
      writer.WriteStartElement("Marshal", "HttpFileHarvester", "http://www.sylebex.com/Marshal");

      // Write http base uri
      writer.WriteElementString("Marshal", "Uri", "http://www.sylebex.com/Marshal", Uri);

      // Write http query-string
      writer.WriteElementString("Marshal", "QueryString", "http://www.sylebex.com/Marshal", QueryString);

      // Write http method
      writer.WriteElementString("Marshal", "Method", "http://www.sylebex.com/Marshal", Method.ToString());

      // Write http content-type
      writer.WriteElementString("Marshal", "ContentType", "http://www.sylebex.com/Marshal", ContentType);

      // Write http accept
      writer.WriteElementString("Marshal", "Accept", "http://www.sylebex.com/Marshal", Accept);

      // Write http accept-charset
      writer.WriteElementString("Marshal", "AcceptCharset", "http://www.sylebex.com/Marshal", AcceptCharset);

      // Write user id
      writer.WriteElementString("Marshal", "UserID", "http://www.sylebex.com/Marshal", UserID);

      // Write password
      writer.WriteElementString("Marshal", "Password", "http://www.sylebex.com/Marshal", Encode(Password));

      // Write http custom commands
      writer.WriteStartElement("Marshal", "Commands", "http://www.sylebex.com/Marshal");
      // Each header is written as its own Command element with Key and Value children. This is the
      // shape LoadXml reads back.
      foreach (KeyValuePair<string, string> entry in Commands)
      {
        writer.WriteStartElement("Marshal", "Command", "http://www.sylebex.com/Marshal");
        writer.WriteElementString("Marshal", "Key", "http://www.sylebex.com/Marshal", entry.Key);
        writer.WriteElementString("Marshal", "Value", "http://www.sylebex.com/Marshal", entry.Value);
        writer.WriteEndElement();
      }
      // This closes Commands; the next WriteEndElement closes the HttpFileHarvester element.
      writer.WriteEndElement();
      
      writer.WriteEndElement();
    }

    /// Harvester status
    public override string Status()
    {
      return base.Status();
    }

    /// Copy settings from another http file harvester
    public override void CopyProperties(Harvester template)
    {
      if (template == null || template is HttpFileHarvester == false) return;
      HttpFileHarvester httpHarvester = template as HttpFileHarvester;
      UserID = httpHarvester.UserID;
      Password = httpHarvester.Password;
      Uri = httpHarvester.Uri;
      QueryString = httpHarvester.QueryString;
      Method = httpHarvester.Method;
      ContentType = httpHarvester.ContentType;
      Accept = httpHarvester.Accept;
      AcceptCharset = httpHarvester.AcceptCharset;
      // A key from the template replaces the same key in Commands. Existing entries are not
      // cleared first, so this is a merge, not a replacement.
      foreach (KeyValuePair<string, string> entry in httpHarvester.Commands)
        Commands[entry.Key] = entry.Value;
    }

    /// Summary of the harvester settings
    public override string ToString()
    {
      List<string> strings = new List<string>();
      if (string.IsNullOrEmpty(Name) == false) strings.Add("Name: " + Name);
      strings.Add("Method: " + Method.ToString());
      if (string.IsNullOrEmpty(Uri) == false) strings.Add("Uri: " + Uri);
      if (string.IsNullOrEmpty(ContentType) == false) strings.Add("Content-type: " + ContentType);
      if (string.IsNullOrEmpty(Accept) == false) strings.Add("Accept: " + Accept);
      if (string.IsNullOrEmpty(AcceptCharset) == false) strings.Add("Accept-Charset: " + AcceptCharset);
      // The base summary is appended last, after the HTTP-specific settings.
      if (string.IsNullOrEmpty(base.ToString()) == false) strings.Add(base.ToString());
      return string.Join(", ", strings.ToArray());
    }
  }
}
