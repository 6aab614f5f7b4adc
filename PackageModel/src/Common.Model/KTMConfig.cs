/*
 * Configuration grouped into KTM BRITETOR, KTM HDB and KTM EGAS SERVICE settings: RSA key PEM
 * strings, secret keys, endpoint URLs, accounts and timeouts. The single method, checkFull, tests
 * whether a fixed subset of the BRITETOR and HDB strings is filled in, which a caller can use as a
 * readiness check before relying on the object.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Common.Model
{
    public class KTMConfig
    {
        public string port { set; get; }
        public decimal MinRevert { set; get; }

        // key lấy BRITETOR ID via eGas
        public String KTM_BRITETOR_URL_GET_PLXID_VIA_EGAS { set; get; }
        /// <summary>
        /// Timeouts are plain ints; no unit or range is enforced here.
        /// </summary>
        public Int32 KTM_GET_PLXID_VIA_EGAS_TIMEOUT { set; get; }

        // KTM BRITETOR
        public String RSA_BRITETOR_PRIVATE_KEY_PEM { set; get; }
        public string RSA_BRITETOR_PUBLIC_KEY_PEM { set; get; }
        public string KTM_BRITETOR_SECRET_KEY { set; get; }
        
        public string KTM_BRITETOR_SCKEY_GEN { set; get; }
        public string KTM_BRITETOR_SCKEY_GENOTP { set; get; }

        public string KTM_BRITETOR_URL_GET_PLXID { set; get; }
        public string KTM_BRITETOR_URL_WRITELOG { set; get; }
        public string KTM_BRITETOR_URL_WRITELOG_POINT { set; get; }
        public string KTM_BRITETOR_URL_UPDATE_INVOICE_INFO { set; get; }
        public string KTM_BRITETOR_SEND_SMS_RECEIVE_PRODUCT { set; get; }
        public int KTM_BRITETOR_TIMEOUT { set; get; }
        public string KTM_BRITETOR_URL_GET_TOKEN { set; get; }
        public string KTM_BRITETOR_URL_GET_OTP { set; get; }
        public string KTM_BRITETOR_URL_VERIFY_OTP { set; get; }
        /// <summary>
        /// Unlike the HDB and EGAS SERVICE account settings, which are strings, this one is a
        /// Newtonsoft JObject, so it can hold arbitrary JSON and its shape is not checked here.
        /// </summary>
        public JObject KTM_BRITETOR_ACCOUNT { set; get; }
        public string KTM_BRITETOR_URL_INITPAYMENT { set; get; }
        public string KTM_BRITETOR_URL_TRANS_RECORD { set; get; }
        
        // KTM HDB
        public string KTM_HDB_SECRET_KEY { set; get; }
        public string KTM_HDB_URL_GET_TOKEN { set; get; }
        public string KTM_HDB_URL_GET_DATA { set; get; }
        public string KTM_HDB_ACCOUNT { set; get; }
        public string KTM_HDB_URL_TRANS_STATUS { set; get; }
        public string KTM_HDB_URL_TRANS_STATUS_SECRET_KEY { set; get; }
        public int KTM_HDB_TIMEOUT { set; get; }
        public string KTM_HDB_E_RECEIPT_URL { set; get; }
        public string KTM_HDB_E_RECEIPT_SECRET_KEY { set; get; }

        // KTM EGAS SERVICE
        public int KTM_EGAS_SERVICE_TIMEOUT { set; get; }
        public string KTM_EGAS_SERVICE_URL_SENDLOG { set; get; }
        public string KTM_EGAS_SERVICE_URL_AUTH { get; set; }
        public string KTM_EGAS_SERVICE_ACCOUNT { get; set; }

        /// <summary>
        /// Returns false as soon as any of nine required strings is null or empty, true otherwise;
        /// port, MinRevert, the timeouts, the EGAS SERVICE group and the remaining BRITETOR and HDB
        /// URLs are not checked. For example, with every key set but KTM_HDB_ACCOUNT empty it
        /// returns false, while a value of a single space counts as present because IsNullOrEmpty
        /// does not trim.
        /// </summary>
        public bool checkFull()
        {
            if(string.IsNullOrEmpty(RSA_BRITETOR_PRIVATE_KEY_PEM) ||
                 string.IsNullOrEmpty(RSA_BRITETOR_PUBLIC_KEY_PEM) ||
                 string.IsNullOrEmpty(KTM_BRITETOR_SECRET_KEY) ||
                 string.IsNullOrEmpty(KTM_BRITETOR_URL_GET_PLXID) ||
                 string.IsNullOrEmpty(KTM_BRITETOR_URL_WRITELOG) ||
                 string.IsNullOrEmpty(KTM_HDB_SECRET_KEY) ||
                 string.IsNullOrEmpty(KTM_HDB_URL_GET_TOKEN) ||
                 string.IsNullOrEmpty(KTM_HDB_URL_GET_DATA) ||
                 string.IsNullOrEmpty(KTM_HDB_ACCOUNT)
                )
            {
                return false;
            }

            return true;
        }
    }
}
