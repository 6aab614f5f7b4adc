/*
 * Tests egas_verifyproductrequest, which checks the shift, the customer's credit or order and the
 * price before writing a PayLog row. Seed opens a shift and creates a product priced at 20000 and
 * a customer; Contract links the customer to this station's POS; Verify builds and sends the
 * request; PayLog reads the newest row for a plxid. Codes carry a VP9 prefix and a per-test digit
 * so rows from other tests in the shared databases are not picked up.
 */
using System;
using System.Globalization;
using BOSL;
using Newtonsoft.Json.Linq;
using ServerManager;
using ServerManager.Models;
using Services;
using Xunit;

namespace KTMS.Tests
{
    [Collection("ktms")]
    public class VerifyProductTests
    {
        private readonly KtmsServer server;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test takes its own now; shifts,
        /// prices and contract dates are placed relative to it.
        /// </summary>
        private readonly long now = localsetting.SQLgetDate();

        public VerifyProductTests(KtmsServer server) { this.server = server; }

        private long Id(string sql)
        {
            // Parses the scalar as a long; a query that finds no row makes long.Parse throw.
            return long.Parse(server.Scalar(true, sql));
        }

        private long PosId()
        {
            // Creates the POS row for SocketManager.StationCode only when missing, so repeated
            // calls return the same id.
            server.Exec(true, "Insert into POS (C) Select '" + SocketManager.StationCode + "' Where Not Exists (Select 1 From POS Where C = '" + SocketManager.StationCode + "')");
            return Id("Select I From POS Where C = '" + SocketManager.StationCode + "'");
        }

        /// <summary>An open work shift, a product with its 411 price and a customer; returns the product id and the customer id.</summary>
        private (long prd, long cust) Seed(string shift, string product, string plxid)
        {
            // The shift opens an hour before now and gets no Fin value, unlike the closed shift
            // seeded with Fin 1.
            server.Exec(true, "Insert into WShift (C, D) Values ('" + shift + "', " + (now - 3600) + ")");
            server.Exec(true, "Insert into MD.PGrp1 Default Values");
            // The product joins the newest PGrp1 row, the one created just above.
            server.Exec(true, "Insert into MD.P (C, N, Grp1) Values ('" + product + "', 'Xăng " + product + "', (Select Max(I) From MD.PGrp1))");
            long prd = Id("Select I From MD.P Where C = '" + product + "'");
            // The 20000 price applies from a day before now.
            server.Exec(true, "Insert into TPrice (T, D, Fin, srcClass, dstClass, waterClass, srcID, dstID, waterID, i7) Values ('PC1', " + (now - 86400) + ", 1, 13110, 101015, 51111, -1, -1, " + prd + ", 20000)");
            server.Exec(true, "Insert into Customer (britetorId, TAXCODE) Values ('" + plxid + "', 'T" + plxid + "')");
            return (prd, Id("Select I From Customer Where britetorId = '" + plxid + "'"));
        }

        private long Contract(long cust, long role, string limits = "0, 0, 0, null")
        {
            // Valid a day either side of now, with DLevel 0 and RiskCategory 2; limits fills
            // CLimit, CLimitGrace, CPeriodGrace and Stopper in that order. The returned id is the
            // customer's newest Cust2POS row.
            server.Exec(true, "Insert into Cust2POS (Cust, POS, Role, DateFrom, DateTo, DLevel, RiskCategory, CLimit, CLimitGrace, CPeriodGrace, Stopper) Values (" +
                cust + ", " + PosId() + ", " + role + ", " + (now - 86400) + ", " + (now + 86400) + ", 0, 2, " + limits + ")");
            return Id("Select Max(I) From Cust2POS Where Cust = " + cust);
        }

        private JObject Verify(string shift, string plxid, string product, decimal amount, decimal quantity = 0, string licenseid = "", string pumpid = "1", bool direct = false)
        {
            // workperiodid is the shift code with -01 appended; price is always 20000 and posid
            // and storecode are fixed.
            JObject request = JObject.FromObject(new
            {
                apiname = "egas_verifyproductrequest", requestid = "R-" + plxid, requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), workperiodid = shift + "-01",
                plxid, productcode = product, pumpid, amount, quantity, price = 20000, resulttype = 1, licenseid, cardnumber = "", posid = "9009", storecode = "M9"
            });
            // direct runs the handler on this thread through ExecuteCommand.executeCommand instead
            // of the socket, so a CurrentCulture set by the test applies to it.
            return direct ? ServerManager.Utilities.ExecuteCommand.executeCommand(request) : server.Send(request);
        }

        private string PayLog(string plxid, string columns)
        {
            // Order By I Desc puts the newest row for the plxid first.
            return server.Scalar(false, "Select " + columns + " From PayLog Where CustCode = '" + plxid + "' Order By I Desc");
        }

