// Stand-in for the outside servers (EGAS head office, BRITETOR/PLXID, HDBank, customer portal, e-invoice):
// one HttpListener on 127.0.0.1; each area is a file whose static handlers carry [Route(method, path)].
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Services
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public string Method { get; }
        public string Path { get; }

        public RouteAttribute(string method, string path)
        {
            Method = method.ToUpperInvariant();
            Path = path.ToLowerInvariant();
        }
    }

    public static class ServicesHost
    {
        private static HttpListener listener;
        private static Dictionary<string, Action<Ctx>> routes;

        /// <summary>services.json with {base} replaced by BaseAddress.</summary>
        public static JObject Settings { get; private set; }

        /// <summary>http://127.0.0.1:port (no trailing slash).</summary>
        public static string BaseAddress { get; private set; }

        /// <summary>Starts listening; port 0 takes the port of services.json (default 5080). The settings dir defaults to the program's folder.</summary>
        public static void Start(int port = 0, string settingsDir = null)
        {
            Stop();
            settingsDir = settingsDir ?? AppContext.BaseDirectory;
            string settingsText = File.ReadAllText(Path.Combine(settingsDir, "services.json"));
            if (port <= 0)
                port = (int?)JObject.Parse(settingsText)["port"] ?? 5080;
            BaseAddress = "http://127.0.0.1:" + port;
            Settings = JObject.Parse(settingsText.Replace("{base}", BaseAddress));
            Store.Load(Path.Combine(settingsDir, "data.json"));

            routes = new Dictionary<string, Action<Ctx>>();
            foreach (Type type in typeof(ServicesHost).Assembly.GetTypes())
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    foreach (RouteAttribute r in m.GetCustomAttributes<RouteAttribute>())
                        routes.Add(r.Method + " " + r.Path, (Action<Ctx>)Delegate.CreateDelegate(typeof(Action<Ctx>), m));

            listener = new HttpListener();
            listener.Prefixes.Add(BaseAddress + "/");
            listener.Start();
            HttpListener l = listener;
            new Thread(() => Loop(l)) { IsBackground = true, Name = "Services" }.Start();
        }

        public static void Stop()
        {
            if (listener == null)
                return;
            listener.Close();
            listener = null;
        }

        private static void Loop(HttpListener l)
        {
            while (l.IsListening)
            {
                HttpListenerContext hc;
                try
                {
                    hc = l.GetContext();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(hc));
            }
        }

        private static void Handle(HttpListenerContext hc)
        {
            Ctx c = new Ctx(hc);
            try
            {
                Action<Ctx> handler;
                if (routes.TryGetValue(c.Method + " " + c.Path.ToLowerInvariant(), out handler))
                    handler(c);
                else
                    c.Text("No route " + c.Method + " " + c.Path, 404);
            }
            catch (Exception ex)
            {
                Console.WriteLine(c.Method + " " + c.Path + ": " + ex);
                try { c.Text(ex.Message, 500); } catch { }
            }
            finally
            {
                try { hc.Response.Close(); } catch { }
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            ServicesHost.Start();
            Console.WriteLine("Services listening on " + ServicesHost.BaseAddress + " (Ctrl+C to stop)");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            ServicesHost.Stop();
        }
    }
}
