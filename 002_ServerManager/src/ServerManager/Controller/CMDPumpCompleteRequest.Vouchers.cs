using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using ADODB;
using VNPTAPI.Model;

namespace ServerManager.Controller
{
    public partial class CMDPumpCompleteRequest
    {
        private static string CleanLicensePlate(string licensePlate)
        {
            throw new NotImplementedException();
        }

        private static void UpdateRetAmtToPaylog(List<PrEgas> listPrEgas, Connection conn)
        {
            throw new NotImplementedException();
        }

        private static void create411(string trType, string tableName, List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Recordset rs, Connection conn,
            BigInteger txnId, string tranType, long tranDate, string bonusStatus, string payInfo, string taxCode, string cusType, string physicalCard,
            ref bool isCreated, ref string egasOID, ref string egasID, ref string invoiceCode, ref string confirmationCode, ref string customerInfo, ref StringBuilder log)
        {
            throw new NotImplementedException();
        }

        private static void createE422(string trType, string tableName, List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Recordset rs, Connection conn,
            BigInteger txnId, string tranType, long tranDate, string bonusStatus,
            ref bool isCreated, ref string egasOID, ref string egasID, ref string customerInfo, ref StringBuilder log)
        {
            throw new NotImplementedException();
        }

        private static void createTT2(List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Connection conn, BigInteger txnId, string tranType, long tranDate,
            ref bool isCreated, ref string egasOID, ref string egasID, ref StringBuilder log)
        {
            throw new NotImplementedException();
        }

        private static void createTT3(List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Connection conn, BigInteger txnId, string tranType, long tranDate,
            ref bool isCreated, ref string egasOID, ref string egasID, ref StringBuilder log)
        {
            throw new NotImplementedException();
        }

        private static void create701(string trType, string tableName, List<PrEgas> listPrEgas, string britetorId, string workPeriodCode, Recordset rs, Connection conn,
            BigInteger txnId, string tranType, long tranDate, string payInfo, string taxCode, string cusType, string physicalCard,
            ref bool isCreated, ref string egasOID, ref string egasID, ref string invoiceCode, ref string confirmationCode, ref string customerInfo, ref StringBuilder log,
            int tranKind)
        {
            throw new NotImplementedException();
        }

        private static void MarkToSaleLogPrePare(Connection conn, Recordset rs, List<PrEgas> listPrEgas, BigInteger txnId, string wsCode, string britetorId,
            string trType, int tranKind)
        {
            throw new NotImplementedException();
        }
    }
}
