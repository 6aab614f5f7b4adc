// Stand-in for the bank (HDBank): token and transaction status.
// data.json "hdb": "transactions" (txnID, refNumber, valueDate, tranAmount, workPeriodID, custcardNo, tranType, plxid,
// invoinceNumber, status, licenseid, terminalId, merchantId). Every call but the token needs "Authorization: Bearer <token>"
// from /hdb/token: other handlers start with `if (!Bank.Authorized(c)) return;` and check bodies with Bank.ChecksumOk.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class Bank
    {
        private static readonly Tokens tokens = new Tokens();

        /// <summary>True when the request carries a live token; else answers 401 and returns false.</summary>
        public static bool Authorized(Ctx c)
        {
            if (tokens.Valid(c))
                return true;
            c.Send(new { success = false, messages = "Unauthorized" }, 401);
            return false;
        }

        /// <summary>The KTMConfig value of that key (services.json).</summary>
        public static string Config(string key)
        {
            return (string)ServicesHost.Settings["DbConfig"]["KTMConfig"][key];
        }

        /// <summary>
        /// Checks body["checksum"]: HMAC-SHA256 (lower-case hex, key UTF-8) over the values of the other top-level
        /// properties in ordinal name order joined by "|" (a string as its text, null as "", else compact JSON).
        /// </summary>
        public static bool ChecksumOk(JObject body, string secretKey)
        {
            string data = string.Join("|", body.Properties().Where(p => p.Name != "checksum").OrderBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => p.Value.Type == JTokenType.Null ? "" : p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None)));
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey ?? "")))
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data))).ToLower() == (string)body["checksum"];
        }

        /// <summary>A copy of the bank transaction with that txnID, null if none.</summary>
        public static JObject Transaction(string txnId)
        {
            return Store.Use("hdb", s => (JObject)(s["transactions"] as JArray)?.OfType<JObject>().FirstOrDefault(t => (string)t["txnID"] == txnId)?.DeepClone());
        }

        /// <summary>Body: the account {username, password} of KTM_HDB_ACCOUNT; answers the token at top level.</summary>
        [Route("POST", "/hdb/token")]
        private static void Token(Ctx c)
        {
            string token = tokens.Issue(c.Json(), JObject.Parse(Config("KTM_HDB_ACCOUNT")));
            if (token == null)
            {
                c.Send(new { success = false, messages = "Sai tài khoản hoặc mật khẩu" }, 401);
                return;
            }
            c.Send(new { accessToken = token, tokenType = "Bearer", expiresIn = 3600 });
        }

        /// <summary>Status of one transaction: body {txnid, ..., checksum (KTM_HDB_URL_TRANS_STATUS_SECRET_KEY)}.</summary>
        [Route("POST", "/hdb/status")]
        private static void Status(Ctx c)
        {
            if (!Authorized(c))
                return;
            JObject body = c.Json();
            if (body == null || !ChecksumOk(body, Config("KTM_HDB_URL_TRANS_STATUS_SECRET_KEY")))
            {
                c.Send(new { success = false, code = "97", messages = "Checksum không hợp lệ" });
                return;
            }
            string txnId = (string)(body.GetValue("txnid", StringComparison.OrdinalIgnoreCase));
            JObject tran = Transaction(txnId);
            if (tran == null)
                c.Send(new { success = false, code = "01", messages = "Không tìm thấy giao dịch " + txnId });
            else
                c.Send(new { success = true, code = "00", messages = "Thành công", data = tran });
        }
    }
}
