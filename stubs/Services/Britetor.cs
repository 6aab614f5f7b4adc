// Stand-in for the loyalty-ID service (BRITETOR / PLXID): token, customer lookup, OTP send and verify.
// data.json "britetor": "customers" (fields named as KTMS's BRITETORIdResponse); OTPs sent are kept in "otps".
// Every call but the token needs "Authorization: Bearer <token>" from /britetor/token: other handlers start with
// `if (!Britetor.Authorized(c)) return;` and find a customer with Britetor.Customer(type, value).
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class Britetor
    {
        private static readonly Tokens tokens = new Tokens();
        private static readonly Random random = new Random();
        public const int OtpSeconds = 120;

        /// <summary>True when the request carries a live token; else answers 401 and returns false.</summary>
        public static bool Authorized(Ctx c)
        {
            if (tokens.Valid(c))
                return true;
            c.Send(new { status = "0", statusCode = "401", message = "Unauthorized" }, 401);
            return false;
        }

        /// <summary>A copy of the customer found by type ("1" tax number, "2" licence plate, else PLXID), null if none.</summary>
        public static JObject Customer(string type, string value)
        {
            return Store.Use("britetor", s => (JObject)Find(s, type, value)?.DeepClone());
        }

        /// <summary>The stored customer (to change it inside Store.Use("britetor", ...)), null if none.</summary>
        public static JObject Find(JObject section, string type, string value)
        {
            string field = type == "1" ? "taxnumber" : type == "2" ? "licenseid" : "plxid";
            if (string.IsNullOrEmpty(value) || !(section["customers"] is JArray customers))
                return null;
            return customers.OfType<JObject>().FirstOrDefault(x => string.Equals((string)x[field], value, StringComparison.OrdinalIgnoreCase));
        }

        [Route("POST", "/britetor/token")]
        private static void Token(Ctx c)
        {
            string token = tokens.Issue(c.Json(), ServicesHost.Settings["DbConfig"]["KTMConfig"]["KTM_BRITETOR_ACCOUNT"] as JObject);
            if (token == null)
            {
                c.Send(new { status = "0", statusCode = "0", message = "Sai tài khoản hoặc mật khẩu" }, 401);
                return;
            }
            c.Send(new { status = "1", statusCode = "1", message = "Thành công", data = new { accessToken = token, expiresIn = 3600 } });
        }

        /// <summary>Customer lookup: body {type, value, licenseid}; "00" with data, "01" when nobody has that id.</summary>
        [Route("POST", "/britetor/plxid")]
        private static void Lookup(Ctx c)
        {
            if (!Authorized(c))
                return;
            JObject body = c.Json() ?? new JObject();
            JObject customer = Customer((string)body["type"], (string)body["value"]);
            if (customer == null)
                c.Send(new { statusCode = "01", message = "Không tìm thấy khách hàng " + (string)body["value"] });
            else
                c.Send(new { statusCode = "00", message = "Thành công", data = customer });
        }

        /// <summary>Sends an OTP to the customer's phone (here: the console) and keeps it with its expiry.</summary>
        [Route("POST", "/britetor/otp")]
        private static void SendOtp(Ctx c)
        {
            if (!Authorized(c))
                return;
            JObject body = c.Json() ?? new JObject();
            string plxid = (string)body["plxid"];
            JObject customer = Customer("", plxid);
            if (customer == null)
            {
                c.Send(new { status = "0", statusCode = "0", message = "Không tìm thấy khách hàng " + plxid });
                return;
            }
            string code;
            lock (random)
                code = random.Next(0, 1000000).ToString("D6");
            Store.Use("britetor", s =>
            {
                JObject otps = s["otps"] as JObject ?? (JObject)(s["otps"] = new JObject());
                otps[plxid] = new JObject { ["code"] = code, ["expires"] = DateTime.Now.AddSeconds(OtpSeconds) };
            });
            Console.WriteLine("OTP for " + plxid + " (" + (string)customer["otpphone"] + "): " + code);
            c.Send(new { status = "1", statusCode = "1", message = "Đã gửi OTP", britetorId = plxid, otpTimeout = OtpSeconds.ToString() });
        }

        /// <summary>Checks an OTP: statusCode "1" right (used up), "0" wrong or none sent, "03" expired.</summary>
        [Route("POST", "/britetor/otp/verify")]
        private static void VerifyOtp(Ctx c)
        {
            if (!Authorized(c))
                return;
            JObject body = c.Json() ?? new JObject();
            string plxid = (string)body["plxid"], value = (string)body["otpvalue"];
            string answer = Store.Use("britetor", s =>
            {
                JObject otp = (s["otps"] as JObject)?[plxid ?? ""] as JObject;
                if (otp == null || (string)otp["code"] != value)
                    return "0";
                ((JObject)s["otps"]).Remove(plxid);
                return (DateTime)otp["expires"] < DateTime.Now ? "03" : "1";
            });
            c.Send(new { status = answer == "1" ? "1" : "0", statusCode = answer, message = answer == "1" ? "Xác thực OTP thành công" : answer == "0" ? "OTP không đúng" : "OTP đã hết hạn" });
        }
    }
}
