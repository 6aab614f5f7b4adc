using System;
using Newtonsoft.Json.Linq;
using ServerManager;
using Services;
using Xunit;

namespace KTMS.Tests
{
    [Collection("ktms")]
    public class LoyaltyTests
    {
        private readonly KtmsServer server;

        public LoyaltyTests(KtmsServer server) { this.server = server; }

        /// <summary>
        /// Tax number and org name are derived from plxid, so L5PLX2 gives TAXL5PLX2 and "Công ty
        /// L5PLX2", which the tax lookup test relies on.
        /// </summary>
        private static void AddBritetorCustomer(string plxid, string licenseid, string voucherid)
        {
            Store.Use("britetor", s => ((JArray)s["customers"]).Add(JObject.FromObject(new
            {
                plxid, licenseid, voucherid, plxidtype = "1", name = "Khách " + plxid, taxnumber = "TAX" + plxid, orgname = "Công ty " + plxid,
                address = "1 Lê Lợi", balanceStatus = "1", point = 10, otpphone = "0900000000"
            })));
        }

        private JObject GetPlxId(string plxid, string licenseid)
        {
            // Looks the customer up with type "0" and value set to the plxid, together with the
            // licence.
            return server.Send(new { apiname = "britetor_getplxidrequest", requestid = "R-" + plxid, licenseid, type = "0", value = plxid });
        }

        [Fact]
        public void GetPlxId_CachesVoucherAndBalance_UnknownIdGetsNotFound()
        {
            AddBritetorCustomer("L5PLX1", "L5LIC1", "L5V1");
            JObject reply = GetPlxId("L5PLX1", "L5LIC1");
            Assert.Equal("00", (string)reply["statuscode"]);
            Assert.Equal("Khách L5PLX1", (string)reply["name"]);
            // CCDPLXID is keyed by plxid followed directly by licenseid (L5PLX1L5LIC1), and
            // CCD_PLXID_INFO by plxid alone.
            Assert.Equal("L5V1", SocketManager.CCDPLXID["L5PLX1L5LIC1"].voucherid);
            Assert.Equal("1", SocketManager.CCD_PLXID_INFO["L5PLX1"].balanceStatus);

            JObject unknown = GetPlxId("L5NOBODY", "L5LIC1");
            Assert.Equal("01", (string)unknown["statuscode"]);
            Assert.Contains("L5NOBODY", (string)unknown["reason"]);
        }

        [Fact]
        public void GetPlxId_EmptyNamePhoneAndAddressFallBackToTheFilledOnes()
        {
            // name, phone and invoiceaddress are empty, so the cached info is expected to take
            // orgname, orgphone and address instead.
            Store.Use("britetor", s => ((JArray)s["customers"]).Add(JObject.FromObject(new
            {
                plxid = "L5PLX6", licenseid = "L5LIC6", plxidtype = "1", name = "", orgname = "Công ty L5PLX6", taxnumber = "TAXL5PLX6",
                phone = "", orgphone = "0283000006", address = "1 Lê Lợi", invoiceaddress = "", balanceStatus = "1"
            })));
            GetPlxId("L5PLX6", "L5LIC6");
            ServerManager.Models.PLXIDInfo info = SocketManager.CCD_PLXID_INFO["L5PLX6"];
            Assert.Equal("Công ty L5PLX6|0283000006|1 Lê Lợi", info.customerName + "|" + info.phone + "|" + info.address);
        }

        [Fact]
        public void TaxInfo_LooksUpByTaxNumber()
        {
            AddBritetorCustomer("L5PLX2", "L5LIC2", "");
            JObject reply = server.Send(new { apiname = "egas_taxinforequest", requestid = "R-L5TAX", taxnumber = "TAXL5PLX2" });
            Assert.Equal("00", (string)reply["statuscode"]);
            Assert.Equal("Công ty L5PLX2", (string)reply["orgname"]);
        }

