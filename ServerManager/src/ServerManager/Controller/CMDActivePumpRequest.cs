/*
 * Handles an active-pump request. It turns the incoming JSON into an AmountRequest, resolves the
 * product id and runs Utils.calculateAmountRequest with pump transaction type "2". It then inserts
 * one PayLog row built from the request and the computed quantity, amount and price. A generated
 * TxnId ties that row to the reply and, when the insert succeeds, to a start time kept in
 * SocketManager.CCD_TXNID_STARTTIME. Failures become a "01" reply and are also queued to
 * SocketManager.threadWriteToFile, and the connection is closed in a finally block.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Globalization;
using VNPTAPI; 
using Common.Utilities;
using VNPTAPI.Utilities;
using BOSL; 
using System.Numerics;
using ServerManager.Utilities;
using ServerManager.Models;

namespace ServerManager.Controller 
{
    public class CMDActivePumpRequest 
    { 
        /// <summary>
        /// Failures are turned into replies rather than thrown. Errors from deserializing the
        /// request or opening the connection land in the outer catch, and errors after that land in
        /// the inner catch.
        /// </summary>
        public static JObject responseActivePumpRequest(JObject request)
        { 
            JObject JObjReturn = null; 
            try 
            {
                
                    // Taken before any database work, so the start time stored for the TxnId on
                    // success comes before the calculation and the insert.
                    DateTime startTime = DateTime.Now; 
                    AmountRequest ar = request.ToObject<AmountRequest>(); 
                    //OpenDatabase
                    ADODB.Connection conn = null;
                    ADODB.Recordset rs = new ADODB.Recordset();
                    DBUtils.OpenDBAgas(ref conn);
                    rs.ActiveConnection = conn;
                    try
                    {

                        //tinh toan de tra ve... 
                        string sendBritetorStatus = "-1";
                        decimal priceKTM = 0;
                        // Dashes become slashes before the strings go to
                        // localsetting.DateTimeParse. A null requestdate or transdate throws here
                        // and is answered by the inner catch.
                        string requestDate = ar.requestdate.Replace('-', '/');
                        string transDate = ar.transdate.Replace('-', '/');
                        // A failed product lookup is swallowed, so ar.productid keeps whatever
                        // value came in the request JSON.
                        try { ar.productid = Int64.Parse(VNPTAPI.Utilities.Utils.getIdByC("P", ar.productcode, conn)); } catch { }
                        // Pump transaction type "2" is passed with priceKTM and retAmt both zero
                        // and the request price in the price slot. The returned table supplies
                        // qtyKTM, amtKTM and priceKTM for both the insert and the reply.
                        Hashtable amt = ServerManager.Utilities.Utils.calculateAmountRequest("2", ar.orderamount, ar.quantity,
                            priceKTM, ar.price, 0, ar.productid,
                            localsetting.DateTimeParse(ref requestDate), ar.bankcode, ar.cardtype, ar.trantype, ar.plxid, ar.PosGrp);
                        
                       
                        // posid seeds the TxnId when present, otherwise productcode. The same
                        // value becomes the PayLog TxnId, the start-time key and the reply txnid.
                        BigInteger TxnId = ServerManager.Utilities.Utils.genTxnIdByPosId(ar.posid != null ? ar.posid : ar.productcode, 0, 0); 
                        //inser paylog
                        string strAddPayLog = "Insert into PayLog "
                            +"(LogId, productid, pumpid, TxnId, PayRequestId, PayRefNo, PayResDate, "
                            + "PayQty, PayAmt, PayPrice, WSId, CardHolderName, T, CustCode, invoicenumber, PayState, "
                            + "BankCode, PumpTranType, SySD, licenseid, posworkperiod, terminalid, MerchantId, sendBRITETORStatus, PayType, CardNumber, EntryMode) "
                            +"Values ("
                            + sqlNumber(ar.requestid) + ", "  //LogId
                            + ValidationUtil.valOrNull(ar.productcode) + ", "    //productid 
                            + sqlNumber(ar.pumpid) + ", "       //pumpid
                            + TxnId.ToString() + ", "   //txnid
                            + sqlNumber(ar.requestid) + ", "   //PayRequestId
                            + ValidationUtil.valOrNull(ar.refnumber) + ", "   //PayRefNo
                            + localsetting.DateTimeParse(ref transDate) + ", "   //PayResDate
                            + decimal.Parse(amt["qtyKTM"].ToString()) + ", " //PayQty
                            + decimal.Parse(amt["amtKTM"].ToString()) + ", "  //PayAmt      
                            + decimal.Parse(amt["priceKTM"].ToString()) + ", "    //PayPrice 
                            + ValidationUtil.valOrNull(ar.workperiodid) + ", "   //WSId
                            + ValidationUtil.valOrNull(ar.cardno) + ", "  //CardHolderName
                            + sqlNumber(ar.trantype) + ", "     // TranType
                            + ValidationUtil.valOrNull(ar.plxid) + ", "   //CustCode
                            + ValidationUtil.valOrNull(ar.invoicenumber) + ", "   //invoicenumber
                            + ValidationUtil.valOrNull(ar.statuscode) + ", "  //PayState
                            + ValidationUtil.valOrNull(ar.bankcode) + ", "    //bankcode
                            + "2" + ", "    //PumpTranType
                            + localsetting.SQLgetDate()+ ", " //syduyet
                            + ValidationUtil.valOrNull(ar.licenseid) + ", "   //licenseid
                            + ValidationUtil.valOrNull(ar.posworkperiod) + ", "   //posworkperiod
                            + ValidationUtil.valOrNull(ar.posid) + ", "   //terminalid
                            + ValidationUtil.valOrNull(ar.storecode) + ", "   //MerchantId
                            + ValidationUtil.valOrNull(sendBritetorStatus) + ", "   //sendBRITETORStatus
                            + " 1 , " //payType 
                            + ValidationUtil.valOrNull(ar.cardnumber) + ", " // CardNumber
                            + ValidationUtil.valOrNull(ar.entrymode)  //EntryMode
                            + ");";

                        string statusCode = "";
                        decimal PayQty = decimal.Parse(amt["qtyKTM"].ToString());
                        decimal PayAmt = 0;
                        // PayAmt uses the computed amount only when the request price matches the
                        // computed priceKTM; otherwise it is recomputed from the request price.
                        // For example, qtyKTM 10 at a computed price of 20000 with a request price
                        // of 21000 gives 10 * 21000 = 210000.
                        if (ar.price == decimal.Parse(amt["priceKTM"].ToString())) //neu = Gia tat toan thi tinh tat toan 
                        {
                            PayAmt = decimal.Parse(amt["amtKTM"].ToString());
                        }
                        else //nguoc lai gia = amount/qty the lay qty*price
                        {
                            PayAmt = decimal.Parse(amt["qtyKTM"].ToString()) * ar.price;
                        }
                        
                        long affectedRows = 1;
                        // Only the exact return string "SUCCESSFUL" counts as a stored row. Any
                        // other result gives statuscode "01" and records no start time.
                        if (DatabaseUtils.executeSQL(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name, strAddPayLog, "PayLog", ref affectedRows, "I", SocketManager.threadWriteToFile) == "SUCCESSFUL") 
                        { 
                            statusCode = "00";
                            // AddOrUpdate overwrites any earlier start time under the same TxnId
                            // string, so the entry holds this request's time.
                            SocketManager.CCD_TXNID_STARTTIME.AddOrUpdate(TxnId.ToString(),
                                key => startTime,//Insert
                                (key, value) => startTime);//Update
                        } 
                        else 
                        {
                            statusCode = "01";
                        }
                        // The reply reports qty as the computed qtyKTM and amount as PayAmt
                        // whether or not the insert succeeded.
                        JObjReturn = JObject.FromObject(new //Tra lai ket qua 
                        {
                            apiname = ar.apiname,
                            requestid = ar.requestid,
                            transdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                            statuscode = statusCode,
                            txnid = TxnId,
                            pumpid = ar.pumpid,
                            qty = PayQty,
                            amount = PayAmt,
                        });
                    }
                    catch (Exception e)
                    {
                        // ar is already deserialized here, so the error reply can echo apiname and
                        // requestid along with the full exception text.
                        JObjReturn = JObject.FromObject(new
                        {
                            apiname = ar.apiname,
                            requestid = ar.requestid,
                            transdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                            statuscode = "01",
                            message = "UNSUCCESS| Khong update duoc PayLog! " + Environment.NewLine + e.ToString(),
                        });
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name, "Lỗi khi update Paylog: " + e.ToString()));
                    }
                    finally
                    {
                     // Runs on every path, so the connection opened by DBUtils.OpenDBAgas is
                     // closed even after an exception.
                     if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                         rs.Close();
                     DBUtils.CloseDB(ref conn);
                    }
                
                     
            } 
            catch (Exception ex) 
            {
                // Reached when deserialization or opening the connection fails and ar may not
                // exist, so apiname is fixed and requestid is left out.
                JObjReturn = JObject.FromObject(new
                {
                    apiname = "egas_activepumprequest",
                    transdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    statuscode = "01",
                    message = "UNSUCCESS| Error JObject to AmountRequest! " + Environment.NewLine + ex.ToString(),
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name, "Error JObject to AmountRequest " + ex.ToString()));
            } 

            return JObjReturn;
        }

        /// <summary>
        /// Returns the input unchanged when it parses as an invariant-culture decimal with an
        /// optional sign and decimal point, and the literal NULL for the SQL text otherwise. For
        /// example, "12.5" stays "12.5", while null, "1,000" and " 12" (leading space) all give
        /// "NULL".
        /// </summary>
        private static string sqlNumber(string value)
        {
            decimal number;
            return decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number) ? value : "NULL";
        }
    }
}
