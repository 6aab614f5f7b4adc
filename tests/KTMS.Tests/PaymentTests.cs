/*
 * Drives egas_paymentrequest, egas_paymentresult and egas_indpaymentresult through the shared
 * KtmsServer. Unit logs are seeded with AyDate relative to localsetting.SQLgetDate(), so the time
 * windows hold whatever the clock reads. A payment request lists unpaid logs for a pump and
 * workstation, and a payment result for a listed txnid is recorded in PayLog. The last test opens
 * the EGAS SQLite file directly and adds a trigger that makes updates of one T2011 row fail.
 */
using System.IO;
using System.Linq;
using BOSL;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using ServerManager;
using Xunit;

namespace KTMS.Tests
{
    [Collection("ktms")]
    public class PaymentTests
    {
        private readonly KtmsServer server;

        public PaymentTests(KtmsServer server) { this.server = server; }

        /// <summary>
        /// One finished E5 sale of 2.5 × 20000 = 50000 on the pump, with a fixed Time that the
        /// reply is expected to show as day-month-year.
        /// </summary>
        private void SeedUnitLog(long txnid, int pump, long wsid, long ayDate)
        {
            server.Exec(false, "Insert into UnitLog (txnid, Flag, PumpNo, pumptrantype, ProductCode, SalePrice, Volume, Amount, AyDate, Time, wsid) Values (" +
                txnid + ", 1, " + pump + ", 0, 'E5', 20000, 2.5, 50000, " + ayDate + ", '2025-01-02 10:11:12', " + wsid + ")");
        }

        private JObject PaymentRequest(string pumpid, long wsid, long fromdate = 0, long todate = 0)
        {
            return server.Send(new { apiname = "egas_paymentrequest", requestid = "1", pumpid, wsid, workperiodid = "WP" + wsid, numberoflog = 5, discountstatus = "1", fromdate, todate });
        }

        [Fact]
        public void PaymentRequest_ListsUnpaidPumpLogsLessThoseAlreadySold()
        {
            long now = localsetting.SQLgetDate();
            SeedUnitLog(10100001, 101, 10101, now - 60);
            SeedUnitLog(10100002, 101, 10101, now - 30);
            // A SaleLog row for 10100002 on the same shift marks it as already sold, so only
            // 10100001 is listed.
            server.Exec(true, "Insert into SaleLog (txnid, WShift) Values (10100002, 10101)");

            JObject reply = PaymentRequest("101", 10101);

            Assert.Equal("00", (string)reply["errorcode"]);
            JObject log = (JObject)((JArray)reply["list_unitlog"]).Single();
            Assert.Equal("10100001", (string)log["txnid"]);
            Assert.Equal(50000, (long)log["amount"]);
            Assert.Equal("02-01-2025 10:11:12", (string)log["transdate"]);
            // Listing also caches the txnid's start time and writes the request's discountstatus
            // and workperiodid back onto the UnitLog.
            Assert.True(SocketManager.CCD_TXNID_STARTTIME.ContainsKey("10100001"));
            Assert.Equal("1|WP10101", server.Scalar(false, "Select discountstatus || '|' || WorkPeriodId From UnitLog Where txnid = 10100001"));
        }

        [Fact]
        public void PaymentRequest_TimeWindowUnknownPumpAndBadRequest()
        {
            long now = localsetting.SQLgetDate();
            SeedUnitLog(10200001, 102, 10201, now - 7200);
            SeedUnitLog(10200002, 102, 10201, now - 60);

            // A one-hour window keeps the log from 60 seconds ago and drops the one from two hours
            // ago.
            JArray window = (JArray)PaymentRequest("102", 10201, now - 3600, now)["list_unitlog"];
            Assert.Equal("10200002", (string)window.Single()["txnid"]);

            JObject unknownPump = PaymentRequest("109", 10201);
            Assert.Equal("00", (string)unknownPump["errorcode"]);
            Assert.Empty((JArray)unknownPump["list_unitlog"]);

            // A non-numeric pumpid gives 01, while an unknown numeric pump gives 00 with an empty
            // list.
            Assert.Equal("01", (string)PaymentRequest("x", 10201)["errorcode"]);
        }

        [Fact]
        public void PaymentResult_RecordsListedTxnIdAndRefusesUnknown()
        {
            SeedUnitLog(10300001, 103, 10301, localsetting.SQLgetDate() - 60);
            // The txnid is listed first, and the result for it is recorded; 10300009 was never
            // listed and is refused without a PayLog row.
            Assert.Single((JArray)PaymentRequest("103", 10301)["list_unitlog"]);

            JObject paid = server.Send(new { apiname = "egas_paymentresult", requestid = "77", txnid = 10300001, transdate = "02-01-2025 10:20:00", amount = 50000, workperiodid = "WP10301", trantype = "1", statuscode = "00", refnumber = "R103", storecode = "M1", posid = "T1", pumptrantype = "0" });
            Assert.Equal("00", (string)paid["errorcode"]);
            // The CAST makes 50000 compare without a decimal part.
            Assert.Equal("00|50000|R103", server.Scalar(false, "Select PayState || '|' || CAST(PayAmt AS INTEGER) || '|' || PayRefNo From PayLog Where TxnId = 10300001"));

            JObject unknown = server.Send(new { apiname = "egas_paymentresult", requestid = "78", txnid = 10300009, transdate = "02-01-2025 10:20:00", amount = 50000, statuscode = "00" });
            Assert.Equal("01", (string)unknown["errorcode"]);
            Assert.Equal("", server.Scalar(false, "Select TxnId From PayLog Where TxnId = 10300009"));
        }

        [Fact]
        public void IndPaymentResult_FailsWhenTheVoucherCannotBeFinished()
        {
            // T2011 voucher with Fin 0 and DispAmt 150000, which the ind payment request reaches
            // through egasid.
            server.Exec(true, "Insert into T2011 (B, T, ET, Fin, DispAmt) Values (104041, 'TT3', 1, 0, 150000)");
            JObject request = server.Send(new { apiname = "pos_indpaymentrequest", requestid = "104", posid = "T1041", egasid = "104041", amount = 150000 });
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(server.DataDir, "EGAS", "CHXD.db")))
            {
                db.Open();
                SqliteCommand cmd = db.CreateCommand();
                // The trigger aborts any update of row 104041 with the message 'database is
                // locked', so finishing the voucher fails.
                cmd.CommandText = "Create Trigger NoFin104 Before Update On T2011 When OLD.B = 104041 Begin Select RAISE(ABORT, 'database is locked'); End";
                cmd.ExecuteNonQuery();

                JObject paid = server.Send(new { apiname = "egas_indpaymentresult", requestid = "104", transdate = "02-01-2025 10:20:00", txnid = request["transactionid"], posid = "T1041",
                    amount = 150000, orderamount = 150000, trantype = "2", statuscode = "00", refnumber = "R104", pumptrantype = "3" });

                // Dropped before the assertions so a failing assertion does not leave the trigger
                // in the shared database.
                cmd.CommandText = "Drop Trigger NoFin104";
                cmd.ExecuteNonQuery();
                // The result must report 01, and Fin must still be 0.
                Assert.Equal("01", (string)paid["resultCode"]);
                Assert.Equal("0", server.Scalar(true, "Select Fin From T2011 Where B = 104041"));
            }
        }
    }
}
