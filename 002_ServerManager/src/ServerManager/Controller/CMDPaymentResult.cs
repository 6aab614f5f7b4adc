using System;
using Newtonsoft.Json.Linq;

namespace ServerManager.Controller
{
    public class CMDPaymentResult
    {
        public static JObject responsePaymentResult(JObject request)
        {
            throw new NotImplementedException();
        }
    }
}
