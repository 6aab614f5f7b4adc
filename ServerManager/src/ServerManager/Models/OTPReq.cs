/*
 * Holds OTP request data and the BRITETOR OTP answer. The two To... methods build anonymous
 * objects for getting and verifying an OTP. They differ only in that the verify object adds
 * otpvalue, and neither includes apiname, plxidtype or pumptrantype.
 */
using System.Numerics;

namespace ServerManager.Models
{
    public class OTPReq
    {
        public string apiname { get; set; }
        public string requestid { get; set; }
        public string requestdate { get; set; }
        public string plxid { get; set; }
        public string plxidtype { get; set; }
        public string pointtype { get; set; }
        public string licenseID { get; set; }
        public int pumptrantype { get; set; }
        public string tid { get; set; }
        public BigInteger txnid { get; set; }
        public string otpvalue { get; set; }

        public object ToObjectGetOTPPLX()
        {
            // txnid is written as a string, not as a JSON number, so all of its BigInteger digits
            // go out as text.
            return new { requestid, requestdate, plxid, licenseID, pointtype, tid, txnid = txnid.ToString() };
        }

        public object ToObjectVerifyOTPPLX()
        {
            return new { requestid, requestdate, plxid, licenseID, pointtype, tid, txnid = txnid.ToString(), otpvalue };
        }
    }

    public class OTPResBRITETOR
    {
        public string status { get; set; }
        public string statusCode { get; set; }
        public string message { get; set; }
        public string britetorId { get; set; }
        public string otpTimeout { get; set; }
    }
}
