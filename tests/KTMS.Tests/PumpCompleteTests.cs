/*
 * Exercises egas_pumpcompleterequest for credit and prepaid sales, and egas_create_trans_by_txnid,
 * through the shared KtmsServer. SeedSale writes the PumpLog, UnitLog and PayLog rows of one txnid
 * and, when a contract is given, its MD.CreditArea and Cust2POS rows; PumpComplete then sends the
 * request and the tests read back T2011, SaleLog, PayLog and the portal and hdb stores. Each test
 * uses its own txnids in the 707xxxxx range, since the databases are shared across the collection.
 */
using System;
using BOSL;
using Newtonsoft.Json.Linq;
using ServerManager;
using Services;
using Xunit;

namespace KTMS.Tests
{
    [Collection("ktms")]
    public class PumpCompleteTests
    {
        private readonly KtmsServer server;

        public PumpCompleteTests(KtmsServer server) { this.server = server; }

        // A credit sale of txnid: ordered 10 l at 20000, pumped 7.5 l (150000); contract (PayLog.var2) with its credit area scope.
        private void SeedSale(long txnid, string trType, string custCode, long contract = 0, int areaScope = 0, long sysU = 0)
        {
            // The product row is inserted once and reused by every test here.
            if (server.Scalar(false, "Select count(*) From P Where C = 'PC7P'") == "0")
                server.Exec(false, "Insert into P (C, N) Values ('PC7P', N'Xăng PC7')");
            if (contract > 0)
                server.Exec(true, "Insert into MD.CreditArea (I, CAcct, AreaScope) Values (" + contract + ", '131', " + areaScope + ");" +
                    "Insert into Cust2POS (I, Cust, POS, Role) Values (" + contract + ", 1, 1, " + contract + ")");
            long now = localsetting.SQLgetDate();
            // T is always 5 and SysU is written as given (0 by default); the licenseid 51h-123.45
            // reappears later in T2011.i11.
            server.Exec(false,
                "Insert into PumpLog (I, ProductI, PumpTDHID, POS, WShift, SalePrice, cmdAmt, cmdQty, cmdTime, retAmt, retQty, retTime) Values (" + txnid + ", 'PC7P', 1, 1, 'WS7', 20000, 200000, 10, " + now + ", 150000, 7.5, " + now + ");" +
                "Insert into UnitLog (txnid, Flag, StartTime, AyDate) Values (" + txnid + ", 1, " + (now - 60) + ", " + now + ");" +
                "Insert into PayLog (TxnId, POSId, WSId, ProductId, PumpId, PumpTranType, TrType, T, PayAmt, PayQty, PayPrice, CustCode, ResultType, licenseid, var2, SysU, TerminalId, MerchantId) Values (" +
                txnid + ", 1, 'WS7', 'PC7P', 1, 4, '" + trType + "', 5, 200000, 10, 20000, '" + custCode + "', 2, '51h-123.45', " + (contract > 0 ? "'" + contract + "'" : "null") + ", " + sysU + ", 'PC7T', 'PC7M')");
        }

        /// <summary>
        /// pumptrantype defaults to 4, the value SeedSale puts in PayLog; the prepaid test passes
        /// 2.
        /// </summary>
        private JObject PumpComplete(long txnid, string pumptrantype = "4")
        {
            return server.Send(new { apiname = "egas_pumpcompleterequest", requestid = "R" + txnid, requestdate = "02-01-2025 10:00:00", txnid, pumptrantype });
        }

        private static void AddMember(string plxid)
        {
            // Adds only plxid, a name and an empty balanceStatus.
            Store.Use("britetor", s => ((JArray)s["customers"]).Add(JObject.FromObject(new { plxid, name = "Khách " + plxid, balanceStatus = "" })));
        }

        [Fact]
        public void NonMember411_CreatesVoucherPutsCreditVoucherAndSendsLogAndReceipt()
        {
            AddMember("PC7M1");
            SeedSale(70700001, "411", "PC7M1", 70701, 1);
            // The start time is set 30 seconds back, which shows up later as a ClientId between 29
            // and 40.
            SocketManager.CCD_TXNID_STARTTIME["70700001"] = DateTime.Now.AddSeconds(-30);

            JObject reply = PumpComplete(70700001);

            Assert.Equal("00", (string)reply["resultcode"]);
            // amtKTM is the ordered 200000, actualamount the pumped 150000 and volumRet the 7.5 l.
            Assert.Equal(200000, (long)reply["amtKTM"]);
            Assert.Equal(150000, (long)reply["actualamount"]);
            Assert.Equal(7.5m, (decimal)reply["volumRet"]);
            string b = server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 70700001");
            // The 411 row carries ET 1, M 2, the contract in i5, the litres, the pumped amount,
            // the licenseid and the plxid, and its N equals invoiceCode.
            Assert.Equal("411|1|2|70701|7.5|150000.0|51h-123.45|PC7M1|" + reply["invoiceCode"], server.Scalar(true,
                "Select T || '|' || ET || '|' || M || '|' || i5 || '|' || i6 || '|' || DispAmt || '|' || i11 || '|' || i12 || '|' || N From T2011 Where B = " + b));
            Assert.StartsWith("411.", (string)reply["invoiceCode"]);
            Assert.EndsWith("-" + b, (string)reply["confirmationCode"]);
            Assert.Equal(b, server.Scalar(true, "Select EgasRefID From SaleLog Where txnid = 70700001"));
            Assert.Equal("150000", server.Scalar(false, "Select CalAmt From PayLog Where TxnId = 70700001"));
            Assert.InRange(int.Parse(server.Scalar(false, "Select ClientId From PayLog Where TxnId = 70700001")), 29, 40);
            // The portal store gets an esc entry under B, and the contract's first voucherno
            // equals invoiceCode.
            Assert.True(Store.Use("portal", s => s["esc"]?[b] != null && s["contracts"]?["70701"]?[0]?["voucherno"]?.ToString() == (string)reply["invoiceCode"]));
            // The status and the hdb receipt are checked through KtmsWait.Until rather than read
            // once.
            Assert.True(KtmsWait.Until(() => server.Scalar(false, "Select sendBRITETORStatus From PayLog Where TxnId = 70700001") == "1"));
            Assert.True(KtmsWait.Until(() => Store.Use("hdb", s => s["ereceipts"]?["70700001"] != null)));
        }

