/*
 * Drives egas_pumpcompleterequest for member sales through the shared KtmsServer and checks what
 * each payment kind T leaves behind: T2011 voucher rows, PayLog status columns, and the customers,
 * trans and notifications sections of the britetor store. Each test seeds a member with AddMember
 * and a fully pumped line with SeedLine under its own txnid, sends PumpComplete, then reads
 * results through Member, Notices and Voucher. Member codes and txnids differ between tests
 * because the store and the databases stay alive across the ktms collection.
 */
using System.Linq;
using BOSL;
using Newtonsoft.Json.Linq;
using Services;
using Xunit;

namespace KTMS.Tests
{
    [Collection("ktms")]
    public class PumpCompleteMemberTests
    {
        /// <summary>
        /// Fixture handed in by xUnit for the ktms collection; all SQL and requests go through it.
        /// </summary>
        private readonly KtmsServer server;

        public PumpCompleteMemberTests(KtmsServer server) { this.server = server; }

        private static void AddMember(string plxid, decimal balance, decimal point, decimal voucherPoint)
        {
            // Appends a customer with the given balance, point and voucherPoint; balanceStatus is
            // left empty and the name is built from the plxid.
            Store.Use("britetor", s => ((JArray)s["customers"]).Add(JObject.FromObject(new { plxid, name = "Khách " + plxid, balanceStatus = "", balance, point, voucherPoint })));
        }

        private static JToken Member(string plxid)
        {
            // Returns a deep copy of the first customer with this plxid, so assertions read a
            // snapshot taken inside Store.Use; First throws if the member was never added.
            return Store.Use("britetor", s => s["customers"].First(x => (string)x["plxid"] == plxid).DeepClone());
        }

        private static JArray Notices(string plxid)
        {
            // Yields an empty array when there is no notifications section or nothing for this
            // plxid, so Single and Select in the tests see zero notices rather than null.
            return Store.Use("britetor", s => (JArray)(s["notifications"]?[plxid]?.DeepClone() ?? new JArray()));
        }

        // One member sale line of 10 l at 20000 (200000), fully pumped, paid with T.
        private void SeedLine(long txnid, string t, string plxid)
        {
            // The product row is inserted only once, because every test in this class reuses PC8P.
            if (server.Scalar(false, "Select count(*) From P Where C = 'PC8P'") == "0")
                server.Exec(false, "Insert into P (C, N) Values ('PC8P', N'Xăng PC8')");
            // The unit log starts 60 seconds before now; PumpLog's cmd and ret values are equal
            // (200000, 10 l), so the line is fully pumped.
            long now = localsetting.SQLgetDate();
            server.Exec(false,
                "Insert into PumpLog (I, ProductI, PumpTDHID, POS, WShift, SalePrice, cmdAmt, cmdQty, cmdTime, retAmt, retQty, retTime) Values (" + txnid + ", 'PC8P', 1, 1, 'WS8', 20000, 200000, 10, " + now + ", 200000, 10, " + now + ");" +
                "Insert into UnitLog (txnid, Flag, StartTime, AyDate) Values (" + txnid + ", 1, " + (now - 60) + ", " + now + ");" +
                "Insert into PayLog (TxnId, POSId, WSId, ProductId, PumpId, PumpTranType, TrType, T, PayAmt, PayQty, PayPrice, CustCode, ResultType, licenseid, TerminalId, MerchantId, PayInfo, TaxNumber, BritetorIdType, OrderCode, BankCode) Values (" +
                txnid + ", 1, 'WS8', 'PC8P', 1, 4, '411', " + t + ", 200000, 10, 20000, '" + plxid + "', 2, '51K-888.88', 'PC8T', 'PC8M', N'Khách " + plxid + "^SP1^0908000008', '', '1', 'OD" + txnid + "', 'APPBANK')");
        }

        private JObject PumpComplete(long txnid)
        {
            // requestid is derived from txnid so each call is distinct; pumptrantype 4 matches the
            // PumpTranType seeded in PayLog.
            return server.Send(new { apiname = "egas_pumpcompleterequest", requestid = "R" + txnid, requestdate = "02-01-2025 10:00:00", txnid, pumptrantype = "4" });
        }

