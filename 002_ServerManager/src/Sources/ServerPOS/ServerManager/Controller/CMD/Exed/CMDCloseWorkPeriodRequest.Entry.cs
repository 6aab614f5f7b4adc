using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ServerManager.Controller
{
    internal partial class CMDCloseWorkPeriodRequest
    {
        public static JObject responseCloseWorkPeriodRequestCmd(JObject request, bool isGetTransaction)
        {
            throw new NotImplementedException();
        }

        public static void PostProcessing(string sysDate, string p2)
        {
            throw new NotImplementedException();
        }

        private sealed partial class CloseWorkPeriodJob
        {
            private readonly JObject request;
            private string posId;
            private string workperiodId;
            private string transDate;
            private readonly List<JObject> lstVoucher;
            private string lstTxnUpdateVoucher;

            internal CloseWorkPeriodJob(JObject request)
            {
                this.request = request;
                lstVoucher = new List<JObject>();
                lstTxnUpdateVoucher = "";
            }
        }
    }
}
