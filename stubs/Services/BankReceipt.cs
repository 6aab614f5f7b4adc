// Stand-in for the bank (HDBank): the e-receipt of a sale.
// POST /hdb/ereceipt (KTM_HDB_E_RECEIPT_URL), token from /hdb/token, body EReceiptTran's fields with "dataSignature"
// = HMAC-SHA256 of the other fields as Bank.ChecksumOk checks, key KTM_HDB_E_RECEIPT_SECRET_KEY.
// Receipts are kept in data.json "hdb" "ereceipts" by txnId. Answers {success, code, messages}: "00" stored,
// "01" no txnId, "02" that txnId already has a receipt, "97" bad signature.
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class BankReceipt
    {
        [Route("POST", "/hdb/ereceipt")]
        private static void EReceipt(Ctx c)
        {
            if (!Bank.Authorized(c))
                return;
            JObject body = BritetorLog.SignedJson(c);
            JObject signed = (JObject)body?.DeepClone();
            if (signed != null)
            {
                signed["checksum"] = signed["dataSignature"];
                signed.Remove("dataSignature");
            }
            if (signed == null || !Bank.ChecksumOk(signed, Bank.Config("KTM_HDB_E_RECEIPT_SECRET_KEY")))
            {
                c.Send(new { success = false, code = "97", messages = "Chữ ký không hợp lệ" });
                return;
            }
            string txnId = (string)body["txnId"] ?? "";
            string code = txnId == "" ? "01" : Store.Use("hdb", s =>
            {
                JObject receipts = s["ereceipts"] as JObject ?? (JObject)(s["ereceipts"] = new JObject());
                if (receipts[txnId] != null)
                    return "02";
                receipts[txnId] = body;
                return "00";
            });
            c.Send(new { success = code == "00", code, messages = code == "00" ? "Thành công" : code == "01" ? "Thiếu txnId" : "Giao dịch " + txnId + " đã có biên lai" });
        }
    }
}
