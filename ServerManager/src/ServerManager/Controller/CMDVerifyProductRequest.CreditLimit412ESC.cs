/*
 * Checks whether a customer linked to a point of sale may take a product on credit and, if so,
 * records the request in PayLog. The customer is found from the transaction type's credit area,
 * the POS, the date and the PLXID. getPrice412ESC then supplies the price, and
 * WebUtility.ESC.CheckCreditNew makes the credit decision. Last, a transaction id is generated and
 * a PayLog row is inserted. One Recordset is shared by every query step, and the code closes it
 * after its own open and again on exit. The result is a boolean, and `reason` carries the message
 * on each failure.
 */
using ADODB;
using Common.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using VNPTAPI.Utilities;
using System.Numerics;
using WebUtility;
using System.Net;
using System.Runtime.Serialization.Json;
using BOSL;

namespace ServerManager.Controller
{
    #region 411
    public partial class CMDVerifyProductRequest
    {
        /// <summary>
        /// Returns true only after the credit check passes and the PayLog insert succeeds.
        /// pricePossible and cmdAmt are written before the credit check, so they can hold values
        /// even when the method returns false.
        /// </summary>
        public static bool checkCreditLimit412ESC(
                long tranDate, string trType, string trTab, long posId, string wsId, string britetorId, string pumpId, long prdId,
                string prdC, ref Recordset RS, decimal amount, decimal quantity, ref BigInteger txnId, ref decimal cmdQty,
                ref string reason, ref decimal cmdAmt, ref decimal amountPossible, ref decimal quantityPossible, ref decimal pricePossible,
                int resultType,
                string licenseid = "", string cardNumber = "", string reqId = "", string tid = "", string mid = "", 
                string posC = "", string comCode = "",
                string taxNumber = "", string plxidType = "", string EWSID = ""
            )
        {
            try
            {
                //tim cust 
                long custId = 0;
                // The transaction type's credit area is looked up with single quotes doubled. The
                // text "null" returned for it is replaced by "-1".
                string creditArea = Utils.getSQLVal(RS, string.Format("Select top 1 CreditArea from BOS.TT where C = '{0}'", (trType ?? "").Replace("'", "''")));
                if (creditArea == "null")
                {
                    // "-1" drops the role filter from the customer query. The value is also passed
                    // by ref to CheckCreditNew.
                    creditArea = "-1";
                }
                bool isCreditCust = false;
                // The assignment link must be valid on tranDate. Adding 86399 to DateTo extends it
                // to the last second of that day, so DateTo=1000 still matches a tranDate of 87000
                // because 87399 >= 87000. Rows are ordered by DLevel, with DLevel 0 ranked as 3 so
                // it sorts after levels 1 and 2. Ties then go to the higher RiskCategory.
                string sql;
                //Buoc 1. Lay ra khach nhan cong no ap dung
                sql = "Select v_Customer.I, v_Customer.TAXCODE, CreditArea.AreaScope  "
                    + "From v_Cust2POS Cust2POS "
                    + "Inner Join v_Customer On Cust2POS.Cust=v_Customer.I  "
                    + "Inner Join MD.CreditArea On Role=CreditArea.I  "
                    + "Where DateFrom<=" + tranDate.ToString() + " "
                    + "And DateTo+86399>=" + tranDate.ToString()
                    + ((!string.IsNullOrEmpty(creditArea) && creditArea != "-1") ? string.Format(" And Cust2POS.Role={0}", creditArea) : "")
                    + " And Cust2POS.POS='" + posId.ToString() + "' "
                    + " And v_Customer.PLXID = '" + (britetorId ?? "").Replace("'", "''") + "' "
                    + "Order By (Select Case DLevel When 0 Then 3 Else DLevel End), RiskCategory DESC";
                try
                {
                    RS.Open(sql, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                    // Only the first, highest-ranked row is read. An AreaScope of "1" marks the
                    // customer as a credit customer for CheckCreditNew.
                    if (!RS.EOF)
                    {
                        custId = (long)Utils.CDblNull(RS.Fields["I"].Value);
                        Utils.StrNull(RS.Fields["TAXCODE"].Value);
                        isCreditCust = Utils.StrNull(RS.Fields["AreaScope"].Value) == "1";
                    }
                }
                catch (Exception ex)
                {
                    // The exception is rethrown, and the outer catch turns it into a false result
                    // with a generic reason.
                    Console.WriteLine(ex.ToString());
                    throw;
                }
                finally
                {
                    // The Recordset is closed here so the next steps can open it again.
                    if (RS.State != (int)ObjectStateEnum.adStateClosed)
                        RS.Close();
                }



                if (custId == 0)
                {
                    reason = " Nghiệp vụ BHTQ: không xác định được khách/ khách không có hạn mức công nợ!";
                    return false;
                }

                decimal price = 0, cmdAmtTmp = amount;
                string priceRefI = "";

                // priceRefI is filled by the price lookup and is later written unquoted into the
                // SysU column.
                price = getPrice412ESC(custId, posId, tranDate, prdId, RS, ref priceRefI);

                // When only a quantity is given, the amount is quantity × price rounded to whole
                // units, away from zero. For example, 10.5 × 21390 = 224595.
                if (amount <= 0 && quantity > 0)
                {
                    cmdAmtTmp = Math.Round(quantity * price, MidpointRounding.AwayFromZero);
                }

                //verify price & amount
                if (price <= 0)
                {
                    reason = "Không có giá 411! ";
                    return false;
                }
                // If both amount and quantity are zero or negative, cmdAmtTmp keeps the
                // non-positive amount and the request is rejected here.
                if (cmdAmtTmp <= 0)
                {
                    reason = "Giá trị amount không hợp lệ!";
                    return false;
                }
                pricePossible = price;
                cmdAmt = cmdAmtTmp;
                string payMethod = "5"; // giao dich ban le

                // check 2
                Dictionary<string, WebUtility.ESC.PProduct> pProduct = new Dictionary<string, WebUtility.ESC.PProduct>();
                string custMsg = "", checkCreditLog = "";
                WebUtility.ESC.PProduct product = null;
                WebUtility.ESC.QHM quota = null;

                // The quantity is recomputed from amount / price to 3 decimals, so 224595 / 21390
                // gives 10.5. The same figures go into both product lists; the EProduct holds them
                // as current-culture strings.
                WebUtility.ESC.PProduct p = new WebUtility.ESC.PProduct(prdC, Math.Round(cmdAmtTmp / price, 3, MidpointRounding.AwayFromZero), price, cmdAmtTmp);

                List<WebUtility.ESC.PProduct> pProducts = new List<WebUtility.ESC.PProduct>();
                pProducts.Add(p); // list PProduct 
                                  // Khởi tạo giá trị cho ProductRec

                WebUtility.ESC.EProduct ep = new WebUtility.ESC.EProduct(prdC,
                    Math.Round(cmdAmtTmp / price, 3, MidpointRounding.AwayFromZero).ToString(),
                    price.ToString(), cmdAmtTmp.ToString());

                List<WebUtility.ESC.EProduct> eProducts = new List<WebUtility.ESC.EProduct>();
                eProducts.Add(ep);

                // A non-empty return string means rejection. The call fills pProduct, which starts
                // empty, along with quota, custMsg and checkCreditLog, and it reuses RS.
                reason = WebUtility.ESC.CheckCreditNew(ref RS, ref creditArea, ref tranDate, ref pProduct, ref quota, ref custMsg,
                    ref checkCreditLog, comCode, posC, licenseid, "",
                    pProducts, eProducts, britetorId, isCreditCust, false);
                // The credit log is queued with its textarea tags replaced by line breaks.
                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDVerifyProductRequest - checkCreditLimit412ESC", "CheckCredit: " + checkCreditLog.Replace("<textarea>", "\n\r").Replace("</textarea>", "")));
                // A default product stands in when no entry for prdC was returned, so quotaId and
                // vehicleType can still be read for the insert.
                if (!pProduct.TryGetValue(prdC, out product))
                {
                    product = new WebUtility.ESC.PProduct();
                }

                if (!string.IsNullOrEmpty(reason))
                {
                    return false;
                }

                // generator cmd
                txnId = ServerManager.Utilities.Utils.genTxnIdByPosId(tid != null ? tid : prdC, tranDate, 0);
                // The same formula as the product line, so the logged quantity matches what was
                // credit-checked.
                cmdQty = Math.Round(cmdAmtTmp / price, 3, MidpointRounding.AwayFromZero);

                quantityPossible = cmdQty;
                amountPossible = cmdAmtTmp;
                // A default QHM lets the insert read its customer ids when the credit check set
                // none.
                quota = quota ?? new WebUtility.ESC.QHM();

                // insert to PayLog                
                string SQLGhi1 =
                    "Insert into PayLog (POSId, WSId, productid, pumpid, TxnId, PayAmt, PayQty, PayPrice, PumpTranType, TrType,"
                    + " SysU, CustCode,  ResultType, SysD, T, licenseid, CardNumber, PayRequestId, terminalid, MerchantId, var2,"
                    + " var3, TaxNumber, PLXIDType, var5, CreditCust, IVCust, PointCust, PLXIDOfPointCust, ToCust, CustQuotaId, i3) Values ("
                    + posId + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(wsId) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(prdC) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(pumpId) + ", "
                    + txnId + ", "
                    + cmdAmtTmp.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", "
                    + cmdQty.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", "
                    + price.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", "
                    + "4" + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(trType) + ", "
                    + priceRefI + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(britetorId) + ", "
                    + resultType.ToString() + ", "
                    + BOSL.localsetting.SQLgetDate().ToString() + ", "
                    + payMethod + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(licenseid) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(cardNumber) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(reqId) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(tid) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(mid) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(custMsg) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(new long?(product.quotaId)) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(taxNumber) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(plxidType) + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(EWSID) + ", "
                    + quota.creditCustId + ", "
                    + quota.ivCustId + ", "
                    + quota.pointCustId + ", "
                    + Common.Utilities.ValidationUtil.valOrNull(quota.britetorIdOfPointCust) + ", "
                    + quota.toCustId + ", "
                    + quota.custQuotaId + ", "
                    + product.vehicleType
                + ");";


                // The PayLog row fixes PumpTranType at 4 and T at payMethod 5, and takes SysD from
                // the database clock. Decimals are formatted with the invariant culture so the SQL
                // always uses a dot separator.
                long id = 1L;
                // Any result other than "SUCCESSFUL" fails the request even though the credit
                // check passed.
                if (ServerManager.Utilities.DatabaseUtils.executeSQL("CMDVerifyProductRequest", SQLGhi1, "PayLog", ref id, "I", SocketManager.threadWriteToFile) != "SUCCESSFUL")
                {
                    reason = "Khong ghi duoc log!";
                    return false;
                }

                // This is the only success path.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends here, including the one rethrown from the customer query. Ref
                // values already assigned keep their values.
                reason = "Xay ra loi trong qua trinh check cong no 411!";
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDVerifyProductRequest - checkCreditLimit412", "Lỗi check công nợ 411: " + ex.ToString()));
                return false;
            }
            finally
            {
                // Closes the Recordset if a later step, such as the price lookup or the credit
                // check, left it open.
                if (RS.State != (int)ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
        }
    }
    #endregion
}
