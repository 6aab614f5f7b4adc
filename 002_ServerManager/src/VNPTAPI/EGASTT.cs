using System;
using System.Collections.Generic;
using System.Text;
using ADODB;
using VNPTAPI.Model;

namespace VNPTAPI
{
    public class EGASTT
    {
        public EGASTT(string stationCode, string wsCode, Connection conn, long transDate, decimal txnId)
        {
            throw new NotImplementedException();
        }

        public string createEgasTransaction(string bType, int p2, string trTab, List<PrEgas> listPrEgas, string custCode, string taxCode, string name,
            string address, string email, StringBuilder log, string payMethod, string p12, long p13, string plxidType, string customerId,
            VehicleInfo vehicleInfo, bool p17)
        {
            throw new NotImplementedException();
        }
    }
}