        [Fact]
        public void ClosedOrUnknownShift_Gives67()
        {
            // A shift with Fin 1 and a code with no shift both give portal error 67; no product or
            // customer is seeded for this check.
            server.Exec(true, "Insert into WShift (C, D, Fin) Values ('VP9S1', " + (now - 3600) + ", 1)");
            JObject closed = Verify("VP9S1", "VP9X1", "VP9P0", 100000);
            Assert.Equal("02", (string)closed["resulttype"]);
            Assert.Equal("67|Ca làm việc đã đóng!", (string)closed["portalerrcode"]);
            Assert.StartsWith("67|", (string)Verify("VP9NOSHIFT", "VP9X1", "VP9P0", 100000)["portalerrcode"]);
        }

        [Fact]
        public void PortalCreditContract_WithinThenOverLimit()
        {
            (long prd, long cust) = Seed("VP9W2", "VP9P2", "VP9C2");
            server.Exec(true, "Insert into MD.CreditArea (CAcct, AreaScope) Values ('VP9ESC', 1)");
            long contract = Contract(cust, Id("Select Max(I) From MD.CreditArea Where CAcct = 'VP9ESC'"));
            // A portal credit contract of 1000000 for the customer; its quotaid 21 later shows in
            // PayLog.var3.
            Store.Use("portal", s => ((JArray)s["creditcontracts"]).Add(JObject.FromObject(new
            {
                contractno = contract.ToString(), plxid = "VP9C2", limit = 1000000, used = 0, creditcustid = cust, ivcustid = cust, pointcustid = 0, tocustid = cust, custquotaid = 7,
                products = new[] { new { productcode = "VP9P2", productname = "Xăng VP9P2", quotaid = 21, custquotaid = 7, vehicletype = 1 } }
            })));

            // 600000 within 1000000: 30 l at 20000, availableamount 600000, a txnid registered in
            // CCD_TXNID_STARTTIME, and a PayLog row 4 / 411 / 5 naming the contract in var2 and
            // the customer as CreditCust.
            JObject ok = Verify("VP9W2", "VP9C2", "VP9P2", 600000);
            Assert.True("00" == (string)ok["resulttype"], ok.ToString());
            Assert.Equal(30m, (decimal)ok["amount"]);
            Assert.Equal(600000, (long)ok["availableamount"]);
            Assert.True(SocketManager.CCD_TXNID_STARTTIME.ContainsKey((string)ok["txnid"]));
            Assert.Equal((string)ok["txnid"] + "|4|411|5|" + contract + "|21|" + cust + "|600000",
                PayLog("VP9C2", "TxnId || '|' || PumpTranType || '|' || TrType || '|' || T || '|' || var2 || '|' || var3 || '|' || CreditCust || '|' || CAST(PayAmt AS INTEGER)"));

            // a fractional quantity under a culture whose decimal separator is a comma
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Only the decimal separator of a copy of the invariant culture changes, and finally
            // restores the previous culture.
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
            JObject fraction;
            try { fraction = Verify("VP9W2", "VP9C2", "VP9P2", 10000, 0, "", "1", true); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.True("00" == (string)fraction["resulttype"], fraction.ToString());
            // 10000 at 20000 is 0.5 l, stored with a dot despite the comma culture.
            Assert.Equal("10000|0.5|20000", PayLog("VP9C2", "CAST(PayAmt AS INTEGER) || '|' || PayQty || '|' || CAST(PayPrice AS INTEGER)"));

            // Another 500000 would bring the total to 1110000 (600000 + 10000 + 500000), over the
            // 1000000 limit: refused with 02-002-04 and no PayLog row, so the sum stays 610000.
            JObject over = Verify("VP9W2", "VP9C2", "VP9P2", 500000);
            Assert.Equal("02", (string)over["resulttype"]);
            Assert.StartsWith("PortalErrCode=02-002-04|", (string)over["portalerrcode"]);
            Assert.Equal("610000", PayLog("VP9C2", "CAST(Sum(PayAmt) AS INTEGER)"));
        }

        [Fact]
        public void DirectCustomer_ContractBalanceThenConsignedQuantity()
        {
            (long prd, long cust) = Seed("VP9W3", "VP9P3", "VP9D3");
            // Credit area 131202 is used by two tests, so it is inserted only when missing.
            server.Exec(true, "Insert into MD.CreditArea (CAcct, AreaScope) Select '131202', 0 Where Not Exists (Select 1 From MD.CreditArea Where CAcct = '131202')");
            long pos = PosId();
            // CLimit 1000000, no grace amount, 30 grace days and Stopper 3.
            long contract = Contract(cust, Id("Select I From MD.CreditArea Where CAcct = '131202'"), "1000000, 0, 30, 3");
            // A posted 300000 debit on 131202 for this customer at this POS.
            server.Exec(true, "Insert into GL2011 (D, Fin, Acct, Sub, DstID, CnoDr, CnoCr) Values (" + (now - 600) + ", 1, '131202', " + cust + ", " + pos + ", 300000, 0)");
            // A V422 row for this customer and product: 100 in i6 at 19000 in i7.
            server.Exec(true, "Insert into T2011 (D, T, ET, srcClass, waterClass, srcID, dstID, waterID, i6, i7) Values (" + (now - 600) + ", 'V422', 1, 15182, 15610, " + cust + ", " + pos + ", " + prd + ", 100, 19000)");
            long v422 = Id("Select Max(I) From T2011 Where T = 'V422' And waterID = " + prd);

            // 500000 is recorded as a 411 line under the contract; with pumpid null, PayLog.PumpId
            // stays null.
            JObject within = Verify("VP9W3", "VP9D3", "VP9P3", 500000);
            Assert.True("00" == (string)within["resulttype"], within.ToString());
            Assert.Equal("411|" + contract + "|500000", PayLog("VP9D3", "TrType || '|' || var2 || '|' || CAST(PayAmt AS INTEGER)"));
            JObject noPump = Verify("VP9W3", "VP9D3", "VP9P3", 100000, 0, "", null);
            Assert.True("00" == (string)noPump["resulttype"], noPump.ToString());
            Assert.Equal("-|100000", PayLog("VP9D3", "COALESCE(PumpId, '-') || '|' || CAST(PayAmt AS INTEGER)"));

            // 800000 with a quantity of 40 is recorded as E422 against the V422 row in SysU, 40 l
            // at its 19000, i.e. 760000.
            JObject consigned = Verify("VP9W3", "VP9D3", "VP9P3", 800000, 40);
            Assert.True("00" == (string)consigned["resulttype"], consigned.ToString());
            Assert.Equal("E422|" + v422 + "|40|760000", PayLog("VP9D3", "TrType || '|' || SysU || '|' || CAST(PayQty AS INTEGER) || '|' || CAST(PayAmt AS INTEGER)"));

            // 150 l for 2000000 is refused with the message checked.
            JObject beyond = Verify("VP9W3", "VP9D3", "VP9P3", 2000000, 150);
            Assert.Equal("02", (string)beyond["resulttype"]);
            Assert.Contains("Vượt hạn mức Hợp đồng", (string)beyond["portalerrcode"]);
        }

        [Fact]
        public void DiscountLevelWithoutContractDiscount_KeepsThePrice()
        {
            (long prd, long cust) = Seed("VP9W5", "VP9P5", "VP9D5");
            server.Exec(true, "Insert into MD.CreditArea (CAcct, AreaScope) Select '131202', 0 Where Not Exists (Select 1 From MD.CreditArea Where CAcct = '131202')");
            long contract = Contract(cust, Id("Select I From MD.CreditArea Where CAcct = '131202'"), "1000000, 0, 30, null");
            // DLevel 1 with Stopper null: the price stays 20000 and 100000 is paid in full.
            server.Exec(true, "Update Cust2POS Set DLevel = 1 Where I = " + contract);

            JObject ok = Verify("VP9W5", "VP9D5", "VP9P5", 100000);
            Assert.True("00" == (string)ok["resulttype"], ok.ToString());
            Assert.Equal("100000|20000", PayLog("VP9D5", "CAST(PayAmt AS INTEGER) || '|' || CAST(PayPrice AS INTEGER)"));
        }

        [Fact]
        public void OrderCredit_FromMemoryWithinThenOver()
        {
            server.Exec(true, "Insert into WShift (C, D) Values ('VP9W4', " + (now - 3600) + ")");
            // CCDPLXID is keyed by plxid followed by licenseid; this order has a 300000 limit, and
            // no product or customer rows are seeded for it.
            SocketManager.CCDPLXID["VP9O4VP9L4"] = new BRITETORIdResponse { plxid = "VP9O4", voucherid = "VP9V4", name = "Khách VP9O4", limit = 300000 };

            // 200000 is 10 l at 20000; the PayLog row takes voucherid as OrderCode and the name
            // with two empty ^ fields as PayInfo, and the in-memory limit falls to 100000.
            JObject ok = Verify("VP9W4", "VP9O4", "VP9P4", 200000, 0, "VP9L4");
            Assert.True("00" == (string)ok["resulttype"], ok.ToString());
            Assert.Equal(10m, (decimal)ok["amount"]);
            Assert.Equal("411|5|VP9V4|Khách VP9O4^^|200000", PayLog("VP9O4", "TrType || '|' || T || '|' || OrderCode || '|' || PayInfo || '|' || CAST(PayAmt AS INTEGER)"));
            Assert.Equal(100000m, SocketManager.CCDPLXID["VP9O4VP9L4"].limit);

            // A second 200000 exceeds the 100000 left and is refused; a licenseid with no CCDPLXID
            // key gets the message checked.
            JObject over = Verify("VP9W4", "VP9O4", "VP9P4", 200000, 0, "VP9L4");
            Assert.Equal("02", (string)over["resulttype"]);
            Assert.Contains("Vượt hạn mức đơn hàng", (string)over["portalerrcode"]);
            Assert.Contains("không có đơn hàng", (string)Verify("VP9W4", "VP9O4", "VP9P4", 200000, 0, "OTHER")["portalerrcode"]);
        }
    }
}
