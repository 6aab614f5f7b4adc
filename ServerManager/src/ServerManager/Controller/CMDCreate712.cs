/*
 * Handles one request for a point-of-sale terminal and work period. It reads paid pay-log rows
 * from the Agas database whose EINV is still null and turns each grouped row into a PrEgas,
 * wrapped in its own ToPrEgas. It then issues an invoice for each through either
 * ServiceEINVVNPT.createAllVNPT or Utils.CallEgasCreateTransaction, chosen by server
 * configuration. A second connection from DBUtils.OpenDB serves the customer and duplicate checks
 * and the local creation path. The reply's ret is "00" when the pass finishes, even if some
 * transactions failed, and "01" with the exception text when anything throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.OleDb;
using ADODB;
using Common.Utilities;
using ServerManager.Utilities;
using Newtonsoft.Json.Linq;
using VNPTAPI;
using VNPTAPI.Model;
using System.Numerics;
using Utils = VNPTAPI.Utilities.Utils;

namespace ServerManager.Controller
{
    public class CMDCreate712
    {
        /// <summary>
        /// Never throws to the caller: every exception ends in the outer catch and becomes a ret
        /// "01" response. Reads the keys "apiname", "workperiodid" and "posid" from request; a
        /// missing key makes ToString fail on null, which takes that same error path.
        /// </summary>
        public static JObject responseCreate712(JObject request)
        {
            JObject response = null;

            // cn is the Agas connection used for the query; cnVT is opened only when at least one
            // transaction was found, so it stays null otherwise and the finally block skips it.
            ADODB.Connection cn = null, cnVT = null;
            // This recordset is replaced by the one cmd.Execute returns, and the finally block
            // closes whichever one rs refers to last.
            ADODB.Recordset rs = new ADODB.Recordset();


            try
            {
                // Opened outside the inner try, so if opening fails the finally block does not run
                // and the outer catch reports the error directly.
                DBUtils.OpenDBAgas(ref cn);
                rs.ActiveConnection = cn;
                try
                {
                    string apiname = request["apiname"].ToString();
                    string WorkPeriodId = request["workperiodid"].ToString();
                    string PosId = request["posid"].ToString();


                    // Holds one entry per grouped query row and drives the invoice loop further
                    // down.
                    List<ToPrEgas> prEgasToList = new List<ToPrEgas>();                    

                    // Collects "txnId:code " pairs for each transaction whose invoice call did not
                    // return OK or ERRH. It becomes the response description and stays empty when
                    // nothing failed.
                    string listError = "";

                    // With an empty terminal or work period no query runs, the list stays empty,
                    // and the reply is ret "00" with an empty description.
                    if (!string.IsNullOrEmpty(PosId) && !string.IsNullOrEmpty(WorkPeriodId))
                    {
                        List<VNPTAPI.Model.PrEgas> prEgasList = new List<VNPTAPI.Model.PrEgas>();
                        ADODB.Command cmd = new ADODB.Command();
                        cmd.ActiveConnection = cn;
                        cmd.CommandType = CommandTypeEnum.adCmdText;
                        // The inner select keeps only pay-log rows with pump transaction type 7,
                        // method 9, state '00', a non-zero amount and no EINV, joined to UnitLog
                        // rows flagged 1. The outer WHERE runs before GROUP BY, so it drops
                        // individual negative rows. Matching rows are then summed, so PayAmt, qty
                        // and RemainingAmount are totals and PayResDate is the earliest. qty is
                        // PAYAmt divided by PayPrice rounded to 4 places, for example 100000 /
                        // 23450 gives 4.2644, and it is 0 when PayPrice is not positive.
                        cmd.CommandText = @"
                            Select prdI, TxnId, Sum(PAYAmt) PayAmt, PayPrice,  Sum(qty) qty, CardHolderName, PayType, CustCode, CardNumber, Sum(RemainingAmount) RemainingAmount, 
		                    MerchantId, Min(PayResDate) PayResDate, T, licenseid, PAYRefNo,
		                    PAYRequestId, PAYReqDate, CalAmt, sendBRITETORStatus, AprovalCode, PAYState, PAYInfo, BankCode, EntryMode, posworkperiod, invoicenumber, VoucherState, VoucherPoint, VoucherID,
		                    AYDate, Volume, Amount, StartTime, COALESCE(WsCode, ?) WsCode, PumpIdEgas2, LogId, ClientId 
		                    FROM (	
		                        Select P.I prdI, Pa.TxnId, PAYAmt, PayPrice, Case When PayPrice > 0 Then ROUND(COALESCE(PAYAmt, 0)/PayPrice, 4) Else 0 End qty, CardHolderName, PayType, CustCode, CardNumber, 
		                        RemainingAmount, MerchantId, PayResDate, T, licenseid, PAYRefNo, Pa.ProductId prdC, P.N prdN,
		                        Pa.PAYRequestId, Pa.PAYReqDate, Pa.CalAmt, Pa.sendBRITETORStatus, Pa.AprovalCode, Pa.PAYState, Pa.PAYInfo, Pa.BankCode, Pa.EntryMode, Pa.WSId posworkperiod, Pa.invoicenumber, Pa.i1 VoucherState, Pa.i2 VoucherPoint, Pa.var2 VoucherID,
		                        Uni.AYDate, Uni.Volume, Uni.Amount, COALESCE(Uni.StartTime, Uni.AyDate) StartTime, Uni.WsCode, Uni.PumpIdEgas2, Uni.I LogId, Pa.ClientId
		                        From PayLog Pa
		                        Left join P On P.C = Pa.ProductId
		                        Inner Join UnitLog Uni On Uni.txnid = Pa.TxnId And Uni.Flag = 1 
		                        Where Pa.PumpTranType = 7  And T = 9 
		                        And Pa.txnid is not null And Pa.productid is not null
		                        And paystate = '00' And Coalesce(PayAmt,0) <> 0
		                        And EINV is null
		                        And Pa.TerminalId = ?
		                        And Uni.WsCode = ?
		                    ) Sub 
		                    Where PayAmt >  0 
		                    Group by prdI, TxnId, PayPrice, CardHolderName, PayType,CustCode, CardNumber, MerchantId, T,licenseid, PAYRefNo,
		                    PAYRequestId, PAYReqDate, CalAmt, sendBRITETORStatus, AprovalCode, PAYState, PAYInfo, BankCode, EntryMode, posworkperiod, invoicenumber, VoucherState, VoucherPoint, VoucherID, AYDate, Volume, Amount, StartTime, WsCode, PumpIdEgas2, LogId, ClientId";
                        // The "?" markers are bound by position, so the three parameters must be
                        // appended in this order: the COALESCE default for WsCode, then
                        // TerminalId, then WsCode. WorkPeriodId fills both the first and third
                        // slots. Each size is the string length, with a minimum of 1.
                        cmd.Parameters.Append(cmd.CreateParameter("DefaultWsCode", DataTypeEnum.adVarWChar, ParameterDirectionEnum.adParamInput, Math.Max(1, WorkPeriodId.Length), WorkPeriodId));
                        cmd.Parameters.Append(cmd.CreateParameter("TerminalId", DataTypeEnum.adVarWChar, ParameterDirectionEnum.adParamInput, Math.Max(1, PosId.Length), PosId));
                        cmd.Parameters.Append(cmd.CreateParameter("WsCode", DataTypeEnum.adVarWChar, ParameterDirectionEnum.adParamInput, Math.Max(1, WorkPeriodId.Length), WorkPeriodId));
                        object recordsAffected;
                        // Type.Missing tells Execute to use the parameters already appended
                        // instead of a new parameter array.
                        object cmdParameters = Type.Missing;
                        rs = cmd.Execute(out recordsAffected, ref cmdParameters, (int)CommandTypeEnum.adCmdText);

                        // Writes a version of the query with the values inserted as text to the
                        // console. It is only printed and never executed; the recordset comes from
                        // the parameterised command above.
                        Console.WriteLine(@"
                            Select prdI, TxnId, Sum(PAYAmt) PayAmt, PayPrice,  Sum(qty) qty, CardHolderName, PayType, CustCode, CardNumber, Sum(RemainingAmount) RemainingAmount, 
		                    MerchantId, Min(PayResDate) PayResDate, T, licenseid, PAYRefNo,
		                    PAYRequestId, PAYReqDate, CalAmt, sendBRITETORStatus, AprovalCode, PAYState, PAYInfo, BankCode, EntryMode, posworkperiod, invoicenumber, VoucherState, VoucherPoint, VoucherID,
		                    AYDate, Volume, Amount, StartTime, COALESCE(WsCode, '" + WorkPeriodId + @"') WsCode, PumpIdEgas2, LogId
		                    FROM (	
		                        Select P.I prdI, Pa.TxnId, PAYAmt, PayPrice, Case When PayPrice > 0 Then ROUND(COALESCE(PAYAmt, 0)/PayPrice, 4) Else 0 End qty, CardHolderName, PayType, CustCode, CardNumber, 
		                        RemainingAmount, MerchantId, PayResDate, T, licenseid, PAYRefNo, Pa.ProductId prdC, P.N prdN,
		                        Pa.PAYRequestId, Pa.PAYReqDate, Pa.CalAmt, Pa.sendBRITETORStatus, Pa.AprovalCode, Pa.PAYState, Pa.PAYInfo, Pa.BankCode, Pa.EntryMode, Pa.WSId posworkperiod, Pa.invoicenumber, Pa.i1 VoucherState, Pa.i2 VoucherPoint, Pa.var2 VoucherID,
		                        Uni.AYDate, Uni.Volume, Uni.Amount, COALESCE(Uni.StartTime, Uni.AyDate) StartTime, Uni.WsCode, Uni.PumpIdEgas2, Uni.I LogId
		                        From PayLog Pa
		                        Left join P On P.C = Pa.ProductId
		                        Inner Join UnitLog Uni On Uni.txnid = Pa.TxnId And Uni.Flag = 1 
		                        Where Pa.PumpTranType = 7  And T = 9 
		                        And Pa.txnid is not null And Pa.productid is not null
		                        And paystate = '00' And Coalesce(PayAmt,0) <> 0
		                        And EINV is null
		                        And Pa.TerminalId = " + ValidationUtil.valOrNull(PosId) + @"
		                        And Uni.WsCode = " + ValidationUtil.valOrNull(WorkPeriodId) + @"
		                    ) Sub 
		                    Where PayAmt >  0 
		                    Group by prdI, TxnId, PayPrice, CardHolderName, PayType,CustCode, CardNumber, MerchantId, T,licenseid, PAYRefNo,
		                    PAYRequestId, PAYReqDate, CalAmt, sendBRITETORStatus, AprovalCode, PAYState, PAYInfo, BankCode, EntryMode, posworkperiod, invoicenumber, VoucherState, VoucherPoint, VoucherID, AYDate, Volume, Amount, StartTime, WsCode, PumpIdEgas2, LogId");
                        // Each grouped row becomes exactly one ToPrEgas holding a single PrEgas.
                        while (!rs.EOF)
                        {
                            // A new list is made per row; reusing one list would leave every
                            // ToPrEgas sharing the same growing list of lines.
                            prEgasList = new List<VNPTAPI.Model.PrEgas>();

                            string prdId = rs.Fields["prdI"].Value is DBNull ? "" : rs.Fields["prdI"].Value.ToString();
                            decimal payPrice = rs.Fields["PayPrice"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["PayPrice"].Value.ToString());
                            decimal qty = rs.Fields["qty"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["qty"].Value.ToString());
                            string CustCardNo = rs.Fields["CardHolderName"].Value is DBNull ? "" : rs.Fields["CardHolderName"].Value.ToString();
                            string PayMethod = rs.Fields["T"].Value is DBNull ? "" : rs.Fields["T"].Value.ToString();
                            string PayRefNo = rs.Fields["PAYRefNo"].Value is DBNull ? "" : rs.Fields["PAYRefNo"].Value.ToString();
                            string licenseid = rs.Fields["licenseid"].Value is DBNull ? "" : rs.Fields["licenseid"].Value.ToString();

                            // The constructor gets the values read with explicit DBNull checks;
                            // the property assignments below use the Utils.*Null converters on the
                            // raw field values.
                            PrEgas prEgas = new VNPTAPI.Model.PrEgas(prdId, payPrice, Utils.DecimNull(rs.Fields["PayAmt"].Value), qty, CustCardNo, PayMethod, PayRefNo, licenseid);
                            prEgas.LogID = Utils.StrNull(rs.Fields["LogID"].Value);
                            prEgas.SalePrice = Utils.DecimNull(rs.Fields["PayPrice"].Value);
                            // RetTime, LogTime and EndTime all take the unit log's AYDate.
                            // StartTime falls back to AYDate in SQL when UnitLog.StartTime is
                            // null.
                            prEgas.RetTime = Utils.CLngNull(rs.Fields["AYDate"].Value);
                            prEgas.RetAmt = Utils.DecimNull(rs.Fields["Amount"].Value);
                            prEgas.RetQty = Utils.DecimNull(rs.Fields["Volume"].Value);
                            prEgas.LogTime = Utils.CLngNull(rs.Fields["AYDate"].Value);
                            prEgas.StartTime = Utils.CLngNull(rs.Fields["StartTime"].Value);
                            prEgas.EndTime = Utils.CLngNull(rs.Fields["AYDate"].Value);
                            prEgas.LogType = 0;
                            // Fixed at 7 to match the query filter Pa.PumpTranType = 7, in the
                            // same way every row's T is 9 because of the filter T = 9.
                            prEgas.PumpTranType = 7;
                            prEgas.MerchantID = Utils.StrNull(rs.Fields["MerchantId"].Value);
                            // The terminal comes from the request, not from the row; the query
                            // already restricts rows to this terminal.
                            prEgas.TerminalID = PosId;
                            prEgas.PayReqID = Utils.StrNull(rs.Fields["PAYRequestId"].Value);
                            prEgas.PayResTime = Utils.CLngNull(rs.Fields["PayResDate"].Value);
                            prEgas.PayRefNo = Utils.StrNull(rs.Fields["PAYRefNo"].Value);
                            prEgas.SendBRITETORAmt = Utils.DecimNull(rs.Fields["PayAmt"].Value);
                            prEgas.PayMethod = Utils.CLngNull(rs.Fields["T"].Value);
                            prEgas.CustCardNo = Utils.StrNull(rs.Fields["CardHolderName"].Value);
                            prEgas.AprovalCode = Utils.StrNull(rs.Fields["AprovalCode"].Value);
                            prEgas.PayState = Utils.StrNull(rs.Fields["PAYState"].Value);
                            prEgas.PayInfo = Utils.StrNull(rs.Fields["PAYInfo"].Value);
                            prEgas.BankCode = Utils.StrNull(rs.Fields["BankCode"].Value);
                            prEgas.RemainingAmt = Utils.DecimNull(rs.Fields["RemainingAmount"].Value);
                            prEgas.PayType = Utils.CLngNull(rs.Fields["PayType"].Value);
                            prEgas.CustCardHash = Utils.StrNull(rs.Fields["CardNumber"].Value);
                            prEgas.PosEntryMode = Utils.StrNull(rs.Fields["EntryMode"].Value);
                            prEgas.PosWorkPeriod = Utils.StrNull(rs.Fields["posworkperiod"].Value);
                            prEgas.InvNo = Utils.StrNull(rs.Fields["invoicenumber"].Value);
                            prEgas.SendBritetorStatus = Utils.CLngNull(rs.Fields["sendBRITETORStatus"].Value);
                            prEgas.VoucherState = Utils.CLngNull(rs.Fields["VoucherState"].Value);
                            prEgas.VoucherPoint = Utils.DecimNull(rs.Fields["VoucherPoint"].Value);
                            prEgas.VoucherID = Utils.CLngNull(rs.Fields["VoucherID"].Value);
                            prEgas.PumpId = Utils.CLngNull(rs.Fields["PumpIdEgas2"].Value);
                            // TimeTran is filled from the ClientId column.
                            prEgas.TimeTran = Utils.CIntNull(rs.Fields["ClientId"].Value);

                            prEgasList.Add(prEgas);

                            string custCode = rs.Fields["CustCode"].Value is DBNull ? "" : rs.Fields["CustCode"].Value.ToString();
                            long StartTime = Utils.CLngNull(rs.Fields["StartTime"].Value);
                            decimal txnId = Utils.DecimNull(rs.Fields["TxnId"].Value);
                            string wsCode = Utils.StrNull(rs.Fields["WsCode"].Value);
                            // WsCode in the row falls back to WorkPeriodId through COALESCE,
                            // although the inner filter already requires it to equal WorkPeriodId.
                            prEgasToList.Add(new ToPrEgas(StartTime, txnId, custCode, wsCode, prEgasList));
                            rs.MoveNext();
                        }
                        // Closing here frees the recordset before the invoice loop; the state
                        // check in finally avoids closing it a second time.
                        if (rs.State != (int)ObjectStateEnum.adStateClosed)
                            rs.Close();
                    }


                    if (prEgasToList.Count > 0)
                    {
                        ADODB.Recordset rsVT = new ADODB.Recordset();
                        // Invoice data goes through a separate connection from DBUtils.OpenDB
                        // rather than the Agas connection cn.
                        DBUtils.OpenDB(ref cnVT);
                        rsVT.ActiveConnection = cnVT;

                        // Both codes are passed unchanged to whichever invoice-creation call runs
                        // for each transaction.
                        string generalInvoiceInfTypeId = "711";
                        string codeTransType = "T2011";

                        // A failure in one item's call is recorded in listError and the loop
                        // continues. An exception, for example from a short result string, aborts
                        // the remaining items and the whole request returns "01".
                        foreach (var itemToPrEgas in prEgasToList)
                        {
                            //Check BRITETOR
                            long CustcodeCheck = Utils.getCustIdFromBritetorIdOrTax(itemToPrEgas.BritetorId, rsVT);
                            // A customer id of 0 means no customer was resolved, and the
                            // transaction is skipped silently without adding to listError.
                            if (CustcodeCheck == 0) continue;

                            // Check nếu tài sản đã có 712 thì bỏ qua
                            if (Utils.getTransByTxnid(rsVT, itemToPrEgas.TxnId, "9") != "") continue;

                            string strResult = "";
                            StringBuilder strbBuff = new StringBuilder();
                            string[] strResultList;
                            string entryNumber = "", einv_issue_result = "", einv_issue_no = "", EINV = "", errorMessage = "";
                            // When createTransactionYourSelf is set, the invoice is built locally
                            // over cnVT; otherwise the work is delegated to
                            // CallEgasCreateTransaction.
                            if (SocketManager.serverConfig.createTransactionYourSelf)
                            {
                                strResult = VNPTAPI.ServiceEINVVNPT.createAllVNPT(
                                    generalInvoiceInfTypeId, codeTransType, itemToPrEgas.PrEgasList,
                                    itemToPrEgas.BritetorId, "", "", "", "",
                                    SocketManager.StationCode, itemToPrEgas.wsCode, cnVT, ref strbBuff, itemToPrEgas.TxnId, itemToPrEgas.TransDate,
                                    "9", "2", 0, "2", "");
                            }
                            else
                            {
                                
                                // TxnId is a decimal; formatting it with "0" gives a digits-only
                                // string that BigInteger.Parse accepts, for example 123456 becomes
                                // "123456".
                                strResult = ServerManager.Utilities.Utils.CallEgasCreateTransaction(true,
                                    itemToPrEgas.wsCode, itemToPrEgas.TransDate, BigInteger.Parse(itemToPrEgas.TxnId.ToString("0")),
                                    generalInvoiceInfTypeId, 1, itemToPrEgas.PrEgasList,
                                    itemToPrEgas.BritetorId,
                                    "", "", "", "",
                                    "9", ref strbBuff, "2", "");
                            }
                            // The result is a '|'-separated string whose first piece selects the
                            // branch below.
                            strResultList = strResult.Split('|');

                            // For "OK", entry number, EINV, issue number and message sit at pieces
                            // 1, 6, 9 and 10. The string therefore needs at least 11 pieces, or
                            // indexing throws.
                            if (strResultList[0].Equals("OK"))
                            {
                                entryNumber = strResultList[1];
                                einv_issue_result = strResultList[2];
                                einv_issue_no = strResultList[9];
                                EINV = strResultList[6];
                                errorMessage = strResultList[10];

                                ServerManager.Utilities.Utils.UpdateVocherToPayLog(EINV, entryNumber,
                                        BigInteger.Parse(itemToPrEgas.TxnId.ToString("0")), null, 0, true);
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDCreateInvoice: ",
                                        "Tạo thành công 711 cho txnId " + itemToPrEgas.TxnId + ": " + strbBuff.ToString()));
                            }
                            else if (strResultList[0].Equals("ERRH"))
                            {
                                // "ERRH" results carry the same fields one position earlier (EINV
                                // at 5, issue number at 8, message at 9), and they are stored and
                                // logged like a success.
                                entryNumber = strResultList[1];
                                einv_issue_result = strResultList[2];
                                einv_issue_no = strResultList[8];
                                EINV = strResultList[5];
                                errorMessage = strResultList[9];

                                // Writing EINV back to the pay log is what makes the query's "EINV
                                // is null" filter exclude this transaction on later requests.
                                ServerManager.Utilities.Utils.UpdateVocherToPayLog(EINV, entryNumber,
                                        BigInteger.Parse(itemToPrEgas.TxnId.ToString("0")), null, 0, true);
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDCreateInvoice: ",
                                        "Tạo thành công 711 cho txnId " + itemToPrEgas.TxnId + ": " + strbBuff.ToString()));
                            }
                            else
                            {
                                // Appends the transaction id and the status piece, for example
                                // "1001:X ", with a trailing space separating entries.
                                listError += String.Format("{0}:{1} ", itemToPrEgas.TxnId, strResultList[0]);
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDCreateInvoice: ",
                                        "Tạo không thành công 711 cho txnId " + itemToPrEgas.TxnId + ": " + strbBuff.ToString()));
                            }
                        }
                        // Closed as soon as the loop finishes; the finally block also closes cnVT
                        // when it is not null, covering the case where the loop throws.
                        DBUtils.CloseDB(ref cnVT);                        
                    }

                    // Built only when the whole pass completes. ret "00" does not mean every
                    // invoice succeeded, and callers must inspect description.
                    response = JObject.FromObject(new
                    {
                        ret = "00",
                        responseTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        description = listError
                    });
                }
                catch (Exception ex)
                {
                    // Rethrows with the full exception text as the message, so the outer catch's
                    // description carries the inner stack trace. The finally block runs before the
                    // outer catch.
                    throw new Exception(ex.ToString());
                }
                finally
                {
                    // Closes rs, the Agas connection and, if opened, cnVT on both the normal and
                    // the exception path.
                    if (rs.State != (int)ObjectStateEnum.adStateClosed) rs.Close();
                    DBUtils.CloseDB(ref cn);
                    if (cnVT != null) DBUtils.CloseDB(ref cnVT);
                }
            }
            catch (Exception ex)
            {
                // Also reached when opening the Agas connection fails, because that call sits
                // outside the inner try.
                response = JObject.FromObject(new
                {
                    ret = "01",
                    responseTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    description = ex.ToString()
                });
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDCreate712", "ERR: " + ex.ToString()));
            }

            // Never null on return: either the inner block or the outer catch has set response.
            return response;
        }


    }
}
