/*
 * E-receipt payload with a flat set of camelCase properties. ToJObjectRequest turns it into the
 * JObject form that Utils.SendEReceipt takes. SendEReceipt signs the object under the name
 * dataSignature with GenerateChecksum and then posts it to the bank.
 */
using Newtonsoft.Json.Linq;

namespace ServerManager.Models
{
    public class EReceiptTran
    {
        public string paymentProcess { get; set; }
        public string tranType { get; set; }
        public string terminalId { get; set; }
        public string merchantId { get; set; }
        public string txnId { get; set; }
        public string britetorId { get; set; }
        public string licensePlate { get; set; }
        public string tranDate { get; set; }
        public string workPeriodId { get; set; }
        public string product { get; set; }
        public string trace { get; set; }
        public string customerName { get; set; }
        public string identityId { get; set; }
        public string emailAddress { get; set; }
        public string foneNumber { get; set; }
        public string dataSignature { get; set; }
        public decimal totalAmount { get; set; }
        public decimal totalQuantity { get; set; }
        public decimal retailUnitPrice { get; set; }
        public decimal bonusQuantity { get; set; }
        public decimal bonusAmount { get; set; }
        public decimal quantity { get; set; }
        public decimal unitPrice { get; set; }
        public decimal revertAmount { get; set; }
        public string revertType { get; set; }
        public decimal amount { get; set; }

        public JObject ToJObjectRequest()
        {
            // No serializer settings are passed, so the default Newtonsoft rules apply. The JSON
            // keys keep these property names, null strings are written as null values and the
            // decimals become numbers.
            return JObject.FromObject(this);
        }
    }
}
