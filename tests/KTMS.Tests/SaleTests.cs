/*
 * Covers the sale requests egas_amountrequest, egas_activepumprequest, pos_indpaymentrequest and
 * egas_indpaymentresult. SeedProduct gives a test its own product priced at 20000; requests go
 * through server.Send and results are read from the reply, PayLog, T2011, SaleLog and the egas
 * store. The last test switches the static SocketManager settings createTransactionYourSelf and
 * KTM_EGAS_SERVICE_ACCOUNT and restores them in a finally block, since other tests in the
 * collection read the same settings.
 */
using System;
using System.Linq;
using BOSL;
using Newtonsoft.Json.Linq;
using ServerManager;
using Services;
using Xunit;

namespace KTMS.Tests
{
    [Collection("ktms")]
    public class SaleTests
    {
        /// <summary>
        /// Used as requestdate and transdate of every request built here.
        /// </summary>
        private const string RequestDate = "02-01-2025 08:00:00";
        private readonly KtmsServer server;

        public SaleTests(KtmsServer server) { this.server = server; }

        /// <summary>An AGAS product with an EGAS retail price of 20000 (id shared by both databases); returns its id.</summary>
        private string SeedProduct(string code)
        {
            server.Exec(false, "Insert into P (C, N) Values ('" + code + "', 'Xăng " + code + "')");
            // The id is read back after the insert and reused as TPrice.waterID, linking the 20000
            // price in i7 to the product.
            string id = server.Scalar(false, "Select I From P Where C = '" + code + "'");
            string date = "01/01/2025";
            // DateParse takes the string by ref, and its result becomes TPrice.D.
            server.Exec(true, "Insert into TPrice (T, D, Fin, srcClass, dstClass, waterClass, srcID, dstID, waterID, i7) Values ('PC1', " + localsetting.DateParse(ref date) + ", 1, 13110, 101015, 51111, -1, -1, " + id + ", 20000)");
            return id;
        }

        private JObject AmountRequest(string productcode, string pumptrantype, long txnid, decimal amount, decimal price = 0, string trantype = "1", decimal point = 0)
        {
            // Defaults are price 0, trantype 1 and point 0; requestid is fixed at 601.
            return server.Send(new { apiname = "egas_amountrequest", requestid = "601", requestdate = RequestDate, productcode, pumptrantype, txnid, amount, price, trantype, point });
        }

        [Fact]
        public void AmountRequest_RetailPricesTheOrderNonCash()
        {
            SeedProduct("SALE-A1");

            // Order of 100000 with a requested price of 21000 and no txnid: the reply holds the
            // product's 20000 in pumpid, 21000 in licenseid, 100000 in posworkperiod and amount, 0
            // in totalqty and 5 l (100000 / 20000) in storecode.
            JObject reply = AmountRequest("SALE-A1", "2", 0, 100000, 21000);

            Assert.Equal("00", (string)reply["statuscode"]);
            Assert.Equal(20000, (long)reply["pumpid"]);
            Assert.Equal(21000, (long)reply["licenseid"]);
            Assert.Equal(100000, (long)reply["posworkperiod"]);
            Assert.Equal(0, (long)reply["totalqty"]);
            Assert.Equal(5m, (decimal)reply["storecode"]);
            Assert.Equal(100000, (long)reply["amount"]);
        }

