/*
 * Plain settings containers with no logic. DbConfig gathers server endpoints, identity strings,
 * two parallel database credential groups prefixed E_ and A_, numeric limits and int flags, sync
 * tuning, and nested InvoiceCfg and KTMConfig objects. InvoiceCfg in turn holds arrays of
 * SubObject type/value pairs. Nothing validates or converts the values, so ports stay strings, and
 * no range, such as MinQty against MaxQty, is checked here.
 */
using System;

namespace Common.Model
{
    /// <summary>
    /// A generic Type/Value string pair, used as the element type of the TCode and PayCard arrays
    /// in InvoiceCfg.
    /// </summary>
    public class SubObject
    {
        public String Type { get; set; }
        public String Value { get; set; }
    }

    public class InvoiceCfg
    {
        public String EInvUrlCheck { set; get; }
        public String EgasTrTab { set; get; }
        public SubObject[] TCode { set; get; }
        public SubObject[] PayCard { set; get; }
    }

    public class DbConfig
    {
        public string egasServerIP { get; set; }
        /// <summary>
        /// The port is kept as a string, as is A_PORT, so any numeric parsing is left to whoever
        /// uses this object.
        /// </summary>
        public string egasServerPort { get; set; }
        public string POSID { get; set; }
        public string POSC { get; set; }
        public string POSNAME { get; set; }
        public string POSADD { get; set; }
        public string COMI { get; set; }
        public string COMCODE { get; set; }
        public string COMNAME { get; set; }
        public string COMADD { get; set; }
        public string COMTAX { get; set; }

        public string E_PROVIDER { get; set; }
        public string E_SERVER { get; set; }
        public string E_DBNAME { get; set; }
        public string E_USERID { get; set; }
        public string E_PWD { get; set; }

        public string A_PROVIDER { get; set; }
        public string A_SERVER { get; set; }
        public string A_DBNAME { get; set; }
        public string A_USERID { get; set; }
        public string A_PWD { get; set; }
        /// <summary>
        /// A_CONNSTR sits beside the separate A_ server, database and user fields; nothing here
        /// builds one from the others or keeps them in agreement.
        /// </summary>
        public string A_CONNSTR { set; get; }
        public string A_HOSTIP { set; get; }
        public string A_PORT { get; set; }
        public string A_AUTHOR { set; get; }

        public decimal MinQty { set; get; }
        public decimal MaxQty { set; get; }
        public decimal MinAmt { set; get; }
        public decimal MaxAmt { set; get; }

        public decimal AmtMin2Print { set; get; }

        public int Start2Play { set; get; }
        public int ShowPlayPause { set; get; }
        public int ConfirmSS { set; get; }

        public int IsMembershipByPayment { set; get; }

        public string EgasServerHttp { set; get; }
        public string EgasSyncServerHttp { set; get; }

        public int SynchCheckRepeat_Seconds { get; set; }
        public long SynchMax_Records { get; set; }

        // Hóa đơn điện tử
        public InvoiceCfg InvoiceCfg { set; get; }

        // proc - switch workshift.
        public Int32 SwitchWSTime { set; get; }
        public string connectionStringAgas { set; get; }

        // can thiep bo cong thanh toan KTM.
        public KTMConfig KTMConfig { set; get; }
    }
}
