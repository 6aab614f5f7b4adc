// Stand-in for the customer portal (ESC): credit check of a customer's contract (base handling and signature: Portal.cs).
// data.json "portal" "creditcontracts": {contractno, plxid, limit, used, creditcustid, ivcustid, pointcustid, plxidofpointcust, tocustid,
// custquotaid, products [{productcode, productname, quotaid, custquotaid, vehicletype}]}; an order within the limit is held (used grows).
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class PortalCredit
    {
        /// <summary>
        /// Credit check. Signed: requestid|requestdate|plxid|licenseid|storecode|posid|creditarea|trandate|creditcust.
        /// Codes: "00" within the limit (the contract's customers and each product's quota), "02-002-01" no contract,
        /// "02-002-02" product not in the contract, "02-002-04" over the limit.
        /// </summary>
        [Route("POST", "/portal/credit")]
        private static void CheckCredit(Ctx c)
        {
            JObject body = c.Json();
            if (!Portal.Signed(c, body, "requestid", "requestdate", "plxid", "licenseid", "storecode", "posid", "creditarea", "trandate", "creditcust"))
                return;
            string plxid = (string)body["plxid"];
            JObject[] products = (body["products"] as JArray)?.OfType<JObject>().ToArray() ?? new JObject[0];
            decimal amount = products.Sum(p => decimal.Parse((string)p["amount"] ?? "0", CultureInfo.InvariantCulture));
            c.Send(Store.Use("portal", s =>
            {
                JObject k = (s["creditcontracts"] as JArray)?.OfType<JObject>().FirstOrDefault(x => (string)x["plxid"] == plxid);
                if (k == null)
                    return new JObject { ["code"] = "02-002-01", ["message"] = "Không tìm thấy hợp đồng của khách " + plxid };
                JArray lines = new JArray();
                foreach (JObject p in products)
                {
                    JObject q = (k["products"] as JArray)?.OfType<JObject>().FirstOrDefault(x => (string)x["productcode"] == (string)p["productCode"]);
                    if (q == null)
                        return new JObject { ["code"] = "02-002-02", ["message"] = "Sản phẩm " + (string)p["productCode"] + " không thuộc hợp đồng " + (string)k["contractno"] };
                    lines.Add(q.DeepClone());
                }
                decimal left = (decimal)k["limit"] - ((decimal?)k["used"] ?? 0);
                if (amount > left)
                    return new JObject { ["code"] = "02-002-04", ["message"] = "Vượt hạn mức hợp đồng " + (string)k["contractno"] + ": còn " + left + ", yêu cầu " + amount };
                k["used"] = ((decimal?)k["used"] ?? 0) + amount;
                JObject answer = new JObject { ["code"] = "00", ["message"] = "Trong hạn mức", ["available"] = left - amount };
                foreach (string f in new[] { "contractno", "creditcustid", "ivcustid", "pointcustid", "plxidofpointcust", "tocustid", "custquotaid" })
                    answer[f] = k[f];
                answer["products"] = lines;
                return answer;
            }));
        }
    }
}
