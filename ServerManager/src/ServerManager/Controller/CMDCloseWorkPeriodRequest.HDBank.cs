/*
 * Pulls payment transaction records from a remote service and records them in the PayLog table,
 * and adds database helpers to the same partial class. CallHDBGetLog posts once for an access
 * token and then posts a five-day date-window query with that token. For each returned record it
 * looks up PayLog and queues an insert or update statement, all joined by a marker string. It runs
 * them as one batch and answers with a JSON object whose responsestatus is "00" or "01". Of the
 * helpers, TSQLCommandExecute runs a batch separated by that same marker inside one transaction,
 * and MarkToSaleLogPrePare writes prepared sale-log rows for a transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Common.Utilities;
using ServerManager.Utilities;
using System.Diagnostics;
using System.Globalization;
using WebUtility;
using System.Linq.Expressions;
using ServerManager.Models;
using System.Runtime.Serialization.Formatters.Binary;
using ADODB;
using BOSL;
using System.Numerics;
using System.Linq;
using VNPTAPI.Model;

namespace ServerManager.Controller
{
    partial class CMDCloseWorkPeriodRequest
    {
        #region Calling HDBank

        // Calling HDBank
        public static JObject CallHDBGetLog(JObject request, Recordset RS, Connection conn)
        {
            // Every exit path sets result: the success branch builds a "00" response and the outer
            // catch builds a "01" response.
            JObject result = null;
            // These two are read before the try so the catch block can echo them back in the error
            // response.
            string apiname = request["apiname"].ToString();
            string responseid = request["responseid"].ToString();
            try
            {
                string workperiodid = request["workperiodid"].ToString();
                string storecode = request["storecode"].ToString();
                string terminalid = request["terminalid"].ToString();
                string sSQLCmdExp = "";
                string transDate = "";
                string sSQLPayLog = "";
                // Call TargetService to get AccessToken - Token HDBank
                string urlToken = SocketManager.ktmConfig.KTM_HDB_URL_GET_TOKEN;
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Call HDBank " + urlToken, "***"));
                // The body is the configured account value and the timeout is 60000 ms; the reply
                // must be JSON with an accessToken field, which is read below.
                string hdbResult = WebServiceUtility.WebServiceRequest(WebServiceUtility.WebRequestMethods.POST, urlToken, SocketManager.ktmConfig.KTM_HDB_ACCOUNT, WebServiceUtility.AuthenticationSchemes.AnonymousAuthentication, "", "", 60000);
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Response HDBank result: " + urlToken, "***"));
                // Defaults to the current time. A missing or badly formatted "reponsedate" (key
                // spelled as it stands) is swallowed by the empty catch, so the window is then
                // centred on now.
                DateTime reponsedate = DateTime.Now;
                try
                {
                    reponsedate = DateTime.ParseExact(request["reponsedate"].ToString(), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                }
                catch
                {

                }
                // get token access
                string fromDate = reponsedate.AddDays(-2).ToString("yyyyMMdd") + "0000";
                string toDate = reponsedate.AddDays(2).ToString("yyyyMMdd") + "2359";
                // The token comes from the first response and is handed to the second request
                // below.
                string token = JObject.Parse(hdbResult).SelectToken("accessToken").ToString();
                // The form-style body scopes the query by date window, store code (mid), terminal
                // (tid) and work period (wpid), all taken from the incoming request.
                string param = "fromDate=" + fromDate + 
                               "&toDate=" + toDate +
                               "&mid=" + storecode +
                               "&tid=" + terminalid +
                               "&wpid=" + workperiodid;

                SocketManager.threadWriteToFile.Enqueue(new EventLog("SendLogToBRITETOR " + SocketManager.ktmConfig.KTM_HDB_URL_GET_DATA, "Param: " + param));
                hdbResult = WebServiceUtility.WebServiceRequest(WebServiceUtility.WebRequestMethods.POST, SocketManager.ktmConfig.KTM_HDB_URL_GET_DATA, param, WebServiceUtility.AuthenticationSchemes.NtlmAuthentication, token, "", 60000);
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Response SendLogToBRITETOR result: " + SocketManager.ktmConfig.KTM_HDB_URL_GET_DATA, hdbResult));


                // Lấy data 
                try
                {
                    // A reply with no "data" array, or one that is not JSON, throws here; the
                    // inner catch wraps it and the outer catch turns it into a "01" response.
                    List<JObject> lstResult = JObject.Parse(hdbResult)["data"].ToObject<List<JObject>>();
                    int i = 0;
                    List<object> payLogValues = new List<object>();
                    foreach (JObject child in lstResult)
                    {
                        // Records with an empty txnID are skipped entirely: no lookup, no
                        // statement and no count.
                        if (child["txnID"].ToString() != "")
                        {
                            // RS is reassigned on each iteration. The TxnId goes in as a parameter
                            // while the reference number is inlined, so one lookup matches a
                            // single transaction/reference pair.
                            RS = DatabaseUtils.openSQL(conn, "Select I, PumpTranType, EgasRef, PayState from PayLog where TxnId = ? And PAYRefNo = " + ValidationUtil.valOrNull(child["refNumber"].ToString()), (long)child["txnID"]);
                                // valueDate has its dashes turned into slashes before
                                // localsetting.DateTimeParse formats it. It is passed by ref, so
                                // the same variable feeds the statement built next.
                                transDate = child["valueDate"].ToString().Replace("-", "/");
                                // No matching row, so an insert is queued with sendBRITETORStatus
                                // -1. Its three ? placeholders are TxnId, PayAmt and T, in that
                                // order.
                                if (RS.EOF) {
                                    i++;
                                    sSQLPayLog += "Insert into PayLog (TxnId, PayRefNo, PayResDate, PayAmt, WSId, CardHolderName, T, CustCode, invoicenumber, PayState, SySD, licenseid, terminalid, MerchantId, sendBRITETORStatus) Values (" +
                                        "?, " + ValidationUtil.valOrNull(child["refNumber"].ToString()) + ", " + localsetting.DateTimeParse(ref transDate) + ", " +
                                        "?, " + ValidationUtil.valOrNull(child["workPeriodID"].ToString()) + ", " +
                                        ValidationUtil.valOrNull(child["custcardNo"].ToString()) + ", ?"
                                        + ", " + ValidationUtil.valOrNull(child["plxid"].ToString()) + ", " + ValidationUtil.valOrNull(child["invoinceNumber"].ToString()) + ", " +
                                        ValidationUtil.valOrNull(child["status"].ToString()) + ", " + localsetting.SQLgetDate() + ", " + ValidationUtil.valOrNull(child["licenseid"].ToString()) + ", " + ValidationUtil.valOrNull(child["terminalId"].ToString()) + ", " +
                                        ValidationUtil.valOrNull(child["merchantId"].ToString()) + ", -1)" + "Œ¿";
                                    // The values must be added in the same order as the
                                    // placeholders. payLogValues spans the whole batch, so each
                                    // statement's values must follow the previous statement's
                                    // values positionally.
                                    payLogValues.AddRange(new object[] { (long)child["txnID"], (decimal)child["tranAmount"], (int)child["tranType"] });

                                } else if (RS.Fields["PayState"].Value.ToString() != "00") {
                                    i++;
                                    sSQLPayLog += "Update PayLog set MerchantId = " + ValidationUtil.valOrNull(child["merchantId"].ToString()) + ", " +
                                                    "PAYResDate = " + localsetting.DateTimeParse(ref transDate) + ", " +
                                                    "WSId = " + ValidationUtil.valOrNull(child["workPeriodID"].ToString()) + ", " +
                                                    "CardHolderName = (case when T = 1 then 'TM' else " + ValidationUtil.valOrNull(child["custcardNo"].ToString()) + " end), " +
                                                    "PAYState = " + ValidationUtil.valOrNull(child["status"].ToString()) + ", " +
                                                    "licenseid = " + ValidationUtil.valOrNull(child["licenseid"].ToString()) + ", " +
                                                    "terminalid = " + ValidationUtil.valOrNull(child["terminalId"].ToString())  + ", " +
                                                    "invoicenumber = " + ValidationUtil.valOrNull(child["invoinceNumber"].ToString()) + ", " +
                                                    "sendBRITETORStatus = -1 "  +
                                                    " Where TxnId = ? And PAYRefNo = " + ValidationUtil.valOrNull(child["refNumber"].ToString()) + "Œ¿";
                                    // The update has a single placeholder, the TxnId in its WHERE
                                    // clause.
                                    payLogValues.Add((long)child["txnID"]);
                                }

                            // The per-record recordset is closed before the next openSQL replaces
                            // it.
                            if (RS.State != (int)ObjectStateEnum.adStateClosed) RS.Close();
                        }

                    }

                    // When nothing was queued, sSQLCmdExp stays "" and the method reports success
                    // with 0 records.
                    if (sSQLPayLog != "")
                    {
                        long affectedRows = 0;
                        // An empty return string means success; any other text is treated as the
                        // failure description below.
                        sSQLCmdExp = ServerManager.Utilities.DatabaseUtils.TexecuteSQL(ref conn, ref RS, sSQLPayLog, false, "PayLog", ref affectedRows, "U", payLogValues.ToArray());
                    }

                    // Ghi log bán hàng nếu ghi xong --> update trạng thái bên log nối --> 00 - Thanh cong - 01 - Thất bại
                    if (sSQLCmdExp == "") {
                        SocketManager.threadWriteToFile.Enqueue(new SQLLog("SUCCESS", sSQLPayLog));
                        result = JObject.FromObject(new
                        {
                            apiname = apiname,
                            responseid = responseid,
                            responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                            responsestatus = "00",
                            description = "Ghi nhan " + i.ToString() + " ban ghi vao PayLog"
                        });
                    } else {
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Function 'CMDCloseWorkePeriodRequest' Exception TSQLExec: " + sSQLCmdExp));
                        SocketManager.threadWriteToFile.Enqueue(new SQLLog("FAILURE", sSQLPayLog));
                        throw new Exception("Ghi log khong thanh cong!");
                    }

                    
                } catch (Exception e) {
                    // Inner failures are re-thrown with a prefix so the outer catch reports them
                    // as responsestatus "01".
                    throw new Exception("Lay thong tin bi loi!" + e.ToString());
                }
            }
            catch (Exception e)
            {
                // Return responsestatus = 01 Loi 
                result = JObject.FromObject(new
                {
                    apiname = apiname,
                    responseid = responseid,
                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                    responsestatus = "01",
                    description = e.ToString()
                });
            }
            finally
            {
                // Closes whichever recordset RS holds last, either the one passed in or the last
                // lookup, if it is still open.
                if(RS.State != (int)ObjectStateEnum.adStateClosed) RS.Close();
            }
            return result;
        }

        #endregion Calling HDBank

  

        #region DBUtils

        /// <summary>
        /// Every result set of the query becomes its own table in the returned DataSet.
        /// SqlDataAdapter.Fill opens and closes the connection itself if the connection is closed.
        /// </summary>
        public static DataSet GetDataSet(SqlConnection conn, string SQL)
        {
            SqlDataAdapter da = new SqlDataAdapter();
            SqlCommand command = conn.CreateCommand();
            command.CommandText = SQL;
            da.SelectCommand = command;
            DataSet ds = new DataSet();
            da.Fill(ds);
            return ds;
        }

        /// <summary>
        /// The adapter is built from the command's text and connection only, so only the first
        /// result set comes back, as the table named "TABLE".
        /// </summary>
        public static DataTable GetDataTable(SqlConnection conn, string sqltext)
        {
            SqlCommand command = new SqlCommand
            {
                CommandType = CommandType.Text,
                CommandText = sqltext,
                Connection = conn
            };
            SqlDataAdapter da = new SqlDataAdapter(command.CommandText, conn);
            DataSet ds = new DataSet();
            da.Fill(ds, "TABLE");
            return ds.Tables["TABLE"];
        }

        /// <summary>
        /// Returns "" on success or the exception text on failure, the same convention that
        /// CallHDBGetLog checks. Splitting on the marker leaves an empty last piece for a trailing
        /// marker, and the loop skips it.
        /// </summary>
        public static string TSQLCommandExecute(ref SqlConnection sqlConn, string sqlCommand)
        {
            string[] arrSQL = sqlCommand.Split(new string[] { "Œ¿" }, StringSplitOptions.None);
            try
            {
                SqlCommand command = sqlConn.CreateCommand();
                // BeginTransaction needs an already open connection; otherwise it throws and the
                // outer catch returns that error text.
                SqlTransaction transaction = sqlConn.BeginTransaction("SampleTransaction");

                command.Connection = sqlConn;
                command.Transaction = transaction;

                try
                {
                    // Statements run in batch order on one command bound to the transaction, so an
                    // earlier statement's effects are visible to later ones.
                    for (int i = 0; i < arrSQL.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(arrSQL[i]))
                        {
                            command.CommandText = arrSQL[i];
                            command.ExecuteNonQuery();
                        }
                    }
                    // Commit happens only after every piece has succeeded, so the batch is
                    // all-or-nothing.
                    transaction.Commit();
                    return "";
                }
                catch(Exception ex)
                {
                    // A failure during rollback is swallowed so that the original statement error
                    // is what gets returned.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {

                    }
                    return ex.ToString();
                }
            }
            catch(Exception ex)
            {
                return ex.ToString();
            }
        }
        /// <summary>
        /// Opens and closes its own connection, so it does not depend on the caller's connection
        /// state. Errors are only logged, and the caller gets no result either way.
        /// </summary>
        private static void MarkToSaleLogPrePare(List<PrEgas> lstPrEgas, List<PrEgas> lstPrEgasPOINT, List<PrEgas> lstVoucherPoint, List<PrEgas> lstRewardPoint, BigInteger txnId, string WsCode, string BritetorId, bool splitPointSuccess)
        {
            ADODB.Connection conn = null;
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                Common.Utilities.DBUtils.OpenDB(ref conn);
                rs.ActiveConnection = conn;
                // Yields "1" when the transaction id already exists in either SaleLog or
                // SaleLog_Prepare; in that case nothing is written.
                string checkExist = VNPTAPI.Utilities.Utils.getSQLVal(rs, $@"
                    SELECT CASE 
                        WHEN EXISTS (SELECT 1 FROM CHXD.SaleLog WHERE txnid = '{txnId}')
                        OR EXISTS (SELECT 1 FROM CHXD.SaleLog_Prepare WHERE txnid = '{txnId}')
                        THEN 1 ELSE 0 END
                ");
                if (checkExist != "1")
                {
                    //STATION
                    string POSid = VNPTAPI.Utilities.Utils.getIdByC("POS", SocketManager.StationCode, conn);
                    // The store id is the first three characters of the station code, or the whole
                    // code if it is shorter.
                    string storeId = SocketManager.StationCode.Substring(0, Math.Min(3, SocketManager.StationCode.Length));
                    // The shift is looked up by the part of WsCode before the first '-'. A null
                    // WsCode passes null to the lookup.
                    string wsid = VNPTAPI.Utilities.Utils.getIdByC("WShift", WsCode?.Split('-')[0], conn);
                    string taxNumber = "";
                    string PAYInfo = "";//SBDH, SOPHIEU, SOTIEPNHAN, TRANSFERID
                    // Both taxNumber and PAYInfo come from the first element of lstPrEgas, then
                    // lstVoucherPoint, then lstPrEgasPOINT, falling back to "". lstRewardPoint is
                    // never consulted.
                    taxNumber = lstPrEgas?.FirstOrDefault()?.TaxNumber;
                    if (taxNumber == null) {
                        taxNumber = lstVoucherPoint?.FirstOrDefault()?.TaxNumber;
                        if (taxNumber == null) {
                            taxNumber = lstPrEgasPOINT?.FirstOrDefault()?.TaxNumber;
                            if (taxNumber == null) {
                                taxNumber = "";
                            }
                        }
                    }
                    PAYInfo = lstPrEgas?.FirstOrDefault()?.PayInfo;
                    if (PAYInfo == null)
                    {
                        PAYInfo = lstVoucherPoint?.FirstOrDefault()?.PayInfo;
                        if (PAYInfo == null)
                        {
                            PAYInfo = lstPrEgasPOINT?.FirstOrDefault()?.PayInfo;
                            if (PAYInfo == null)
                            {
                                PAYInfo = "";
                            }
                        }
                    }

                    // PAYInfo fields are separated by '^'. For example "A^B^C^D" gives SBDH A,
                    // SOPHIEU B, SOTIEPNHAN C and TRANSFERID "B-D". An empty PAYInfo splits into
                    // one empty field, so everything stays "".
                    string[] arrPAYInfo = PAYInfo.Split('^');
                    string SBDH = ""; // Số báo danh
                    string SOPHIEU = ""; // Số phiếu tích điểm
                    string SOTIEPNHAN = ""; //Số hiệu giao dịch mua/đổi điểm
                    string TRANSFERID = "";// [SOPHIEU]-[SOTIEPNHAN]
                    if (arrPAYInfo.Length >= 1)
                    {
                        SBDH = arrPAYInfo[0];
                    }
                    if (arrPAYInfo.Length >= 2)
                    {
                        SOPHIEU = arrPAYInfo[1];
                    }
                    if (arrPAYInfo.Length >= 3)
                    {
                        SOTIEPNHAN = arrPAYInfo[2];
                    }
                    if (arrPAYInfo.Length >= 4)
                    {
                        TRANSFERID = SOPHIEU + "-" + arrPAYInfo[3];
                    }
                    // Log nối
                    ServerManager.Utilities.Utils.UpdateSaleLogPrepare(rs, lstPrEgas, txnId, storeId, POSid, wsid, BritetorId, "416", 5L, SBDH, taxNumber, SOPHIEU, TRANSFERID);
                    // Only when the point split succeeded are the voucher and reward lists written
                    // under "416". Otherwise the point list goes under "701" with an empty SOPHIEU
                    // and SOTIEPNHAN in the TRANSFERID slot.
                    if (splitPointSuccess)
                    {
                        ServerManager.Utilities.Utils.UpdateSaleLogPrepare(rs, lstVoucherPoint, txnId, storeId, POSid, wsid, BritetorId, "416", 5L, SBDH, taxNumber, SOPHIEU, TRANSFERID);
                        ServerManager.Utilities.Utils.UpdateSaleLogPrepare(rs, lstRewardPoint, txnId, storeId, POSid, wsid, BritetorId, "416", 5L, SBDH, taxNumber, SOPHIEU, TRANSFERID);
                    }
                    else
                    {
                        // update pos 701
                        ServerManager.Utilities.Utils.UpdateSaleLogPrepare(rs, lstPrEgasPOINT, txnId, storeId, POSid, wsid, BritetorId, "701", 5L, SBDH, taxNumber, "", SOTIEPNHAN);
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                // Any failure, including in the existence check or the id lookups, ends up here
                // and is only queued to the error log.
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCloseWorkPeriodRequest", "MarkToSaleLogPrePare: " + ex.ToString()));
                return;
            }
            finally
            {
                // The recordset is closed only if it is still open, and then the connection opened
                // above is released.
                if (rs.State != (int)ObjectStateEnum.adStateClosed) rs.Close();
                Common.Utilities.DBUtils.CloseDB(ref conn);
            }
        }
        #endregion DBUtils
    }
}