        private string Voucher(string b)
        {
            // Reads T, DispAmt and i6 of the T2011 row with this B, joined by '|'; here i6 carries
            // the litres, e.g. 2.5 for 50000 at 20000.
            return server.Scalar(true, "Select T || '|' || DispAmt || '|' || i6 From T2011 Where B = " + b);
        }

        [Fact]
        public void PaidInStation_Creates411AndTT2_RecordsTransAndNotifiesApp()
        {
            AddMember("PC8M1", 0, 0, 0);
            SeedLine(80800001, "1", "PC8M1");

            // With T 1 the line becomes a 411 row for the full 10 l whose N equals the reply's
            // invoiceCode, plus a TT2 row, found through SaleLog.EgasRefID, with i8 1.
            JObject reply = PumpComplete(80800001);

            Assert.Equal("00", (string)reply["resultcode"]);
            Assert.Equal(200000, (long)reply["actualamount"]);
            string b411 = server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 80800001");
            Assert.Equal("411|200000.0|10.0|" + reply["invoiceCode"], server.Scalar(true, "Select T || '|' || DispAmt || '|' || i6 || '|' || N From T2011 Where B = " + b411));
            Assert.Equal("TT2|200000.0|1", server.Scalar(true, "Select T || '|' || DispAmt || '|' || i8 From T2011 Where T = 'TT2' And B In (Select EgasRefID From SaleLog Where txnid = 80800001)"));
            // The last trans entry for the txnid must name the member and carry an InvoiceCode
            // ending in a dash and the 411 B.
            JToken trans = Store.Use("britetor", s => s["trans"].Last(x => (string)x["TxnId"] == "80800001").DeepClone());
            Assert.Equal("PC8M1", (string)trans["BritetorId"]);
            Assert.EndsWith("-" + b411, (string)trans["InvoiceCode"]);
            Assert.Equal("1", server.Scalar(false, "Select sendBRITETORStatus From PayLog Where TxnId = 80800001"));
            JToken notice = Notices("PC8M1").Single();
            Assert.Equal("order", (string)notice["type"]);
            Assert.Equal("OD80800001", (string)notice["orderCode"]);
            Assert.Equal(1, (int)notice["paymentType"]);
            // PayLog.licenseid was seeded as 51K-888.88; the notice carries it without the dash
            // and the dot.
            Assert.Equal("51K88888", (string)notice["licensePlate"]);
            Assert.Equal("1", server.Scalar(false, "Select SendNotifyStatus From PayLog Where TxnId = 80800001"));
        }

        [Fact]
        public void PaidThroughApp_PaysCreates411AndTT3_RefusedPaymentStopsThere()
        {
            AddMember("PC8M2", 500000, 0, 0);
            SeedLine(80800002, "34", "PC8M2");

            JObject reply = PumpComplete(80800002);

            Assert.Equal("00", (string)reply["resultcode"]);
            // With T 34 and a balance of 500000 the payment goes through: PayState 00 with a
            // DestAcc, and the balance drops by the 200000 line to 300000.
            Assert.Equal("00|0071000123456", server.Scalar(false, "Select PayState || '|' || DestAcc From PayLog Where TxnId = 80800002"));
            Assert.Equal(300000m, (decimal)Member("PC8M2")["balance"]);
            string b411 = server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 80800002");
            // The TT3 row points back to the 411 row through RefI.
            Assert.Equal("TT3|200000.0|" + b411, server.Scalar(true, "Select T || '|' || DispAmt || '|' || RefI From T2011 Where T = 'TT3' And B In (Select EgasRefID From SaleLog Where txnid = 80800002)"));
            // Two notices are stored for the member; only the first has a title.
            Assert.Equal(new[] { "THANH TOÁN THÀNH CÔNG", null }, Notices("PC8M2").Select(x => (string)x["title"]));
            Assert.Equal("1", server.Scalar(false, "Select SendNotifyStatus From PayLog Where TxnId = 80800002"));

            // A balance of 100000 cannot cover 200000: the reply is still 00, but PayState is -1,
            // DestAcc and EgasRef stay null, the balance is unchanged and no SaleLog row is
            // written.
            AddMember("PC8M3", 100000, 0, 0);
            SeedLine(80800003, "34", "PC8M3");

            Assert.Equal("00", (string)PumpComplete(80800003)["resultcode"]);
            Assert.Equal("-1||", server.Scalar(false, "Select PayState || '|' || COALESCE(DestAcc, '') || '|' || COALESCE(EgasRef, '') From PayLog Where TxnId = 80800003"));
            Assert.Equal(100000m, (decimal)Member("PC8M3")["balance"]);
            Assert.Equal("THANH TOÁN KHÔNG THÀNH CÔNG", (string)Notices("PC8M3").Single()["title"]);
            Assert.Equal("0", server.Scalar(true, "Select count(*) From SaleLog Where txnid = 80800003"));
        }

