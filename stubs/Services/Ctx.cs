// Stand-in for the outside servers: one request as a handler sees it, and the in-memory data store.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Ctx
    {
        private readonly HttpListenerContext hc;
        private bool answered;

        public string Method { get; }
        public string Path { get; }
        public string Body { get; }
        public NameValueCollection Query { get; }

        public Ctx(HttpListenerContext hc)
        {
            this.hc = hc;
            Method = hc.Request.HttpMethod.ToUpperInvariant();
            Path = hc.Request.Url.AbsolutePath;
            Query = hc.Request.QueryString;
            using (StreamReader reader = new StreamReader(hc.Request.InputStream, hc.Request.ContentEncoding ?? Encoding.UTF8))
                Body = reader.ReadToEnd();
        }

        public string Header(string name)
        {
            return hc.Request.Headers[name];
        }

        /// <summary>The token of "Authorization: Bearer &lt;token&gt;", else "".</summary>
        public string Bearer
        {
            get
            {
                string auth = Header("Authorization") ?? "";
                return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            }
        }

        /// <summary>The body as a JSON object, null if it is not one.</summary>
        public JObject Json()
        {
            try
            {
                return JObject.Parse(Body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public void Text(string text, int status = 200, string contentType = "text/plain; charset=utf-8")
        {
            if (answered)
                return;
            answered = true;
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            hc.Response.StatusCode = status;
            hc.Response.ContentType = contentType;
            hc.Response.ContentLength64 = data.Length;
            hc.Response.OutputStream.Write(data, 0, data.Length);
        }

        /// <summary>Answers an object (or JToken) as JSON.</summary>
        public void Send(object json, int status = 200)
        {
            string text = json is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(json);
            Text(text, status, "application/json; charset=utf-8");
        }
    }

    /// <summary>data.json in memory: one JObject section per area, used under one lock.</summary>
    public static class Store
    {
        private static readonly object sync = new object();
        private static JObject data = new JObject();

        public static void Load(string path)
        {
            lock (sync)
                data = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        public static T Use<T>(string area, Func<JObject, T> work)
        {
            lock (sync)
            {
                JObject section = data[area] as JObject;
                if (section == null)
                    data[area] = section = new JObject();
                return work(section);
            }
        }

        public static void Use(string area, Action<JObject> work)
        {
            Use(area, s => { work(s); return true; });
        }
    }

    /// <summary>The bearer tokens of one service: issued for an hour to the right account, then required.</summary>
    public class Tokens
    {
        private readonly ConcurrentDictionary<string, DateTime> issued = new ConcurrentDictionary<string, DateTime>();

        /// <summary>A new token when the body's username/password are the account's, else null.</summary>
        public string Issue(JObject body, JObject account)
        {
            if (body == null || account == null || (string)body["username"] != (string)account["username"] || (string)body["password"] != (string)account["password"])
                return null;
            string token = Guid.NewGuid().ToString("N");
            issued[token] = DateTime.Now.AddHours(1);
            return token;
        }

        public bool Valid(Ctx c)
        {
            DateTime expiry;
            return issued.TryGetValue(c.Bearer, out expiry) && expiry > DateTime.Now;
        }
    }
}
