/*
 * Holds the fields of an identity lookup response as plain string and numeric properties, checks
 * whether it carries enough customer detail, and condenses it into a smaller PLXIDInfo. The
 * response is only read by isValid and ToPLXIDInfo, which choose between personal and organisation
 * values in the same way: personal first, organisation as fallback.
 */
namespace ServerManager.Models
{
    public class BRITETORIdResponse
    {
        public string apiname { get; set; }
        public string responseid { get; set; }
        public string responsedate { get; set; }
        public string statuscode { get; set; }
        public string plxid { get; set; }
        public string level { get; set; }
        public string name { get; set; }
        public string taxnumber { get; set; }
        public string orgname { get; set; }
        public string address { get; set; }
        public string invoiceaddress { get; set; }
        public string emailaddress { get; set; }
        public string reason { get; set; }
        public string idnumber { get; set; }
        public string phone { get; set; }
        public string orgphone { get; set; }
        public double point { get; set; }
        public string plxidtype { get; set; }
        public string pointtype { get; set; }
        public string otpphone { get; set; }
        public string voucherid { get; set; }
        public string balanceStatus { get; set; }
        public string customertype { get; set; }
        public string licenseid { get; set; }
        public decimal orglimit { get; set; }
        public decimal orgqtylimit { get; set; }
        public decimal limit { get; set; }
        public decimal qtylimit { get; set; }
        public string voucherexp { get; set; }
        public string invoicename { get; set; }
        public long usepin { get; set; }

        public BRITETORIdResponse()
        {

        }

        /// <summary>
        /// True only if a name or orgname, the taxnumber, and an address or invoiceaddress are all
        /// non-null and non-empty. For example, name "", orgname "A", taxnumber "1", address "",
        /// invoiceaddress "B" gives true. Whitespace-only values count as present.
        /// </summary>
        public bool isValid()
        {
            if ((name != null && name != "") || (orgname != null && orgname != ""))
            {
                if(taxnumber != null && taxnumber != "")
                {
                    if((address != null && address != "") || (invoiceaddress != null && invoiceaddress != ""))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Phone and name fall back to orgphone and orgname when null or empty, while
        /// invoiceaddress takes priority over address. A fallback can still be null if both sides
        /// are empty. Point, limits, voucher and other fields are not carried over.
        /// </summary>
        public PLXIDInfo ToPLXIDInfo()
        {
            return new PLXIDInfo(plxid, plxidtype, taxnumber, balanceStatus, emailaddress, string.IsNullOrEmpty(phone) ? orgphone : phone, string.IsNullOrEmpty(name) ? orgname : name, idnumber, licenseid, string.IsNullOrEmpty(invoiceaddress) ? address : invoiceaddress);
        }
    }

    public class PLXIDInfo
    {
        public string plxid { get; set; }
        public string plxidtype { get; set; }
        public string taxnumber { get; set; }
        public string balanceStatus { get; set; }
        public string emailAddress { get; set; }
        public string phone { get; set; }
        public string customerName { get; set; }
        public string idnumber { get; set; }
        public string licenseId { get; set; }
        public string address { get; set; }

        /// <summary>
        /// Leaves every property null.
        /// </summary>
        public PLXIDInfo()
        {
        }

        /// <summary>
        /// All ten parameters are strings, so swapping two arguments in a call such as ToPLXIDInfo
        /// still compiles; the order must match by position.
        /// </summary>
        public PLXIDInfo(string britetorId, string britetorType, string taxNumber, string balanceState, string emailAddress, string phone, string customerName, string idNumber,string licenseId, string address)
        {
            this.plxid = britetorId;
            this.plxidtype = britetorType;
            this.taxnumber = taxNumber;
            this.balanceStatus = balanceState;
            this.emailAddress = emailAddress;
            this.phone = phone;
            this.customerName = customerName;
            this.idnumber = idNumber;
            this.licenseId = licenseId;
            this.address = address;
        }
    }
}
