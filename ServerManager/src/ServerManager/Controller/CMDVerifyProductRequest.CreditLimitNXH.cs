/*
 * Decides whether a customer may take a new transaction at a point of sale, appending a reason and
 * returning false when it may not. checkCreditLimitNXH reads the customer's contract row for that
 * POS, then the source account class for the transaction type, then runs the checks selected by
 * the contract's Stopper code. All queries reuse the one caller-supplied Recordset, so each step
 * closes it before the next Open, and the finally block closes whatever is still open.
 * QuoteTableName brackets the table names built from trTab.
 */
using System;
using ADODB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerManager.Controller
{
    public partial class CMDVerifyProductRequest
    {
        public static bool checkCreditLimitNXH(ref ADODB.Recordset RS, long custId, long tranDate, string trType, string trTab, long posId, decimal sumDispamt, ref string reason)
        {
            try
            {
                decimal creditLimit;
                long custDebtTime;
                decimal custBalance = 0;
                string stopper;
                // Default account, kept when the transaction type has no integration row or its
                // SrcClass is null.
                string acc = "131202";

                // Dates are in seconds, so adding 86399 keeps the DateTo day valid through its
                // last second. Only the first row, the highest RISKCATEGORY, is read.
                string sql = "Select Cust2POS.I ContractNo, CLimit,CLimitGrace,CPeriodGrace,Stopper From Cust2POS Inner Join v_Customer On Cust2POS.Cust=v_Customer.I Where DateFrom<=" + tranDate + " And DateTo+86399>=" + tranDate + " And Cust2POS.Role= (select top 1 I from MD.CreditArea where CAcct = '131202') And Cust2POS.POS=" + posId + " And v_Customer.I = " + custId+ " ORDER BY RISKCATEGORY DESC";
                RS.Open(sql);
                if (!RS.EOF)
                {
                    stopper = (RS.Fields["Stopper"].Value is DBNull) ? "" : RS.Fields["Stopper"].Value.ToString();
                    // A positive grace limit wins; zero, negative or null falls back to CLimit.
                    creditLimit = decimal.Parse((RS.Fields["CLimitGrace"].Value is DBNull) ? "0" : RS.Fields["CLimitGrace"].Value.ToString());
                    if (creditLimit <= 0)
                        creditLimit = decimal.Parse((RS.Fields["CLimit"].Value is DBNull) ? "0" : RS.Fields["CLimit"].Value.ToString());
                    custDebtTime = long.Parse((RS.Fields["CPeriodGrace"].Value is DBNull) ? "0" : RS.Fields["CPeriodGrace"].Value.ToString());
                    RS.Close();

                    sql = "SELECT TT.I TT, TTE.C E, T2E.Integration ET, T2E.Dir, S.C SrcClass " +
                                        "FROM BOS.TT " +
                                        "INNER JOIN BOS.T2E ON TT.I = T2E.T " +
                                        "INNER JOIN BOS.TTE ON TTE.I = T2E.E " +
                                        "INNER JOIN BOS.AY S ON S.I = Coalesce(T2E.SrcClass2, TTE.SrcClass) " +
                                        "WHERE TT.C = '" + (trType ?? "").Replace("'", "''") + "' And T2E.Integration In (1) " +
                                        "Order By T2E.C; ";
                    RS.Open(sql);
                    if (!RS.EOF)
                    {
                        acc = (RS.Fields["SrcClass"].Value is DBNull) ? "131202" : RS.Fields["SrcClass"].Value.ToString();
                    }
                    RS.Close();
                    // Stopper "1" runs only the balance check, "2" only the overdue check, "3"
                    // both; any other value skips both and the method returns true.
                    if (stopper == "1" || stopper == "3")
                    {
                        // Every "T" in trTab becomes "GL", so "T01" reads ledger "GL01".
                        // Substring(0, 5) throws when acc is shorter than five characters, which
                        // the catch turns into false.
                        sql = "Select Sum(CnoDr-CnoCr) From " + QuoteTableName(trTab.Replace("T", "GL")) + " GL Inner Join v_Customer Cust On Sub=Cust.I " +
                                    " Where Fin = 1 And Left(Acct,5)='" + acc.Substring(0, 5).Replace("'", "''") + "' And Cust.I=" + custId + " And DstID=" + posId + " And GL.D<=" + tranDate;
                        RS.Open(sql);
                        if (!RS.EOF)
                            custBalance = decimal.Parse((RS.Fields[0].Value is DBNull) ? "0" : RS.Fields[0].Value.ToString());
                        RS.Close();
                        // Limit 100, balance 60, transaction 50 gives -10, so it fails; exactly
                        // zero still passes.
                        if ((creditLimit - custBalance - sumDispamt) < decimal.Zero)
                        {
                            reason += "Khách vượt hạn mức công nợ tại cửa hàng (hạn mức check=" + creditLimit + ", công nợ=" + custBalance + "/ giao dịch = "+ sumDispamt + ")";
                            return false;
                        }

                    }
                    if (stopper == "2" || stopper == "3")
                    {
                        // Finds open documents whose remaining amount, after subtracting CM1 child
                        // amounts, is above zero and whose i10 is older than the allowed debt
                        // days. With 30 days the cutoff is tranDate minus 2,592,000 seconds.
                        // long.Parse throws on a non-numeric acc.
                        sql = "Select TR.D, TR.N From " + QuoteTableName(trTab) + " TR Inner Join v_Customer Cust On TR.srcID=Cust.I Left Join (Select RefI, Sum(DispAmt) As DispamtChild From " + QuoteTableName(trTab) +
                                    " Where T='CM1' And E=4 Group By RefI) ChildTR On TR.I=ChildTR.RefI " +
                                    "Where (InvLevel In (3,5) Or T='Z002') And SysS Is Null And DstId=" + posId + " And Cust.I=" + custId +
                                    " And SrcClass=" + long.Parse(acc) + " And D<=" + tranDate + " And i9 = (select top 1 I from MD.CreditArea where CAcct = '131202') And i10 < " + (tranDate - (custDebtTime * 86400)) +
                                    " And DispAmt-Coalesce(DispamtChild, 0)>0";
                        RS.Open(sql);
                        if (!RS.EOF)
                        {
                            reason += "Vượt hạn mức Hợp đồng: Số ngày nợ!";
                            // Returning here leaves the Recordset open; the finally block closes
                            // it.
                            return false;
                        }
                        RS.Close();
                    }
                }
                else
                {
                    // Reached only when the contract query found no row, so the Recordset is still
                    // open.
                    if (RS.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                        RS.Close();
                    reason += "60|Khách không có công nợ tại cửa hàng.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                reason += "Xay ra loi trong qua trinh check cong no! " + ex.Message;
                return false;
            }
            finally
            {
                if (RS.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
            }

            return true;
        }

        /// <summary>
        /// Brackets each dot-separated part and doubles any "]", so "dbo.T01" becomes
        /// "[dbo].[T01]". Empty parts stay empty, keeping "a..b" as "[a]..[b]".
        /// </summary>
        private static string QuoteTableName(string name)
        {
            string[] parts = name.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0)
                    parts[i] = "[" + parts[i].Replace("]", "]]") + "]";
            }
            return string.Join(".", parts);
        }
    }


}
