using System;
using System.Numerics;
using ADODB;

namespace ServerManager.Controller
{
    public partial class CMDVerifyProductRequest
    {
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
            throw new NotImplementedException();
        }
    }
}
