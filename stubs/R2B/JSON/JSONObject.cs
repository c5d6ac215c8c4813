// Stands in for R2B.JSON.JSONObject of the R2B JSON library, which can't be had: a JSON object
// (member name -> value) with the members Marshal calls. Parsing and writing hand on to
// Newtonsoft.Json (see JSONParser).
using System;
using System.Collections.Generic;

namespace R2B.JSON
{
    /// <summary>
    /// A JSON object. Values are string, long, double, bool, null, JSONObject or JSONArray. A
    /// member set to null is kept and written as null.
    /// </summary>
    public class JSONObject
    {
        private Dictionary<string, object> _members = new Dictionary<string, object>();

        public JSONObject()
        {
        }

        /// <summary>
        /// Parses JSON text holding an object.
        /// </summary>
        public JSONObject(string json)
        {
            JSONObject parsed = JSONParser.JsonDecode(json) as JSONObject;
            if (parsed == null)
                throw new FormatException("The JSON text is not an object.");
            _members = parsed._members;
        }

        /// <summary>
        /// The value of a member, or null when there is no such member.
        /// </summary>
        public object this[string key]
        {
            get
            {
                object value;
                return _members.TryGetValue(key, out value) ? value : null;
            }
            set { _members[key] = value; }
        }

        public ICollection<string> Keys
        {
            get { return _members.Keys; }
        }

        public bool Has(string key)
        {
            return _members.ContainsKey(key);
        }

        public bool Contains(string key)
        {
            return _members.ContainsKey(key);
        }

        /// <summary>
        /// Sets a member and returns this object, so calls can be chained.
        /// </summary>
        public JSONObject Put(string key, object value)
        {
            _members[key] = value;
            return this;
        }

        /// <summary>
        /// The value at a path of member names (array indexes for arrays on the way), or null
        /// when the path leads nowhere.
        /// </summary>
        public object Opt(string[] path)
        {
            return JSONParser.Walk(this, path, 0);
        }

        public object Opt(string key)
        {
            return this[key];
        }

        /// <summary>
        /// The value at the path as text; "" when the path leads nowhere.
        /// </summary>
        public string OptString(string[] path)
        {
            object value = Opt(path);
            return value == null ? "" : JSONParser.Text(value);
        }

        public string OptString(string key)
        {
            return OptString(new string[] { key });
        }

        /// <summary>
        /// The value at the path; throws when the path leads nowhere.
        /// </summary>
        public object Get(string[] path)
        {
            object value = Opt(path);
            if (value == null)
                throw new KeyNotFoundException("JSONObject[" + string.Join("/", path) + "] not found.");
            return value;
        }

        public object Get(string key)
        {
            return Get(new string[] { key });
        }

        public string GetString(string key)
        {
            return JSONParser.Text(Get(key));
        }

        public JSONArray GetJSONArray(string key)
        {
            JSONArray value = Get(key) as JSONArray;
            if (value == null)
                throw new InvalidCastException("JSONObject[" + key + "] is not an array.");
            return value;
        }

        public JSONObject GetJSONObject(string key)
        {
            JSONObject value = Get(key) as JSONObject;
            if (value == null)
                throw new InvalidCastException("JSONObject[" + key + "] is not an object.");
            return value;
        }

        /// <summary>
        /// The object as JSON text.
        /// </summary>
        public override string ToString()
        {
            return JSONParser.JsonEncode(this);
        }
    }
}
