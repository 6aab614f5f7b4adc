using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using ServerManager;
using Services;
using Xunit;

namespace KTMS.Tests
{
    /// <summary>
    /// Joins the collection whose fixture is the single KtmsServer, which xUnit builds once and
    /// passes to the constructor; tests in one collection do not run in parallel, which matters
    /// because some tests here change static SocketManager settings.
    /// </summary>
    [Collection("ktms")]
    public class EInvoiceTests
    {
        private const string GoodTax = "0101234567";
        private readonly KtmsServer server;

        public EInvoiceTests(KtmsServer server) { this.server = server; }

        /// <summary>A paid, pumped sale: one PayLog line per pay type T (amount 100000 each), customer PLXID-type plxidType with tax number custTax.</summary>
        private void SeedSale(long txnid, string product, int[] payTypes, string plxidType = "1", string custTax = null)
        {
            server.Exec(false, "Insert into P (C, N) Values ('" + product + "', 'Xăng " + product + "')");
            // The PumpLog row is a sale of 15 units at 20000 for 300000 (15 × 20000), while each
            // PayLog line added below carries only 100000.
            server.Exec(false, "Insert into PumpLog (I, PumpTranType, ProductI, SalePrice, cmdAmt, retAmt, retQty) Values (" + txnid + ", 3, '" + product + "', 20000, 0, 300000, 15)");
            // One PayLog line per pay type: with {1, 9} the first test gets two lines, which later
            // receive different EINV keys, -416 for T = 1 and -701 for T = 9.
            foreach (int t in payTypes)
                server.Exec(false, "Insert into PayLog (TxnId, ProductId, PumpTranType, T, PayAmt, PayPrice, PayState, CustCode, PLXIDType, TaxNumber, licenseid, WSId) Values ("
                    + txnid + ", '" + product + "', 3, " + t + ", 100000, 20000, '00', 'PLX0001', '" + plxidType + "', " + (custTax == null ? "null" : "'" + custTax + "'") + ", '51H12345', 'WS11')");
            // The UnitLog row ties the txnid to workstation code WS11-1 with the same volume 15
            // and amount 300000 as the PumpLog row.
            server.Exec(false, "Insert into UnitLog (txnid, Flag, ProductCode, Volume, Amount, AyDate, StartTime, WSCode) Values (" + txnid + ", 1, '" + product + "', 15, 300000, 1700000000, 1700000000, 'WS11-1')");
        }

        private JObject CreateInvoice(long txnid, string taxnumber)
        {
            return server.Send(new { apiname = "egas_createinvoice", requestid = "1101", txnid, taxnumber, orgname = "Công ty Hóa Đơn", address = "1 Lê Lợi", emailaddress = "hd@example.com", licenseid = "51H-12345", drivetype = 2 });
        }

        private string Vouchers(long txnid)
        {
            // Counts SaleLog rows of this txnid that have a T2011 row whose B equals
            // SaleLog.EgasRefID. Scalar returns text, so tests compare against "0", "1" or "2".
            return server.Scalar(true, "Select Count(*) From CHXD.SaleLog SL Inner Join T2011 TR On TR.B = SL.EgasRefID Where SL.txnid = " + txnid);
        }

        private static JObject Invoice(string fkey)
        {
            return Store.Use("einvoice", s => (JObject)s["invoices"]?[fkey]?.DeepClone());
        }

        [Fact]
        public void CreateInvoice_Issues416And701OnceWithBuyerAndVehicle()
        {
            // Pay types 1 and 9 on one sale: the test expects one invoice for each type, keyed
            // CH0001-<txnid>-416 and CH0001-<txnid>-701.
            SeedSale(61100001, "EINV-A1", new[] { 1, 9 });

            JObject reply = CreateInvoice(61100001, GoodTax);

            Assert.Equal("00", (string)reply["resultcode"]);
            Assert.Equal("CH0001-61100001-416", (string)reply["StockReceiptCode"]);
            Assert.Equal("CH0001-61100001-701", (string)reply["CarrierCode"]);
            // ArCarrierCode is expected to carry the provider's invoice number for the 701
            // invoice, not its key.
            Assert.Equal((string)Invoice("CH0001-61100001-701")["invoiceNo"], (string)reply["ArCarrierCode"]);
            JObject request = (JObject)Invoice("CH0001-61100001-416")["request"];
            Assert.Equal(GoodTax, (string)request["buyer"]["taxCode"]);
            Assert.Equal("Công ty Hóa Đơn", (string)request["buyer"]["name"]);
            Assert.Equal("hd@example.com", (string)request["buyer"]["email"]);
            Assert.Equal("51H-12345", (string)request["vehicle"]["LicenseId"]);
            // drivetype 2 in the request is expected to reach the provider as VehicleType 345.
            Assert.Equal(345, (int)request["vehicle"]["VehicleType"]);
            Assert.Equal("CH0001-61100001-416", server.Scalar(false, "Select EINV From PayLog Where TxnId = 61100001 And T = 1"));
            Assert.Equal("CH0001-61100001-701", server.Scalar(false, "Select EINV From PayLog Where TxnId = 61100001 And T = 9"));
            // Two vouchers, one per PayLog line.
            Assert.Equal("2", Vouchers(61100001));

            // A second call for the same txnid, with every PayLog line already holding an EINV, is
            // refused with 02 instead of issuing again.
            JObject again = CreateInvoice(61100001, GoodTax);
            Assert.Equal("02", (string)again["resultcode"]);
            Assert.Contains("không có dữ liệu viết hóa đơn", (string)again["errormsg"]);
        }

