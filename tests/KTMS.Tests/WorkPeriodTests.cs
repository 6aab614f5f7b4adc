/*
 * Integration tests that drive a shared KtmsServer fixture through three flows: closing a work
 * period, splitting a point payment, and the background transaction job. Each test seeds data
 * first. Bank and portal records go into named in-memory stores through Store.Use, and PayLog and
 * log rows are inserted with server.Exec. Each test then sends an API request or calls a
 * repository method and reads the results back with server.Scalar. Every test uses its own TxnId
 * range (1201xxxx, 1202xxxx, 1203xxxx) and its own terminal IDs, so rows left by one test don't
 * match another test's queries.
 */
using System;
using System.Globalization;
using System.Linq;
using BOSL;
using Newtonsoft.Json.Linq;
using ServerManager;
using ServerManager.Repositories;
using Services;
using Xunit;

namespace KTMS.Tests
{
    /// <summary>
    /// xUnit runs classes in one collection one after another and hands each the collection's
    /// shared fixture, so these tests don't race on the same database and stores.
    /// </summary>
    [Collection("ktms")]
    public class WorkPeriodTests
    {
        private readonly KtmsServer server;

        public WorkPeriodTests(KtmsServer server) { this.server = server; }

        /// <summary>
        /// Appends one record to the "transactions" array of the "hdb" store, creating the array on
        /// first use. The reference is "REF" plus the id, so "120100002" gives "REF120100002", the
        /// PayRefNo the close test seeds in PayLog. tranType is an object so a caller can pass a
        /// value the database refuses.
        /// </summary>
        private static void AddBankTransaction(string txnId, string wpId, object tranType, string status, decimal amount)
        {
            Store.Use("hdb", s =>
            {
                JArray list = s["transactions"] as JArray;
                if (list == null)
                    s["transactions"] = list = new JArray();
                list.Add(JObject.FromObject(new
                {
                    txnID = txnId, refNumber = "REF" + txnId, valueDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), tranAmount = amount,
                    workPeriodID = wpId, custcardNo = "970437******0012", tranType, plxid = "", invoinceNumber = "INV" + txnId, status,
                    licenseid = "51A01212", terminalId = "T1201", merchantId = "M1201"
                }));
            });
        }

