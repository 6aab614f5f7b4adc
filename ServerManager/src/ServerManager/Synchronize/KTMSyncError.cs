/*
 * Moves rows from the local S3MErrorLog table to a remote synchronize endpoint on a background
 * loop and deletes the rows the server confirms. The constructor starts the loop at once when a
 * URL is given. Each pass reads a batch with QueryS3SQLLog, sends it through DoSynchronize, and
 * passes the id list from the server reply to DeleteS3SQLLog. Settings and POSID are fixed at
 * construction and only read by the thread afterwards. Outcomes and failures are queued as log
 * entries on SocketManager.threadWriteToFile instead of being thrown to the caller.
 */
using BosBase;
using Common.Utilities;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
namespace ServerManager.Synchronize
{
    public class KTMSyncError
    {
        private readonly string SynchronizeURL = "";
        private readonly long SynchMax_Records = 0L;
        private readonly int SynchCheckRepeat_Seconds = 0;
        /// <summary>
        /// POS code copied from SocketManager.dbConfig.POSC, stamped on each queried record and
        /// appended to the payload; it stays null when the URL is empty.
        /// </summary>
        private readonly string POSID;
        /// <summary>
        /// With a non-empty URL the settings are stored and the polling thread starts before the
        /// constructor returns; with a null or empty URL the settings stay zero or empty and no
        /// thread starts.
        /// </summary>
        public KTMSyncError(string SynchronizeURL, long SynchMax_Records, int SynchCheckRepeat_Seconds)
        {
            if (SynchronizeURL != null && SynchronizeURL != string.Empty)
            {
                this.SynchronizeURL = SynchronizeURL;
                this.SynchMax_Records = SynchMax_Records;
                this.SynchCheckRepeat_Seconds = SynchCheckRepeat_Seconds;
                this.POSID = SocketManager.dbConfig.POSC;
                this.DoSynchronizeError();
                SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMSync", "Create Thread 'KTMSyncError' Success"));
                return;
            }
            this.SynchronizeURL = "";
            this.SynchMax_Records = 0L;
            this.SynchCheckRepeat_Seconds = 0;
            SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMSync", "Create Thread 'KTMSyncError' Unsuccess"));
        }
        /// <summary>
        /// Only queues a log entry; it does not stop the polling thread, whose delegate keeps a
        /// reference to this instance.
        /// </summary>
        ~KTMSyncError()
        {
            SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMSync", "Dispose the KTMSync"));
        }
        private void DoSynchronizeError()
        {
            // Shared with the loop body through the closure; each pass replaces it with a fresh
            // query result and sets it back to null.
            List<S3SQLLog> listS3SSQLLog = new List<S3SQLLog>();
            // Runs as a background thread, so it does not keep the process alive; the loop never
            // exits, and an exception in one pass is logged before the next pass runs.
            new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        listS3SSQLLog = this.QueryS3SQLLog(this.SynchMax_Records);
                        if (listS3SSQLLog.Count > 0)
                        {
                            string listIdEffected = "";
                            // The ids the server confirms, not the ids sent, drive deletion, so
                            // rows the server did not acknowledge stay for a later pass.
                            if (this.DoSynchronize(listS3SSQLLog, out listIdEffected))
                            {
                                int deletedCount = this.DeleteS3SQLLog(listIdEffected);
                                // The two branches differ only in the log text: a mismatch such as
                                // 10 sent and 8 deleted is logged with the deleted count, and the
                                // loop moves on.
                                if (deletedCount == listS3SSQLLog.Count)
                                {
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMSync", "List Synchronize Success: " + listIdEffected));
                                    listS3SSQLLog = null;
                                }
                                else
                                {
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMSync", "List Synchronize Success: " + listIdEffected + ". Deleted: " + deletedCount.ToString()));
                                    listS3SSQLLog = null;
                                }
                            }
                            else
                            {
                                SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMSync", "Synchronize Unsuccess"));
                                listS3SSQLLog = null;
                            }
                        }
                        else
                        {
                            listS3SSQLLog = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", "Thread 'DoSynchronizeError' Error " + ex.Message + ex.StackTrace));
                        listS3SSQLLog = null;
                    }
                    // Pauses after every pass, including empty and failed ones.
                    Thread.Sleep(TimeSpan.FromMinutes((double)this.SynchCheckRepeat_Seconds));
                }
            }) { IsBackground = true }.Start();
        }
        public List<S3SQLLog> QueryS3SQLLog(long SynchMax_Records)
        {
            List<S3SQLLog> list = new List<S3SQLLog>();
            string sql = "SELECT TOP " + SynchMax_Records.ToString() + " I, Name, AyDate, Description FROM S3MErrorLog WHERE Name <> 'KTMSync' ORDER BY I ASC";
            ADODB.Connection connection = null;
            DBUtils.OpenDBAgas(ref connection);
            ADODB.Recordset recordset = new ADODB.Recordset();
            recordset.ActiveConnection = connection;
            try
            {
                recordset.Open(sql, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                while (!recordset.EOF)
                {
                    S3SQLLog s3SQLLog = new S3SQLLog
                    {
                        I = Convert.ToInt64(recordset.Fields["I"].Value.ToString()),
                        Name = recordset.Fields["Name"].Value.ToString(),
                        AyDate = Convert.ToInt64(recordset.Fields["AyDate"].Value.ToString()),
                        Description = recordset.Fields["Description"].Value.ToString()
                    };
                    s3SQLLog.POS = this.POSID;
                    list.Add(s3SQLLog);
                    recordset.MoveNext();
                }
            }
            catch (COMException ex)
            {
                // COM and binder errors are logged and swallowed, so the caller gets the rows read
                // before the failure, possibly none.
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", "Error COMException in 'QueryS3SQLLog': " + ex.Message + ex.StackTrace));
            }
            catch (RuntimeBinderException ex2)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", "Error RuntimeBinderException in 'QueryS3SQLLog': " + ex2.Message + ex2.StackTrace));
            }
            finally
            {
                // The recordset is still closed if Open failed, so Close is called only when it is
                // open.
                if (recordset.State != (int)ADODB.ObjectStateEnum.adStateClosed) recordset.Close();
                recordset = null;
                DBUtils.CloseDB(ref connection);
            }
            return list;
        }
        public bool DoSynchronize(List<S3SQLLog> listS3SQLLog, out string ListIdEffected)
        {
            // Without a URL, or with nothing to send, the method returns false with an empty id
            // list and makes no request.
            if (this.SynchronizeURL == "")
            {
                ListIdEffected = "";
                return false;
            }
            if (listS3SQLLog == null || listS3SQLLog.Count == 0)
            {
                ListIdEffected = "";
                return false;
            }
            bool result;
            try
            {
                string comCode = SocketManager.dbConfig.COMCODE;
                string sqlBatch = "";
                string idList = "";
                foreach (S3SQLLog current in listS3SQLLog)
                {
                    // Each record adds its id, '@', its INSERT statement and a separator; for ids
                    // 5 and 7, idList becomes '5|7|', which is used only in log messages.
                    sqlBatch = string.Concat(new string[]
                    {
                        sqlBatch,
                        current.I.ToString(),
                        "@",
                        current.ToSQLString(),
                        "Œ¿"
                    });
                    idList = idList + current.I.ToString() + "|";
                }
                // The company code and POS id follow the last record, separated by the same
                // marker.
                string sRawText = sqlBatch + comCode + "Œ¿" + this.POSID;
                SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMSync", "Request " + this.SynchronizeURL + "/SYNCH/S3Sync.aspx: " + idList));
                // The whole payload is compressed with BUtils.AyCompress and posted as the
                // ClientSQL form field to S3Sync.aspx under the configured URL.
                string sPost = "ClientSQL=" + BUtils.AyCompress(ref sRawText);
                string apiResult = AjaxCall.CallInternetAPI(this.SynchronizeURL + "/SYNCH/S3Sync.aspx", sPost, 5000);
                SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMSync", " Result Synchronize: " + apiResult));
                // The raw reply is checked before decompressing, and a code key whose value is -9
                // counts as a failure; the Contains checks keep the JSON lookup from running on
                // other replies.
                if (apiResult.Contains("code") && apiResult.Contains("-9") && Convert.ToInt16(ReadJson.getValueDataByKeyName(apiResult, "code")) == -9)
                {
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", "Function 'KTMSyncError.DoSynchronize' Exception: " + apiResult));
                    ListIdEffected = "";
                    result = false;
                }
                else
                {
                    string decompressed = "";
                    try
                    {
                        // A reply that will not decompress is logged together with the ids sent,
                        // and the call ends with false.
                        decompressed = BUtils.AyDeCompress(ref apiResult);
                    }
                    catch (Exception ex)
                    {
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", string.Concat(new string[]
                        {
                            "Function 'KTMSyncError.DoSynchronize' --> AllIdCalled: ",
                            idList,
                            ", ResultAPI: ",
                            apiResult,
                            ". Exception: ",
                            ex.Message,
                            ex.StackTrace
                        })));
                        ListIdEffected = "";
                        result = false;
                        return result;
                    }
                    if (decompressed == "")
                    {
                        ListIdEffected = "";
                        result = false;
                    }
                    else
                    {
                        // Only code 0 counts as success; any other code returns false without
                        // logging.
                        if (Convert.ToInt16(ReadJson.getValueDataByKeyName(decompressed, "code")) != 0)
                        {
                            ListIdEffected = "";
                            result = false;
                        }
                        else
                        {
                            // The server lists the confirmed ids split by ';', and turning '5;7'
                            // into '5,7' gives the comma form that DeleteS3SQLLog parses.
                            ListIdEffected = ReadJson.getValueDataByKeyName(decompressed, "SynLogID").Replace(';', ',');
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                // Any other exception, for example from the API call or from a code that will not
                // convert to a number, is logged and reported as false.
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", "Function 'S3SyncThread.DoSynchronize' Exception: " + ex2.Message + ex2.StackTrace));
                ListIdEffected = "";
                result = false;
            }
            return result;
        }
        private int DeleteS3SQLLog(string ListIdSynchronized)
        {
            int result = 0;
            List<string> safeIds = new List<string>();
            // Each comma-separated entry is kept only if it parses as a long and is rebuilt from
            // the parsed number, so ' 5, x,7' becomes '5,7' before it enters the SQL; null input
            // counts as empty.
            foreach (string id in (ListIdSynchronized ?? "").Split(','))
            {
                long value;
                if (long.TryParse(id.Trim(), out value))
                {
                    safeIds.Add(value.ToString());
                }
            }
            string sql = "DELETE FROM CHXD.S3MErrorLog WHERE I IN (" + string.Join(",", safeIds) + ")";
            ADODB.Connection connection = null;
            DBUtils.OpenDBAgas(ref connection);
            try
            {
                object rowsAffected = Type.Missing;
                // Execute reports the affected row count through rowsAffected; result stays 0 if a
                // COM or binder error is caught.
                connection.Execute(sql, out rowsAffected, 0);
                result = Convert.ToInt32(rowsAffected.ToString());
            }
            catch (COMException ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", "Error COMException in 'DeleteS3SQLLog': " + ex.Message + ex.StackTrace));
            }
            catch (RuntimeBinderException ex2)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", "Error RuntimeBinderException in 'DeleteS3SQLLog': " + ex2.Message + ex2.StackTrace));
            }
            DBUtils.CloseDB(ref connection);
            return result;
        }
        /// <summary>
        /// Deletes by the ids of the given records rather than by a server list, against the
        /// S3SQLLog table through DBUtils.OpenDB; the last comma is trimmed with Substring, so an
        /// empty list throws ArgumentOutOfRangeException before any connection opens.
        /// </summary>
        private int DeleteS3SQLLog(List<S3SQLLog> listS3SQLLog)
        {
            int result = 0;
            string idList = "";
            foreach (S3SQLLog current in listS3SQLLog)
            {
                idList = idList + current.I.ToString() + ",";
            }
            idList = idList.Substring(0, idList.Length - 1);
            string sql = "DELETE FROM CHXD.S3SQLLog WHERE I IN (" + idList + ")";
            Console.WriteLine(sql);
            ADODB.Connection connection = null;
            DBUtils.OpenDB(ref connection);
            try
            {
                object rowsAffected = Type.Missing;
                connection.Execute(sql, out rowsAffected, 0);
                result = Convert.ToInt32(rowsAffected.ToString());
            }
            catch (COMException ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", "Error COMException in 'QueryS3SQLLog': " + ex.Message + ex.StackTrace));
            }
            catch (RuntimeBinderException ex2)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMSync", "Error RuntimeBinderException in 'QueryS3SQLLog': " + ex2.Message + ex2.StackTrace));
            }
            DBUtils.CloseDB(ref connection);
            return result;
        }
    }
}
