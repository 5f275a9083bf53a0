using System;
using System.Collections.Generic;
using System.Linq;

namespace repoInterface
{
    public static class QueryBuilder
    {
        /// <summary>
        /// Gives "?key=value&amp;key=value" with each key and value escaped; a null value is sent empty.
        /// </summary>
        public static string BuildQueryString(Dictionary<string, string> query)
        {
            return "?" + String.Join("&", query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? "")));
        }
    }
}
