/*
 * Per-pump display and product settings: pump and product identity, station number, job counters,
 * grid spans and sizes, render and display kinds, and integer status flags. All values are plain
 * properties; nothing here checks sizes, spans or kinds against each other.
 */
using System;

namespace Common.Model
{
    public class S3Config
    {
        public Int64 TDHID { get; set; }

        public String PumpSeri { set; get; }
        public String PumpDispTitle { set; get; }

        /// <summary>
        /// productId is Int64 like TDHID, matching the Int64 ProductId and TDHID in SaleCommand.
        /// </summary>
        public Int64 productId { get; set; }
        
        public String productName { set; get; }
        public String productFullName { set; get; }
        
        public String color { set; get; }

        public string DefaultPaid { set; get; }

        public Int32 StationNo { get; set; }

        public Int32 JobLines { get; set; }

        public Int32 JobInserts { get; set; }

        public Int32 colspan1 { get; set; }

        public Int32 rowspan1 { get; set; }

        public Int32 DispHeight { get; set; }

        public Int32 DispWidth { get; set; }

        public Int32 pumpfontsize { get; set; }

        public Int32 RenderNumber { get; set; }

        public Int32 DispKind { set; get; }
       
        public  Int32 RenderKind { set; get; }
       
        public Int32 Disprow { set; get; }
       
        public Int32 Dispcol { set; get; }
        
        public Int32 enableStatus { set; get; }
        
        public Int32 playStatus { set; get; }

    }
}