        [Fact]
        public void CreateInvoice_ProviderRefusalQueuesTheSaleAndTakesTheVoucherBack()
        {
            SeedSale(61100011, "EINV-B1", new[] { 1 });

            // The five-digit tax number is refused by the provider. The test then expects no
            // voucher to remain, one 416 row queued in CHXD.SaleLog_Prepare, and no EINV.
            JObject badTax = CreateInvoice(61100011, "12345");
            Assert.Equal("02", (string)badTax["resultcode"]);
            Assert.Contains("Mã số thuế người mua không hợp lệ", (string)badTax["errormsg"]);
            Assert.Equal("0", Vouchers(61100011));
            Assert.Equal("1", server.Scalar(true, "Select Count(*) From CHXD.SaleLog_Prepare Where txnid = 61100011 And TrType = '416'"));
            // COALESCE turns a null EINV into '' so the check does not depend on how a null field
            // is read back.
            Assert.Equal("", server.Scalar(false, "Select COALESCE(EINV, '') From PayLog Where TxnId = 61100011"));

            // Retrying the queued sale with the good tax number issues the invoice.
            Assert.Equal("00", (string)CreateInvoice(61100011, GoodTax)["resultcode"]);
            // With EINV cleared by hand, the PayLog looks uninvoiced again. The server is still
            // expected to refuse with "đã có hóa đơn" and keep one voucher, so that refusal cannot
            // rest on PayLog.EINV alone.
            server.Exec(false, "Update PayLog Set EINV = null Where TxnId = 61100011");
            JObject second = CreateInvoice(61100011, GoodTax);
            Assert.Equal("02", (string)second["resultcode"]);
            Assert.Contains("đã có hóa đơn", (string)second["errormsg"]);
            Assert.Equal("1", Vouchers(61100011));
        }

        [Fact]
        public void CreateInvoice_UnreadableProviderAnswerKeepsTheVoucherOnThePayLog()
        {
            SeedSale(61100061, "EINV-F1", new[] { 1 });
            // Saves the configured provider URL so the finally block can restore it for the other
            // tests sharing the server.
            string url = SocketManager.dbConfig.InvoiceCfg.EInvUrlCheck;
            HttpListener provider = new HttpListener();
            provider.Prefixes.Add("http://127.0.0.1:5081/");
            provider.Start();
            // The local listener answers the first request it receives with an HTML body in place
            // of a provider reply.
            provider.BeginGetContext(ar => { HttpListenerContext c = provider.EndGetContext(ar); c.Response.OutputStream.Write(Encoding.UTF8.GetBytes("<html>OK</html>")); c.Response.Close(); }, null);
            // Points the provider URL at the listener; the path lies under the registered prefix.
            SocketManager.dbConfig.InvoiceCfg.EInvUrlCheck = "http://127.0.0.1:5081/einvoice/issue";
            try
            {
                // Even with the unreadable answer, the request reports 00 and keeps the 416 key on
                // the PayLog and the voucher. In the explicit refusal above, the voucher is taken
                // back.
                Assert.Equal("00", (string)CreateInvoice(61100061, GoodTax)["resultcode"]);
                Assert.Equal("CH0001-61100061-416", server.Scalar(false, "Select EINV From PayLog Where TxnId = 61100061"));
                Assert.Equal("1", Vouchers(61100061));
            }
            finally
            {
                SocketManager.dbConfig.InvoiceCfg.EInvUrlCheck = url;
                provider.Close();
            }
        }

