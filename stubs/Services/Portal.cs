// Stand-in for the customer portal (ESC): PIN check and voucher update; the portal's base handling.
// KTMS finds the portal at the EGAS sysparam KTM_PORTAL_URL (+ the path) and signs each request body with the field
// "signature" = Base64(RSA-PKCS#1 encrypt(lower-case hex SHA-256 of the UTF-8 text "v1|v2|...|vn|sckey"), KTM_PORTAL_PUBLKEY)),
// v1..vn the values of the fields each path names below, sckey the sysparam KTM_PORTAL_SCKEY (AyCompress'ed).
// data.json "portal": "sckey" and "privateKey" (matching KTM_PORTAL_PUBLKEY), "customers" {plxid, licenseid, name, pin},
// "vouchers" {voucherid, plxid, licenseid, amount, status "new"/"used"/"closed", txnid, remainingamount}.
// Answers are {code ("00" = done), message, ...}. Other handlers start with `if (!Portal.Signed(c, body, fields...)) return;`.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class Portal
    {
        /// <summary>True when body["signature"] signs these fields' values; else answers code "97" and returns false.</summary>
        public static bool Signed(Ctx c, JObject body, params string[] fields)
        {
            if (body != null)
            {
                string sckey = null, pem = null;
                Store.Use("portal", s => { sckey = (string)s["sckey"]; pem = (string)s["privateKey"]; });
                string text = string.Join("|", fields.Select(f => (string)body[f] ?? "").Concat(new[] { sckey }));
                try
                {
                    using (RSA rsa = RSA.Create())
                    {
                        rsa.ImportFromPem(pem);
                        byte[] hash = rsa.Decrypt(Convert.FromBase64String((string)body["signature"] ?? ""), RSAEncryptionPadding.Pkcs1);
                        if (Encoding.UTF8.GetString(hash) == Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLower())
                            return true;
                    }
                }
                catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
                {
                }
            }
            c.Send(new { code = "97", message = "Chữ ký không hợp lệ" });
            return false;
        }

        /// <summary>A copy of the portal customer with that plxid, null if none.</summary>
        public static JObject Customer(string plxid)
        {
            return Store.Use("portal", s => (JObject)(s["customers"] as JArray)?.OfType<JObject>().FirstOrDefault(x => (string)x["plxid"] == plxid)?.DeepClone());
        }

        /// <summary>PIN check. Signed: requestid|requestdate|plxid|licenseID|pointtype|posid|storecode|tid|txnid|otpvalue.</summary>
        [Route("POST", "/portal/pin")]
        private static void VerifyPin(Ctx c)
        {
            JObject body = c.Json();
            if (!Signed(c, body, "requestid", "requestdate", "plxid", "licenseID", "pointtype", "posid", "storecode", "tid", "txnid", "otpvalue"))
                return;
            JObject customer = Customer((string)body["plxid"]);
            if (customer == null)
                c.Send(new { code = "03", message = "Không tìm thấy khách hàng " + (string)body["plxid"] });
            else if ((string)customer["pin"] != (string)body["otpvalue"])
                c.Send(new { code = "01", message = "Mã PIN không đúng" });
            else
                c.Send(new { code = "00", message = "Xác thực PIN thành công" });
        }

        /// <summary>
        /// Voucher update. Signed: requestid|requestdate|type|voucherid|remainingamount|txnid|storecode|posid|plxid|licenseid.
        /// type 1 uses a new voucher for txnid; type 3 closes a voucher with its remaining amount. Unknown, used (1) or closed vouchers: "01".
        /// </summary>
        [Route("POST", "/portal/voucher")]
        private static void UpdateVoucher(Ctx c)
        {
            JObject body = c.Json();
            if (!Signed(c, body, "requestid", "requestdate", "type", "voucherid", "remainingamount", "txnid", "storecode", "posid", "plxid", "licenseid"))
                return;
            string type = (string)body["type"], id = (string)body["voucherid"];
            string refusal = Store.Use("portal", s =>
            {
                JObject v = (s["vouchers"] as JArray)?.OfType<JObject>().FirstOrDefault(x => (string)x["voucherid"] == id);
                if (v == null)
                    return "Không tìm thấy voucher " + id;
                if ((string)v["status"] == "closed" || (type == "1" && (string)v["status"] != "new"))
                    return "Voucher " + id + " đã được sử dụng";
                if (type != "1" && type != "3")
                    return "Loại cập nhật không hợp lệ: " + type;
                v["status"] = type == "1" ? "used" : "closed";
                v["txnid"] = body["txnid"];
                if (type == "3")
                    v["remainingamount"] = body["remainingamount"];
                return null;
            });
            if (refusal != null)
                c.Send(new { code = "01", message = refusal });
            else
                c.Send(new { code = "00", message = "Cập nhật voucher thành công", voucherid = id });
        }
    }
}
