/*
 * Carries one product line of a station sale between pump, payment and EGAS voucher code. EGASTT
 * writes each instance in its list as one voucher line, and createAllVNPT turns the same list into
 * the invoice's lines and total. Members that the chosen constructor does not set stay null or
 * zero until a setter assigns them.
 */
namespace VNPTAPI.Model
{
    public class PrEgas
    {
        /// <summary>
        /// EGASTT parses this as a number for waterID, so non-numeric text becomes SQL null there;
        /// the invoice line sends the text as it is.
        /// </summary>
        public string productId { get; set; }
        public string productC { get; set; }
        public string productN { get; set; }
        /// <summary>
        /// Unit price, written to i7 and sent as the invoice line price.
        /// </summary>
        public decimal donGia { get; set; }
        /// <summary>
        /// Line amount, written to DispAmt; the invoice total is the sum of this value over the
        /// whole list.
        /// </summary>
        public decimal dispamt { get; set; }
        /// <summary>
        /// Quantity, written to i6 and sent as the invoice line quantity.
        /// </summary>
        public decimal soluong { get; set; }
        public string cardID { get; set; }
        public string tranType { get; set; }
        public string refNumber { get; set; }
        /// <summary>
        /// Written to the voucher line's i11.
        /// </summary>
        public string licenseId { get; set; }
        /// <summary>
        /// When non-zero it is written to the line's SysU as text. For an E422 voucher with no
        /// EgasRefI it also becomes the line's RefI, and the first line's value is returned as the
        /// voucher's rcode.
        /// </summary>
        public long SysU { get; set; }
        public long PaylogId { get; set; }
        /// <summary>
        /// When numeric it goes to i5, and its CPeriod sets the due date i10 = transaction date +
        /// CPeriod × 86400; for example, CPeriod 30 gives 2,592,000 seconds later. Otherwise both
        /// i5 and i10 are null.
        /// </summary>
        public string ContractNo { get; set; }
        /// <summary>
        /// Written to u5 only when it parses as a number; any other text gives null.
        /// </summary>
        public string QuotaId { get; set; }
        /// <summary>
        /// Only the first line's value is stored, as SaleLog.N3, and 0 there becomes null.
        /// </summary>
        public long custQuotaId { get; set; }
        public long creditCustId { get; set; }
        public long ivCustId { get; set; }
        public long pointCustId { get; set; }
        public string plxidOfPointCust { get; set; }
        public long toCustId { get; set; }
        public long vehicleType { get; set; }
        public string LogID { get; set; }
        public long LogTime { get; set; }
        public long LogType { get; set; }
        public long PumpId { get; set; }
        public long PumpTranType { get; set; }
        public long CmdTime { get; set; }
        public decimal CmdAmt { get; set; }
        public decimal CmdQty { get; set; }
        public long RetTime { get; set; }
        public decimal RetAmt { get; set; }
        public decimal RetQty { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public decimal SalePrice { get; set; }
        public string MerchantID { get; set; }
        public string TerminalID { get; set; }
        public string PosWorkPeriod { get; set; }
        public string PosEntryMode { get; set; }
        public long ResultType { get; set; }
        public decimal SendBRITETORAmt { get; set; }
        public long SendBritetorStatus { get; set; }
        public string SendBritetorMsg { get; set; }
        public long PayMethod { get; set; }
        public long PayType { get; set; }
        public string PayReqID { get; set; }
        public long PayResTime { get; set; }
        public string PayRefNo { get; set; }
        public string PayState { get; set; }
        public string PayInfo { get; set; }
        public string AprovalCode { get; set; }
        public string BankCode { get; set; }
        public string CustCardNo { get; set; }
        public string CustCardHash { get; set; }
        public decimal RemainingAmt { get; set; }
        public double Point { get; set; }
        public string InvNo { get; set; }
        public long VoucherState { get; set; }
        public decimal VoucherPoint { get; set; }
        public long VoucherID { get; set; }
        public string ManualStatus { get; set; }
        public int TimeTran { get; set; }
        public string TaxNumber { get; set; }
        public string BritetorIdType { get; set; }
        public string OrderCode { get; set; }
        public string OrderId { get; set; }
        /// <summary>
        /// When greater than zero it becomes the line's RefI and takes precedence over SysU, even
        /// for E422.
        /// </summary>
        public long EgasRefI { get; set; }
        public string DestAcc { get; set; }

        /// <summary>
        /// Leaves every member at its default for filling through the setters.
        /// </summary>
        public PrEgas()
        {
        }

        /// <summary>
        /// Sets only the product, amount, card and reference fields. Price and quantity stay 0, so
        /// a voucher line built from this carries 0 in i6 and i7.
        /// </summary>
        public PrEgas(string productId, decimal dispamt, string cardID, string tranType, string refNumber)
        {
            this.productId = productId;
            this.dispamt = dispamt;
            this.cardID = cardID;
            this.tranType = tranType;
            this.refNumber = refNumber;
        }

        /// <summary>
        /// Runs the five-argument constructor first, then adds price, quantity and licence.
        /// </summary>
        public PrEgas(string productId, decimal donGia, decimal dispamt, decimal soluong, string cardID, string tranType, string refNumber, string licenseId)
            : this(productId, dispamt, cardID, tranType, refNumber)
        {
            this.donGia = donGia;
            this.soluong = soluong;
            this.licenseId = licenseId;
        }

        /// <summary>
        /// Fills the pump-log, payment and contract fields of a finished sale. Card, reference,
        /// customer-id and order fields stay unset, and EgasRefI stays 0, so RefI comes only from
        /// SysU and only for E422.
        /// </summary>
        public PrEgas(string productId, string productC, string productN, decimal donGia, decimal dispamt, decimal soluong, long SysU, string licenseId,
            long PaylogId, string ContractNo, string QuotaId, string LogID, long PumpId, long LogType, long CmdTime, decimal CmdAmt, decimal CmdQty,
            long RetTime, decimal RetAmt, decimal RetQty, long StartTime, long PumpTranType, string MerchantID, string TerminalID, decimal SendBRITETORAmt,
            long ResultType, string PosWorkPeriod, long SendBritetorStatus, string SendBritetorMsg, decimal SalePrice, long PayMethod, int TimeTran)
        {
            this.productId = productId;
            this.productC = productC;
            this.productN = productN;
            this.donGia = donGia;
            this.dispamt = dispamt;
            this.soluong = soluong;
            this.SysU = SysU;
            this.licenseId = licenseId;
            this.PaylogId = PaylogId;
            this.ContractNo = ContractNo;
            this.QuotaId = QuotaId;
            this.LogID = LogID;
            this.PumpId = PumpId;
            this.LogType = LogType;
            this.CmdTime = CmdTime;
            this.CmdAmt = CmdAmt;
            this.CmdQty = CmdQty;
            this.RetTime = RetTime;
            this.RetAmt = RetAmt;
            this.RetQty = RetQty;
            this.StartTime = StartTime;
            this.PumpTranType = PumpTranType;
            this.MerchantID = MerchantID;
            this.TerminalID = TerminalID;
            this.SendBRITETORAmt = SendBRITETORAmt;
            this.ResultType = ResultType;
            this.PosWorkPeriod = PosWorkPeriod;
            this.SendBritetorStatus = SendBritetorStatus;
            this.SendBritetorMsg = SendBritetorMsg;
            this.SalePrice = SalePrice;
            this.PayMethod = PayMethod;
            this.TimeTran = TimeTran;
        }
    }
}