        [Fact]
        public void CreateInvoice_OrganisationPointsForAnotherTaxNumberGets701Error()
        {
            // PLXIDType "2" with customer tax number 0300000001 on a single pay-type-9 line.
            // Invoicing it under GoodTax is expected to fail with the 701 error, leaving no
            // voucher and no invoice record at the provider.
            SeedSale(61100021, "EINV-C1", new[] { 9 }, "2", "0300000001");

            JObject reply = CreateInvoice(61100021, GoodTax);

            Assert.Equal("02", (string)reply["resultcode"]);
            Assert.Contains("Lỗi 701! Khách tổ chức xuất hoá đơn cho MST khác!", (string)reply["errormsg"]);
            Assert.Equal("0", Vouchers(61100021));
            Assert.Null(Invoice("CH0001-61100021-701"));
        }

        [Fact]
        public void CreateInvoice_ThroughTheEgasServiceWhenNotCreatingItself()
        {
            SeedSale(61100031, "EINV-D1", new[] { 1 });
            // With createTransactionYourSelf false, the invoice is still issued and EINV written,
            // but no SaleLog/T2011 voucher appears. The finally block sets the flag back to true.
            SocketManager.serverConfig.createTransactionYourSelf = false;
            try
            {
                JObject reply = CreateInvoice(61100031, GoodTax);

                Assert.Equal("00", (string)reply["resultcode"]);
                Assert.Equal("CH0001-61100031-416", (string)reply["StockReceiptCode"]);
                Assert.Equal("CH0001-61100031-416", server.Scalar(false, "Select EINV From PayLog Where TxnId = 61100031"));
                Assert.Equal("0", Vouchers(61100031));
            }
            finally
            {
                SocketManager.serverConfig.createTransactionYourSelf = true;
            }
        }

        /// <summary>A FEAP toll payment of 400000 for the plate with its unit log; returns agastransid.</summary>
        private string SeedFeap(string product, string britetorId, string plate)
        {
            server.Exec(false, "Insert into P (C, N) Values ('" + product + "', 'Dầu " + product + "')");
            server.Exec(false, "Insert into UnitLog (txnid, Flag, ProductCode, SalePrice, Volume, Amount, AyDate, StartTime, WSCode) Values (0, 1, '" + product + "', 20000, 20, 400000, 1700000000, 1700000000, 'WS11-1')");
            // Max(I) for the product finds the row just inserted because each caller passes its
            // own product code.
            string id = server.Scalar(false, "Select Max(I) From UnitLog Where ProductCode = '" + product + "'");
            // BritetorId links to MD.FEAPCUST.PLXID in the success test and is left empty in the
            // refusal test.
            server.Exec(false, "Insert into FeapLog (agastransid, AyDate, Price, Amount, PayHash, Etag, BritetorId, PlateNumber, autopaytransid, BankCode, PartnerCode, PayType) Values ("
                + id + ", 1700000000, 20000, 400000, 'HASH11', 'ETAG-" + id + "', '" + britetorId + "', '" + plate + "', 'AP-" + id + "', 'VCB', 'VETC', 1)");
            return id;
        }

        [Fact]
        public void CreateInvoiceFeap_IssuesForTheKnownPlateAndRecordsItInFeapLog()
        {
            // BSX lists two comma-separated plates, and the request later sends "51h 611.01" in
            // lower case with a space. Because success is expected, the plate match must tolerate
            // case and a space in place of the hyphen.
            server.Exec(true, "Insert into MD.FEAPCUST (MST, NAME, ADDRESS, EMAIL, BSX, BUYER, PLXID) Values ('" + GoodTax + "', 'Vận tải FEAP', '2 Lê Lợi', 'feap@example.com', '30A99999, 51H-611.01', 'Lê Tài', 'PLX0002')");
            string id = SeedFeap("FEAP-A1", "PLX0002", "51H-611.01");

            JObject reply = server.Send(new { apiname = "egas_createinvoice_feap", agasTransId = long.Parse(id), plateNumber = "51h 611.01", amount = 400000 });

            Assert.Equal("00", (string)reply["result"]);
            // The key uses the agastransid where the PayLog invoices use the txnid.
            string fkey = "CH0001-" + id + "-416";
            Assert.Equal(fkey, (string)reply["lkey"]);
            Assert.Equal((string)Invoice(fkey)["invoiceNo"], (string)reply["sInvoiceNumber"]);
            Assert.Equal("Vận tải FEAP", (string)Invoice(fkey)["request"]["buyer"]["name"]);
            Assert.Equal(fkey, server.Scalar(false, "Select EINV From FeapLog Where agastransid = " + id));
            Assert.Equal("1", server.Scalar(false, "Select sendBRITETORStatus From FeapLog Where agastransid = " + id));
            Assert.Equal(20m, Store.Use("britetor", s => (decimal)s["logs"].First(l => (string)l["britetorId"] == id)["qty"]));
        }

