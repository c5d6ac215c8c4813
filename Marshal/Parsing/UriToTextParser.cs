using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Xml;
using Marshal.Model;

namespace Marshal.Parsing {

  /// <summary>
  /// Parser that retrieves the text addressed by a URI.
  /// </summary>
  public class UriToTextParser : Parser {

    protected string _sourceColumn;
    protected string _userID;
    protected string _password;

    protected EParserErrorHandling _errorHandling = EParserErrorHandling.Continue;

    /// <summary>
    /// A column containing the URI addressing the text, typically html, to retrieve.
    /// </summary>
    [DisplayName("Source column"),
     Category("Settings"),
     Description("A column containing the URI addressing the text, typically html, to retrieve.")]
    public string SourceColumn {
      get { return _sourceColumn; }
      set {
        _sourceColumn = value;
        Leaf.OnUpdateForm("UriToTextParser.SourceColumn.Set", Leaf);
      }
    }

    /// <summary>
    /// The UserID to use for basic web authentication. Leave blank to use the default credentials.
    /// </summary>
    [DisplayName("User ID"),
     Category("Credentials"),
     Description("The user id to use for authentication")]
    public string UserID {
      get { return _userID; }
      set {
        _userID = value;
        Leaf.OnUpdateForm("UriToTextParser.UserID.Set", Leaf);
      }
    }

    /// <summary>
    /// The password to use for basic web authentication. Leave blank to use the default credentials.
    /// </summary>
    [DisplayName("Password"),
     PasswordPropertyText(true),
     Category("Credentials"),
     Description("The password to use for authentication")]
    public string Password {
      get { return _password; }
      set {
        _password = value;
        Leaf.OnUpdateForm("UriToTextParser.Password.Set", Leaf);
      }
    }

    /// <summary>
    /// How to handle errors, such as a web request error.
    /// </summary>
    [DisplayName("Error handling"),
     Category("Execution"),
     Description("Error handling")]
    public EParserErrorHandling ErrorHandling {
      get { return _errorHandling; }
      set {
        _errorHandling = value;
        Leaf.OnUpdateForm("UriToTextParser.ErrorHandling.Set", Leaf);
      }
    }

    [Browsable(false)]
    public Leaf SourceLeaf {
      get {
        return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn);
      }
    }

