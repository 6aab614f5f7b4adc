// Stand-in for the EGAS create-transaction service (KTM_EGAS_SERVICE_URL_AUTH / KTM_EGAS_SERVICE_URL_SENDLOG).
// /egas/auth takes the account of services.json KTM_EGAS_SERVICE_ACCOUNT and issues a token; /egas/sendlog (Bearer token) creates
// the voucher of a sale in data.json "egas": "vouchers", numbered per voucher type ("<type>.<nnnnnn>"), and with "einvoice" also
// its e-invoice (numbered in "einvoiceNo"). It answers as KTMS parses: "OKC|transno|pagi|rcode", with an e-invoice as createAllVNPT
// "OK|transno|00|pagi|type|issueDate|fkey|series|rcode|invoiceNo|message", and "ERRC|reason" for a sale it cannot book.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class EgasService
    {
        private const string Series = "1C26TKT";
        private static readonly Tokens tokens = new Tokens();

        [Route("POST", "/egas/auth")]
        private static void Auth(Ctx c)
        {
            string token = tokens.Issue(c.Json(), JObject.Parse((string)ServicesHost.Settings["DbConfig"]["KTMConfig"]["KTM_EGAS_SERVICE_ACCOUNT"]));
            if (token == null)
            {
                c.Send(new { status = "01", message = "Sai tài khoản hoặc mật khẩu" }, 401);
                return;
            }
            c.Send(new { status = "00", message = "Thành công", data = new { accessToken = token, expiresIn = 3600 } });
        }

        /// <summary>Body: {einvoice, stationCode, wsCode, transDate, txnId, trType, tranKind, custCode, taxCode, name, address, email, payMethod, items:[PrEgas]}.</summary>
        [Route("POST", "/egas/sendlog")]
        private static void SendLog(Ctx c)
        {
            if (!tokens.Valid(c))
            {
                c.Send(new { status = "01", message = "Unauthorized" }, 401);
                return;
            }
            JObject sale = c.Json();
            JArray items = sale?["items"] as JArray;
            string trType = (string)sale?["trType"];
            if (items == null || items.Count == 0 || string.IsNullOrEmpty(trType) || string.IsNullOrEmpty((string)sale["txnId"]))
            {
                c.Text("ERRC|Thiếu loại chứng từ, txnid hoặc dòng hàng!");
                return;
            }
            c.Text(Store.Use("egas", s =>
            {
                JArray vouchers = s["vouchers"] as JArray ?? (JArray)(s["vouchers"] = new JArray());
                long transNo = vouchers.Count == 0 ? 1 : vouchers.Max(v => (long)v["transno"]) + 1;
                string pagi = trType + "." + (vouchers.Count(v => (string)v["trType"] == trType) + 1).ToString("000000");
                string rcode = (string)items[0]["SysU"] ?? "0";
                JObject voucher = new JObject { ["transno"] = transNo, ["pagi"] = pagi, ["trType"] = trType, ["txnId"] = sale["txnId"],
                    ["transDate"] = sale["transDate"], ["wsCode"] = sale["wsCode"], ["custCode"] = sale["custCode"], ["payMethod"] = sale["payMethod"],
                    ["amount"] = items.Sum(i => (decimal?)i["dispamt"] ?? 0), ["items"] = items };
                vouchers.Add(voucher);
                if (!((bool?)sale["einvoice"] ?? false))
                    return "OKC|" + transNo + "|" + pagi + "|" + rcode;
                long invoiceNo = ((long?)s["einvoiceNo"] ?? 0) + 1;
                s["einvoiceNo"] = invoiceNo;
                string fkey = (string)sale["stationCode"] + "-" + (string)sale["txnId"] + "-" + trType;
                voucher["einvoice"] = new JObject { ["fkey"] = fkey, ["series"] = Series, ["invoiceNo"] = invoiceNo.ToString("0000000"),
                    ["buyer"] = new JObject { ["taxCode"] = sale["taxCode"], ["name"] = sale["name"], ["address"] = sale["address"], ["email"] = sale["email"] } };
                return string.Join("|", "OK", transNo, "00", pagi, trType, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), fkey, Series, rcode,
                    invoiceNo.ToString("0000000"), "Phát hành hóa đơn thành công");
            }));
        }
    }
}
