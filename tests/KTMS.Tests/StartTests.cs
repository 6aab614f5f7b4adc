using Newtonsoft.Json.Linq;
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
            JObject unknown = server.Send(new { apiname = "no_such_api" });
            Assert.Equal("", (string)unknown["commandCode"]);
            Assert.Equal(JTokenType.Null, unknown["responseData"].Type);
            Assert.False(string.IsNullOrEmpty((string)unknown["checksum"]));

            JObject notJson = JObject.Parse(server.SendRaw("not json"));
            Assert.Equal("07", (string)notJson["responseCode"]);

            JObject noApiName = server.Send(new { requestid = "1" });
            Assert.Equal("07", (string)noApiName["responseCode"]);
        }
    }
}
