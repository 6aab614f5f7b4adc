// Stand-in for the loyalty-ID service (BRITETOR): app payment init, transaction record (points) and app notifications.
// data.json "britetor": each customer's "balance" (app wallet) and "voucherPoint" (the part of "point" that came from vouchers),
// "storeAccounts" (StoreCode -> account credited by app payments); payments are kept in "payments" (by TxnId),
// transaction records in "trans", notices in "notifications" (by plxid). Ids are compared without leading zeros
// (KTMS sends them trimmed to the app calls).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class BritetorPay
    {
        private static JObject Member(JObject section, string id)
        {
            string key = (id ?? "").TrimStart('0');
            if (key == "" || !(section["customers"] is JArray customers))
                return null;
            return customers.OfType<JObject>().FirstOrDefault(x => string.Equals(((string)x["plxid"] ?? "").TrimStart('0'), key, StringComparison.OrdinalIgnoreCase));
        }

        private static JObject Answer(string code, string message, object data = null)
        {
            return new JObject { ["StatusCode"] = code, ["Message"] = message, ["Data"] = data == null ? null : JToken.FromObject(data) };
        }

        /// <summary>Pays the order from the member's balance to the store's account: "1" with Data.DestAcc; "01" unknown member,
        /// "02" store without account, "04" balance too low. A txnid already paid answers its payment again.</summary>
        [Route("POST", "/britetor/payment")]
        private static void InitPayment(Ctx c)
        {
            if (!Britetor.Authorized(c))
                return;
            JObject body = c.Json() ?? new JObject();
            string id = (string)body["BritetorId"], txnId = (string)body["TxnId"] ?? "", store = (string)body["StoreCode"] ?? "";
            decimal amount = (decimal?)body["MoneyAmount"] ?? 0;
            c.Send(Store.Use("britetor", s =>
            {
                JObject member = Member(s, id);
                string destAcc = (string)s["storeAccounts"]?[store];
                JObject payments = s["payments"] as JObject ?? (JObject)(s["payments"] = new JObject());
                if (member == null)
                    return Answer("01", "Không tìm thấy khách hàng " + id);
                if (payments[txnId] is JObject paid && (string)paid["plxid"] == (string)member["plxid"])
                    return Answer("1", "Giao dịch đã thanh toán", new { DestAcc = (string)paid["DestAcc"] });
                if (destAcc == null)
                    return Answer("02", "Cửa hàng " + store + " chưa có tài khoản nhận");
                decimal balance = (decimal?)member["balance"] ?? 0;
                if (amount <= 0 || balance < amount)
                    return Answer("04", "Số dư không đủ để thanh toán " + amount);
                member["balance"] = balance - amount;
                payments[txnId] = new JObject { ["plxid"] = member["plxid"], ["OrderId"] = body["OrderId"], ["StoreCode"] = store, ["MoneyAmount"] = amount, ["DestAcc"] = destAcc };
                return Answer("1", "Thành công", new { DestAcc = destAcc });
            }));
        }

        /// <summary>Records the transactions; per record "1" with TxInfo.VoucherPoint = the spent points taken from the member's voucher points
        /// (the rest from reward points), "01" unknown member, "04" not enough points.</summary>
        [Route("POST", "/britetor/trans")]
        private static void TransRecord(Ctx c)
        {
            if (!Britetor.Authorized(c))
                return;
            JObject body = c.Json() ?? new JObject();
            JArray results = Store.Use("britetor", s =>
            {
                JArray trans = s["trans"] as JArray ?? (JArray)(s["trans"] = new JArray());
                JArray res = new JArray();
                foreach (JObject record in (body["Data"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    JObject member = Member(s, (string)record["BritetorId"]);
                    long spent = (long?)record["PointSpent"] ?? 0, earned = (long?)record["PointEarned"] ?? 0;
                    decimal point = (decimal?)member?["point"] ?? 0, voucherPoint = Math.Min((decimal?)member?["voucherPoint"] ?? 0, point);
                    if (member == null)
                        res.Add(Answer("01", "Không tìm thấy khách hàng " + (string)record["BritetorId"]));
                    else if (spent > point)
                        res.Add(Answer("04", "Không đủ điểm: còn " + point));
                    else
                    {
                        decimal fromVoucher = Math.Min(spent, voucherPoint);
                        member["point"] = point - spent + earned;
                        member["voucherPoint"] = voucherPoint - fromVoucher;
                        trans.Add(record);
                        JObject ok = Answer("1", "Thành công");
                        ok["TxnId"] = record["TxnId"];
                        ok["TxInfo"] = new JObject { ["VoucherPoint"] = (long)fromVoucher, ["RewardPoint"] = (long)(spent - fromVoucher), ["Point"] = member["point"] };
                        res.Add(ok);
                    }
                }
                return res;
            });
            c.Send(Answer("1", "Thành công", results));
        }

        [Route("POST", "/britetor/notify/payment")]
        private static void PaymentNotify(Ctx c)
        {
            if (!Britetor.Authorized(c))
                return;
            JObject body = c.Json() ?? new JObject();
            List<string> ids = (body["BritetorIds"] as JArray)?.Select(x => (string)x).ToList() ?? new List<string>();
            c.Send(Notify(ids, new JObject { ["type"] = "payment", ["title"] = body["Title"], ["content"] = body["Content"], ["date"] = body["RequestDate"] }));
        }

        [Route("POST", "/britetor/notify/order")]
        private static void OrderNotify(Ctx c)
        {
            if (!Britetor.Authorized(c))
                return;
            JObject body = c.Json() ?? new JObject();
            body["type"] = "order";
            c.Send(Notify(new List<string> { (string)body["britetorId"] }, body));
        }

        /// <summary>Puts the notice in each member's inbox: "1", or "01" (nothing stored) when a member is unknown.</summary>
        private static JObject Notify(List<string> ids, JObject notice)
        {
            return Store.Use("britetor", s =>
            {
                List<JObject> members = ids.Select(id => Member(s, id)).ToList();
                if (members.Count == 0 || members.Contains(null))
                    return Answer("01", "Không tìm thấy khách hàng " + string.Join(",", ids.Where(id => Member(s, id) == null)));
                JObject inbox = s["notifications"] as JObject ?? (JObject)(s["notifications"] = new JObject());
                foreach (JObject member in members)
                    ((JArray)(inbox[(string)member["plxid"]] ?? (inbox[(string)member["plxid"]] = new JArray()))).Add(notice.DeepClone());
                return Answer("1", "Đã gửi thông báo");
            });
        }
    }
}
