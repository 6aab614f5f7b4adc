/*
 * Answers a payment request for one pump by picking recent UnitLog transactions, dropping those
 * already recorded in SaleLog or SaleLog_Prepare for the same shift, and returning the rest as
 * JSON. Rows are read from the Agas database into a dictionary keyed by transaction id. Their ids
 * are checked against the second database opened by DBUtils.OpenDB. Each transaction returned has
 * its start time stored in SocketManager.CCD_TXNID_STARTTIME, and its UnitLog row is then stamped
 * with the request's discount status and work period. Failures come back as errorcode "01" rather
 * than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using BOSL;
using ADODB;
using System.Numerics;

namespace ServerManager.Controller
{
    public class CMDPaymentRequest
    {
        /// <summary>
        /// Always returns a response object: "00" with list_unitlog on success, "01" from the inner
        /// catch for database errors, or "01" without request_id from the outer catch when the
        /// request cannot be read as a PaymentRequest.
        /// </summary>
        public static JObject responsePaymentRequest(JObject request)
        {
            JObject respone = null;
            PaymentRequest objRequest;
            Connection cnn;
            Recordset rs;
            string sql;
            Int64 colTime;
            Dictionary<BigInteger, UnitLog> lstUnitLog;
            List<UnitLog> lstResult;
            string txnid;
            string savedTxnids;
            string lstTxnid;
            bool checkCount;
            Int64 countMats;

            try
            {
                // Taken once, so every transaction returned by this call records the same start
                // time.
                DateTime startTime = DateTime.Now;
                objRequest = request.ToObject<PaymentRequest>();
                cnn = null;
                rs = new Recordset();
                try
                {
                    DBUtils.OpenDBAgas(ref cnn);
                    rs.ActiveConnection = cnn;
                    sql = string.Empty;
                    lstUnitLog = new Dictionary<BigInteger, Models.UnitLog>();
                    lstResult = new List<UnitLog>();
                    txnid = string.Empty;
                    savedTxnids = string.Empty;
                    lstTxnid = "";
                    checkCount = false;

                    // A zero window falls back to 86400 seconds, one day.
                    if (objRequest.timepayrequest == 0)
                    {
                        objRequest.timepayrequest = 60 * 60 * 24;
                    }

                    // Server time is rendered, parsed, shifted and rendered again at minute
                    // precision, then turned into the numeric AyDate form used by the query. For
                    // example, 5/3/2024 10:30 with a 3600-second window gives 5/3/2024 9:30.
                    DateTime dt = DateTime.ParseExact(localsetting.DateTimeStrVN(localsetting.SQLgetDate()), "d/M/yyyy H:m", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    dt = dt.AddSeconds(-objRequest.timepayrequest);
                    string s = dt.ToString("d/M/yyyy H:m");

                    colTime = localsetting.DateTimeParse(ref s);
                    // Both bounds above 1000 mean an explicit AyDate range is used with no row
                    // limit. Otherwise the time window applies and the result count is capped
                    // later.
                    if (objRequest.fromdate > 1000 && objRequest.todate > 1000)
                    {
                        sql = string.Format(@"select I, Amount, COALESCE(ProductCode, '0') ProductCode, Volume, SalePrice, COALESCE(Time, 0) Time, workPeriodId, txnid, discountstatus from UnitLog Where PumpNo = {0}
                            And pumptrantype = 0 and ProductCode <> '' and AyDate > {1} and ayDate < {2} and flag = 1 and wsid = {3} and COALESCE(txnid, 0) <> 0 and COALESCE(wsid, 0) <> 0 
                            Order by Aydate desc", long.Parse(objRequest.pumpid), objRequest.fromdate, objRequest.todate, objRequest.wsid.GetValueOrDefault());
                    }
                    else
                    {
                        checkCount = true;
                        // Twice numberoflog rows are fetched, so that numberoflog can still be
                        // filled after rows already in SaleLog are dropped. For example,
                        // numberoflog 5 selects the top 10.
                        sql = string.Format(@"select top {0} I, Amount, COALESCE(ProductCode, '0') ProductCode, Volume, SalePrice, COALESCE(Time, 0) Time, workPeriodId, txnid, discountstatus from UnitLog 
                        Where PumpNo = {1} And pumptrantype = 0 and ProductCode <> '' and flag = 1 and AyDate > {2} and wsid = {3} and COALESCE(txnid, 0) <> 0 and COALESCE(wsid, 0) <> 0 
                        Order by Aydate desc", objRequest.numberoflog * 2, long.Parse(objRequest.pumpid), colTime, objRequest.wsid.GetValueOrDefault());
                    }

                    rs.Open(sql, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified);
                    if (!rs.EOF)
                    {
                        while (!rs.EOF)
                        {
                            // Only ids greater than zero go into the lookup list. Every row,
                            // however, is added to the dictionary.
                            dynamic bigTxnId = Utils.BigTxnId(rs.Fields["txnid"].Value);
                            if (bigTxnId > 0)
                            {
                                lstTxnid += bigTxnId + ",";
                            }

                            // Dictionary.Add throws on a repeated txnid, which ends the inner try
                            // with an "01" response. Quantity is rounded to three decimals away
                            // from zero, so 1.2345 becomes 1.235. The work period comes from the
                            // request, not from the row.
                            lstUnitLog.Add(bigTxnId, new UnitLog
                            {
                                amount = VNPTAPI.Utilities.Utils.CLngNull(rs.Fields["Amount"].Value),
                                productcode = VNPTAPI.Utilities.Utils.StrNull(rs.Fields["ProductCode"].Value),
                                quantity = Math.Round(VNPTAPI.Utilities.Utils.DecimNull(rs.Fields["Volume"].Value), 3, MidpointRounding.AwayFromZero),
                                transdate = rs.Fields["Time"].Value.ToString("dd-MM-yyyy HH:mm:ss"),
                                txnid = bigTxnId.ToString(),
                                unitprice = VNPTAPI.Utilities.Utils.CLngNull(rs.Fields["SalePrice"].Value),
                                workperiodid = objRequest.workperiodid
                            });

                            rs.MoveNext();
                        }
                    }

                    // The recordset is closed here so it can be reused later for the UPDATE.
                    if (rs.State != (int)ObjectStateEnum.adStateClosed)
                    {
                        rs.Close();
                    }

                    if (!string.IsNullOrEmpty(lstTxnid))
                    {
                        Connection cndb = null;
                        Recordset rsdb = new Recordset();
                        try
                        {
                            DBUtils.OpenDB(ref cndb);
                            rsdb.ActiveConnection = cndb;
                            // Drops the trailing comma so the list fits inside IN (...).
                            lstTxnid = lstTxnid.Substring(0, lstTxnid.Length - 1);
                            // STUFF with length 0 removes nothing. FOR XML PATH therefore yields
                            // the matched ids with a leading comma, such as ",12,34".
                            rsdb.Open(string.Format("Select STUFF ((SELECT ',' + CAST(SL.txnid as varchar) FROM (Select txnid From SaleLog Where WShift={0} Union All Select txnid From SaleLog_Prepare Where WShift={0}) SL " +
                                " Where SL.txnid In ({1})  FOR XML PATH ('')),1,0,'')", objRequest.wsid.GetValueOrDefault(), lstTxnid), Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified);
                            if (!rsdb.EOF)
                            {
                                // Appending a comma turns ",12,34" into ",12,34,", so every saved
                                // id is enclosed by commas for the Contains test below.
                                savedTxnids = VNPTAPI.Utilities.Utils.StrNull(rsdb.Fields[0].Value) + ",";
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rethrowing with ex.ToString() as the message puts the full inner
                            // error text into ex.Message in the outer handler and the "01"
                            // response.
                            throw new Exception(ex.ToString());
                        }
                        finally
                        {
                            if (rsdb.State != (int)ObjectStateEnum.adStateClosed)
                            {
                                rsdb.Close();
                            }

                            DBUtils.CloseDB(ref cndb);
                        }
                    }

                    countMats = 0;
                    foreach (KeyValuePair<BigInteger, UnitLog> item in lstUnitLog)
                    {
                        // Matching on the id wrapped in commas keeps 12 from matching inside
                        // ",123,".
                        if (!savedTxnids.Contains("," + item.Key + ","))
                        {
                            countMats++;
                            // Only applies to the time-window query. Unsaved rows after the first
                            // numberoflog are not returned, stored or updated.
                            if (checkCount && countMats > objRequest.numberoflog)
                            {
                                break;
                            }

                            txnid += item.Key + ",";
                            lstResult.Add(item.Value);
                            // A newer request for the same txnid overwrites its previously stored
                            // start time.
                            SocketManager.CCD_TXNID_STARTTIME.AddOrUpdate((item.Key).ToString(),
                                key => startTime,
                                (key, value) => startTime);
                        }
                    }

                    if (!string.IsNullOrEmpty(txnid))
                    {
                        // Strips the trailing comma left by the loop. This branch runs only when
                        // at least one transaction was returned.
                        txnid = txnid.Substring(0, txnid.Length - 1);
                        // The UPDATE runs through the same recordset and connection. EscapeSqlText
                        // doubles quotes in the two quoted text values, and AydatePayReq gets the
                        // current SQL date value.
                        rs.Open(string.Format(@"Update unitlog set discountstatus = '{0}', WorkPeriodId = '{1}', AydatePayReq = {2} 
                                    Where txnid In ({3})", EscapeSqlText(objRequest.discountstatus), EscapeSqlText(objRequest.workperiodid), localsetting.SQLgetDate(), txnid),
                            Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified);
                    }

                    // The logged list is empty when nothing was returned.
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPaymentRequest", "LIST TXNID: " + txnid));
                    respone = JObject.FromObject(new
                    {
                        tran_code = "egas_paymentrequest",
                        request_id = objRequest.requestid,
                        timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        errorcode = "00",
                        pumpid = objRequest.pumpid,
                        discountstatus = objRequest.discountstatus,
                        list_unitlog = lstResult
                    });
                }
                catch (Exception ex)
                {
                    // objRequest is assigned by this point, so request identifiers can be echoed
                    // back in the error response.
                    respone = JObject.FromObject(new
                    {
                        tran_code = "egas_paymentrequest",
                        request_id = objRequest.requestid,
                        timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        errorcode = "01",
                        pumpid = objRequest.pumpid,
                        discountstatus = objRequest.discountstatus,
                        list_unitlog = new List<Object>(),
                        message = "Lấy dữ liệu không thành công " + ex.Message
                    });
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPaymentRequest", "Lấy dữ liệu không thành công " + ex.ToString()));

                }
                finally
                {
                    // Runs on both success and failure, closing the recordset if the UPDATE or
                    // SELECT left it open and then releasing the Agas connection.
                    if (rs.State != (int)ObjectStateEnum.adStateClosed) { rs.Close(); }
                    DBUtils.CloseDB(ref cnn);
                }
            }
            catch (Exception ex)
            {
                // Reached when ToObject or recordset creation fails, before objRequest is usable.
                // For that reason, no request fields appear in the error response.
                respone = JObject.FromObject(new
                {
                    tran_code = "egas_paymentrequest",
                    timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    errorcode = "01",
                    list_unitlog = new List<Object>(),
                    message = "Error JObject to PaymentRequest " + ex.Message
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPaymentRequest", "Error JObject to PaymentRequest " + ex.ToString()));
            }

            return respone;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted SQL literal, so O'Neil
        /// becomes O''Neil. Null is passed through, and string.Format renders it as an empty
        /// string.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
