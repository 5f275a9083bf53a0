using Newtonsoft.Json;
using System.Collections.Generic;

namespace repoInterface
{
    /// <summary>
    /// JSON text helpers on Newtonsoft.Json, the serializer the custom ticket types and converters are written for.
    /// </summary>
    public static class JSONHelper
    {
        public static string SerializeJson(object value, bool formatJson)
        {
            return JsonConvert.SerializeObject(value, formatJson ? Formatting.Indented : Formatting.None);
        }

        public static T DeserializeJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Gives {"property": value} with the value written as JSON.
        /// </summary>
        public static string CreatePropertyJSON(string property, object value)
        {
            return SerializeJson(new Dictionary<string, object> { { property, value } }, formatJson: false);
        }
    }
}
