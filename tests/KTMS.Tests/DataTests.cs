/*
 * Checks two data APIs that KTMS answers through server.Send. egas_getdata lists the PayLog rows
 * of a date range; egas_data_sync runs the statements queued in AgasSqllog in order and flags each
 * one. Each test seeds rows with server.Exec, sends one request and reads the outcome back with
 * server.Scalar. The last test opens the database file directly to add a trigger that makes
 * flagging fail.
 */
using System.IO;
using System.Linq;
using BOSL;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KTMS.Tests
{
    [Collection("ktms")]
    public class DataTests
    {
        private readonly KtmsServer server;

        public DataTests(KtmsServer server) { this.server = server; }

        [Fact]
        public void GetData_ListsPayLogOfTheDatesOnly()
        {
            // The first time lies inside the requested range and the second outside it, so only
            // the first row may be listed.
            string inside = "3/2/2019 10:00", outside = "5/2/2019 10:00";
            server.Exec(false, "Insert into PayLog (TxnId, PayRefNo, PayResDate, PayAmt, WSId, T, MerchantId, TerminalId, POSId) Values " +
                "(20100001, 'INV201', " + localsetting.DateTimeParse(ref inside) + ", 10000, 'WP201', 1, 'M201', 'T201', 201), " +
                "(20100002, 'INV202', " + localsetting.DateTimeParse(ref outside) + ", 20000, 'WP201', 1, 'M201', 'T201', 201)");

            JObject reply = server.Send(new { apiname = "egas_getdata", fromdate = "03-02-2019 00:00", todate = "04-02-2019 23:59" });

            Assert.Equal("200", (string)reply["responsecode"]);
            JObject row = (JObject)((JArray)reply["data"]).Single();
            // Reply fields map PayLog columns: transactionid comes from TxnId, invoiceNumber from
            // PayRefNo and bankId from MerchantId.
            Assert.Equal("20100001", (string)row["transactionid"]);
            Assert.Equal("INV201", (string)row["invoiceNumber"]);
            Assert.Equal("M201", (string)row["bankId"]);

            // A fromdate that cannot be read gives responsecode 500 rather than an empty list.
            Assert.Equal("500", (string)server.Send(new { apiname = "egas_getdata", fromdate = "x", todate = "04-02-2019 23:59" })["responsecode"]);
        }

        [Fact]
        public void DataSync_RunsQueuedSqlInOrderAndStopsAtBadStatement()
        {
            // The first statement is valid, the second names a table that does not exist and the
            // third is valid again, which shows whether a failure stops the pass.
            server.Exec(true, "Insert into AgasSqllog (DbTab, OP, LogText, Flag) Values " +
                "('P', 'I', 'Insert into P (C, N) Values (''SYNC301'', ''a'')', 1), " +
                "('P', 'I', 'Insert into NoSuchTable (C) Values (1)', null), " +
                "('P', 'I', 'Insert into P (C, N) Values (''SYNC303'', ''c'')', 1)");
            string first = server.Scalar(true, "Select I From AgasSqllog Where LogText Like '%SYNC301%'");

            JObject reply = server.Send(new { apiname = "egas_data_sync", requestid = "301" });

            // A count of 1 means only the first statement ran. The third, though valid, stays
            // pending, so Scalar finds no SYNC303 row and gives an empty string.
            Assert.Equal(1, (int)reply["count"]);
            Assert.Equal("a", server.Scalar(false, "Select N From P Where C = 'SYNC301'"));
            Assert.Equal("", server.Scalar(false, "Select N From P Where C = 'SYNC303'"));
            Assert.Equal("2", server.Scalar(true, "Select Flag From AgasSqllog Where I = " + first));
            Assert.Contains("NoSuchTable", server.Scalar(true, "Select ErrText From AgasSqllog Where I = " + first + " + 1"));
            Assert.Equal("1", server.Scalar(true, "Select Flag From AgasSqllog Where I = " + first + " + 2"));
        }

        [Fact]
        public void DataSync_ReportsFailureWhenRowsCannotBeFlagged()
        {
            // Marking every pending row done leaves the new SYNC311 row as the only one a sync
            // pass will take.
            server.Exec(true, "Update AgasSqllog Set Flag = 2 Where Flag = 1 or Flag is null");
            server.Exec(true, "Insert into AgasSqllog (DbTab, OP, LogText, Flag) Values ('P', 'I', 'Insert into P (C, N) Values (''SYNC311'', ''a'')', 1)");
            string i = server.Scalar(true, "Select I From AgasSqllog Where LogText Like '%SYNC311%'");
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(server.DataDir, "EGAS", "CHXD.db")))
            {
                db.Open();
                SqliteCommand cmd = db.CreateCommand();
                // The trigger aborts only updates of Flag on that one row, with the message
                // 'database is locked', so the statement can run but its flag cannot be written.
                cmd.CommandText = "Create Trigger NoFlag311 Before Update Of Flag On AgasSqllog When NEW.I = " + i + " Begin Select RAISE(ABORT, 'database is locked'); End";
                cmd.ExecuteNonQuery();

                JObject reply = server.Send(new { apiname = "egas_data_sync", requestid = "311" });

                // The trigger is dropped and the row flagged before the assertions, so a failing
                // assertion cannot leave either one behind to break later syncs.
                cmd.CommandText = "Drop Trigger NoFlag311; Update AgasSqllog Set Flag = 2 Where I = " + i;
                cmd.ExecuteNonQuery();
                // On this failure the reply carries no count, and the error text appears in
                // message.
                Assert.Null(reply["count"]);
                Assert.Contains("database is locked", (string)reply["message"]);
            }
        }
    }
}
