using System;
using Common.Utilities;
using Newtonsoft.Json.Linq;

namespace WebUtility
{
    public class WebServiceUtility
    {
        public enum WebRequestMethods
        {
            POST
        }

        public enum AuthenticationSchemes
        {
            AnonymousAuthentication,
            NtlmAuthentication
        }

        /// <summary>
        /// One HTTP call; returns the response body and throws on failure.
        /// A JSON body goes as application/json, any other as form data. Unless anonymous, userName is sent as the Bearer token.
        /// </summary>
        public static string WebServiceRequest(WebRequestMethods method, string url, string body, AuthenticationSchemes authenticationScheme, string userName, string password, int timeout)
        {
            string errMsg = "";
            string token = authenticationScheme == AuthenticationSchemes.AnonymousAuthentication ? "" : userName;
            // A body that parses as a JSON object or array is sent as application/json; anything
            // else, null included, is sent as form data.
            string contentType = IsValidJson(ref body) ? "application/json" : "application/x-www-form-urlencoded";
            string result = AjaxCall.webRequest(url, body, token, method.ToString(), contentType, timeout, ref errMsg);
            // Failure comes back through errMsg, and a non-empty message becomes an exception.
            if (errMsg != "")
                throw new Exception(errMsg);
            return result;
        }

        public static bool IsValidJson(ref string json)
        {
            string s = (json ?? "").Trim();
            // Only text wrapped in {} or [] is parsed, so form data such as a=1&b=2 skips the
            // parse. A bare JSON value such as 42 counts as not JSON.
            if (!((s.StartsWith("{") && s.EndsWith("}")) || (s.StartsWith("[") && s.EndsWith("]"))))
                return false;
            try
            {
                JToken.Parse(s);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
