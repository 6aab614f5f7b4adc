/*
 * Checks a requested fuel quantity against the customer's remaining V422 credit and, if it fits,
 * splits the quantity across the credit rows, oldest first, writing one PayLog row per credit row.
 * The customer is resolved from britetorId. Remaining credit per row is its i6 less the E422
 * quantities already logged against it. One Recordset, RS, is reused: first for a summed query,
 * then for the row-by-row query. The transaction id is generated between the two, and the finally
 * block closes whatever is still open.
 */
using System;
using System.Numerics;
using ADODB;
using BOSL;
using Common;
using ServerManager.Utilities;

namespace ServerManager.Controller
{

    public partial class CMDVerifyProductRequest
    {
        /// <summary>
        /// Returns true only when the customer is resolved, the summed remainder covers the
        /// request, and the PayLog batch succeeds. Results come back through the ref parameters,
        /// and failure text is appended to reason, never replaced.
        /// </summary>
        public static bool checkCreditE422(long tranDate, long posId, string wsId, string britetorId, string pumpId, long productId, string prdC, ref Recordset RS, decimal quantiy, ref BigInteger txnId, ref string reason, ref decimal cmdAmt, ref decimal amountPossible, ref decimal quantityPossible, ref decimal pricePossible, int resultType, string licenseid, string cardNumber, string reqId, string tid, string mid, string taxNumber, string plxidType, string EWSID)
        {
            try
            {
                decimal assginQty = 0;
                // pricePossible is only reset here, so the over-limit message always reports it as
                // zero.
                amountPossible = pricePossible = decimal.Zero;
                var custCode = VNPTAPI.Utilities.Utils.getCustIdFromBritetorIdOrTax(britetorId, RS, false, false, false);
                // A zero customer code means no customer matched britetorId or the tax data.
                if (custCode == 0)
                {
                    reason += "/ không xác định được khách gửi hàng!";
                    return false;
                }

                // Coalesce keeps the full i6 for rows with no E422 children. Only rows dated
                // before tranDate qualify, and only if not expired (i10 null or not before
                // tranDate) and with a positive remainder. srcID -1 matches any customer.
                string sqlcheckcredit =
                    @" Select waterID, i1, i2, i3, i4, i5, i6-Coalesce(QtyChild, 0) As RemainedQty, i7, TPL.I As RefI, i6 - Coalesce(QtyChild, 0) As CheckQty, TPL.D ,TPL.N
                From chxd.T2011 TPL Left Join
                    (Select RefI, Sum(i6)As QtyChild From chxd.T2011 
                    Where T = 'E422' And E = '1400' Group By RefI)
                    ChildTR On TPL.I = ChildTR.RefI 
                    Where T In('V422') And ET = 1 And(i10 Is Null Or " + tranDate +
                    @" <= i10) And srcClass = '15182' And waterClass = '15610' And(srcID = -1 
                    Or srcID = " + custCode + @") " +
                " And dstID = " + posId + " And waterID = " + productId + " And i6-Coalesce(QtyChild, 0) > 0 " +
                    " And TPL.D<"+tranDate;
                // Because waterID is already fixed to productId, this yields at most one summed
                // row.
                string sqlGroupByCredit = "Select waterID, sum(RemainedQty) remainQty from (" + sqlcheckcredit + " ) s group by waterID";
                RS.Open(sqlGroupByCredit, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                if (!RS.EOF)
                {
                    // A DBNull sum is treated as zero remaining.
                    Decimal remainQty = RS.Fields["remainQty"].Value is DBNull ? 0 : Decimal.Parse(RS.Fields["remainQty"].Value.ToString());
                    quantityPossible = remainQty > 0 ? Math.Round(remainQty, 3, MidpointRounding.AwayFromZero) : decimal.Zero;
                    // Example: with 10.5 remaining, a request of 12 fails reporting 10.5, while a
                    // request of 8 passes and quantityPossible becomes 8.
                    if (remainQty - quantiy < decimal.Zero)
                    {
                        reason += " Vượt hạn mức! Số lượng = " + quantityPossible + ", Giá = " + pricePossible + ", Số tiền = " + amountPossible;
                        return false;
                    }
                    else
                        quantityPossible = Math.Round(quantiy, 3, MidpointRounding.AwayFromZero);
                }
                else
                {
                    reason += " Các lệnh V422 đã xuất hết!";
                    return false;
                }
                RS.Close();
                // One txnId is shared by every PayLog row in this allocation; when tid is null,
                // prdC is used instead.
                txnId = ServerManager.Utilities.Utils.genTxnIdByPosId(tid ==null ? prdC : tid, tranDate, 0);

                // Ordering by TPL.D consumes the earliest credit rows first.
                RS.Open(sqlcheckcredit + " Order by TPL.D", Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);

                var strInsertLog = "";
                var unitPrice = decimal.Zero;
                var totalAmt = decimal.Zero;
                while (!RS.EOF)
                {
                    if (quantiy <= decimal.Zero)
                        break;
                    var remainedQty = Decimal.Parse(RS.Fields["RemainedQty"].Value.ToString());
                    // Example: rows with 5 and 10 remaining and a request of 8 give 5 from the
                    // first row, then 3 from the second.
                    var quantityCmd = remainedQty > quantiy ? quantiy : remainedQty;
                    unitPrice = Decimal.Parse(RS.Fields["i7"].Value.ToString());
                    // Each row's amount is rounded to a whole unit before summing, so the total
                    // can differ from rounding quantity times price once.
                    var cmdAmta = Math.Round(quantityCmd * unitPrice, 0, MidpointRounding.AwayFromZero);
                    assginQty = quantityCmd;
                    // Values are positional: the source row's RefI goes into SysU, and britetorId,
                    // with quotes doubled, goes into CustCode. Invariant-culture formatting keeps
                    // a dot as the decimal separator.
                    strInsertLog += "Insert into PayLog (POSId, WSId, productid, pumpid, TxnId, PayAmt, PayQty, PayPrice, PumpTranType, TrType, SysU,  CustCode, ResultType, SySD, T, licenseid, CardNumber, PayRequestId, terminalid, MerchantId, TaxNumber, PLXIDType, var5) Values ("
                                    + posId + ", " + Common.Utilities.ValidationUtil.valOrNull(wsId) + ", " + Common.Utilities.ValidationUtil.valOrNull(prdC) + ", " + Common.Utilities.ValidationUtil.valOrNull(pumpId) + ", " +
                                       txnId + ", " + cmdAmta.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + quantityCmd.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + unitPrice.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", 4" + ", 'E422'" + ", " + RS.Fields["RefI"].Value.ToString() + ", '" + (britetorId ?? "").Replace("'", "''") + "', " + resultType + ", " + BOSL.localsetting.SQLgetDate() + ", "
                                       + "5" + ", " + Common.Utilities.ValidationUtil.valOrNull(licenseid) + ", " + Common.Utilities.ValidationUtil.valOrNull(cardNumber) + ", " + Common.Utilities.ValidationUtil.valOrNull(reqId) + ", " + Common.Utilities.ValidationUtil.valOrNull(tid) + ", " + Common.Utilities.ValidationUtil.valOrNull(mid) + ", " + Common.Utilities.ValidationUtil.valOrNull(taxNumber) + ", " + Common.Utilities.ValidationUtil.valOrNull(plxidType) + ", " + Common.Utilities.ValidationUtil.valOrNull(EWSID) + ");";
                    totalAmt += cmdAmta;
                    quantiy -= assginQty;
                    RS.MoveNext();
                }
                // Both outputs equal the sum of the per-row rounded amounts.
                cmdAmt = totalAmt;
                amountPossible = totalAmt;
                RS.Close();

                long inserted = 1;
                Console.WriteLine(strInsertLog);
                // All inserts go to the database as one batch string; anything other than
                // "SUCCESSFUL" fails the check.
                if (ServerManager.Utilities.DatabaseUtils.executeSQL("CMDVerifyProductRequest", strInsertLog, "PayLog", ref inserted,
             "I", SocketManager.threadWriteToFile) != "SUCCESSFUL")
                {
                    reason += "Khong ghi duoc log E422!";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception is queued to the error log and reported as failure.
                reason += "Loi trong qua trinh check E422";
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDVerifyProductRequest - checkCreditE422", "Lỗi check E422: " + ex.ToString()));
                return false;
            }
            finally
            {
                // The over-limit and no-rows returns leave the summed recordset open; this closes
                // it.
                if (RS.State != (int)ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
        }
    }
}
