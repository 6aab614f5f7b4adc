// Stand-in for the customer portal (ESC): vouchers put by the station (signed as Portal.cs describes).
// POST /portal/esc  {requestid, requestdate, posid, storecode, trantype, egasid, print, lines[]}: kept in data.json "portal" "esc" by egasid.
// POST /portal/put  {requestid, requestdate, contractno, voucherno, egasid, txnid, trandate, storecode, posid, posname, plxid,
//                   customerinfo, licenseid, products[]}: kept in "portal" "contracts" {contractno: [voucher...]}.
// Answers {code, message}: "00" stored, "02" already put (a repeat), "03" incomplete.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class PortalPut
    {
        [Route("POST", "/portal/esc")]
        private static void PutEsc(Ctx c)
        {
            JObject body = c.Json();
            if (!Portal.Signed(c, body, "requestid", "requestdate", "posid", "storecode", "trantype", "egasid"))
                return;
            string egasId = (string)body["egasid"] ?? "";
            string code = egasId == "" || !(body["lines"] is JArray lines) || lines.Count == 0 ? "03" : Store.Use("portal", s =>
            {
                JObject esc = s["esc"] as JObject ?? (JObject)(s["esc"] = new JObject());
                if (esc[egasId] != null)
                    return "02";
                esc[egasId] = body;
                return "00";
            });
            c.Send(new { code, message = code == "00" ? "Đã ghi nhận chứng từ " + egasId : code == "02" ? "Chứng từ " + egasId + " đã được đẩy ESC trước đó" : "Thiếu chứng từ hoặc dòng hàng" });
        }

        [Route("POST", "/portal/put")]
        private static void PutVoucher(Ctx c)
        {
            JObject body = c.Json();
            if (!Portal.Signed(c, body, "requestid", "requestdate", "contractno", "voucherno", "egasid", "txnid", "storecode", "posid"))
                return;
            string contract = (string)body["contractno"] ?? "", voucher = (string)body["voucherno"] ?? "";
            string code = contract == "" || voucher == "" ? "03" : Store.Use("portal", s =>
            {
                JObject contracts = s["contracts"] as JObject ?? (JObject)(s["contracts"] = new JObject());
                JArray vouchers = contracts[contract] as JArray ?? (JArray)(contracts[contract] = new JArray());
                if (vouchers.OfType<JObject>().Any(v => (string)v["voucherno"] == voucher || (string)v["egasid"] == (string)body["egasid"]))
                    return "02";
                vouchers.Add(body);
                return "00";
            });
            c.Send(new { code, message = code == "00" ? "Đã ghi nhận chứng từ " + voucher + " cho hợp đồng " + contract
                : code == "02" ? "Chứng từ " + voucher + " đã có trên portal" : "Thiếu hợp đồng hoặc số chứng từ" });
        }
    }
}
