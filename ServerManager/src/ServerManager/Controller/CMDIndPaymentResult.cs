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
        public static JObject responseIndPaymentResult(JObject request)
        {
            JObject jObject = null;
            try
            {
                AmountRequest request2 = request.ToObject<AmountRequest>();
                try
                {
                    string sql = "";
                    BigInteger txnId = -1;
                    string transdate = request2.transdate.Replace("-", "/");

                    Int64 affectedRows = 1;
                    if (request2.txnid == 0)
                    {
                        ADODB.Connection sServerCnn = null;
                        ADODB.Recordset rs = new ADODB.Recordset();
                        DBUtils.OpenDBAgas(ref sServerCnn);
                        rs.ActiveConnection = sServerCnn;
                        try
                        {
                            try
                            {
                                request2.productid = Int64.Parse(VNPTAPI.Utilities.Utils.getIdByC("P", request2.productcode, sServerCnn));
                            }
                            catch { }

                            string POSID = request2.posid == null ? request2.productcode : request2.posid;
                            txnId = Utils.genTxnIdByPosId(POSID);
                            sql = "Insert into PayLog (TxnId, LogId, PayRefNo, PayResDate, PayAmt, WSId, CardHolderName, T, CustCode, AprovalCode, MerchantId, TerminalId, PayState,PumpTranType, SySD, BankCode, CardNumber, EntryMode) Values (" +
                                        txnId + ", " +
                                        request2.requestid + ", " +
                                        ValidationUtil.valOrNull(request2.refnumber) + ", " +
                                        BOSL.localsetting.DateTimeParse(ref transdate) + ", " +
                                        request2.amount + ", " +
                                        ValidationUtil.valOrNull(request2.workperiodid) + ", " +
                                        ValidationUtil.valOrNull(request2.cardno) + ", " +
                                        request2.trantype + ", " +
                                        ValidationUtil.valOrNull(request2.plxid) + ", " +
                                        ValidationUtil.valOrNull(request2.invoicenumber) + ", " +
                                        ValidationUtil.valOrNull(request2.storecode) + ", " +
                                        ValidationUtil.valOrNull(request2.posid) + ", " +
                                        ValidationUtil.valOrNull(request2.statuscode) + ", " +
                                        request2.pumptrantype + ", " +
                                        BOSL.localsetting.SQLgetDate() + ", " +
                                        ValidationUtil.valOrNull(request2.bankcode) + ", " +
                                        ValidationUtil.valOrNull(request2.cardnumber) + ", " +
                                        ValidationUtil.valOrNull(request2.entrymode) + ");";
                        }
                        catch { throw; }
                        finally
                        {
                            if (rs.State != (int)ObjectStateEnum.adStateClosed)
                                rs.Close();
                            DBUtils.CloseDB(ref sServerCnn);
                        }
                    }
                    else
                    {
                        string egasid = "";
                        sql = "Update PayLog set LogId = " + request2.requestid +
                                    ", POSId = " + ValidationUtil.valOrNull(request2.posid) +
                                    ", PayRefNo = '" + (request2.refnumber ?? "").Replace("'", "''") +
                                    "', PAYResDate = " + BOSL.localsetting.DateTimeParse(ref transdate) +
                                    ", WSId = " + ValidationUtil.valOrNull(request2.workperiodid) +
                                    ", CardHolderName = " + ValidationUtil.valOrNull(request2.cardno) +
                                    ", AprovalCode = " + ValidationUtil.valOrNull(request2.invoicenumber) +
                                    ", PAYState = " + ValidationUtil.valOrNull(request2.statuscode) +
                                    ", PayAmt = " + request2.amount +
                                    ", T = " + request2.trantype +
                                    ", CustCode = " + ValidationUtil.valOrNull(request2.plxid) +
                                    ", MerchantId = " + ValidationUtil.valOrNull(request2.storecode) +
                                    ", PumpTranType = " + request2.pumptrantype +
                                    ", SysD = " + BOSL.localsetting.SQLgetDate() +
                                    ", BankCode = " + ValidationUtil.valOrNull(request2.bankcode) +
                                    ", CardNumber = " + ValidationUtil.valOrNull(request2.cardnumber) +
                                    ", EntryMode = " + ValidationUtil.valOrNull(request2.entrymode) +
                                    " Where TxnId = " + request2.txnid;

                        if (request2.statuscode == "00")
                        {
                            ADODB.Connection rCnn = null;
                            ADODB.Recordset rs = new ADODB.Recordset();
                            DBUtils.OpenDBAgas(ref rCnn);
                            rs.ActiveConnection = rCnn;

                            try
                            {
                                rs.Open("Select EgasRef from PayLog where TxnId = " + request2.txnid);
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
                            if (egasid != "")
                            {
                                ADODB.Connection sLogCnn = null;
                                DBUtils.OpenDB(ref sLogCnn);
                                ADODB.Recordset rs1 = new ADODB.Recordset();
                                rs1.ActiveConnection = sLogCnn;
                                try
                                {
                                    var sql1 = "Update T2011 Set Fin = 1 where B=" + egasid;
                                    bool execFlag = true;
                                    string tableName = "T2011";
                                    string execType = "U";
                                    long newId = -1;
                                    BOSL.databasesys.SQLExec(ref rs1, ref sql1, ref execFlag, ref DBUtils.SEQUENCE_NAME, ref DBUtils.SCHEMA_NAME, ref tableName, ref newId, ref execType);
                                    //Ghi Log
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDIndPaymentResult", "Update thành công chứng từ TT3: (Update T2011 Set Fin = 1 where B = " + egasid + ")"));
                                }
                                catch { throw; }
                                finally
                                {
                                    if (rs1.State != (int)ObjectStateEnum.adStateClosed)
                                        rs1.Close();
                                    DBUtils.CloseDB(ref sLogCnn);
                                }
                            }
                            else
                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDIndPaymentResult", "Không xác định được chứng từ Egas (egasid)!"));
                        }
                    }

                    if (DatabaseUtils.executeSQL("CMDIndPaymentResult", sql, "PayLog", ref affectedRows, "I", SocketManager.threadWriteToFile) == "SUCCESSFUL")
                    {
                        //Thực hiện CMT
                        if (request2.statuscode == "00" && request2.txnid == 0 && request2.amount != request2.orderamount)
                        {
                            //CALL EGAS CreateTransaction
                            ADODB.Connection egasCnn = null;
                            DBUtils.OpenDB(ref egasCnn);

                            try
                            {
                                var tableNR = "T2011";
                                var shipcode = "TT3";

                                StringBuilder log = new StringBuilder();

                                var lstOEGasTTVal = new System.Collections.Generic.List<VNPTAPI.Model.PrEgas>();
                                lstOEGasTTVal.Add(new VNPTAPI.Model.PrEgas(request2.productid + "", request2.amount, request2.cardno, request2.trantype, request2.refnumber));
                                var resultCallEgasCreateTransaction = "";
                                if (SocketManager.serverConfig.createTransactionYourSelf)
                                {
                                    resultCallEgasCreateTransaction = new VNPTAPI.EGASTT(SocketManager.StationCode, request2.workperiodid, egasCnn, BOSL.localsetting.DateTimeParse(ref transdate), decimal.Parse(txnId.ToString()))
                                    .createEgasTransaction(shipcode, 3, tableNR, lstOEGasTTVal, request2.plxid, request2.plxid, "", "", "", log, request2.trantype, "2", 0L, "2", "", null, true);
                                }
                                else
                                {
                                    resultCallEgasCreateTransaction = Utils.CallEgasCreateTransaction(false,
                                       request2.workperiodid, BOSL.localsetting.DateTimeParse(ref transdate), txnId, shipcode, 3, lstOEGasTTVal,
                                       request2.plxid, request2.plxid, "", "", "", request2.trantype, ref log, "2", "", null);
                                }

                                var SbLog = "";
                                SbLog = log.ToString();

                                var splitResultCallEgasCreateTransaction = resultCallEgasCreateTransaction.Split('|');
                                var error = splitResultCallEgasCreateTransaction[0];
                                var egasRef = "";
                                if (error == "OKC")
                                {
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
                                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDIndPaymentResult", "Create unsuccess TT3: " + ex.ToString()));
                                throw new Exception("Tạo chứng từ TT3 không thành công! " + ex.Message);
                            }
                            finally
                            {
                                DBUtils.CloseDB(ref egasCnn);
                            }
                        }

                        jObject = JObject.FromObject(new
                        {
                            apiname = request2.apiname,
                            requestid = request2.requestid,
                            responseDateToTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                            resultCode = "00"
                        });
                    }
                    else
                        throw new Exception("Không lưu được PayLog!");
                }
                catch (Exception ex)
                {
                    jObject = JObject.FromObject(new
                    {
                        apiname = request2.apiname,
                        requestid = request2.requestid,
                        responseDateToTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        resultCode = "01",
                        Description = "Cập nhật thông tin giao dịch không thành công! " + ex.Message
                    });

                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDIndPaymentResult", "Cập nhật thông tin giao dịch không thành công! " + ex.ToString()));
                }
            }
            catch (Exception ex)
            {
                jObject = JObject.FromObject(new
                {
                    apiname = "egas_indpaymentresult",

                    responseDateToTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    resultCode = "01",
                    Description = "UNSUCCESS| Error JObject to AmountRequest! " + ex.ToString()
                });

                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDIndPaymentResult", "Error JObject to AmountRequest " + ex.ToString()));
            }

            return jObject;
        }
    }
}
