/*
 * A FEAP invoice request keyed by agasTransId, a BigInteger like the agastransid that
 * Utils.UpdateFeapLog matches in FeapLog, together with buyer and tax details.
 */
using System.Numerics;

namespace ServerManager.Models
{
    public class FEAPReq
    {
        public string apiname { get; set; }
        public BigInteger agasTransId { get; set; }
        public string plateNumber { get; set; }
        public decimal amount { get; set; }
        public string taxCode { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public string email { get; set; }
        public string buyer { get; set; }
        public string britetorId { get; set; }
    }
}
