// Stand-in for the EGAS head-office server.
//
// Paths of the stand-in services (services.json "DbConfig", {base} = http://127.0.0.1:<port>):
//   EGAS head office      GET  /EUInfo.aspx                  (this file)
//                         POST /SYNCH/S3Sync.aspx            EgasSyncServerHttp + "/SYNCH/S3Sync.aspx" (Sync.cs)
//   EGAS service          POST /egas/auth                    KTM_EGAS_SERVICE_URL_AUTH (EgasService.cs)
//                         POST /egas/sendlog                 KTM_EGAS_SERVICE_URL_SENDLOG (EgasService.cs)
//                         POST /egas/plxid                   KTM_BRITETOR_URL_GET_PLXID_VIA_EGAS
//   BRITETOR / PLXID      POST /britetor/token               KTM_BRITETOR_URL_GET_TOKEN
//                         POST /britetor/plxid               KTM_BRITETOR_URL_GET_PLXID
//                         POST /britetor/otp                 KTM_BRITETOR_URL_GET_OTP
//                         POST /britetor/otp/verify          KTM_BRITETOR_URL_VERIFY_OTP
//                         POST /britetor/payment             KTM_BRITETOR_URL_INITPAYMENT (BritetorPay.cs)
//                         POST /britetor/trans               KTM_BRITETOR_URL_TRANS_RECORD (BritetorPay.cs)
//                         POST /britetor/writelog            KTM_BRITETOR_URL_WRITELOG
//                         POST /britetor/writelog/point      KTM_BRITETOR_URL_WRITELOG_POINT
//                         POST /britetor/invoice             KTM_BRITETOR_URL_UPDATE_INVOICE_INFO
//                         POST /britetor/sms                 KTM_BRITETOR_SEND_SMS_RECEIVE_PRODUCT
//                         POST /britetor/notify/payment      EGAS sysparam KTM_APP_BRITETOR_URL_PAYMENT_NOTIFY (BritetorPay.cs)
//                         POST /britetor/notify/order        EGAS sysparam KTM_APP_BRITETOR_URL_ORDER_FUEL_NOTIFY (BritetorPay.cs)
//   HDBank                POST /hdb/token                    KTM_HDB_URL_GET_TOKEN
//                         POST /hdb/data                     KTM_HDB_URL_GET_DATA (BankData.cs)
//                         POST /hdb/status                   KTM_HDB_URL_TRANS_STATUS
//                         POST /hdb/ereceipt                 KTM_HDB_E_RECEIPT_URL
//   e-invoice provider    POST /einvoice/issue               InvoiceCfg.EInvUrlCheck (EInvoice.cs)
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace Services
{
    public static class Egas
    {
        /// <summary>The station's DbConfig (EGAS/AGAS connection values and KTMConfig), compressed.</summary>
        [Route("GET", "/EUInfo.aspx")]
        private static void EUInfo(Ctx c)
        {
            c.Text(AyCompress(ServicesHost.Settings["DbConfig"].ToString(Formatting.None)));
        }

        /// <summary>UTF-8 text, gzip, Base64 (as BosBase.BUtils.AyCompress).</summary>
        public static string AyCompress(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                    gz.Write(raw, 0, raw.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
