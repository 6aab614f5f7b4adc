namespace ServerManager.Models
{
    public static class TransType
    {
        // PayLog.T: 9 = points spent, not yet booked at BRITETOR; 8 = points booked as payment (voucher points)
        public static bool IsPayByPoint(string tranType)
        {
            // Exact string match: null, "08" or " 9" give false.
            return tranType == "8" || tranType == "9";
        }
    }

    public static class PumpTranType
    {
        // Pay after pumping (the PumpLog row already exists under txnid): 3 and 4; 2 is retail paid before pumping
        public static bool IsTTS(string pumpTranType)
        {
            // Exact string match: "03" or null give false.
            return pumpTranType == "3" || pumpTranType == "4";
        }
    }
}
