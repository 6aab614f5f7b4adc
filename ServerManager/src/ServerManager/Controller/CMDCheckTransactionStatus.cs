/*
 * Answers a transaction-status request. It first fetches an access token, then signs the request
 * with a checksum and posts it as JSON with that token. Any failure along the way, including an
 * error from the status call, becomes {success: false, messages: ...}, and apiname is then added
 * to the answer.
 */
using Newtonsoft.Json.Linq;
using System;

namespace ServerManager.Controller
{
    class CMDCheckTransactionStatus
    {
        public static JObject responseCMDCheckTransactionStatus(JObject request)
        {

            JObject result = null;

            try
            {
                string url = SocketManager.ktmConfig.KTM_HDB_URL_GET_TOKEN;
                // The configured timeout applies only to the status call, and zero or less falls
                // back to 3000 ms; the token call uses a fixed 60000.
                int timeout = SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT > 0 ? SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT : 3000;
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Call HDBank Authen " + url, "***"));
                string resultAx = WebUtility.WebServiceUtility.WebServiceRequest(WebUtility.WebServiceUtility.WebRequestMethods.POST, url, SocketManager.ktmConfig.KTM_HDB_ACCOUNT, WebUtility.WebServiceUtility.AuthenticationSchemes.AnonymousAuthentication, "", "", 60000);
                string szErrMsgAx = "";
                string tokenAx = "";
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response HDBank Authen result: " + url, "***"));
                // A response without accessToken makes ToString throw here, which ends in the
                // failure answer.
                tokenAx = JObject.Parse(resultAx).SelectToken("accessToken").ToString();

                // apiname is removed before signing, so it is not covered by the checksum or sent
                // in the body.
                if (request.ContainsKey("apiname"))
                {
                    request.Property("apiname").Remove();
                }

                string checksumField = "checksum";
                string secretKey = SocketManager.ktmConfig.KTM_HDB_URL_TRANS_STATUS_SECRET_KEY ?? "SECRET_KEY_PLACEHOLDER";
                // The checksum step works on the request by ref after the removal and before
                // serialization, so the body sent carries whatever it adds.
                WebUtility.SecurityUtility.GenerateChecksum(ref request, ref checksumField, ref secretKey, "|", true);

                var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);

                url = SocketManager.ktmConfig.KTM_HDB_URL_TRANS_STATUS;
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CheckTransactionStatus " + url + " - token: ***", ". Data: " + body));
                resultAx = Common.Utilities.AjaxCall.webRequest(url, body, tokenAx, "POST", "application/json", timeout, ref szErrMsgAx);

                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("Response CheckTransactionStatus: " + url, resultAx));

                // An empty errMsg means the call succeeded; a body that is not a JSON object
                // throws into the failure answer.
                if (szErrMsgAx == "")
                {
                    result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resultAx);
                }
                else
                {
                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Response CheckTransactionStatus szErrMsg: " + url, "API response error: " + szErrMsgAx));
                    throw new Exception(szErrMsgAx);
                }
            }
            catch (Exception ex)
            {
                result = JObject.FromObject(new
                {
                    success = false,
                    messages = ex.Message
                });
            }

            // Add throws if the answer already has apiname, and the empty catch then keeps the
            // answer as it is.
            try
            {
                result.Add("apiname", "checktransactionstatus");
            }
            catch
            {
            }
            return result;
        }
    }
}