    [Browsable(false)]
    public string SourceLeafName {
      get {
        if (SourceLeaf == null) {
          return null;
        }

        return SourceLeaf.XmlElement;
      }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public UriToTextParser(Leaf leaf)
      : base(leaf) {
      _name = "Uri to text";
      _description = "Retrieves the text, typically html, addressed by the URI specified in the source column.";
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public UriToTextParser(Leaf leaf, string sourceColumn)
      : this(leaf) {
      SourceColumn = sourceColumn;
    }

    /// <summary>
    /// Constructor for design-time serialization.
    /// </summary>
    public UriToTextParser(Leaf leaf, XmlNode xmlNode)
      : this(leaf) {
      LoadXml(xmlNode);
    }

    /// <summary>
    /// Copy constructor
    /// </summary>
    public UriToTextParser(UriToTextParser copy) : this(copy._leaf, copy.SourceColumn) {
      _userID = copy.UserID;
      _password = copy.Password;
      _errorHandling = copy.ErrorHandling;
    }

    /// <summary>
    /// Read the parser settings from the design-time xml data store.
    /// </summary>
    protected override void LoadXml(XmlNode xmlNode) {
      foreach (XmlNode xmlChild in xmlNode.ChildNodes) {

        if (string.Compare("SourceColumn", xmlChild.LocalName, true) == 0) {
          SourceColumn = xmlChild.InnerText;
        } else if (string.Compare("UserID", xmlChild.LocalName, true) == 0) {
          UserID = xmlChild.InnerText;
        } else if (string.Compare("Password", xmlChild.LocalName, true) == 0) {
          Password = Decode(xmlChild.InnerText);
        } else if (string.Compare("ErrorHandling", xmlChild.LocalName, true) == 0) {
          try {
            ErrorHandling = (EParserErrorHandling)Enum.Parse(typeof(EParserErrorHandling), xmlChild.InnerText);
          } catch (Exception) {
            ErrorHandling = EParserErrorHandling.Continue;
          }
        }

      }
    }

    /// <summary>
    /// Serialize to the design-time xml data store.
    /// 
    /// When serializing a string, use it directly.
    /// When serializing other, non-string types, use ToString().
    /// </summary>
    public override void WriteXml(XmlTextWriter writer) {
      writer.WriteStartElement("Marshal", "UriToTextParser", "http://www.vendor.example/Marshal");
      writer.WriteElementString("Marshal", "SourceColumn", "http://www.vendor.example/Marshal", this.SourceColumn);
      writer.WriteElementString("Marshal", "UserID", "http://www.vendor.example/Marshal", this.UserID);
      writer.WriteElementString("Marshal", "Password", "http://www.vendor.example/Marshal", Encode(this.Password));
      writer.WriteElementString("Marshal", "ErrorHandling", "http://www.vendor.example/Marshal", this.ErrorHandling.ToString());
      writer.WriteEndElement();
    }

    /// <summary>
    /// Translate the value of a response header to an Encoding object.
    /// </summary>
    public static Encoding GetEncoding(NameValueCollection responseHeaders, Encoding defaultEncoding = null) {
      if (responseHeaders != null && responseHeaders["Content-Type"] != null) {
        // Content-Type may contain "text/plain;charset=utf-8", with the parts separated by a semicolon,
        // which we'll split around in the loop.
        foreach (var parameter in responseHeaders["Content-Type"].Split(';')) {
          var keyValue = parameter.Trim().Split('=');

          // If we have a parameter that's in the key=value format and the key (left of the equals sign) is charset, process it.
          if (keyValue.Length == 2 && string.Compare(keyValue[0].Trim(), "charset", true) == 0) {
            try {
              return Encoding.GetEncoding(keyValue[1].Trim());
            } catch (ArgumentException) {
              // Not a known encoding; no problem, we'll bounce out the bottom of the loop and try the next one.
            }
          }
        }
      }

      return defaultEncoding;
    }

    /// <summary>
    /// Run the parser.
    /// </summary>
    public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData) {

      var sourceDataKey = string.IsNullOrEmpty(this.SourceColumn) ? Leaf.DataID() :
        // Name of source column must be lower case to match the data passed up from the plugin parser keyed DataSourceColumn().
        this.SourceColumn.ToLower();

      if (!data.ContainsKey(sourceDataKey)) {
        throw new Exception("UriToTextParser: Source data missing for source column \"" + sourceDataKey + "\"");
      }

      BeforeExecute(data, parentData);

      QryData value = null;

      try {
        using (var wc = new WebClient()) {
          wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
          if (string.IsNullOrEmpty(this.UserID)) {
            wc.UseDefaultCredentials = true;
          } else {
            wc.Credentials = new NetworkCredential(this.UserID, this.Password);
          }

          var responseArray = wc.DownloadData(new Uri(data[sourceDataKey].ValueAsString(false)));
          value = new QryData(GetEncoding(wc.ResponseHeaders, Encoding.UTF8).GetString(responseArray));
        }
      } catch (Exception ex) {
        if (this.ErrorHandling == EParserErrorHandling.Continue) {
          value = new QryData(DBNull.Value);
        } else {
          throw ex;
        }
      }       // Try/Catch

      if (!data.ContainsKey(_leaf.DataID())) {
        data.Add(_leaf.DataID(), value);
      } else {
        data[_leaf.DataID()] = value;
      }

      AfterExecute(data, parentData);

    }               // Execute

    /// <summary>
    /// Parser name and source columns
    /// </summary>
    public override string ToString() {
      var values = new List<string>();
      values.Add(this.Name);
      if (!string.IsNullOrEmpty(this.SourceColumn)) {
        values.Add(this.SourceColumn);
      }
      return string.Join(", ", values.ToArray());
    }

    /// <summary>
    /// If a column name changes, see if it affects this parser.
    /// </summary>
    public override void UpdateSourceColumn(string oldVal, string newVal) {
      if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) {
        this.SourceColumn = newVal;
      }
    }

  }          // class

}            // namespace
