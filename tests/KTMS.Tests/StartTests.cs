/*
 * Checks that the socket server answers unknown and malformed requests, and that it reassembles a
 * request whose bytes arrive in two writes. Messages are UTF-16 text ended by character 4, as the
 * raw test builds by hand.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using ServerManager;
using Xunit;

namespace KTMS.Tests
{
    [Collection("ktms")]
    public class StartTests
    {
        private readonly KtmsServer server;

        public StartTests(KtmsServer server) { this.server = server; }

        [Fact]
        public void Start_ServesTerminalsAndAnswersUnknownAndMalformedRequests()
        {
            // An unknown apiname still gets a reply with an empty commandCode, null responseData
            // and a non-empty checksum; text that is not JSON, or JSON without apiname, gets
            // responseCode 07.
            JObject unknown = server.Send(new { apiname = "no_such_api" });
            Assert.Equal("", (string)unknown["commandCode"]);
            Assert.Equal(JTokenType.Null, unknown["responseData"].Type);
            Assert.False(string.IsNullOrEmpty((string)unknown["checksum"]));

            JObject notJson = JObject.Parse(server.SendRaw("not json"));
            Assert.Equal("07", (string)notJson["responseCode"]);

            JObject noApiName = server.Send(new { requestid = "1" });
            Assert.Equal("07", (string)noApiName["responseCode"]);
        }

        [Fact]
        public void Start_ReadsAMessageSplitInsideACharacter()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(SocketManager.serverConfig.port)))
            {
                NetworkStream stream = client.GetStream();
                byte[] data = Encoding.Unicode.GetBytes("{\"apiname\":\"no_such_api\"}" + (char)4);
                // Seven is an odd byte count, so the first write ends inside a two-byte UTF-16
                // character; the 300 ms pause lets the halves arrive separately.
                stream.Write(data, 0, 7);
                Thread.Sleep(300);
                stream.Write(data, 7, data.Length - 7);
                // A 10 s receive timeout makes the read fail instead of blocking if no answer
                // comes.
                client.ReceiveTimeout = 10000;
                byte[] buffer = new byte[8192];
                string reply = Encoding.Unicode.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                // The reply is cut at the first character 4 before it is parsed.
                Assert.Equal("", (string)JObject.Parse(reply.Substring(0, reply.IndexOf((char)4)))["commandCode"]);
            }
        }
    }
}
