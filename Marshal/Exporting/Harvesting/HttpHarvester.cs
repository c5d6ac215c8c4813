using Marshal.Model;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
#if NETFULL
using System.Data.OleDb;
#endif
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Marshal.Exporting.Harvesting
{
    public class HttpHarvester:Harvester
    {
        
        public const string AcceptCharsetKey = "Accept-Charset";
        public const string ContentTypeJSON = "application/json; charset=utf-8";
        public const string ContentTypeXML = "application/xml; charset=utf-8";
        public const string ContentTypeURL = "application/x-www-form-urlencoded";
        public const string HeaderAcceptText = "text/plain";
        public const string HeaderAcceptXML = "application/xml";
        public const string HeaderAcceptJSON = "application/json";
        public const string HeaderAcceptLanguage = "en-US";
        public const string HeaderAcceptCharset = "utf-8";
        public const int DefaultTimeoutMs = 100*1000;
        public const string FilterTag = "<param.filter>";

        protected string _uri = "";
        protected string _queryString = "";
        protected HttpMethods _method;
        protected string _userID;
        protected string _password;
        protected string _contentType = "";
        protected string _accept = "";
        protected string _acceptCharset = "";
        protected int _timeoutMs = DefaultTimeoutMs;
        protected string _dataElement = "";
        protected string _dataColumn = "";
        
        [System.ComponentModel.DisplayName("User ID")]
        [System.ComponentModel.Category("Credentials")]
        [System.ComponentModel.Description("The user id to use for authentication")]
        public string UserID
        {
            get { return _userID; }
            set
            {
                _userID = value;
                QueryElement.OnUpdateForm("HttpHarvester.UserID.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Password")]
        [System.ComponentModel.Category("Credentials")]
        [System.ComponentModel.Description("The password to use for authentication")]
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                QueryElement.OnUpdateForm("HttpHarvester.Password.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Url")]
        [System.ComponentModel.Category("Web request")]
        [System.ComponentModel.Description("Service url")]
        public string Uri
        {
            get { return _uri; }
            set
            {
                _uri = value;
                QueryElement.OnUpdateForm("HttpHarvester.Uri.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Data Element")]
        [System.ComponentModel.Category("Web request")]
        [System.ComponentModel.Description("XPath expression")]
        public virtual string DataElement
        {
            get { return _dataElement; }
            set
            {
                _dataElement = value;
                QueryElement.OnUpdateForm("HttpHarvester.DataElement.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Data Column")]
        [System.ComponentModel.Category("Web request")]
        [System.ComponentModel.Description("You may select a parent column containing the json/xml document to harvest. If you have selected a parent column, the Url property will be ignored.")]
        public virtual string DataColumn
        {
            get { return _dataColumn; }
            set
            {
                _dataColumn = value;
                QueryElement.OnUpdateForm("HttpHarvester.DataColumn.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Query string")]
        [System.ComponentModel.Category("Web request")]
        [System.ComponentModel.Description("Query string")]
        public string QueryString
        {
            get { return _queryString; }
            set
            {
                _queryString = value;
                QueryElement.OnUpdateForm("HttpHarvester.QueryString.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Method")]
        [System.ComponentModel.Category("Web request")]
        [System.ComponentModel.Description("POST or GET")]
        public HttpMethods Method
        {
            get { return _method; }
            set
            {
                _method = value;
                QueryElement.OnUpdateForm("HttpHarvester.Method.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Method timeout")]
        [System.ComponentModel.Category("Web request")]
        [System.ComponentModel.Description("The number of milliseconds to wait before the request times out. The default value is 100 000 milliseconds (100 seconds).")]
        public int TimeoutMs
        {
            get { return _timeoutMs; }
            set
            {
                _timeoutMs = value;
                QueryElement.OnUpdateForm("HttpHarvester.MethodTimeout.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Content-Type")]
        [System.ComponentModel.Category("Web request")]
        [System.ComponentModel.Description("Content type of the request. Only applicable if Method = POST.")]
        public string ContentType
        {
            get { return _contentType; }
            set
            {
                _contentType = value;
                QueryElement.OnUpdateForm("HttpHarvester.ContentType.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Accept")]
        [System.ComponentModel.Category("Web request")]
        [System.ComponentModel.Description("Accepted response content type")]
        public string Accept
        {
            get { return _accept; }
            set
            {
                _accept = value;
                QueryElement.OnUpdateForm("HttpHarvester.Accept.Set", QueryElement);
            }
        }
        [System.ComponentModel.DisplayName("Accept-Charset")]
        [System.ComponentModel.Category("Web request")]
        [System.ComponentModel.Description("Accepted response char set.")]
        public string AcceptCharset
        {
            get { return _acceptCharset; }
            set
            {
                _acceptCharset = value;
                QueryElement.OnUpdateForm("HttpHarvester.AcceptCharset.Set", QueryElement);
            }
        }
        
        public HttpHarvester(QueryElement queryElement)
            : base(queryElement)
        { }
        public override bool NeedsRelation()
        {
            return false;
        }
        protected static string ApplyParentPatterns(string src, Dictionary<string,QryData> data)
        {
            Dictionary<string, string> replacements = new Dictionary<string, string>();
            //is it a pattern like <parent.name>?
            for (Match match = Regex.Match(src, "<parent\\.[^>]*>", RegexOptions.IgnoreCase); match.Success; match = match.NextMatch())
            {
                if (!replacements.ContainsKey(match.Value))
                {
                    replacements.Add(
                        match.Value,
                        (data.ContainsKey(match.Value.Substring("<parent.".Length).TrimEnd('>').ToLower()) ? HttpUtility.UrlEncode(data[match.Value.Substring("<parent.".Length).TrimEnd('>').ToLower()].ValueAsString(false)) : "")
                    );
                }
            }
            //is it a pattern like <rawparent.name>?
            for (Match match = Regex.Match(src, "<rawparent\\.[^>]*>", RegexOptions.IgnoreCase); match.Success; match = match.NextMatch())
            {
                if (!replacements.ContainsKey(match.Value))
                {
                    replacements.Add(
                        match.Value,
                        (data.ContainsKey(match.Value.Substring("<rawparent.".Length).TrimEnd('>').ToLower()) ? data[match.Value.Substring("<rawparent.".Length).TrimEnd('>').ToLower()].ValueAsString(false) : "")
                    );
                }
            }

            foreach (KeyValuePair<string, string> pair in replacements)
            {
                src = src.Replace(pair.Key,pair.Value);
            }
            return src;
        }
        protected static string ApplyPattern(string src, string pattern, string value)
        {
            Dictionary<string, string> replacements = new Dictionary<string, string>();
            for (Match match = Regex.Match(src, pattern, RegexOptions.IgnoreCase); match.Success; match = match.NextMatch())
            {
                if (!replacements.ContainsKey(match.Value))
                {
                    replacements.Add(match.Value, (value ?? ""));
                }
            }
            foreach (KeyValuePair<string, string> pair in replacements)
            {
                src = src.Replace(pair.Key, pair.Value);
            }
            return src;
        }
        public string ConstructUri(QueryElement element, Dictionary<string,QryData> data, string filter)
        {
            string result = ApplyParentPatterns(ApplyPattern(Uri, FilterTag.Replace(".", "\\."), filter), data);

            if (Method == HttpMethods.GET)
            {
                List<string> queryStringElements = new List<string>();
                
                if (!string.IsNullOrEmpty(this.QueryString))
                {
                    queryStringElements.Add(ApplyParentPatterns(ApplyPattern(this.QueryString, FilterTag.Replace(".", "\\."), filter), data));
                }
                //Add parent query parameters
                if (element is Query)
                {
                    foreach (RelationNode node in (element as Query).Relation.Nodes)
                    {
                        if (data.ContainsKey(node.ParentColumnName.ToLower())
                            && !string.IsNullOrEmpty(data[node.ParentColumnName.ToLower()].ValueAsString(false)))
                        {
                            //Enable pattern parameter like "ids=;as/json?ids" for RESTful services to have the value as part of the url
                            // In this case, we will disregard the parameter Name and present ONLY the value
                            queryStringElements.Add(
                                              (string.IsNullOrEmpty(node.ColumnName) ? "" : HttpUtility.UrlEncode(node.ColumnName) + "=")
                                            + //unnamed value with an empty url is passed unencoded
                                              (string.IsNullOrWhiteSpace(node.ColumnName) && string.IsNullOrWhiteSpace(result)
                                                 ? data[node.ParentColumnName.ToLower()].ValueAsString(false)
                                                 : HttpUtility.UrlEncode(data[node.ParentColumnName.ToLower()].ValueAsString(false))
                                              )
                            );
                        }
                    }
                }

                result +=
                            queryStringElements.Count > 0 ?
                                    (
                                        (
                                            result.Contains('?') 
                                                ? "&" 
                                                : string.Join("&",queryStringElements.ToArray()).Contains('=') 
                                                      ? "?" 
                                                      : ""
                                        )
                                        +
                                        string.Join("&", queryStringElements.ToArray())
                                    )
                                 : "";
            }
            return result;
        }
        protected byte[] RequestBody(QueryElement element, Dictionary<string, QryData> data, string filter)
        {
            byte[] body = new byte[0];
            if (!string.IsNullOrEmpty(ContentType) && ContentType.ToLower().Contains(HeaderAcceptJSON))
            {
                List<string> jsonPropertyStmts = new List<string>();
                if (!string.IsNullOrEmpty(QueryString))
                {
                    jsonPropertyStmts.Add(ApplyParentPatterns(ApplyPattern(QueryString, FilterTag.Replace(".", "\\."), filter), data));
                }
                if (element is Query)
                {
                    foreach (RelationNode node in (element as Query).Relation.Nodes)
                    {
                        if (data.ContainsKey(node.ParentColumnName.ToLower()))
                        {
                            jsonPropertyStmts.Add("\"" + node.ColumnName + "\": " + data[node.ParentColumnName.ToLower()].JSONValue());
                        }
                    }
                }
                body = Encoding.UTF8.GetBytes("{" + string.Join(", ", jsonPropertyStmts.ToArray()) + "}");
            }
            else
            {
                List<string> queryStringElements = new List<string>();

                if (!string.IsNullOrEmpty(QueryString))
                {
                    queryStringElements.Add(ApplyParentPatterns(ApplyPattern(QueryString, FilterTag.Replace(".", "\\."), filter), data));
                }
                if (element is Query)
                {
                    foreach (RelationNode node in (element as Query).Relation.Nodes)
                    {
                        if (data.ContainsKey(node.ParentColumnName.ToLower()))
                        {
                            queryStringElements.Add(HttpUtility.UrlEncode(node.ColumnName) + "=" + HttpUtility.UrlEncode(data[node.ParentColumnName.ToLower()].ValueAsString(false)));
                        }
                    }
                }
                body = Encoding.UTF8.GetBytes(string.Join("&", queryStringElements.ToArray()));
            }
            return body;
        }
        public virtual string HarvestData(string uri, QueryElement element, Dictionary<string, QryData> parentData, string filter)
        {
            if (new System.Uri(uri).IsFile)
            {
                return System.IO.File.ReadAllText(System.Uri.UnescapeDataString(new System.Uri(uri).LocalPath), Marshal.Utilities.Common.SuggestEncoding(new FileInfo(new System.Uri(uri).LocalPath)));
            }
            else
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = TimeoutMs;
                if (string.IsNullOrEmpty(UserID))
                {
                    request.UseDefaultCredentials = true;
                }
                else
                {
                    request.Credentials = new NetworkCredential(UserID, Password);
                }

                request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                request.Method = Method.ToString();
                request.UserAgent = Name;
                if (!string.IsNullOrEmpty(Accept))
                {
                    request.Accept = Accept;
                }
                if (!string.IsNullOrEmpty(this.AcceptCharset))
                {
                    request.Headers.Add(AcceptCharsetKey + ":" + this.AcceptCharset);
                }
                foreach (KeyValuePair<string, string> command in Commands)
                {
                    request.Headers.Add(command.Key + ":" + command.Value);
                }

                //If this is a query and it has relation, we need to write the value of the parent column to the request
                //If the client requests POST then a content-type MUST be provided in order for this to work.
                if (Method == HttpMethods.POST)
                {
                    if (!string.IsNullOrEmpty(ContentType))
                    {
                        request.ContentType = ContentType;
                    }
                    byte[] formDataBuffer = this.RequestBody(element, parentData, filter);
                    request.ContentLength = formDataBuffer.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(formDataBuffer, 0, formDataBuffer.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
