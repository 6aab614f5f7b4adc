// Stand-in for the e-invoice provider (VNPT e-invoice service) that issues the station's invoices.
// POST /einvoice/issue (DbConfig.InvoiceCfg.EInvUrlCheck) with
//   {fkey, series, voucherType, voucherNo, txnid, buyer{taxCode, name, address, email}, vehicle, lines[{productId, quantity, price, amount}], total}
// answers {code, message, fkey, series, invoiceNo, issueDate}: "00" issued, "01" buyer's tax number malformed,
// "02" the transaction (fkey) already has an invoice, "03" request incomplete.
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class EInvoice
    {
        /// <summary>Issues the next number of the series for a new fkey; data section "einvoice": series {series: last number}, invoices {fkey: invoice}.</summary>
        [Route("POST", "/einvoice/issue")]
        private static void Issue(Ctx c)
        {
            JObject req = c.Json();
            string fkey = (string)req?["fkey"] ?? "";
            string series = (string)req?["series"] ?? "";
            string taxCode = ((string)req?["buyer"]?["taxCode"] ?? "").Trim();
            if (fkey == "" || series == "" || !(req["lines"] is JArray lines) || lines.Count == 0)
            {
                c.Send(new { code = "03", message = "Thiếu fkey, ký hiệu hoặc dòng hàng hóa!", fkey });
                return;
            }
            if (taxCode != "" && !Regex.IsMatch(taxCode, @"^\d{10}(-\d{3})?$"))
            {
                c.Send(new { code = "01", message = "Mã số thuế người mua không hợp lệ: " + taxCode, fkey });
                return;
            }
            c.Send(Store.Use("einvoice", s =>
            {
                JObject invoices = s["invoices"] as JObject ?? (JObject)(s["invoices"] = new JObject());
                JObject numbers = s["series"] as JObject ?? (JObject)(s["series"] = new JObject());
                if (invoices[fkey] is JObject done)
                    return new JObject { ["code"] = "02", ["message"] = "Giao dịch đã có hóa đơn " + done["series"] + "-" + done["invoiceNo"], ["fkey"] = fkey };
                long next = ((long?)numbers[series] ?? 0) + 1;
                numbers[series] = next;
                JObject invoice = new JObject
                {
                    ["code"] = "00",
                    ["message"] = "Phát hành hóa đơn thành công",
                    ["fkey"] = fkey,
                    ["series"] = series,
                    ["invoiceNo"] = next.ToString("0000000"),
                    ["issueDate"] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")
                };
                invoices[fkey] = invoice.DeepClone();
                invoices[fkey]["request"] = req;
                return invoice;
            }));
        }
    }
}
