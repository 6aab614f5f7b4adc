using System;
using System.Collections.Generic;
using System.Threading;
using ADODB;
using Common.Utilities;
using Newtonsoft.Json.Linq;

namespace ServerManager.Controller
{
    internal partial class CMDCloseWorkPeriodRequest
    {
        /// <summary>
        /// pos_gettransactionrequest (isGetTransaction): starts CloseWorkPeriodJob for the POS in the background and answers at once
        /// ("01" while KTMProcessing is doing the same work). pos_closeworkperiodrequest: records the bank's transactions of the work period (CallHDBGetLog).
        /// </summary>
        public static JObject responseCloseWorkPeriodRequestCmd(JObject request, bool isGetTransaction)
        {
            // The ready flag is read once, so the job start, the log line and the response code
            // all agree even if the flag changes meanwhile.
            if (isGetTransaction)
            {
                bool ready = SocketManager.ReadyGetTransaction;
                if (ready)
                {
                    CloseWorkPeriodJob job = new CloseWorkPeriodJob(request);
                    // The job runs on its own thread and the response does not wait for it, so
                    // "00" means only that processing has started.
                    new Thread(job.Run).Start();
                }
                // When not ready, no job is started and the caller must retry later.
                SocketManager.threadWriteToFile.Enqueue(new EventLog("GetTransaction", "POS " + Convert.ToString(request["posid"]) + (ready ? ": start" : ": KTMProcessing is running")));
                return JObject.FromObject(new
                {
                    apiname = Convert.ToString(request["apiname"]),
                    responseid = Convert.ToString(request["responseid"]),
                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    responsestatus = ready ? "00" : "01",
                    description = ready ? "Dang xu ly giao dich cua POS " + Convert.ToString(request["posid"]) : "KTMS dang xu ly hau ky, vui long thu lai sau!"
                });
            }
            Connection conn = null;
            Recordset rs = new Recordset();
            try
            {
                // Only the connection is closed in finally; CallHDBGetLog receives both the
                // recordset and the connection.
                DBUtils.OpenDBAgas(ref conn);
                rs.ActiveConnection = conn;
                return CallHDBGetLog(request, rs, conn);
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }

        /// <summary>
        /// KTMProcessing's turn of CloseWorkPeriodJob: for posId, or (posId empty) for every POS with work left in PayLog.
        /// </summary>
        public static void PostProcessing(string sysDate, string posId)
        {
            List<string> lstPosId = new List<string>();
            if (!string.IsNullOrEmpty(posId))
            {
                lstPosId.Add(posId);
            }
            else
            {
                Connection conn = null;
                Recordset rs = new Recordset();
                try
                {
                    DBUtils.OpenDBAgas(ref conn);
                    rs.ActiveConnection = conn;
                    // Each terminal that still has PayLog rows matching any of these conditions is
                    // listed once.
                    rs.Open(@"Select distinct TerminalId from PayLog Where TerminalId is not null
                              And (sendBRITETORStatus In (-1, -101, -111) Or (PumpTranType = 7 And var2 is not null And COALESCE(i1, 0) <> 1)
                              Or (PumpTranType = 4 And EgasRef is null And TrType = '411'))");
                    while (!rs.EOF)
                    {
                        lstPosId.Add(rs.Fields["TerminalId"].Value.ToString());
                        rs.MoveNext();
                    }
                }
                catch (Exception ex)
                {
                    // On a query failure the list keeps what was read so far and processing
                    // continues with it.
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMProcessing", "PostProcessing: " + ex.ToString()));
                }
                finally
                {
                    if (rs.State != (int)ObjectStateEnum.adStateClosed) rs.Close();
                    DBUtils.CloseDB(ref conn);
                }
            }
            // With no terminal found, one job still runs, with an empty posid.
            if (lstPosId.Count == 0)
            {
                lstPosId.Add("");
            }
            foreach (string id in lstPosId)
            {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMProcessing", "PostProcessing POS: " + id));
                // Run is called on this thread, so the POSes are processed one after another.
                // sysDate serves as both workperiodid and responseid.
                new CloseWorkPeriodJob(JObject.FromObject(new { posid = id, workperiodid = sysDate, responseid = sysDate })).Run();
            }
        }

        private sealed partial class CloseWorkPeriodJob
        {
            private readonly JObject request;
            private string posId;
            private string workperiodId;
            private string transDate;
            private readonly List<JObject> lstVoucher;
            private string lstTxnUpdateVoucher;

            internal CloseWorkPeriodJob(JObject request)
            {
                this.request = request;
                lstVoucher = new List<JObject>();
                lstTxnUpdateVoucher = "";
            }
        }
    }
}
