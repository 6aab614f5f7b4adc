/*
 * Computes the amounts for an amount request and writes no payment row. Retail requests (pump
 * transaction type "2") take the product code and price from the request. TTS requests with a
 * txnid first delete the PayLog rows for that txnid, then read the product, sale price and
 * returned amount and quantity from the PumpLOG row. Pay-by-point requests move the point value
 * out of the amount before Utils.calculateAmountRequest runs, and the resulting table is packed
 * into a "00" reply. Any failure gives a "01" reply and a queued error log.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using VNPTAPI;
using Common.Utilities;
using VNPTAPI.Utilities;
using BOSL;
using System.Numerics;
using ServerManager.Utilities;
using ServerManager.Models;

namespace ServerManager.Controller
{
    public class CMDAmountRequest 
    { 
        public static JObject responseAmountRequest(JObject request)
        {
            JObject JObjReturn = null; 
            try
            {
                
                AmountRequest ar = request.ToObject<AmountRequest>();
                    //OpenDatabase
                    ADODB.Connection conn = null;
                    ADODB.Recordset rs = new ADODB.Recordset();
                    DBUtils.OpenDBAgas(ref conn);
                    rs.ActiveConnection = conn;
                    try
                    {
                        string requestDate = ar.requestdate.Replace('-', '/');
                        BigInteger txnid = 0;
                        long productid = 0;
                        string strProductId = "";
                        decimal priceKTM = 0;
                        decimal priceTM = 0;
                        decimal retAmt = 0;
                        decimal retQty = 0; 
                        // Decided once from trantype and used twice: to adjust the inputs before
                        // the calculation and to pick reply values after it.
                        bool bPayByPoint = TransType.IsPayByPoint(ar.trantype);
                        // Any other pump transaction type leaves strProductId empty and every
                        // price at zero. A TTS type with txnid 0 still reaches the calculation
                        // that way and gets a "00" reply.
                        if (ar.pumptrantype == "2") //Ban le 
                        {
                            strProductId = ar.productcode;
                            priceTM = ar.price;
                        }
                        else if (PumpTranType.IsTTS(ar.pumptrantype) && ar.txnid != 0)
                        {
                            txnid = ar.txnid;

                            // The delete runs before the PumpLOG lookup and stays done if the
                            // lookup then throws. PayLog is the table CMDActivePumpRequest inserts
                            // into with its generated TxnId.
                            rs.Open("DELETE PayLog where txnId = " + txnid, System.Reflection.Missing.Value, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                            rs.Open("SELECT ProductI, SalePrice, retAmt, retQty, strDiscountStatus from PumpLOG where I = " + txnid, System.Reflection.Missing.Value, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);

                            // A missing PumpLOG row throws and produces a "01" reply. Null columns
                            // fall back to the request product code or to zero.
                            if (!rs.EOF)
                            {
                                string strDiscountStatus = (rs.Fields["strDiscountStatus"].Value is DBNull) ? "" : rs.Fields["strDiscountStatus"].Value.ToString(); 
                                    strProductId = (rs.Fields["ProductI"].Value is DBNull ? ar.productcode : rs.Fields["ProductI"].Value.ToString());
                                
                                priceKTM = rs.Fields["SalePrice"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["SalePrice"].Value.ToString());
                                retAmt = rs.Fields["retAmt"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["retAmt"].Value.ToString());
                                retQty = rs.Fields["retQty"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["retQty"].Value.ToString());
                            }
                            else
                                throw new Exception("Không xác định được PumpLog qua txnid!");
                            rs.Close();
                        }
                        // Lookup failures are swallowed, leaving productid at 0.
                        try { productid = Int64.Parse(VNPTAPI.Utilities.Utils.getIdByC("P", strProductId, conn)); } catch { }
                        if(bPayByPoint)
                        {
                            // Points are converted to quantity at priceKTM, rounded to three
                            // places away from zero, and taken off retAmt. For example, 50000
                            // points at 20000 remove 2.5, so a retAmt of 10 becomes 7.5. With
                            // priceKTM 0, retAmt is kept but ar.amount is still reduced by the
                            // points.
                            retAmt = retAmt - (priceKTM > 0 ? Math.Round(ar.point / priceKTM, 3, MidpointRounding.AwayFromZero) : 0);
                            ar.amount -= ar.point; 
                        }
                        Hashtable amt = ServerManager.Utilities.Utils.calculateAmountRequest(ar.pumptrantype, ar.amount, ar.quantity,
                            priceKTM, priceTM, retAmt, productid,
                            localsetting.DateTimeParse(ref requestDate), ar.bankcode, ar.cardtype, ar.trantype, ar.plxid, ar.PosGrp);

                        // statusCode is fixed, so the branch below depends only on pumptrantype:
                        // TTS types or "2" get a reply, and any other type throws.
                        string statusCode = "SUCCESSFUL";
                        if((PumpTranType.IsTTS(ar.pumptrantype) && statusCode == "SUCCESSFUL")  || ar.pumptrantype == "2" ) {
                            // Reply fields carry the computed values under these names: pumpid is
                            // priceKTM, licenseid is priceKTM or priceTM, posworkperiod is amtKTM,
                            // storecode is qtyKTM, and productcode is the point quantity or qtyTM.
                            // Each long cast truncates toward zero. quantity is storecode plus
                            // productcode (e.g. 7.5 + 2.5 = 10), and a point payment adds the
                            // points back onto amtKTM for amount.
                            JObjReturn = JObject.FromObject(new
                            {
                                apiname = ar.apiname,
                                requestid = ar.requestid,
                                transdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                statuscode = "00",
                                pumpid = (long) decimal.Parse(amt["priceKTM"].ToString()),
                                licenseid = bPayByPoint ? (long)priceKTM : (long)decimal.Parse(amt["priceTM"].ToString()) , 
                                posworkperiod = (long)decimal.Parse(amt["amtKTM"].ToString()), 
                                totalqty = bPayByPoint ? 0 : (long)decimal.Parse(amt["amtTM"].ToString()),
                                posid = ar.point,
                                storecode = Math.Round(decimal.Parse(amt["qtyKTM"].ToString()), 3, MidpointRounding.AwayFromZero),
                                productcode = bPayByPoint ? priceKTM > 0 ? Math.Round(ar.point / priceKTM, 3, MidpointRounding.AwayFromZero) : 0 : Math.Round(decimal.Parse(amt["qtyTM"].ToString()), 3, MidpointRounding.AwayFromZero), 
                                quantity = Math.Round(decimal.Parse(amt["qtyKTM"].ToString()), 3, MidpointRounding.AwayFromZero) + (bPayByPoint ? priceKTM > 0 ? Math.Round(ar.point / priceKTM, 3, MidpointRounding.AwayFromZero) : 0 : Math.Round(decimal.Parse(amt["qtyTM"].ToString()), 3, MidpointRounding.AwayFromZero)), 
                                amount = bPayByPoint ? (long)(decimal.Parse(amt["amtKTM"].ToString()) + ar.point) : (long)decimal.Parse(amt["amount"].ToString()),
                            }); 
                        } 
                        else 
                            throw new Exception("Không lưu được PayLog!"); 
                    }
                    catch (Exception e)
                    {
                        // Covers missing PumpLOG rows, unsupported pump transaction types, parse
                        // failures and calculation errors, and echoes apiname and requestid.
                        JObjReturn = JObject.FromObject(new
                        {
                            apiname = ar.apiname,
                            requestid = ar.requestid,
                            transdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                            statuscode = "01",
                            message = "UNSUCCESS| Xay ra loi khi tinh toan! " + Environment.NewLine + e.ToString(),
                        });
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name, "Xảy ra lỗi khi tính toán: " + e.ToString()));
                    }
                    finally
                    {

                        // Closes the recordset if an exception left the PumpLOG read open, then
                        // closes the connection.
                        if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                            rs.Close();
                        DBUtils.CloseDB(ref conn);
                    }
            }
            catch (Exception ex) 
            {
                // Reached when deserialization or opening the connection fails, so apiname is
                // fixed and no requestid is echoed.
                JObjReturn = JObject.FromObject(new
                {
                    apiname = "egas_amountrequest",
                    transdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    statuscode = "01",
                    message = "UNSUCCESS| Error JObject to AmountRequest! " + Environment.NewLine + ex.ToString(),
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name, "Error JObject to AmountRequest " + ex.ToString()));
            }
            return JObjReturn;
        }
    }
}
