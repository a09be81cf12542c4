// Stand-in for MiniJSON: the same Json calls, handed on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiniJSON
{
    public static class Json
    {
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                {
                    return ToPlain(JToken.ReadFrom(reader));
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static string Serialize(object obj, bool pretty = false)
        {
            // Newtonsoft writes an unknown object's public members, where MiniJSON writes such an
            // object as its ToString text.
            return JsonConvert.SerializeObject(obj, pretty ? Formatting.Indented : Formatting.None);
        }

        public static T GetValue<T>(object obj, string key)
        {
            return GetValue(obj, key, default(T));
        }

        public static T GetValue<T>(object obj, string key, T defaultValue)
        {
            object value = Find(obj, key);
            return value == null ? defaultValue : To<T>(value);
        }

        public static T[] GetValueAsArray<T>(object obj, string key)
        {
            List<T> list = GetValueAsList<T>(obj, key);
            return list == null ? null : list.ToArray();
        }

        public static List<T> GetValueAsList<T>(object obj, string key)
        {
            var items = Find(obj, key) as List<object>;
            return items == null ? null : items.ConvertAll(To<T>);
        }

        public static Dictionary<string, T> GetValueAsDictionary<T>(object obj, string key)
        {
            var dict = Find(obj, key) as Dictionary<string, object>;
            if (dict == null) return null;
            var result = new Dictionary<string, T>();
            foreach (var pair in dict) result[pair.Key] = To<T>(pair.Value);
            return result;
        }

        private static object Find(object obj, string key)
        {
            var dict = obj as Dictionary<string, object>;
            object value;
            return dict != null && dict.TryGetValue(key, out value) ? value : null;
        }

        private static T To<T>(object value)
        {
            if (value == null) return default(T);
            if (value is T) return (T)value;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        private static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (var pair in (JObject)token) dict[pair.Key] = ToPlain(pair.Value);
                    return dict;
                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (JToken item in token) list.Add(ToPlain(item));
                    return list;
                case JTokenType.Integer:
                    object number = ((JValue)token).Value;
                    return number is long ? number : (double)token;
                case JTokenType.Float:
                    return (double)token;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
