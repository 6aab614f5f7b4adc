using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager;
using Services;
using Xunit;

namespace KTMS.Tests
{
    /// <summary>
    /// One KTMS for the whole test run, joined as the program joins it: the Services stand-in in-process,
    /// SocketManager.InitSocketServer() on a temporary data folder, requests through the socket.
    /// </summary>
    public sealed class KtmsServer : IDisposable
    {
        /// <summary>
        /// A fresh folder per run keeps data from earlier runs out.
        /// </summary>
        public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "ktms-tests-" + Guid.NewGuid().ToString("N"));

        public KtmsServer()
        {
            // Set before the server starts so it works in DataDir.
            Environment.SetEnvironmentVariable("KTMS_DATA", DataDir);
            ServicesHost.Start();
            SocketManager.InitSocketServer();
            SocketManager.StartSocketServer();
        }

        /// <summary>Sends raw text as a terminal does (UTF-16LE + EOT) and returns the reply without the EOT.</summary>
        public string SendRaw(string text)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(SocketManager.serverConfig.port)))
            {
                NetworkStream stream = client.GetStream();
                // Encoding.Unicode is UTF-16LE; char 4 (EOT) ends the message.
                byte[] data = Encoding.Unicode.GetBytes(text + (char)4);
                stream.Write(data, 0, data.Length);
                MemoryStream reply = new MemoryStream();
                byte[] buffer = new byte[8192];
                // A read waiting longer than 60 s throws instead of hanging the run.
                client.ReceiveTimeout = 60000;
                while (true)
                {
                    int n = stream.Read(buffer, 0, buffer.Length);
                    if (n <= 0)
                        break;
                    reply.Write(buffer, 0, n);
                    // The whole buffer is decoded each time, so a two-byte char split between
                    // reads still decodes.
                    string s = Encoding.Unicode.GetString(reply.ToArray());
                    if (s.IndexOf((char)4) >= 0)
                        return s.Substring(0, s.IndexOf((char)4));
                }
                // The peer closed without sending EOT; whatever arrived is returned.
                return Encoding.Unicode.GetString(reply.ToArray());
            }
        }

        public JObject Send(object request)
        {
            // Formatting.None sends the request as one line.
            return JObject.Parse(SendRaw(JObject.FromObject(request).ToString(Newtonsoft.Json.Formatting.None)));
        }

        /// <summary>Runs SQL on the station's EGAS (egas = true) or AGAS database.</summary>
        public void Exec(bool egas, string sql)
        {
            ADODB.Connection conn = null;
            if (egas) DBUtils.OpenDB(ref conn); else DBUtils.OpenDBAgas(ref conn);
            try { conn.Execute(sql, out object rows); }
            finally { DBUtils.CloseDB(ref conn); }
        }

        /// <summary>First column of the first row, "" when there is none.</summary>
        public string Scalar(bool egas, string sql)
        {
            ADODB.Connection conn = null;
            if (egas) DBUtils.OpenDB(ref conn); else DBUtils.OpenDBAgas(ref conn);
            try
            {
                ADODB.Recordset rs = new ADODB.Recordset();
                rs.Open(sql, conn);
                // A NULL value (DBNull) also reads as "".
                string value = rs.EOF ? "" : rs.Fields[0].Value.ToString();
                rs.Close();
                return value;
            }
            finally { DBUtils.CloseDB(ref conn); }
        }

        public void Dispose()
        {
            SocketManager.StopSocketServer();
            ServicesHost.Stop();
        }
    }

    /// <summary>
    /// One KtmsServer is shared by every class in "ktms", and xUnit runs those classes one at a
    /// time.
    /// </summary>
    [CollectionDefinition("ktms")]
    public class KtmsCollection : ICollectionFixture<KtmsServer> { }
}
