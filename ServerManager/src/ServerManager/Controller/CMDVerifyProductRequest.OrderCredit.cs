/*
 * Checks a sale against an order credit cached in memory, then logs it and lowers the remaining
 * credit. The cached entry in SocketManager.CCDPLXID is shared with the other handlers. The limit
 * check, the insert and the deduction therefore all happen under a lock on that entry.
 */
using System;
using System.Numerics;
using ADODB;
using Common.Utilities;
using ServerManager.Models;

namespace ServerManager.Controller
{
    public partial class CMDVerifyProductRequest
    {
        /// <summary>
        /// Credit of the customer's order kept in memory by the PLXID look-up (SocketManager.CCDPLXID, key plxid + licenseid:
        /// voucherid = the order, limit = amount, qtylimit = quantity), priced at the terminal's price; within it the order
        /// is written to PayLog and taken off the credit in memory.
        /// </summary>
        public static bool checkOrderCredit(
                long tranDate, string trType, string trTab, long posId, string wsId, string britetorId, string pumpId, long prdId,
                string prdC, ref Recordset RS, decimal amount, decimal quantity, ref BigInteger txnId, ref decimal cmdQty,
                ref string reason, ref decimal cmdAmt, ref decimal amountPossible, ref decimal quantityPossible, ref decimal pricePossible,
                int resultType,
                string licenseid, string cardNumber, string reqId, string tid, string mid,
                string posC, string comCode,
                string taxNumber, string plxidType, string phone, string EWSID, decimal price
            )
        {
            try
            {
                BRITETORIdResponse order;
                // An empty britetorId fails before the lookup; otherwise the key is britetorId
                // followed directly by licenseid.
                if (string.IsNullOrEmpty(britetorId) || !SocketManager.CCDPLXID.TryGetValue(britetorId + licenseid, out order))
                {
                    reason += "/ Khách không có đơn hàng/ hạn mức đơn hàng!";
                    return false;
                }

                decimal cmdAmtTmp = amount;
                if (amount <= 0 && quantity > 0)
                {
                    // Same derivation as in checkCreditLimit412: quantity times price rounded to a
                    // whole unit, e.g. 1.5 x 21,333 gives 32,000.
                    cmdAmtTmp = Math.Round(quantity * price, MidpointRounding.AwayFromZero);
                }
                if (price <= 0)
                {
                    reason += "/ Không có giá! ";
                    return false;
                }
                if (cmdAmtTmp <= 0)
                {
                    reason += "/ Giá trị amount không hợp lệ!";
                    return false;
                }
                // Set before the limit check, so the caller sees them even when the order credit
                // is exceeded.
                pricePossible = price;
                cmdAmt = cmdAmtTmp;
                // Rounded to three decimals, e.g. 32,000 / 21,333 gives 1.500.
                decimal qty = Math.Round(cmdAmtTmp / price, 3, MidpointRounding.AwayFromZero);
                string payMethod = "5"; // giao dich ban le

                // Locking the shared entry stops two concurrent requests on the same order from
                // both passing against the same remaining limit before either deducts it.
                lock (order)
                {
                    amountPossible = order.limit > 0 ? order.limit : 0;
                    // A quantity limit of 0 or less is replaced by one derived from the amount,
                    // e.g. limit 1,000,000 at price 20,000 allows 50.000; a negative amount limit
                    // counts as 0.
                    quantityPossible = order.qtylimit > 0 ? order.qtylimit : Math.Round(amountPossible / price, 3, MidpointRounding.AwayFromZero);
                    // Both limits must hold: with 1,000,000 left, a 1,200,000 sale fails even if
                    // its quantity fits.
                    if (cmdAmtTmp > amountPossible || qty > quantityPossible)
                    {
                        reason += "/ Vượt hạn mức đơn hàng! Lượng hàng có thể xuất: Số lượng = " + quantityPossible + ", Giá = " + price + ", Số tiền = " + amountPossible;
                        return false;
                    }

                    txnId = ServerManager.Utilities.Utils.genTxnIdByPosId(tid ?? prdC, tranDate, 0);
                    cmdQty = qty;
                    // Unlike the contract check, the pump id goes straight into the SQL; voucherid
                    // is stored as OrderCode, and PayInfo holds name, or orgname when name is
                    // null, then "^^" and the phone.
                    string SQLGhi1 =
                        "Insert into PayLog (POSId, WSId, productid, pumpid, TxnId, PayAmt, PayQty, PayPrice, PumpTranType, TrType,"
                        + " CustCode, ResultType, SysD, T, licenseid, CardNumber, PayRequestId, terminalid, MerchantId, OrderCode,"
                        + " PayInfo, TaxNumber, PLXIDType, var5) Values ("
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
                        + Common.Utilities.ValidationUtil.valOrNull(britetorId) + ", "
                        + resultType.ToString() + ", "
                        + BOSL.localsetting.SQLgetDate().ToString() + ", "
                        + payMethod + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(licenseid) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(cardNumber) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(reqId) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(tid) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(mid) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(order.voucherid) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull((order.name ?? order.orgname) + "^^" + phone) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(taxNumber) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(plxidType) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(EWSID)
                    + ");";

                    long id = 1L;
                    if (ServerManager.Utilities.DatabaseUtils.executeSQL("CMDVerifyProductRequest", SQLGhi1, "PayLog", ref id, "I", SocketManager.threadWriteToFile) != "SUCCESSFUL")
                    {
                        reason += "/ Khong ghi duoc log!";
                        return false;
                    }
                    // The credit is lowered only after the insert succeeded; qtylimit is lowered
                    // only when a quantity limit is in force, so a derived quantity limit follows
                    // the amount.
                    order.limit -= cmdAmtTmp;
                    if (order.qtylimit > 0)
                        order.qtylimit -= cmdQty;
                }

                // On success the possible values report what was granted, not what remains.
                quantityPossible = cmdQty;
                amountPossible = cmdAmtTmp;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and returns false with reason appended.
                reason += "/ Xay ra loi trong qua trinh check han muc don hang!";
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDVerifyProductRequest - checkOrderCredit", "Lỗi check hạn mức đơn hàng: " + ex.ToString()));
                return false;
            }
        }
    }
}
