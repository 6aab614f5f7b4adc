/*
 * Groups one transaction's date, txnid, customer id, workstation code and sale lines. The
 * constructor only stores them, so a null list stays null.
 */
using System.Collections.Generic;

namespace VNPTAPI.Model
{
    public class ToPrEgas
    {
        public long TransDate { get; set; }
        public decimal TxnId { get; set; }
        public string BritetorId { get; set; }
        public string wsCode { get; set; }
        public List<PrEgas> PrEgasList { get; set; }

        public ToPrEgas(long transDate, decimal txnId, string britetorId, string wsCode, List<PrEgas> prEgasList)
        {
            this.TransDate = transDate;
            this.TxnId = txnId;
            this.BritetorId = britetorId;
            this.wsCode = wsCode;
            this.PrEgasList = prEgasList;
        }
    }
}
