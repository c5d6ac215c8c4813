// Stands in for R2B.JSON.JSONParser of the R2B JSON library, which can't be had: reads and writes
// JSON text for JSONObject and JSONArray, handing the parsing and writing on to Newtonsoft.Json.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace R2B.JSON
{
    public static class JSONParser
    {
        /// <summary>
        /// Parses JSON text into a JSONObject, a JSONArray or a plain value (string, long, double,
        /// bool, or null for JSON null). Null text gives null. Dates are left as text.
        /// </summary>
        public static object JsonDecode(string json)
        {
            if (json == null)
                return null;
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                JToken token = JToken.ReadFrom(reader);
                // Anything but whitespace after the value is an error.
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                        throw new JsonReaderException("Unexpected text after the JSON value.");
                }
                return FromToken(token);
            }
        }

        /// <summary>
        /// Readies text for JsonDecode: drops a byte-order mark and surrounding whitespace.
        /// </summary>
        public static string CleanJs(string json)
        {
            return json == null ? null : json.Trim().TrimStart('\uFEFF').Trim();
        }

        /// <summary>
        /// Writes a JSONObject, JSONArray or plain value as JSON text.
        /// </summary>
        public static string JsonEncode(object value)
        {
            return ToToken(value).ToString(Formatting.None);
        }

        /// <summary>
        /// The text of a value: strings as they are, objects and arrays as JSON, numbers in the
        /// invariant culture.
        /// </summary>
        internal static string Text(object value)
        {
            if (value is string)
                return (string)value;
            if (value is JSONObject || value is JSONArray)
                return JsonEncode(value);
            if (value is bool)
                return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Follows the path from the value: a member name for an object, an index for an array.
        /// </summary>
        internal static object Walk(object value, string[] path, int step)
        {
            if (path == null || step >= path.Length)
                return value;
            if (value is JSONObject)
                return Walk((value as JSONObject)[path[step]], path, step + 1);
            int index;
            if (value is JSONArray && int.TryParse(path[step], NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index >= 0 && index < (value as JSONArray).Count)
                return Walk((value as JSONArray)[index], path, step + 1);
            return null;
        }

        private static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    JSONObject obj = new JSONObject();
                    foreach (JProperty property in ((JObject)token).Properties())
                        obj.Put(property.Name, FromToken(property.Value));
                    return obj;
                case JTokenType.Array:
                    JSONArray array = new JSONArray();
                    foreach (JToken item in (JArray)token)
                        array.Put(FromToken(item));
                    return array;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        private static JToken ToToken(object value)
        {
            if (value is JSONObject)
            {
                JObject obj = new JObject();
                foreach (string key in (value as JSONObject).Keys)
                    obj.Add(key, ToToken((value as JSONObject)[key]));
                return obj;
            }
            if (value is IList && !(value is byte[]))
            {
                JArray array = new JArray();
                foreach (object item in (IList)value)
                    array.Add(ToToken(item));
                return array;
            }
            return value == null ? JValue.CreateNull() : new JValue(value);
        }
    }
}
