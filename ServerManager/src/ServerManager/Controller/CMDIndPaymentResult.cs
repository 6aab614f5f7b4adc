/*
 * Handles a payment-result request by converting the incoming JObject to an AmountRequest, writing
 * a PayLog row and answering with a JObject whose resultCode is "00" on success or "01" with a
 * Description on failure. A txnid of 0 builds an INSERT under a freshly generated transaction id;
 * any other txnid builds an UPDATE keyed by it, and for status "00" first marks the linked T2011
 * row as finished. After the PayLog statement succeeds, a new approved payment whose amount
 * differs from orderamount also gets a TT3 voucher whose reference is written back to PayLog. Each
 * database step opens and closes its own ADODB connection, and every log entry goes to the shared
 * SocketManager.threadWriteToFile queue.
 */
using ADODB;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System;
using System.Linq;
using System.Numerics;
using System.Text;
using VNPTAPI.Model;

namespace ServerManager.Controller
{
    public class CMDIndPaymentResult
    {
        /// <summary>
        /// Failures are turned into response objects by two nested catches, so errors raised in the
        /// try blocks come back as a "01" JObject rather than as exceptions.
        /// </summary>
        public static JObject responseIndPaymentResult(JObject request)
        {
            JObject jObject = null;
            try
            {
                // A request that Json.NET cannot map onto AmountRequest throws here and is
                // answered by the outer catch, which has no request data to echo.
                AmountRequest amountRequest = request.ToObject<AmountRequest>();
                try
                {
                    string sql = "";
                    // Stays -1 on the update path; only the insert path assigns a generated id,
                    // which the voucher step below also uses.
                    BigInteger txnId = -1;
                    // Dashes become slashes before DateTimeParse sees the value, so a dd-MM-yyyy
                    // string reaches it as dd/MM/yyyy; the variable goes by ref, so each call may
                    // rewrite it.
                    string transdate = amountRequest.transdate.Replace("-", "/");

                    // Passed by ref to executeSQL below, which can overwrite it.
                    Int64 affectedRows = 1;
                    // A txnid of 0 marks a new payment, giving an INSERT; any other value updates
                    // the existing PayLog row with that TxnId.
                    if (amountRequest.txnid == 0)
                    {
                        ADODB.Connection sServerCnn = null;
                        ADODB.Recordset rs = new ADODB.Recordset();
                        DBUtils.OpenDBAgas(ref sServerCnn);
                        rs.ActiveConnection = sServerCnn;
                        try
                        {
                            try
                            {
                                // Resolves productcode to a product id. Any lookup or parse
                                // failure is swallowed, leaving productid as it came in the
                                // request, and that value feeds the voucher item later.
                                amountRequest.productid = Int64.Parse(VNPTAPI.Utilities.Utils.getIdByC("P", amountRequest.productcode, sServerCnn));
                            }
                            catch { }

                            // With no posid, the product code seeds the transaction id instead.
                            string POSID = amountRequest.posid == null ? amountRequest.productcode : amountRequest.posid;
                            txnId = Utils.genTxnIdByPosId(POSID);
                            // Only builds the statement; it runs at the shared executeSQL call
                            // below. Text fields go through valOrNull, while requestid, amount,
                            // trantype and pumptrantype are concatenated as they are. posid lands
                            // in TerminalId, invoicenumber in AprovalCode and statuscode in
                            // PayState.
                            sql = "Insert into PayLog (TxnId, LogId, PayRefNo, PayResDate, PayAmt, WSId, CardHolderName, T, CustCode, AprovalCode, MerchantId, TerminalId, PayState,PumpTranType, SySD, BankCode, CardNumber, EntryMode) Values (" +
                                        txnId + ", " +
                                        amountRequest.requestid + ", " +
                                        ValidationUtil.valOrNull(amountRequest.refnumber) + ", " +
                                        BOSL.localsetting.DateTimeParse(ref transdate) + ", " +
                                        amountRequest.amount + ", " +
                                        ValidationUtil.valOrNull(amountRequest.workperiodid) + ", " +
                                        ValidationUtil.valOrNull(amountRequest.cardno) + ", " +
                                        amountRequest.trantype + ", " +
                                        ValidationUtil.valOrNull(amountRequest.plxid) + ", " +
                                        ValidationUtil.valOrNull(amountRequest.invoicenumber) + ", " +
                                        ValidationUtil.valOrNull(amountRequest.storecode) + ", " +
                                        ValidationUtil.valOrNull(amountRequest.posid) + ", " +
                                        ValidationUtil.valOrNull(amountRequest.statuscode) + ", " +
                                        amountRequest.pumptrantype + ", " +
                                        BOSL.localsetting.SQLgetDate() + ", " +
                                        ValidationUtil.valOrNull(amountRequest.bankcode) + ", " +
                                        ValidationUtil.valOrNull(amountRequest.cardnumber) + ", " +
                                        ValidationUtil.valOrNull(amountRequest.entrymode) + ");";
                        }
                        catch { throw; }
                        finally
                        {
                            // The recordset is never opened on this path, so the state check keeps
                            // Close from running on a closed recordset; the connection is closed
                            // whether or not building the statement threw.
                            if (rs.State != (int)ObjectStateEnum.adStateClosed)
                                rs.Close();
                            DBUtils.CloseDB(ref sServerCnn);
                        }
                    }
                    else
                    {
                        // Stays empty unless the status is "00" and the existing row carries a
                        // non-null EgasRef.
                        string egasid = "";
                        // PayRefNo is quoted by hand with single quotes doubled, so a null
                        // refnumber is stored as an empty string rather than NULL. Unlike the
                        // insert, posid is written to POSId here.
                        sql = "Update PayLog set LogId = " + amountRequest.requestid +
                                    ", POSId = " + ValidationUtil.valOrNull(amountRequest.posid) +
                                    ", PayRefNo = '" + (amountRequest.refnumber ?? "").Replace("'", "''") +
                                    "', PAYResDate = " + BOSL.localsetting.DateTimeParse(ref transdate) +
                                    ", WSId = " + ValidationUtil.valOrNull(amountRequest.workperiodid) +
                                    ", CardHolderName = " + ValidationUtil.valOrNull(amountRequest.cardno) +
                                    ", AprovalCode = " + ValidationUtil.valOrNull(amountRequest.invoicenumber) +
                                    ", PAYState = " + ValidationUtil.valOrNull(amountRequest.statuscode) +
                                    ", PayAmt = " + amountRequest.amount +
                                    ", T = " + amountRequest.trantype +
                                    ", CustCode = " + ValidationUtil.valOrNull(amountRequest.plxid) +
                                    ", MerchantId = " + ValidationUtil.valOrNull(amountRequest.storecode) +
                                    ", PumpTranType = " + amountRequest.pumptrantype +
                                    ", SysD = " + BOSL.localsetting.SQLgetDate() +
                                    ", BankCode = " + ValidationUtil.valOrNull(amountRequest.bankcode) +
                                    ", CardNumber = " + ValidationUtil.valOrNull(amountRequest.cardnumber) +
                                    ", EntryMode = " + ValidationUtil.valOrNull(amountRequest.entrymode) +
                                    " Where TxnId = " + amountRequest.txnid;

                        // For an approved update the T2011 row is marked finished here, before the
                        // PayLog UPDATE runs at the executeSQL call, so that mark is already made
                        // if the later update fails.
                        if (amountRequest.statuscode == "00")
                        {
                            ADODB.Connection rCnn = null;
                            ADODB.Recordset rs = new ADODB.Recordset();
                            DBUtils.OpenDBAgas(ref rCnn);
                            rs.ActiveConnection = rCnn;

                            try
                            {
                                // Reads the voucher reference saved on the existing row; no row or
                                // a DBNull value leaves egasid empty.
                                rs.Open("Select EgasRef from PayLog where TxnId = " + amountRequest.txnid);
                                if (!rs.EOF)
                                {
                                    egasid = rs.Fields["EgasRef"].Value is DBNull ? "" : rs.Fields["EgasRef"].Value.ToString();
                                }
                            }
                            catch { throw; }
                            finally
                            {
                                if (rs.State != (int)ObjectStateEnum.adStateClosed)
                                    rs.Close();
                                DBUtils.CloseDB(ref rCnn);
                            }

                            Console.WriteLine("xxx" + egasid);
                            // A missing reference is only logged; the request carries on and the
                            // PayLog update still runs.
                            if (egasid != "")
                            {
                                ADODB.Connection sLogCnn = null;
                                DBUtils.OpenDB(ref sLogCnn);
                                ADODB.Recordset rs1 = new ADODB.Recordset();
                                rs1.ActiveConnection = sLogCnn;
                                try
                                {
                                    // egasid is inserted unquoted as the value of column B.
                                    var sql1 = "Update T2011 Set Fin = 1 where B=" + egasid;
                                    bool execFlag = true;
                                    string tableName = "T2011";
                                    string execType = "U";
                                    // SQLExec takes every argument by ref, so these values sit in
                                    // locals; "U" marks the call as an update of T2011.
                                    long newId = -1;
                                    BOSL.databasesys.SQLExec(ref rs1, ref sql1, ref execFlag, ref DBUtils.SEQUENCE_NAME, ref DBUtils.SCHEMA_NAME, ref tableName, ref newId, ref execType);
                                    //Ghi Log
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDIndPaymentResult", "Update thành công chứng từ TT3: (Update T2011 Set Fin = 1 where B = " + egasid + ")"));
                                }
                                catch { throw; }
                                finally
                                {
                                    // Closes the recordset only if SQLExec left it open, and
                                    // always releases the log connection.
                                    if (rs1.State != (int)ObjectStateEnum.adStateClosed)
                                        rs1.Close();
                                    DBUtils.CloseDB(ref sLogCnn);
                                }
                            }
                            else
                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDIndPaymentResult", "Không xác định được chứng từ Egas (egasid)!"));
                        }
                    }

                    // The single execution point for either the INSERT or the UPDATE. Only the
                    // exact string "SUCCESSFUL" counts; any other result throws, and the inner
                    // catch turns that into a "01" response.
                    if (DatabaseUtils.executeSQL("CMDIndPaymentResult", sql, "PayLog", ref affectedRows, "I", SocketManager.threadWriteToFile) == "SUCCESSFUL")
                    {
                        //Thực hiện CMT
                        if (amountRequest.statuscode == "00" && amountRequest.txnid == 0 && amountRequest.amount != amountRequest.orderamount)
                        {
                            //CALL EGAS CreateTransaction
                            ADODB.Connection egasCnn = null;
                            // A voucher is created only for a new payment (txnid 0) with status
                            // "00" whose amount differs from orderamount. For example, amount
                            // 500000 against orderamount 450000 creates one, while equal amounts
                            // skip this block.
                            DBUtils.OpenDB(ref egasCnn);

                            try
                            {
                                var tableNR = "T2011";
                                var shipcode = "TT3";

                                StringBuilder log = new StringBuilder();

                                var lstOEGasTTVal = new System.Collections.Generic.List<VNPTAPI.Model.PrEgas>();
                                // The voucher carries one item built from the product id as text,
                                // the amount, cardno, trantype and refnumber.
                                lstOEGasTTVal.Add(new VNPTAPI.Model.PrEgas(amountRequest.productid + "", amountRequest.amount, amountRequest.cardno, amountRequest.trantype, amountRequest.refnumber));
                                var resultCallEgasCreateTransaction = "";
                                // The server config chooses between building the voucher
                                // in-process on egasCnn and delegating to
                                // Utils.CallEgasCreateTransaction. Both use ship code TT3, type 3,
                                // the work period, the parsed transdate, the generated txnId and
                                // plxid twice.
                                if (SocketManager.serverConfig.createTransactionYourSelf)
                                {
                                    resultCallEgasCreateTransaction = new VNPTAPI.EGASTT(SocketManager.StationCode, amountRequest.workperiodid, egasCnn, BOSL.localsetting.DateTimeParse(ref transdate), decimal.Parse(txnId.ToString()))
                                    .createEgasTransaction(shipcode, 3, tableNR, lstOEGasTTVal, amountRequest.plxid, amountRequest.plxid, "", "", "", log, amountRequest.trantype, "2", 0L, "2", "", null, true);
                                }
                                else
                                {
                                    resultCallEgasCreateTransaction = Utils.CallEgasCreateTransaction(false,
                                       amountRequest.workperiodid, BOSL.localsetting.DateTimeParse(ref transdate), txnId, shipcode, 3, lstOEGasTTVal,
                                       amountRequest.plxid, amountRequest.plxid, "", "", "", amountRequest.trantype, ref log, "2", "", null);
                                }

                                var SbLog = "";
                                SbLog = log.ToString();

                                // The result is pipe-separated. A first field of "OKC" means
                                // success, with the voucher reference second, so "OKC|R1|p" yields
                                // egasRef "R1". Any other first field throws with the accumulated
                                // log. An "OKC" result with fewer than three fields throws on
                                // indexing and lands in the catch below.
                                var splitResultCallEgasCreateTransaction = resultCallEgasCreateTransaction.Split('|');
                                var error = splitResultCallEgasCreateTransaction[0];
                                var egasRef = "";
                                if (error == "OKC")
                                {
                                    // Writes the returned voucher reference onto the PayLog row
                                    // identified by txnId.
                                    egasRef = splitResultCallEgasCreateTransaction[1];
                                    var outputParams = splitResultCallEgasCreateTransaction[2];

                                    //Ghi Log
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDIndPaymentResult", "Create success TT3: " + SbLog));

                                    //Update TxnId, EgasRef
                                    Utils.UpdateVocherToPayLog(null, egasRef, txnId, null, 0, false, false, "-1", "");
                                }
                                else
                                    throw new Exception("Create unsuccess TT3:  " + SbLog);
                            }
                            catch(Exception ex)
                            {
                                // Logs the full exception, then rethrows with only the message.
                                // The request then answers "01" even though the PayLog row was
                                // already inserted.
                                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDIndPaymentResult", "Create unsuccess TT3: " + ex.ToString()));
                                throw new Exception("Tạo chứng từ TT3 không thành công! " + ex.Message);
                            }
                            finally
                            {
                                // The voucher connection is released whether creation succeeded or
                                // not.
                                DBUtils.CloseDB(ref egasCnn);
                            }
                        }

                        // The response time is local server time in dd-MM-yyyy HH:mm:ss format.
                        jObject = JObject.FromObject(new
                        {
                            apiname = amountRequest.apiname,
                            requestid = amountRequest.requestid,
                            responseDateToTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                            resultCode = "00"
                        });
                    }
                    else
                        throw new Exception("Không lưu được PayLog!");
                }
                catch (Exception ex)
                {
                    // Echoes apiname and requestid with ex.Message in Description; the full
                    // exception text goes only to the error log.
                    jObject = JObject.FromObject(new
                    {
                        apiname = amountRequest.apiname,
                        requestid = amountRequest.requestid,
                        responseDateToTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        resultCode = "01",
                        Description = "Cập nhật thông tin giao dịch không thành công! " + ex.Message
                    });

                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDIndPaymentResult", "Cập nhật thông tin giao dịch không thành công! " + ex.ToString()));
                }
            }
            catch (Exception ex)
            {
                // No AmountRequest is available here, so apiname is fixed, requestid is omitted
                // and Description carries the full exception text.
                jObject = JObject.FromObject(new
                {
                    apiname = "egas_indpaymentresult",

                    responseDateToTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    resultCode = "01",
                    Description = "UNSUCCESS| Error JObject to AmountRequest! " + ex.ToString()
                });

                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDIndPaymentResult", "Error JObject to AmountRequest " + ex.ToString()));
            }

            // Always non-null once one of the three branches above has set it.
            return jObject;
        }
    }
}