        [Fact]
        public void CreateInvoiceFeap_RefusesMissingOrOtherPlateOtherAmountAndUnknownBuyer()
        {
            // Seeded with an empty BritetorId, so a request that passes the plate and amount
            // checks still finds no FEAPCUST customer.
            string id = SeedFeap("FEAP-B1", "", "51H-611.05");
            long agasTransId = long.Parse(id);

            // Each case passes the checks the earlier cases failed: plate missing, plate
            // different, amount 390000 against 400000, then the matching "51H 611.05" reaching the
            // customer lookup.
            foreach (var (plateNumber, amount, error) in new[] {
                ("", 400000m, "Biển số xe là bắt buộc!"),
                ("51H-611.06", 400000m, "Dữ liệu biển số xe không khớp thanh toán!"),
                ("51H-611.05", 390000m, "Số tiền viết hoá đơn không khớp thanh toán!"),
                ("51H 611.05", 400000m, "Thông tin khách FEAP không tồn tại (MD.FEAPCUST)!") })
            {
                JObject reply = server.Send(new { apiname = "egas_createinvoice_feap", agasTransId, plateNumber, amount });
                Assert.Equal("02", (string)reply["result"]);
                Assert.Equal(error, (string)reply["error_desc"]);
            }
            // None of the refused requests may write an EINV into FeapLog.
            Assert.Equal("", server.Scalar(false, "Select COALESCE(EINV, '') From FeapLog Where agastransid = " + id));
        }

        [Fact]
        public void Create712_Makes711ForKnownPointCustomersOnce()
        {
            // Only PLX712A exists in CHXD.Customer and PLX712-NONE does not, so only sale 61100041
            // is expected to get a voucher.
            server.Exec(true, "Insert into CHXD.Customer (britetorId) Values ('PLX712A')");
            server.Exec(false, "Insert into P (C, N) Values ('P712', 'Xăng 712')");
            foreach (var (txnid, cust) in new[] { (61100041L, "PLX712A"), (61100042L, "PLX712-NONE") })
            {
                // Pay type 9, pumptrantype 7, terminal T712 and no EINV on both PayLog lines.
                server.Exec(false, "Insert into PayLog (TxnId, ProductId, PumpTranType, T, PayAmt, PayPrice, PayState, CustCode, TerminalId) Values (" + txnid + ", 'P712', 7, 9, 50000, 20000, '00', '" + cust + "', 'T712')");
                server.Exec(false, "Insert into UnitLog (txnid, Flag, ProductCode, Volume, Amount, AyDate, StartTime, WSCode) Values (" + txnid + ", 1, 'P712', 2.5, 50000, 1700000000, 1700000000, 'WS712')");
            }

            // workperiodid and posid match the seeded UnitLog WSCode and PayLog TerminalId.
            JObject reply = server.Send(new { apiname = "egas_create_712", workperiodid = "WS712", posid = "T712" });
            Assert.Equal("00", (string)reply["ret"]);
            Assert.Equal("", (string)reply["description"]);
            Assert.Equal("1", Vouchers(61100041));
            Assert.Equal("0", Vouchers(61100042));
            // The voucher is expected to be of type 711 in T2011.T with i8 '9', the pay type; its
            // i6 holds the 2.5 volume.
            Assert.Equal("711", server.Scalar(true, "Select TR.T From CHXD.SaleLog SL Inner Join T2011 TR On TR.B = SL.EgasRefID Where SL.txnid = 61100041 And TR.i8 = '9'"));
            Assert.Equal("CH0001-61100041-711", server.Scalar(false, "Select EINV From PayLog Where TxnId = 61100041"));
            Assert.Equal("2.5", server.Scalar(true, "Select TR.i6 From CHXD.SaleLog SL Inner Join T2011 TR On TR.B = SL.EgasRefID Where SL.txnid = 61100041"));

            // Clearing EINV and running again still leaves one voucher, so a repeat run is
            // detected by more than PayLog.EINV.
            server.Exec(false, "Update PayLog Set EINV = null Where TxnId = 61100041");
            Assert.Equal("00", (string)server.Send(new { apiname = "egas_create_712", workperiodid = "WS712", posid = "T712" })["ret"]);
            Assert.Equal("1", Vouchers(61100041));
        }
    }
}
