/*
 * PaymentRequest carries the request fields: pump, a nullable wsid that may be absent, a work
 * period, fromdate and todate as longs, a log count and a discount status. UnitLog holds one sale
 * line with a long amount and unitprice but a decimal quantity.
 */
namespace ServerManager.Models
{
    public class PaymentRequest
    {
        public string requestid { get; set; }
        public string pumpid { get; set; }
        public long? wsid { get; set; }
        public string workperiodid { get; set; }
        public long fromdate { get; set; }
        public long todate { get; set; }
        public long timepayrequest { get; set; }
        public int numberoflog { get; set; }
        public string discountstatus { get; set; }
    }

    public class UnitLog
    {
        public string txnid { get; set; }
        public string productcode { get; set; }
        public long amount { get; set; }
        public decimal quantity { get; set; }
        public long unitprice { get; set; }
        public string transdate { get; set; }
        public string workperiodid { get; set; }
    }
}
