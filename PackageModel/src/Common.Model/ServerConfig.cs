/*
 * Holds host, port and custom port as strings, a service name, an access token and the
 * createTransactionYourSelf flag, with no logic.
 */
namespace Common.Model
{
    public class ServerConfig
    {
        public string host { get; set; }
        public string port { get; set; }
        public string service { get; set; }
        public string accessToken { get; set; }
        public string customPort { get; set; }
        public bool createTransactionYourSelf { get; set; }
    }
}
