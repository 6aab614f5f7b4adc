// Stand-in for the loyalty-ID service (BRITETOR / PLXID): the sale log (write log).
// POST /britetor/writelog (KTM_BRITETOR_URL_WRITELOG), token from /britetor/token, body {type, datetime, data[], checksum}
// signed with KTM_BRITETOR_SECRET_KEY as Bank.ChecksumOk checks. Each record carries its transaction id in "britetorId"
// (as KTMS sends it) and the member in "customerId"; accepted records are kept in data.json "britetor" "logs".
// Answers {statusCode, message, data[{txnId, status, reason}]}: status "1" stored, "-2" already logged, "-4" unknown member.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class BritetorLog
    {
        /// <summary>The body as a JSON object whose numbers keep their written digits (as they were signed), null if it is not one.</summary>
        public static JObject SignedJson(Ctx c)
        {
            try
            {
                return JsonConvert.DeserializeObject<JObject>(c.Body, new JsonSerializerSettings { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException)
            {
                return null;
            }
        }

        [Route("POST", "/britetor/writelog")]
        private static void WriteLog(Ctx c)
        {
            if (!Britetor.Authorized(c))
                return;
            JObject body = SignedJson(c);
            if (body == null || !(body["data"] is JArray records) || !Bank.ChecksumOk(body, Bank.Config("KTM_BRITETOR_SECRET_KEY")))
            {
                c.Send(new { statusCode = "97", message = "Checksum không hợp lệ", data = new JArray() });
                return;
            }
            JArray answers = new JArray();
            foreach (JObject record in records)
            {
                string txnId = (string)record["britetorId"] ?? "", customerId = (string)record["customerId"] ?? "";
                bool member = Britetor.Customer("", customerId) != null;
                string status = Store.Use("britetor", s =>
                {
                    JArray logs = s["logs"] as JArray ?? (JArray)(s["logs"] = new JArray());
                    if (!member)
                        return "-4";
                    foreach (JObject log in logs)
                        if ((string)log["britetorId"] == txnId)
                            return "-2";
                    logs.Add(record.DeepClone());
                    return "1";
                });
                answers.Add(new JObject
                {
                    ["txnId"] = txnId,
                    ["status"] = status,
                    ["reason"] = status == "1" ? "" : status == "-2" ? "Giao dịch " + txnId + " đã được ghi nhận" : "Không tìm thấy khách hàng " + customerId
                });
            }
            c.Send(new JObject { ["statusCode"] = "1", ["message"] = "Thành công", ["data"] = answers });
        }
    }
}
