using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System;
using System.Collections.Generic;

namespace ServerManager.Controller
{
    public class CMDEgasDataSync
    {
        /// <summary>
        /// Hàm xử lý yêu cầu đồng bộ lên egasdata.
        /// </summary>
        public static JObject responseEgasDataSync(JObject request)
        {
            // cnn starts null so the finally block can tell whether DBUtils.OpenDB assigned a
            // connection; the one recordset is reused for the SELECT and for both UPDATE
            // statements below.
            ADODB.Connection cnn = null;
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                DBUtils.OpenDB(ref cnn);
                rs.ActiveConnection = cnn;
                // A missing requestid or apiname makes ToString throw on null, and the outer catch
                // turns that into an error reply.
                string requestid = request["requestid"].ToString();
                string apiname = request["apiname"].ToString();
                rs.Open("Select Top 50 I, DbTab, OP, LogText from AgasSqllog Where Flag = 1 or Flag is null ORDER BY I", Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                string err = "";

                // Passed by ref to every executeSQL call, so one value is shared across the whole
                // batch.
                long count = 1;
                string execResult = "";
                string listI = "";

                int syncedCount = 0;
                // With no pending rows the reply carries count 0 and no UPDATE is run.
                if (rs.EOF)
                {
                    if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed) rs.Close();
                    return JObject.FromObject(new
                    {
                        apiname = apiname,
                        requestid = requestid,
                        responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        count = 0
                    });
                }
                else
                {
                    while (!rs.EOF)
                    {
                        string I = rs.Fields["I"].Value.ToString();
                        string Tab = rs.Fields["DbTab"].Value.ToString();
                        string Op = rs.Fields["OP"].Value.ToString();

                        string logText = rs.Fields["LogText"].Value.ToString();
                        // Each row's DbTab and OP values are passed along with its statement text,
                        // and the returned string decides whether the row counts as applied.
                        execResult = DatabaseUtils.executeSQL("CMDEgasDataSync", logText, Tab, ref count, Op, SocketManager.threadWriteToFile);

                        // Only the exact text SUCCESSFUL counts; any other result is treated as
                        // the error message.
                        if (execResult == "SUCCESSFUL")
                        {
                            // Builds the comma list for the IN clause; for example, rows 5 and 6
                            // give "5,6," before the trailing comma is trimmed.
                            listI = listI + I + ",";
                            syncedCount++;
                        }
                        else
                        {
                            // Single quotes are removed from the message before it goes into the
                            // UPDATE text. The break leaves later rows untouched, and the failed
                            // row keeps its Flag, so the next call picks it up again. For example,
                            // with rows 5, 6 and 7 where 7 fails, rows 5 and 6 get Flag 2, row 7
                            // gets ErrText, and count is 2.
                            err = "Update AgasSqllog set ErrText = " + ValidationUtil.valOrNull(execResult.Replace("'", "")) + " Where I = " + I;
                            break;
                        }
                        rs.MoveNext();
                    }

                    // The SELECT must be closed before the same recordset object can run the
                    // UPDATE.
                    if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed) rs.Close();
                    try
                    {
                        if (listI != "")
                        {
                            listI = listI.Substring(0, listI.Length - 1);
                            // Setting ErrText to null clears messages left on these rows by
                            // earlier failed attempts.
                            rs.Open("Update AgasSqllog set Flag = 2, ErrText = null where I in (" + listI + ");", Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                            Console.WriteLine();
                        }
                    }
                    catch
                    {
                        Console.WriteLine("err");
                        // Rethrowing sends control to the outer catch, so the ErrText update below
                        // is skipped and the reply carries the exception instead of a count.
                        throw;
                    }

                    if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed) rs.Close();
                    try
                    {
                        if (err != "")
                        {
                            rs.Open(err, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("err hic hic : "+ex.ToString());
                    }
                }
                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                    rs.Close();

                return JObject.FromObject(new
                {
                    apiname = apiname,
                    requestid = requestid,
                    responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    count = syncedCount
                });
            }
            catch (Exception ex)
            {
                // apiname is fixed here because the request fields may not have been read yet;
                // this reply has no requestid or count.
                return JObject.FromObject(new
                {
                    apiname = "egas_data_sync",
                    responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    message = ex.ToString()
                });
            }
            finally
            {
                // The State checks stop an already closed recordset from being closed a second
                // time.
                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed) rs.Close();
                if (cnn != null) DBUtils.CloseDB(ref cnn);
            }
        }

        /// <summary>
        /// Runs the statements sent in the request's data field, a JSON array read as QueryStr
        /// items, each executed with its Query and Table. The RecordIDs of statements that ran are
        /// joined with '|'. For example, if 10 and 11 succeed and 12 fails, success_list is
        /// "10|11", success is false, and message holds the failed query followed by its result in
        /// parentheses.
        /// </summary>
        public static JObject responseEgasDataSync_old(JObject request)
        {
            // Declared outside the try so the catch can prepend any failure text already recorded.
            string err = "";
            try
            {
                string apiname = request["apiname"].ToString();
                string requestid = request["requestid"].ToString();
                string data = request["data"].ToString();

                string kq = "";
                string success_list = "";
                long RecCount = 1;
                bool bSuccess = true;

                List<QueryStr> listQueryMessage = JsonConvert.DeserializeObject<List<QueryStr>>(data);
                foreach (var itemMessage in listQueryMessage)
                {
                    kq = DatabaseUtils.executeSQL("CMDVerifyProductRequest", itemMessage.Query, itemMessage.Table, ref RecCount, "I", SocketManager.threadWriteToFile);                    
                    if (kq == "SUCCESSFUL")
                        success_list += itemMessage.RecordID + "|";
                    else
                    {
                        bSuccess = false;
                        err = itemMessage.Query + " - (" + kq + ")";
                        break;
                    }
                }
                if (success_list != "") success_list = success_list.Substring(0, success_list.Length - 1);

                return JObject.FromObject(new
                {
                    apiname = apiname,
                    requestid = requestid,
                    responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    success_list,
                    success = bSuccess,
                    message = err
                });


            }
            catch (Exception ex)
            {
                return JObject.FromObject(new
                {
                    apiname = "egas_data_sync",
                    responsetime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    success_list = "",
                    success = false,
                    message = err + "||" + ex.ToString()
                });
            }
        }
    }
}