        [Fact]
        public void AmountRequest_PayAfterPumpingSplitsPumpLogAndTakesPointsOff()
        {
            SeedProduct("SALE-A2");
            // Two pumped lines of 300000 for 15 l at 20000; only 60600021 also has a PayLog row.
            foreach (long txnid in new long[] { 60600021, 60600022 })
                server.Exec(false, "Insert into PumpLog (I, PumpTranType, ProductI, SalePrice, retAmt, retQty) Values (" + txnid + ", 4, 'SALE-A2', 20000, 300000, 15)");
            server.Exec(false, "Insert into PayLog (TxnId, PayAmt) Values (60600021, 1)");

            // Paying 100000 of 300000: totalqty is the 200000 left, storecode 5 l and productcode
            // 10 l are the paid and remaining quantities at 20000, quantity and amount are the
            // whole 15 l and 300000, and the PayLog row for the txnid is removed.
            JObject split = AmountRequest("SALE-A2", "4", 60600021, 100000);
            Assert.Equal("00", (string)split["statuscode"]);
            Assert.Equal(100000, (long)split["posworkperiod"]);
            Assert.Equal(200000, (long)split["totalqty"]);
            Assert.Equal(5m, (decimal)split["storecode"]);
            Assert.Equal(10m, (decimal)split["productcode"]);
            Assert.Equal(15m, (decimal)split["quantity"]);
            Assert.Equal(300000, (long)split["amount"]);
            Assert.Equal("0", server.Scalar(false, "Select Count(*) From PayLog Where TxnId = 60600021"));

            // Trantype 9 with 40000 points on 100000: posworkperiod is 60000 (100000 − 40000),
            // productcode 2 l is the points' share (40000 / 20000), quantity 5 l covers the 100000
            // and licenseid carries the 20000 price.
            JObject byPoint = AmountRequest("SALE-A2", "4", 60600022, 100000, 0, "9", 40000);
            Assert.Equal("00", (string)byPoint["statuscode"]);
            Assert.Equal(20000, (long)byPoint["licenseid"]);
            Assert.Equal(60000, (long)byPoint["posworkperiod"]);
            Assert.Equal(0, (long)byPoint["totalqty"]);
            Assert.Equal(2m, (decimal)byPoint["productcode"]);
            Assert.Equal(5m, (decimal)byPoint["quantity"]);
            Assert.Equal(100000, (long)byPoint["amount"]);

            // A txnid with no PumpLog row gives 01 and the message checked.
            JObject noPumpLog = AmountRequest("SALE-A2", "4", 60600029, 100000);
            Assert.Equal("01", (string)noPumpLog["statuscode"]);
            Assert.Contains("Không xác định được PumpLog qua txnid!", (string)noPumpLog["message"]);
        }

        [Fact]
        public void ActivePumpRequest_WritesPrepaidPayLogAndKeepsStartTime()
        {
            SeedProduct("SALE-B1");

            // Prepaid order (trantype 2) of 100000 at 20000: the reply gives 5 l, 100000 and a new
            // txnid, which is registered in CCD_TXNID_STARTTIME and has a PayLog row with
            // PumpTranType 2 and the posid as TerminalId.
            JObject reply = server.Send(new { apiname = "egas_activepumprequest", requestid = "602", requestdate = RequestDate, transdate = RequestDate, productcode = "SALE-B1",
                orderamount = 100000, price = 20000, pumpid = "6", posid = "T6061", storecode = "M606", workperiodid = "WP606", trantype = "2", statuscode = "00" });

            Assert.Equal("00", (string)reply["statuscode"]);
            Assert.Equal(5m, (decimal)reply["qty"]);
            Assert.Equal(100000m, (decimal)reply["amount"]);
            string txnid = (string)reply["txnid"];
            Assert.True(SocketManager.CCD_TXNID_STARTTIME.ContainsKey(txnid));
            Assert.Equal("2|100000|20000|T6061", server.Scalar(false, "Select PumpTranType || '|' || CAST(PayAmt AS INTEGER) || '|' || CAST(PayPrice AS INTEGER) || '|' || TerminalId From PayLog Where TxnId = " + txnid));
        }

        [Fact]
        public void IndPaymentRequest_OpensPayLogForTheEgasVoucher()
        {
            // transactionid names a new PayLog row with PumpTranType 3, the amount, and the egasid
            // stored as EgasRef.
            JObject reply = server.Send(new { apiname = "pos_indpaymentrequest", requestid = "603", storecode = "M606", posid = "T6062", workperiodid = "WP606", egasid = "606031", amount = 150000 });

            Assert.Equal("00", (string)reply["status"]);
            Assert.Equal(150000, (long)reply["amount"]);
            Assert.Equal("3|150000|606031", server.Scalar(false, "Select PumpTranType || '|' || CAST(PayAmt AS INTEGER) || '|' || EgasRef From PayLog Where TxnId = " + (string)reply["transactionid"]));
        }

        private JObject IndPaymentResult(object txnid, decimal amount, decimal orderamount, string refnumber)
        {
            // Every field but txnid, amount, orderamount and refnumber is fixed; a txnid of 0
            // makes the server open its own transaction, found afterwards through PayRefNo.
            return server.Send(new { apiname = "egas_indpaymentresult", requestid = "604", transdate = RequestDate, txnid, productcode = "SALE-C1", posid = "T6063", amount, orderamount,
                workperiodid = "WP606", cardno = "NGUYEN VAN A", trantype = "2", plxid = "PLX0001", invoicenumber = "INV604", storecode = "M606", statuscode = "00", pumptrantype = "3", refnumber });
        }