        [Fact]
        public void NonMember_E422VoucherOutOfV422_LocalAreaNotPut_NoPumpLogGives01()
        {
            // E422 with areaScope 0 and SysU 7070: the T2011 row gets E 1400 and RefI 7070,
            // invoiceCode is empty, nothing is put to the portal and sendBRITETORStatus ends at
            // -4.
            SeedSale(70700002, "E422", "PC7NOBODY", 70702, 0, 7070);

            JObject reply = PumpComplete(70700002);

            Assert.Equal("00", (string)reply["resultcode"]);
            Assert.Equal("", (string)reply["invoiceCode"]);
            string b = server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 70700002");
            Assert.Equal("E422|1400|7070|7.5", server.Scalar(true, "Select T || '|' || E || '|' || RefI || '|' || i6 From T2011 Where B = " + b));
            Assert.True(Store.Use("portal", s => s["esc"]?[b] == null && s["contracts"]?["70702"] == null));
            Assert.True(KtmsWait.Until(() => server.Scalar(false, "Select sendBRITETORStatus From PayLog Where TxnId = 70700002") == "-4"));

            // Txnid 70700009 has no seeded rows, giving 01 and an actualamount of 0.
            JObject none = PumpComplete(70700009);
            Assert.Equal("01", (string)none["resultcode"]);
            Assert.Equal(0, (long)none["actualamount"]);
        }

        [Fact]
        public void Prepaid_SettlesPumpedAmountAndRefund_UnknownTxnGives01()
        {
            // Bare prepaid rows: ordered 200000 for 10 l and pumped 150000 for 7.5 l, while PayLog
            // holds 190000 at 19000.
            server.Exec(false, "Insert into PumpLog (I, ProductI, SalePrice, cmdAmt, cmdQty, retAmt, retQty) Values (70700003, 'PC7P', 20000, 200000, 10, 150000, 7.5);" +
                "Insert into PayLog (TxnId, PumpTranType, PayAmt, PayPrice, T) Values (70700003, 2, 190000, 19000, 1)");

            JObject reply = PumpComplete(70700003, "2");

            Assert.Equal("00", (string)reply["resultcode"]);
            // Settlement uses the PayLog price: 7.5 l × 19000 = 142500 as actualamount, and
            // bonusPoint is the 47500 left of the 190000 amtKTM.
            Assert.Equal(190000, (long)reply["amtKTM"]);
            Assert.Equal(142500, (long)reply["actualamount"]);
            Assert.Equal(47500, (long)reply["bonusPoint"]);
            Assert.Equal("01", (string)PumpComplete(70700008, "2")["resultcode"]);
        }

        [Fact]
        public void CreateTransByTxnid_CreatesOnceThenReportsItsReference()
        {
            AddMember("PC7M4");
            SeedSale(70700004, "411", "PC7M4", 70704, 1);
            // trantype 5 matches the PayLog.T seeded by SeedSale; the same request object is sent
            // twice.
            object request = new { apiname = "egas_create_trans_by_txnid", requestid = "R70700004", requestdate = "02-01-2025 10:00:00", txnid = 70700004, trantype = "5" };

            JObject reply = server.Send(request);

            // The first call reports the new EgasRef as transno and the portal voucherno as pagi,
            // and sets sendBRITETORStatus to 1.
            Assert.Equal("00", (string)reply["responsecode"]);
            Assert.Contains("Gửi PLXID thành công!", (string)reply["rcode"]);
            Assert.Equal((string)reply["transno"], server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 70700004"));
            Assert.Equal("1", server.Scalar(false, "Select sendBRITETORStatus From PayLog Where TxnId = 70700004"));
            Assert.True(Store.Use("portal", s => s["esc"]?[(string)reply["transno"]] != null && s["contracts"]?["70704"]?[0]?["voucherno"]?.ToString() == (string)reply["pagi"]));

            // A repeat for the same txnid gives 01 and returns the existing transno in rcode
            // instead of creating another.
            JObject again = server.Send(request);
            Assert.Equal("01", (string)again["responsecode"]);
            Assert.Equal((string)reply["transno"], (string)again["rcode"]);
        }
    }
}
