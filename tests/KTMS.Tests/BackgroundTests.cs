/*
 * Exercises background jobs of a KTMS server that the "ktms" collection shares: the PCE version
 * sync, the S3MErrorLog upload to the Services host and the PayLog column setup in InitDb. Each
 * test seeds rows through server.Exec, whose first argument picks one of two databases, and then
 * either calls the job directly or waits for it. It then checks the databases or the Services
 * Store. Rows a test adds are deleted afterwards, so later tests in the collection start from the
 * same state. KtmsWait lets a test wait for work done on another thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BOSL;
using Newtonsoft.Json.Linq;
using ServerManager;
using ServerManager.Synchronize;
using Services;
using Xunit;

namespace KTMS.Tests
{
    internal static class KtmsWait
    {
        /// <summary>Polls the condition until it holds (true) or the time is up (false).</summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 30000)
        {
            // The condition is checked before any wait, so one that already holds returns at once.
            // Otherwise it is checked again every 200 ms, and false comes only once the elapsed
            // time passes timeoutMs; with the default 30000 that is after about 150 sleeps.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }
    }

    /// <summary>
    /// Tests in this collection share one KtmsServer fixture, and xUnit runs them one at a time,
    /// which the row counts below depend on.
    /// </summary>
    [Collection("ktms")]
    public class BackgroundTests
    {
        private readonly KtmsServer server;

        public BackgroundTests(KtmsServer server) { this.server = server; }

        // The shared server's KTMProcessing loop keeps running; synchPCE_Version is called directly and the station rows are removed after.
        [Fact]
        public void VersionSync_QueuesPceVersionOnlyWhenTheVersionChanges()
        {
            string posc = SocketManager.dbConfig.POSC;
            // Counts the queued PCE_VERSION rows for this test's versions; the assertions compare
            // it after each call to see whether that call queued a row.
            string queued = "Select count(*) From SQLLog Where U = -2 And DbTab = 'KTMS' And LogText Like '%HQ.PCE_VERSION%AG1301%'";
            // Pointing KTM_KTMS_IP at this server's own host is what makes synchPCE_Version report
            // realKTMS; the last step changes it to show the opposite.
            server.Exec(true, "Insert into Sysparams (C, sysvalue, paramClass) Values ('KTM_KTMS_IP', '" + SocketManager.serverConfig.host + "', '" + posc + "')");
            server.Exec(true, "Insert into MD.sysparams (C, sysvalue) Values ('KTM_MINUTES_REPEAT_PROCESSING', '2')");
            server.Exec(false, "Insert into Config.dbo.Station (Version) Values ('AG1301.1')");
            try
            {
                SocketManager.kTMProcessing.synchPCE_Version(out long minutes, out bool realKTMS);
                Assert.True(realKTMS);
                // The call is expected to report 5 minutes even though the sysparam inserted above
                // holds 2.
                Assert.Equal(5, minutes);
                Assert.Equal("1", server.Scalar(true, queued));
                // After a sync, VersionLastSynch holds the station version and ktmsVersion joined
                // by an underscore, with paramClass 8088.
                Assert.Equal("AG1301.1_" + SocketManager.ktmsVersion, server.Scalar(false, "Select sysvalue From Sysparams Where C = 'VersionLastSynch' And paramClass = 8088"));

                // the processing pass then takes KTMConfig from the station's sysparams: the jobs that call out still work
                SocketManager.kTMProcessing.refreshKTMConfig();
                JObject reply = server.Send(new { apiname = "britetor_getplxidrequest", requestid = "R1301", licenseid = "51B67890", type = "0", value = "PLX0002" });
                Assert.Equal("00", (string)reply["statuscode"]);

                // A second call with an unchanged station version must not queue again, so the
                // count stays at 1.
                SocketManager.kTMProcessing.synchPCE_Version(out minutes, out realKTMS);
                Assert.Equal("1", server.Scalar(true, queued));

                // A new station version queues a second row and replaces VersionLastSynch rather
                // than adding a row, as the count of 1 below checks.
                server.Exec(false, "Update Config.dbo.Station Set Version = 'AG1301.2' Where Version = 'AG1301.1'");
                SocketManager.kTMProcessing.synchPCE_Version(out minutes, out realKTMS);
                Assert.Equal("2", server.Scalar(true, queued));
                Assert.Equal("AG1301.2_" + SocketManager.ktmsVersion, server.Scalar(false, "Select sysvalue From Sysparams Where C = 'VersionLastSynch'"));
                Assert.Equal("1", server.Scalar(false, "Select count(*) From Sysparams Where C = 'VersionLastSynch'"));

                server.Exec(true, "Update Sysparams Set sysvalue = '10.0.0.13' Where C = 'KTM_KTMS_IP'");
                SocketManager.kTMProcessing.synchPCE_Version(out minutes, out realKTMS);
                Assert.False(realKTMS);
            }
            finally
            {
                // Cleanup runs even when an assertion fails, so the sysparams and the station row
                // cannot leak into other tests.
                server.Exec(true, "Delete From Sysparams Where C = 'KTM_KTMS_IP'; Delete From MD.sysparams Where C = 'KTM_MINUTES_REPEAT_PROCESSING'");
                server.Exec(false, "Delete From Config.dbo.Station Where Version Like 'AG1301%'");
            }
        }

        [Fact]
        public void ErrorLogSync_SendsRowsAndDeletesWhatTheServerStored()
        {
            long now = localsetting.SQLgetDate();
            server.Exec(false, "Insert into S3MErrorLog (Name, Description, AyDate) Values ('BG1302', 'sync-1302-a', " + now + "), ('BG1302', 'sync-1302-b', " + now + ")");
            string ids = server.Scalar(false, "Select group_concat(I, ',') From S3MErrorLog Where Description Like 'sync-1302-%'");

            // The instance is not used again; the wait below depends on it syncing to the Services
            // host on its own.
            new KTMSyncError(ServicesHost.BaseAddress, 100, 600);

            // The job removes rows once the host has stored them, so an empty count means the
            // upload went through; the wait allows up to 30 seconds.
            Assert.True(KtmsWait.Until(() => server.Scalar(false, "Select count(*) From S3MErrorLog Where Description Like 'sync-1302-%'") == "0"));
            JObject[] stored = Store.Use("egas", s => (s["S3MErrorLog"] as JArray).OfType<JObject>().Where(r => ((string)r["Description"]).StartsWith("sync-1302-")).ToArray());
            Assert.Equal(ids, string.Join(",", stored.Select(r => (string)r["I"])));
            // Each stored row must carry this station's POSC and COMCODE along with its own Name.
            Assert.All(stored, r => Assert.Equal(SocketManager.dbConfig.POSC + "|" + SocketManager.dbConfig.COMCODE + "|BG1302", (string)r["POS"] + "|" + (string)r["COMCODE"] + "|" + (string)r["Name"]));

            // an unreachable server: nothing is confirmed, the rows stay
            server.Exec(false, "Insert into S3MErrorLog (Name, Description, AyDate) Values ('BG1302', 'sync-1302-c', " + now + ")");
            // Port 1 on the loopback address is expected to refuse the connection, so
            // DoSynchronize fails, confirms no ids and the row stays.
            KTMSyncError unreachable = new KTMSyncError("http://127.0.0.1:1", 100, 600);
            Assert.False(unreachable.DoSynchronize(unreachable.QueryS3SQLLog(100), out string confirmed));
            Assert.Equal("", confirmed);
            Assert.Equal("1", server.Scalar(false, "Select count(*) From S3MErrorLog Where Description = 'sync-1302-c'"));
            server.Exec(false, "Delete From S3MErrorLog Where Description = 'sync-1302-c'");
        }

        [Fact]
        public void InitDb_AddsTheMissingPayLogColumnsOnce()
        {
            // Counts how many of the four columns PayLog has: 0 after the drops below and 4 after
            // InitDb.
            string columns = "Select count(*) From pragma_table_info('PayLog', 'dbo') Where name In ('OrderCode', 'OrderId', 'SendNotifyStatus', 'DestAcc')";
            server.Exec(false, "Alter Table dbo.PayLog Drop Column OrderCode; Alter Table dbo.PayLog Drop Column OrderId; " +
                "Alter Table dbo.PayLog Drop Column SendNotifyStatus; Alter Table dbo.PayLog Drop Column DestAcc");
            Assert.Equal("0", server.Scalar(false, columns));

            SocketManager.InitDb();
            Assert.Equal("4", server.Scalar(false, columns));

            // A row that uses the re-added columns shows that a second InitDb neither adds nor
            // drops them and keeps their data.
            server.Exec(false, "Insert into PayLog (TxnId, OrderCode, DestAcc) Values (130300001, 'ORD1303', 'ACC1303')");
            SocketManager.InitDb();
            Assert.Equal("4", server.Scalar(false, columns));
            Assert.Equal("ORD1303|ACC1303", server.Scalar(false, "Select OrderCode || '|' || DestAcc From PayLog Where TxnId = 130300001"));
        }
    }
}
