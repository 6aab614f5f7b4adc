using System;
using System.Collections.Generic;
using System.Text;
using ADODB;
using VNPTAPI.Model;

namespace VNPTAPI
{
    public static class ServiceEINVVNPT
    {
        public static bool WShiftIsOpening(string wShiftId, Recordset rs, long tranDate, ref string reason)
        {
            throw new NotImplementedException();
        }

        public static string createAllVNPT(string bType, string trTab, List<PrEgas> listPrEgas, string custCode, string taxCode, string name, string address,
            string email, string stationCode, string wsCode, Connection conn, ref StringBuilder log, decimal txnId, long transDate, string payMethod,
            string p16, int p17, string plxidType, string customerId, VehicleInfo vehicleInfo = null, bool p21 = false)
        {
            throw new NotImplementedException();
        }
    }
}