        [Fact]
        public void PaidByPoints_MixedSplitCreates416And701_FailedRecordQueuesLines()
        {
            // With 50000 voucherPoint and 500000 point the 200000 line splits: 416 takes 50000
            // (2.5 l at 20000) and 701 the other 150000 (7.5 l); afterwards voucherPoint is 0 and
            // point is 300000.
            AddMember("PC8M4", 0, 500000, 50000);
            SeedLine(80800004, "9", "PC8M4");

            Assert.Equal("00", (string)PumpComplete(80800004)["resultcode"]);

            Assert.Equal(300000m, (decimal)Member("PC8M4")["point"]);
            Assert.Equal(0m, (decimal)Member("PC8M4")["voucherPoint"]);
            string b416 = server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 80800004 And TrType = '416'");
            string b701 = server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 80800004 And TrType = '701'");
            Assert.Equal("416|50000.0|2.5", Voucher(b416));
            Assert.Equal("701|150000.0|7.5", Voucher(b701));
            Assert.Equal(200000, (long)Notices("PC8M4").Single()["pointSave"]);

            // PC8NOBODY is never added to the store, so sendBRITETORStatus ends at -2, the line
            // waits in SaleLog_Prepare as 701 with TranKind 4 and PayMethod 9, no T2011 rows exist
            // and SendNotifyStatus is 01.
            SeedLine(80800005, "9", "PC8NOBODY");

            Assert.Equal("00", (string)PumpComplete(80800005)["resultcode"]);
            Assert.Equal("-2", server.Scalar(false, "Select sendBRITETORStatus From PayLog Where TxnId = 80800005"));
            Assert.Equal("701|4|200000.0|9|PC8NOBODY", server.Scalar(true, "Select TrType || '|' || TranKind || '|' || Amount || '|' || PayMethod || '|' || CustCode From SaleLog_Prepare Where txnid = 80800005"));
            Assert.Equal("0", server.Scalar(true, "Select count(*) From T2011 Where B In (Select EgasRefID From SaleLog Where txnid = 80800005)"));
            Assert.Equal("01", server.Scalar(false, "Select SendNotifyStatus From PayLog Where TxnId = 80800005"));
        }

        [Fact]
        public void PointSplit_VoucherPointsOnlyGive416_RewardPointsOnlyGive701()
        {
            // PC8M6 has 250000 voucherPoint, enough for all 200000, so PayLog holds one T 8 / 416
            // row for 10 l and 50000 voucherPoint remains; PC8M7 has none, so one T 9 / 701 row is
            // written and point falls from 300000 to 100000.
            AddMember("PC8M6", 0, 300000, 250000);
            SeedLine(80800006, "9", "PC8M6");
            AddMember("PC8M7", 0, 300000, 0);
            SeedLine(80800007, "9", "PC8M7");

            Assert.Equal("00", (string)PumpComplete(80800006)["resultcode"]);
            Assert.Equal("00", (string)PumpComplete(80800007)["resultcode"]);

            Assert.Equal("8|416", server.Scalar(false, "Select group_concat(T || '|' || TrType) From PayLog Where TxnId = 80800006"));
            Assert.Equal("416|200000.0|10.0", Voucher(server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 80800006")));
            Assert.Equal(50000m, (decimal)Member("PC8M6")["voucherPoint"]);
            Assert.Equal("9|701", server.Scalar(false, "Select group_concat(T || '|' || TrType) From PayLog Where TxnId = 80800007"));
            Assert.Equal("701|200000.0|10.0", Voucher(server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 80800007")));
            Assert.Equal(100000m, (decimal)Member("PC8M7")["point"]);
        }
    }
}
