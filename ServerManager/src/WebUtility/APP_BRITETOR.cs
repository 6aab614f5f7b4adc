/*
 * Posts notices to the customers' app service. Each send first asks the token address for an
 * access token using the configured account, then posts the JSON body with that token. Addresses
 * and account come from sysparams read through rs, the timeout comes from the KTM config, and
 * calls and answers go to the caller's log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ADODB;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager;

namespace WebUtility
{
    public class APP_BRITETOR
    {
        /// <summary>
        /// Sends the payment result notice to the customers' app (address and account: EGAS sysparams KTM_APP_BRITETOR_*).
        /// </summary>
        public static void SendPaymentNotify(ref Recordset rs, PaymentNotify paymentNotify, ref string request, ref string response, ref StringBuilder log)
        {
            string errMsg = "";
            // The serialized notice goes back to the caller through request and the raw reply
            // through response; authentication or transport errors reach only the log.
            request = JsonConvert.SerializeObject(paymentNotify);
            response = postToApp(ref rs, "KTM_APP_BRITETOR_URL_PAYMENT_NOTIFY", request, ref errMsg, log);
        }

        /// <summary>
        /// Sends the finished fuel order to the customer's app; true when the app service answers StatusCode "1", else its code and message.
        /// </summary>
        public static bool SendOrderFuelNotify(ref Recordset rs, BritetorOrderFuelNotify notify, ref string errorCode, ref string errorDesc, ref StringBuilder log)
        {
            string errMsg = "";
            string result = postToApp(ref rs, "KTM_APP_BRITETOR_URL_ORDER_FUEL_NOTIFY", JsonConvert.SerializeObject(notify), ref errMsg, log);
            // A transport error or a non-JSON answer gives code "-1", with errMsg as the
            // description; that description is empty when the reply merely was not JSON.
            if (errMsg == "" && WebServiceUtility.IsValidJson(ref result))
            {
                JObject res = JObject.Parse(result);
                // A missing StatusCode or Message becomes empty, so a JSON answer without
                // StatusCode returns false.
                errorCode = (string)res["StatusCode"] ?? "";
                errorDesc = (string)res["Message"] ?? "";
                return errorCode == "1";
            }
            errorCode = "-1";
            errorDesc = errMsg;
            return false;
        }

        private static string postToApp(ref Recordset rs, string urlKey, string body, ref string errMsg, StringBuilder log)
        {
            string url = ESC.readSysparamNotMdef(ref rs, urlKey);
            // A configured timeout of 0 falls back to 4000 ms, used for both the token call and
            // the notice call.
            int timeout = (SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT != 0) ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 4000;
            // The account sysparam is posted as the token request body, with no token.
            string auth = AjaxCall.webRequest(ESC.readSysparamNotMdef(ref rs, "KTM_APP_BRITETOR_URL_GET_TOKEN"), ESC.readSysparamNotMdef(ref rs, "KTM_APP_BRITETOR_ACCOUNT"),
                "", "POST", "application/json", timeout, ref errMsg);
            // The token is data.accessToken of the auth reply; a failed call, a non-JSON reply or
            // a missing field leaves it empty.
            string token = errMsg == "" && WebServiceUtility.IsValidJson(ref auth) ? (string)JObject.Parse(auth).SelectToken("data.accessToken") ?? "" : "";
            log.AppendLine("POST " + url).AppendLine(body);
            // Without a token the notice is not sent. errMsg is then "Authen: " followed by the
            // call error or, when the call itself succeeded, the raw auth reply.
            if (token == "")
            {
                errMsg = "Authen: " + (errMsg != "" ? errMsg : auth);
                log.AppendLine(errMsg);
                return "";
            }
            // errMsg is empty here, because a token requires an error-free auth call, so whatever
            // it holds after this post comes from the notice call.
            string result = AjaxCall.webRequest(url, body, token, "POST", "application/json", timeout, ref errMsg);
            log.AppendLine(errMsg == "" ? result : errMsg);
            return result;
        }

        /// <summary>
        /// Body of the payment notice; it is serialized with these property names as the JSON keys.
        /// </summary>
        public class PaymentNotify
        {
            public string RequestId { get; set; }
            public string RequestDate { get; set; }
            public string OrgCode { get; set; }
            public string Title { get; set; }
            public string Content { get; set; }
            public List<string> BritetorIds { get; set; }
        }

        /// <summary>
        /// Body of the fuel order notice, keyed by these lower-case property names; amount,
        /// quantityBuy and the other numeric fields go out as JSON numbers.
        /// </summary>
        public class BritetorOrderFuelNotify
        {
            public string requestId { get; set; }
            public string requestDate { get; set; }
            public string britetorId { get; set; }
            public string licensePlate { get; set; }
            public string phoneNumber { get; set; }
            public string orderCode { get; set; }
            public string storeCode { get; set; }
            public string storeName { get; set; }
            public string storeAddress { get; set; }
            public string productCode { get; set; }
            public string productName { get; set; }
            public decimal amount { get; set; }
            public double quantityBuy { get; set; }
            public string finishTime { get; set; }
            public short paymentType { get; set; }
            public long pointSave { get; set; }
            public string txnId { get; set; }
            public string billingLookupCode { get; set; }
        }
    }
}
