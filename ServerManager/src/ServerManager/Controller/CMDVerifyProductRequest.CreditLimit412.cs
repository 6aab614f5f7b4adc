/*
 * Checks a sale against a customer's contract credit at a store and, if it passes, writes a PayLog
 * row for it. The customer is found by britetorId and the price comes from getPrice412ESC. The
 * contract row in Cust2POS then decides, through its Stopper flag, whether the outstanding
 * balance, the age of open debts, both or neither are checked. The one Recordset passed by ref is
 * reused for every query and is closed again before the method returns. Failures return false with
 * text appended to reason, while the ref outputs report how much could still be sold.
 */
using System;
using System.Linq;
using Common.Utilities;
using System.Text.RegularExpressions;
using System.Numerics;
using ADODB;

namespace ServerManager.Controller
{
    public partial class CMDVerifyProductRequest
    {
        #region Check han muc cong no
        /// <summary>
        /// Returns true only after the PayLog insert succeeds; pricePossible and cmdAmt are set
        /// before the contract checks, so they hold values even when a later check fails.
        /// </summary>
        public static bool checkCreditLimit412(long tranDate, string trType, string trTab, long posId, string wsId, string britetorId, string pumpId, long prdId, string prdC, ref Recordset RS,
           decimal amount, decimal quantity, ref BigInteger txnId, ref decimal cmdQty, ref string reason, ref decimal cmdAmt, ref decimal amountPossible,
            ref decimal quantityPossible, ref decimal pricePossible, int resultType, string licenseid, string cardNumber, string reqId
            , string tid, string mid, string taxNumber, string plxidType, string EWSID)
        {
            try
            {
                decimal price411 = 0, amount412 = amount;
                string priceRefI = "";
                //Check Khach hang
                long custId = 0;
                // Single quotes in britetorId are doubled before it goes into the SQL, and a null
                // id searches for an empty one.
                string QRY = "Select top 1 I from Customer where britetorId = '" + (britetorId ?? "").Replace("'", "''") + "'";
                try
                {
                    RS.Open(QRY);
                    if (!RS.EOF)
                    {
                        custId = (long)VNPTAPI.Utilities.Utils.CDblNull(RS.Fields["I"].Value);
                    }
                }
                catch (Exception) { throw; }
                finally
                {
                    if (RS.State != (int)ObjectStateEnum.adStateClosed)
                        RS.Close();
                }
                // A missing customer leaves custId at 0 and stops the check.
                if (custId == 0)
                {
                    reason += " Nghiệp vụ BHCN: không xác định được khách gán CHXD";
                    return false;
                }
                //Cal price
                price411 = getPrice412ESC(custId, posId, tranDate, prdId, RS, ref priceRefI);
                if (amount <= 0 && quantity > 0)
                {
                    // An amount is derived from quantity only when none was given, rounded to a
                    // whole unit away from zero, e.g. 1.5 x 21,333 = 31,999.5 becomes 32,000.
                    amount412 = Math.Round(quantity * price411, MidpointRounding.AwayFromZero);
                }

                // Checked after deriving the amount, so a zero price reports the missing price
                // rather than a zero amount.
                if (price411 <= 0)
                {
                    reason += "Không có giá 411! ";
                    return false;
                }
                if (amount412 <= 0)
                {
                    reason += "Giá trị amount không hợp lệ!";
                    return false;
                }

                pricePossible = price411;
                cmdAmt = amount412;
                decimal payableBalance = 0;
                string payMethod = "5", acctBan = "131202", ContractNo = "";

                // DateTo is widened by 86399 in tranDate's units; only the first row is read, and
                // ORDER BY RISKCATEGORY DESC makes that the highest risk category.
                QRY = "Select Cust2POS.I ContractNo, CLimit,CLimitGrace,CPeriodGrace,Stopper From Cust2POS Inner Join v_Customer On Cust2POS.Cust=v_Customer.I Where DateFrom<="
                    + tranDate + " And DateTo+86399>=" + tranDate + " And Cust2POS.Role= (select top 1 I from MD.CreditArea where CAcct = '131202') And Cust2POS.POS=" + posId
                    + " And v_Customer.I = " + custId + " ORDER BY RISKCATEGORY DESC";
                RS.Open(QRY);
                if (!RS.EOF)
                {
                    ContractNo = Convert.ToString(RS.Fields["ContractNo"].Value is DBNull ? "" : RS.Fields["ContractNo"].Value);
                    string flagStopper = Convert.ToString(RS.Fields["Stopper"].Value is DBNull ? "" : RS.Fields["Stopper"].Value);
                    decimal amtAdd = (decimal)(RS.Fields["CLimitGrace"].Value is DBNull ? 0 : Convert.ToDecimal(RS.Fields["CLimitGrace"].Value.ToString()));
                    amountPossible = (decimal)(RS.Fields["CLimit"].Value is DBNull ? 0 : Convert.ToDecimal(RS.Fields["CLimit"].Value.ToString()));
                    // A grace limit of 0 or less falls back to the contract limit CLimit.
                    if (amtAdd <= 0)
                        amtAdd = amountPossible;
                    long dayAdd = (long)(RS.Fields["CPeriodGrace"].Value is DBNull ? 0 : Convert.ToInt64(RS.Fields["CPeriodGrace"].Value.ToString()));
                    RS.Close();
                    // acctBan keeps "131202" unless a mapping row for trType exists, in which case
                    // its SrcClass is used.
                    QRY = "SELECT TT.I TT, TTE.C E, T2E.Integration ET, T2E.Dir, S.C SrcClass FROM BOS.TT INNER JOIN BOS.T2E ON TT.I = T2E.T INNER JOIN BOS.TTE ON TTE.I = T2E.E INNER JOIN BOS.AY S ON S.I = Coalesce(T2E.SrcClass2, TTE.SrcClass) WHERE TT.C = '"
                    + (trType ?? "").Replace("'", "''") + "' And T2E.Integration In (1) Order By T2E.C; ";
                    RS.Open(QRY);
                    if (!RS.EOF)
                    {
                        acctBan = Convert.ToString(RS.Fields["SrcClass"].Value is DBNull ? "131202" : RS.Fields["SrcClass"].Value);
                    }
                    RS.Close();
                    // Stopper "1" checks the balance, "2" the age of open debts and "3" both; an
                    // empty flag skips both, and any other value leaves amountPossible at CLimit.
                    if (flagStopper == "1" || flagStopper == "3")
                    {
                        //Check so du
                        QRY = "Select Sum(CnoDr-CnoCr) From " + (trTab.Replace("T", "GL")) + " GL Inner Join v_Customer Cust On Sub=Cust.I  Where Fin = 1 And Left(Acct,5)='" + acctBan.Substring(0, 5) + "' And Cust.I=" + custId + " And DstID=" + posId + " And GL.D<=" + tranDate;

                        // The ledger table is trTab with every "T" replaced by "GL", and accounts
                        // match on acctBan's first five characters, so an acctBan shorter than
                        // five throws into the outer catch.
                        RS.Open(QRY);
                        if (!RS.EOF)
                        {
                            payableBalance = (decimal)(RS.Fields[0].Value is DBNull ? 0 : Convert.ToDecimal(RS.Fields[0].Value.ToString()));
                        }
                        RS.Close();
                        amountPossible -= payableBalance;
                        // With no grace limit, CLimit 100,000,000, balance 95,000,000 and amount
                        // 6,000,000 give -1,000,000, so the sale fails, reporting 1,000,000 over
                        // and 5,000,000 still possible.
                        if (amtAdd - payableBalance - amount412 < 0)
                        {
                            amountPossible = amountPossible > 0 ? amountPossible : 0;
                            quantityPossible = Math.Round(amountPossible / price411, 3, MidpointRounding.AwayFromZero);
                            reason += "Vượt hạn mức Hợp đồng: " + (amount412 - amtAdd + payableBalance)
                                + "! Lượng hàng có thể xuất: Số lượng = " + quantityPossible + ", Giá = " + price411 + ", Số tiền = " + amountPossible;
                            return false;
                        }

                        amountPossible = amount412;

                    }//Check so du
                    if (flagStopper == "2" || flagStopper == "3")
                    {
                        //So ngay
                        string tranDateStr, QRYPartDate;
                        // tranDate is turned into a d/M/yyyy date through DateStrVN, moved back by
                        // CPeriodGrace days, and parsed again with DateParse for the i10
                        // comparison.
                        DateTime dateTranDateVN = DateTime.ParseExact(BOSL.localsetting.DateStrVN(tranDate), "d/M/yyyy", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        dateTranDateVN = dateTranDateVN.AddDays(-dayAdd);
                        tranDateStr = dateTranDateVN.ToString("d/M/yyyy");
                        QRYPartDate = "Select TR.D, TR.N From " + trTab + " TR " +
                        "Inner Join v_Customer Cust On TR.srcID=Cust.I " +
                        "Left Join (Select RefI, Sum(DispAmt) As DispamtChild From " + trTab + " Where T='CM1' And E=4 Group By RefI) ChildTR On TR.I=ChildTR.RefI " +
                        "Where (InvLevel In (3,5) Or T='Z002') And SysS Is Null And DstId=" + posId + " And Cust.I=" + custId +
                        " And SrcClass=" + acctBan + " And D<=" + tranDate + " And i9 = (select top 1 I from MD.CreditArea where CAcct = '131202') And i10<" + BOSL.localsetting.DateParse(ref tranDateStr) + " And DispAmt-Coalesce(DispamtChild, 0)>0";
                        // Any returned row, an open document whose amount less its CM1 child
                        // amounts is still positive and whose i10 is before the cut-off, fails the
                        // check; the outer finally closes RS on this return.
                        RS.Open(QRYPartDate);
                        if (!RS.EOF)
                        {
                            quantityPossible = Math.Round(amountPossible / price411, 3, MidpointRounding.AwayFromZero);
                            reason += "Vượt hạn mức Hợp đồng: Số ngày nợ!";
                            return false;
                        }
                        else
                        {
                            // Without such debts the possible amount becomes the requested one,
                            // also when the balance check did not run.
                            amountPossible = amount412;
                        }
                        RS.Close();
                    }
                    if (String.IsNullOrEmpty(flagStopper))
                    {
                        amountPossible = amount412;
                    }
                    // Example: an amountPossible of 32,000 at price 21,333 gives 1.500 after
                    // rounding to three decimals.
                    quantityPossible = Math.Round(amountPossible / price411, 3, MidpointRounding.AwayFromZero);
                }
                else
                {
                    if (RS.State != (int)ObjectStateEnum.adStateClosed)
                        RS.Close();
                    // The "60|" prefix is part of the reason text returned when the customer has
                    // no contract row at this store.
                    reason += "60|Khách không có công nợ tại cửa hàng.";
                    return false;
                }
                #region Insert LOG
                // tid seeds the transaction id, or prdC when tid is null.
                txnId = ServerManager.Utilities.Utils.genTxnIdByPosId(tid ?? prdC, tranDate, 0);
                cmdQty = Math.Round(amount412 / price411, 3, MidpointRounding.AwayFromZero);
                // Decimals use the invariant culture so they always print with "."; pumpid is a
                // "?" placeholder whose value, the pump id or null when empty, goes to executeSQL;
                // priceRefI fills SysU unquoted, ContractNo var2, payMethod "5" T.
                string requestString = 
                        "Insert into PayLog (POSId, WSId, productid, pumpid, TxnId, PayAmt, PayQty, PayPrice, PumpTranType, TrType, SysU, CustCode,  ResultType, SysD, T, licenseid, CardNumber, PayRequestId, terminalid, "
                        + "MerchantId, var2, TaxNumber, PLXIDType, var5) Values ("
                        + posId + ", " + Common.Utilities.ValidationUtil.valOrNull(wsId) + ", " + Common.Utilities.ValidationUtil.valOrNull(prdC) + ", "
                        + "?, " + txnId + ", " + amount412.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", "
                        + cmdQty.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + price411.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", 4, "
                        + Common.Utilities.ValidationUtil.valOrNull(trType) + ", " + priceRefI + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(britetorId) + ", " + resultType + ", " + BOSL.localsetting.SQLgetDate() + ", "

                        + "" + payMethod + ", " + Common.Utilities.ValidationUtil.valOrNull(licenseid) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(cardNumber) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(reqId) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(tid) + ", "

                        + Common.Utilities.ValidationUtil.valOrNull(mid) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(ContractNo) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(taxNumber) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(plxidType) + ", "
                        + Common.Utilities.ValidationUtil.valOrNull(EWSID) + ");";
                long rowAff = 1;
                var resultType2 = ServerManager.Utilities.DatabaseUtils.executeSQL("CMDVerifyProductRequest", requestString, "PayLog", ref rowAff, "I", SocketManager.threadWriteToFile, String.IsNullOrEmpty(pumpId) ? null : pumpId);
                if (resultType2 != "SUCCESSFUL")
                {
                    reason += "Khong ghi duoc log!";
                    return false;
                }
                #endregion
                return true;

            }
            catch (Exception ex)
            {
                // Any exception, including those from the queries, is logged and turns into false;
                // reason is only ever appended to, never reset.
                reason += "Xay ra loi trong qua trinh check cong no 411!";
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog(
                    "CMDVerifyProductRequest - checkCreditLimit412",
                    "Lỗi check công nợ 411: " + ex.ToString()));
                return false;
            }
            finally
            {
                // Leaves RS closed for the caller on every path.
                if (RS.State != (int)ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
        }
        #endregion
    }
}