        [Fact]
        public void IndPaymentResult_PaysTheVoucherOrCreatesTT3LocallyOrThroughEgasService()
        {
            // An unpaid TT3 row (Fin 0) for 150000; paying it through a request and a result sets
            // Fin to 1 and stores PayState 00 with the refnumber.
            server.Exec(true, "Insert into T2011 (B, T, ET, Fin, DispAmt) Values (606041, 'TT3', 1, 0, 150000)");
            JObject request = server.Send(new { apiname = "pos_indpaymentrequest", requestid = "604", posid = "T6063", egasid = "606041", amount = 150000 });
            JObject paid = IndPaymentResult(request["transactionid"], 150000, 150000, "R60641");
            Assert.Equal("00", (string)paid["resultCode"]);
            Assert.Equal("1", server.Scalar(true, "Select Fin From T2011 Where B = 606041"));
            Assert.Equal("00|R60641", server.Scalar(false, "Select PayState || '|' || PayRefNo From PayLog Where TxnId = " + (string)request["transactionid"]));

            // With createTransactionYourSelf on, a TT3 row for 120000 is created locally with the
            // plxid in i12, already Fin 1, an N starting with TT3. and a SaleLog link.
            SocketManager.serverConfig.createTransactionYourSelf = true;
            JObject local = IndPaymentResult(0, 120000, 150000, "R60642");
            Assert.Equal("00", (string)local["resultCode"]);
            string txnid = server.Scalar(false, "Select TxnId From PayLog Where PayRefNo = 'R60642'");
            string b = server.Scalar(false, "Select EgasRef From PayLog Where TxnId = " + txnid);
            Assert.Equal("TT3|120000|PLX0001|1", server.Scalar(true, "Select T || '|' || CAST(DispAmt AS INTEGER) || '|' || i12 || '|' || Fin From T2011 Where B = " + b));
            Assert.StartsWith("TT3.", server.Scalar(true, "Select N From T2011 Where B = " + b));
            Assert.Equal(b, server.Scalar(true, "Select EgasRefID From SaleLog Where txnid = " + txnid));

            // Saved so that finally can put it back after a wrong account is set below.
            string account = SocketManager.ktmConfig.KTM_EGAS_SERVICE_ACCOUNT;
            SocketManager.serverConfig.createTransactionYourSelf = false;
            try
            {
                // With the flag off, the TT3 goes to the egas store instead: its transno becomes
                // EgasRef and no local SaleLog row exists, so Scalar yields an empty string.
                JObject remote = IndPaymentResult(0, 90000, 150000, "R60643");
                Assert.Equal("00", (string)remote["resultCode"]);
                txnid = server.Scalar(false, "Select TxnId From PayLog Where PayRefNo = 'R60643'");
                JObject voucher = Store.Use("egas", s => (JObject)s["vouchers"].Single(v => (string)v["txnId"] == txnid).DeepClone());
                Assert.Equal("TT3", (string)voucher["trType"]);
                Assert.Equal(90000m, (decimal)voucher["amount"]);
                Assert.Equal((string)voucher["transno"], server.Scalar(false, "Select EgasRef From PayLog Where TxnId = " + txnid));
                Assert.Equal("", server.Scalar(true, "Select txnid From SaleLog Where txnid = " + txnid));

                // A password the egas store rejects makes the result 01 with the description
                // checked.
                SocketManager.ktmConfig.KTM_EGAS_SERVICE_ACCOUNT = "{\"username\":\"ktms\",\"password\":\"wrong\"}";
                JObject refused = IndPaymentResult(0, 80000, 150000, "R60644");
                Assert.Equal("01", (string)refused["resultCode"]);
                Assert.Contains("Tạo chứng từ TT3 không thành công!", (string)refused["Description"]);
            }
            finally
            {
                // Puts the flag back to true and restores the saved account even when an assertion
                // fails, because both are static.
                SocketManager.serverConfig.createTransactionYourSelf = true;
                SocketManager.ktmConfig.KTM_EGAS_SERVICE_ACCOUNT = account;
            }
        }
    }
}