        [Fact]
        public void Otp_SentThenVerified_WrongAndExpiredRefused()
        {
            AddBritetorCustomer("L5PLX3", "L5LIC3", "");
            // Request id, date and txnid are fixed; only the api name, plxidtype and OTP value
            // vary between calls.
            object Otp(string api, string type, string otp) => new { apiname = api, requestid = "R-L5OTP", requestdate = "01/01/2025 10:00:00", plxid = "L5PLX3", plxidtype = type, pointtype = "1", licenseID = "L5LIC3", pumptrantype = 1, tid = "T1", txnid = 5003, otpvalue = otp };
            string Code() => Store.Use("britetor", s => (string)s["otps"]["L5PLX3"]["code"]);

            JObject sent = server.Send(Otp("britetor_getotprequest", "1", null));
            Assert.Equal("00", (string)sent["szErrCode"]);
            // The reply reports the OTP timeout as "120".
            Assert.Equal("120", (string)sent["szOtpTimeout"]);
            // Chooses a six-digit value that is sure to differ from the real code.
            string wrong = Code() == "000000" ? "000001" : "000000";
            Assert.Equal("01", (string)server.Send(Otp("egas_verifyotprequest", "1", wrong))["szErrCode"]);
            Assert.Equal("00", (string)server.Send(Otp("egas_verifyotprequest", "1", Code()))["szErrCode"]);

            server.Send(Otp("britetor_getotprequest", "1", null));
            // A fresh code is requested and its expiry set one second into the past, so the
            // correct code is refused with 03 rather than the 01 for a wrong value.
            Store.Use("britetor", s => s["otps"]["L5PLX3"]["expires"] = DateTime.Now.AddSeconds(-1));
            Assert.Equal("03", (string)server.Send(Otp("egas_verifyotprequest", "1", Code()))["szErrCode"]);

            // Requesting an OTP with plxidtype "2" also answers 00.
            Assert.Equal("00", (string)server.Send(Otp("britetor_getotprequest", "2", null))["szErrCode"]);
        }

        [Fact]
        public void VerifyOtp_PortalPath_SignsAndChecksPin()
        {
            // Portal customer with PIN 135790; with plxidtype "2", verification is expected to
            // check the PIN and answer "Mã PIN không đúng" on a mismatch.
            Store.Use("portal", s => ((JArray)s["customers"]).Add(JObject.FromObject(new { plxid = "L5ESC1", licenseid = "L5LIC4", name = "L5", pin = "135790" })));
            object Pin(string pin) => new { apiname = "egas_verifyotprequest", requestid = "R-L5PIN", requestdate = "01/01/2025 10:00:00", plxid = "L5ESC1", plxidtype = "2", pointtype = "1", licenseID = "L5LIC4", pumptrantype = 1, tid = "T1", txnid = 5004, otpvalue = pin };

            JObject right = server.Send(Pin("135790"));
            Assert.Equal("00", (string)right["szErrCode"]);
            JObject wrong = server.Send(Pin("000000"));
            Assert.Equal("01", (string)wrong["szErrCode"]);
            Assert.Equal("Mã PIN không đúng", (string)wrong["szMsg"]);
        }

        [Fact]
        public void UpdateStatus_UsesCachedVoucherOnce()
        {
            AddBritetorCustomer("L5PLX5", "L5LIC5", "L5V5");
            // The portal voucher starts with status "new".
            Store.Use("portal", s => ((JArray)s["vouchers"]).Add(JObject.FromObject(new { voucherid = "L5V5", plxid = "L5PLX5", licenseid = "L5LIC5", amount = 100000, status = "new" })));
            object Update() => new { apiname = "egas_updatestatustransactionlog", requestid = "R-L5UPD", plxid = "L5PLX5", licenseid = "L5LIC5", plxidtype = "1", txnid = "5005" };

            // GetPlxId runs first so that CCDPLXID holds L5V5 for this plxid and licence. The
            // update then replies with that voucher id, drops the cache entry and marks the portal
            // voucher used.
            GetPlxId("L5PLX5", "L5LIC5");
            JObject used = server.Send(Update());
            Assert.Equal("00", (string)used["szErrCode"]);
            Assert.Equal("L5V5", (string)used["szErrMsg"]);
            Assert.False(SocketManager.CCDPLXID.ContainsKey("L5PLX5L5LIC5"));
            Assert.Equal("used", Store.Use("portal", s => (string)s.SelectToken("vouchers[?(@.voucherid == 'L5V5')].status")));

            // Caching the voucher again and repeating the update is refused because the portal
            // voucher is already used.
            GetPlxId("L5PLX5", "L5LIC5");
            JObject again = server.Send(Update());
            Assert.Equal("01", (string)again["szErrCode"]);
            Assert.Contains("đã được sử dụng", (string)again["szErrMsg"]);
        }

        [Fact]
        public void CheckTransactionStatus_ReturnsBankReply_UnknownRefused()
        {
            Store.Use("hdb", s => ((JArray)s["transactions"]).Add(JObject.FromObject(new { txnID = "L5TXN1", status = "SUCCESS", tranAmount = 250000 })));

            JObject known = server.Send(new { apiname = "checktransactionstatus", requestid = "R-L5TS", txnid = "L5TXN1" });
            Assert.True((bool)known["success"]);
            Assert.Equal("SUCCESS", (string)known["data"]["status"]);
            // The reply echoes the apiname of the request.
            Assert.Equal("checktransactionstatus", (string)known["apiname"]);

            JObject unknown = server.Send(new { apiname = "checktransactionstatus", requestid = "R-L5TS2", txnid = "L5NOTXN" });
            Assert.False((bool)unknown["success"]);
        }
    }
}
