using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebUtility
{
    public class SecurityUtility
    {
        /// <summary>
        /// Adds the property signName = HMAC-SHA256 (lower-case hex, key = secretKey as UTF-8) over the values of the
        /// other top-level properties joined by separator; with sortByName the properties are taken in ordinal name order,
        /// else in document order. A string value counts as its text, null as "", any other value as its compact JSON.
        /// </summary>
        public static void GenerateChecksum(ref JObject request, ref string signName, ref string secretKey, string separator, bool sortByName)
        {
            string name = signName;
            // signName is left out, so signing again replaces the old value instead of hashing it.
            IEnumerable<JProperty> properties = request.Properties().Where(p => p.Name != name);
            if (sortByName)
                properties = properties.OrderBy(p => p.Name, StringComparer.Ordinal);
            // Example: {"a":"x","b":null,"c":1} with separator "|" gives "x||1". A nested object
            // counts as its compact JSON.
            string data = string.Join(separator, properties.Select(p =>
                p.Value.Type == JTokenType.Null ? "" : p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None)));

            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey ?? "")))
            {
                // Convert.ToHexString returns upper-case hex, so it is lowered. A new property is
                // appended at the end, while an existing one keeps its place.
                request[signName] = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data))).ToLower();
            }
        }
    }
}