        [Fact]
        public void CloseWorkPeriod_RecordsTheBanksTransactionsInOneTransaction()
        {
            AddBankTransaction("120100001", "WP1201", 2, "00", 150000);   // new -> inserted
            AddBankTransaction("120100002", "WP1201", 2, "00", 250000);   // in PayLog, not paid -> updated
            AddBankTransaction("120100003", "WP1201", 2, "00", 350000);   // in PayLog, paid -> left
            AddBankTransaction("120100004", "WP1299", 2, "00", 450000);   // other work period
            // Both seeded rows carry WSId 'OLD', so the asserts can tell which rows the close
            // request rewrote. 120100002 has PayState '01' and 120100003 has '00'.
            server.Exec(false, "Insert into PayLog (TxnId, PayRefNo, PayAmt, T, PayState, WSId) Values " +
                "(120100002, 'REF120100002', 250000, 2, '01', 'OLD'), (120100003, 'REF120100003', 350000, 2, '00', 'OLD')");

            JObject reply = server.Send(new { apiname = "pos_closeworkperiodrequest", responseid = "R1201", workperiodid = "WP1201", storecode = "M1201", terminalid = "T1201" });

            Assert.Equal("00", (string)reply["responsestatus"]);
            // Two rows are recorded: 120100001 is inserted and 120100002 is updated. 120100003 is
            // already paid and 120100004 belongs to WP1299, so neither is counted.
            Assert.Equal("Ghi nhan 2 ban ghi vao PayLog", (string)reply["description"]);
            // One concatenated string checks the amount, the state, sendBRITETORStatus set to -1
            // and WSId set to the work period id.
            Assert.Equal("150000|00|-1|WP1201", server.Scalar(false, "Select CAST(CAST(PayAmt AS INT) AS TEXT) || '|' || PayState || '|' || sendBRITETORStatus || '|' || WSId From PayLog Where TxnId = 120100001"));
            Assert.Equal("00|WP1201", server.Scalar(false, "Select PayState || '|' || WSId From PayLog Where TxnId = 120100002"));
            Assert.Equal("OLD", server.Scalar(false, "Select WSId From PayLog Where TxnId = 120100003"));
            Assert.Equal("0", server.Scalar(false, "Select count(*) From PayLog Where TxnId = 120100004"));

            // a line the database refuses: nothing of the work period is recorded
            AddBankTransaction("120100005", "WP1202", 2, "00", 100000);
            // The "x" type makes this line fail. The asserts below expect error status "01" and
            // neither row written, so the valid 120100005 is discarded as well.
            AddBankTransaction("120100006", "WP1202", "x", "00", 100000);
            JObject failed = server.Send(new { apiname = "pos_closeworkperiodrequest", responseid = "R1202", workperiodid = "WP1202", storecode = "M1201", terminalid = "T1201" });
            Assert.Equal("01", (string)failed["responsestatus"]);
            Assert.Equal("0", server.Scalar(false, "Select count(*) From PayLog Where TxnId In (120100005, 120100006)"));

            // an amount with a fraction, at a station whose culture writes a decimal comma
            AddBankTransaction("120100007", "WP1203", 2, "00", 150000.5m);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // vi-VN writes decimals with a comma. executeCommand is called in-process because
            // CurrentCulture is per thread, and the finally restores the culture for later tests.
            CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
            try { reply = ServerManager.Utilities.ExecuteCommand.executeCommand(JObject.FromObject(new { apiname = "pos_closeworkperiodrequest", responseid = "R1203", workperiodid = "WP1203", storecode = "M1201", terminalid = "T1201" })); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal("00", (string)reply["responsestatus"]);
            // The fraction must be stored as 150000.5, not truncated or written with a comma.
            Assert.Equal("150000.5", server.Scalar(false, "Select CAST(PayAmt AS TEXT) From PayLog Where TxnId = 120100007"));
        }

        [Fact]
        public void PointSplit_WritesFractionalQuantitiesUnderADecimalCommaCulture()
        {
            // Seeds a T = 9 row with no paid amount, a RemainingAmount of 50000 and a price of
            // 20000.
            server.Exec(false, "Insert into PayLog (TxnId, PumpTranType, T, PayAmt, RemainingAmount, PayPrice, TerminalId, CustCode) Values (120300001, 2, 9, 0, 50000, 20000, 'T1203', 'PLX0002')");
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
            // The two amounts, 30000 and 20000, add up to the seeded remaining 50000. The
            // quantities 1.5 and 1.25 test that fractions survive the comma culture.
            try { PaylogRepository.UpdateSendBritetorStateAndClonePointType("1", "", 30000, 1.5m, 20000, 1.25m, "120300001"); }
            finally { CultureInfo.CurrentCulture = culture; }
            // The row for the first amount is expected as a new T = 8, TrType 416 row.
            Assert.Equal("416|1.5|30000", server.Scalar(false, "Select TrType || '|' || CAST(PayQty AS TEXT) || '|' || CAST(CAST(PayAmt AS INT) AS TEXT) From PayLog Where TxnId = 120300001 And T = 8 And TrType = '416'"));
            Assert.Equal("1.25|20000", server.Scalar(false, "Select CAST(PayQty AS TEXT) || '|' || CAST(CAST(PayAmt AS INT) AS TEXT) From PayLog Where TxnId = 120300001 And TrType = '701'"));
        }

        [Fact]
        public void GetTransaction_AnswersAtOnceAndRunsTheJobInTheBackground()
        {
            // old is 8 × 86400 = 691200 before now. The final asserts expect rows stamped old to
            // be deleted and rows stamped now to be kept.
            long now = localsetting.SQLgetDate(), old = now - 8 * 86400;
            // This TrType 411 line is expected to end with EgasRef -1.
            server.Exec(false, "Insert into PayLog (TxnId, PumpTranType, TrType, var2, TerminalId, PayAmt, T) Values (120200001, 4, '411', '55', 'T1202', 100000, 1)");
            server.Exec(false, "Insert into PumpLog (I, PumpTranType) Values (120200001, 4)");
            server.Exec(false, "Insert into UnitLog (txnid, Flag) Values (120200001, 1), (120200002, 1), (120200004, 1)");
            server.Exec(false, "Insert into PayLog (TxnId, PumpTranType, sendBRITETORStatus, CustCode, ProductId, PayType, PayState, T, PayAmt, PayPrice, TerminalId) " +
                "Values (120200002, 2, -1, 'PLX0001', 'P1202', 1, '00', 1, 100000, 20000, 'T1202')");
            // The paid 50000 plus the remaining 30000 equal the portal voucher's 80000 below. The
            // job is expected to close that voucher with 30000 left and to set i1 to 1.
            server.Exec(false, "Insert into PayLog (TxnId, PumpTranType, PayState, var2, T, PayAmt, RemainingAmount, CustCode, licenseid, TerminalId) " +
                "Values (120200003, 7, '00', 'VC1202', 1, 50000, 30000, 'PLX0001', '51A12345', 'T1202')");
            // a voucher the portal does not know: not marked as sent
            server.Exec(false, "Insert into PayLog (TxnId, PumpTranType, PayState, var2, T, PayAmt, RemainingAmount, CustCode, licenseid, TerminalId) " +
                "Values (120200005, 7, '00', 'VC1202-X', 1, 50000, 30000, 'PLX0001', '51A12345', 'T1202')");
            // a member line paid with reward points only (PLX0002 has no voucher points)
            server.Exec(false, "Insert into PayLog (TxnId, PumpTranType, sendBRITETORStatus, CustCode, ProductId, PayType, PayState, T, PayAmt, RemainingAmount, PayPrice, TerminalId) " +
                "Values (120200004, 2, -1, 'PLX0002', 'P1202', 1, '00', 9, 0, 100, 20000, 'T1202')");
            Store.Use("portal", s => ((JArray)s["vouchers"]).Add(JObject.FromObject(new { voucherid = "VC1202", plxid = "PLX0001", licenseid = "51A12345", amount = 80000, status = "new" })));
            server.Exec(false, "Insert into S3MEventLog (Id, Name, AyDate) Values ('EV1202-old', 'T1202', " + old + "), ('EV1202-new', 'T1202', " + now + ")");
            server.Exec(false, "Insert into S3MErrorLog (Name, Description, AyDate) Values ('KTMSync', 'ER1202-old', " + old + "), ('KTMSync', 'ER1202-new', " + now + ")");
            // Waits for SocketManager's ready flag before sending, so the request finds the job
            // ready.
            Assert.True(KtmsWait.Until(() => SocketManager.ReadyGetTransaction));

            JObject reply = server.Send(new { apiname = "pos_gettransactionrequest", responseid = "R1202", posid = "T1202", workperiodid = "WP1202" });

            // Only the immediate reply is checked here: status "00" and the echoed responseid.
            Assert.Equal("00", (string)reply["responsestatus"]);
            Assert.Equal("R1202", (string)reply["responseid"]);
            // sale line sent, portal voucher closed, 411 voucher without an EGAS voucher marked -1, week-old log rows deleted
            Assert.True(KtmsWait.Until(() => server.Scalar(false, "Select count(*) From S3MErrorLog Where Description = 'ER1202-old'") == "0"));
            Assert.Equal("1", server.Scalar(false, "Select sendBRITETORStatus From PayLog Where TxnId = 120200002"));
            Assert.Equal("701|1", server.Scalar(false, "Select TrType || '|' || sendBRITETORStatus From PayLog Where TxnId = 120200004"));
            Assert.Equal("416|100", server.Scalar(true, "Select TrType || '|' || CAST(CAST(Amount AS INT) AS TEXT) From CHXD.SaleLog_Prepare Where txnid = 120200004"));
            Assert.Equal("1", server.Scalar(false, "Select i1 From PayLog Where TxnId = 120200003"));
            // The voucher the portal doesn't know keeps i1 unset, read as 0.
            Assert.Equal("0", server.Scalar(false, "Select COALESCE(i1, 0) From PayLog Where TxnId = 120200005"));
            Assert.Equal("closed|30000", Store.Use("portal", s => ((JArray)s["vouchers"]).OfType<JObject>().Where(v => (string)v["voucherid"] == "VC1202").Select(v => (string)v["status"] + "|" + (string)v["remainingamount"]).Single()));
            Assert.Equal("-1", server.Scalar(false, "Select EgasRef From PayLog Where TxnId = 120200001"));
            // Only the eight-days-old rows are removed, and the fresh event and error rows remain.
            Assert.Equal("0", server.Scalar(false, "Select count(*) From S3MEventLog Where Id = 'EV1202-old'"));
            Assert.Equal("1", server.Scalar(false, "Select count(*) From S3MEventLog Where Id = 'EV1202-new'"));
            Assert.Equal("1", server.Scalar(false, "Select count(*) From S3MErrorLog Where Description = 'ER1202-new'"));
        }
    }
}
