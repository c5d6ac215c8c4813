// Stands in for R2B.JSON.JSONArray of the R2B JSON library, which can't be had: a JSON array,
// which is an ArrayList, with the members Marshal calls. Parsing and writing hand on to
// Newtonsoft.Json (see JSONParser).
using System;
using System.Collections;

namespace R2B.JSON
{
    public class JSONArray : ArrayList
    {
        public JSONArray()
        {
        }

        /// <summary>
        /// Appends a value and returns this array, so calls can be chained.
        /// </summary>
        public JSONArray Put(object value)
        {
            Add(value);
            return this;
        }

        /// <summary>
        /// The value at a path whose first step is an index of this array, or null when the path
        /// leads nowhere.
        /// </summary>
        public object Opt(string[] path)
        {
            return JSONParser.Walk(this, path, 0);
        }

        /// <summary>
        /// The value at the path as text; "" when the path leads nowhere.
        /// </summary>
        public string OptString(string[] path)
        {
            object value = Opt(path);
            return value == null ? "" : JSONParser.Text(value);
        }

        public JSONObject GetJSONObject(int index)
        {
            JSONObject value = this[index] as JSONObject;
            if (value == null)
                throw new InvalidCastException("JSONArray[" + index + "] is not an object.");
            return value;
        }

        /// <summary>
        /// The array as JSON text.
        /// </summary>
        public override string ToString()
        {
            return JSONParser.JsonEncode(this);
        }
    }
}
