/*
 * Per-client settings keyed by an int ClientId; MerchantId and TerminalId are strings here, unlike
 * SaleCommand's numeric ones.
 */
using System;

namespace Common.Model
{
    public class OPTConfig
    {
        public Int32 ClientId { set; get; }

        public string MerchantId { get; set; }

        public string TerminalId { get; set; }

        public string POSIP { get; set; }

        public string PRINTIP { get; set; }

        public string BANKSVR { get; set; }
    }
}
