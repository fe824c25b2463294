/*
 * SaleInvoiceSource holds the header values and the lines a Sales Invoice is built from, and it
 * has no behaviour of its own. Its defaults are a currency rate of 1, a cast rounding method and
 * an empty Details list. Each SaleInvoiceDetail is one line.
 */
using System.Collections.Generic;
using AutoCount.Document;

namespace VelriRix.Business.AutoCount
{
    /// <summary>
    /// The inputs a Sales Invoice is built from: the header values and the lines.
    /// </summary>
    public class SaleInvoiceSource
    {
        /// <summary>The customer code.</summary>
        public string CustomerCode { get; set; }

        public string DocumentNo { get; set; }

        public System.DateTime DocumentDate { get; set; }

        public string Description { get; set; }
        public string SalesPerson { get; set; }

        public bool Inclusive { get; set; }
        /// <summary>
        /// Stays 1 unless the caller sets another rate.
        /// </summary>
        public decimal CurrencyRate { get; set; } = 1;
        /// <summary>
        /// Defaults to the DocumentRoundingMethod member whose underlying value is 5.
        /// </summary>
        public DocumentRoundingMethod RoundMethod { get; set; } = (DocumentRoundingMethod)5;

        public List<SaleInvoiceDetail> Details { get; set; } = new List<SaleInvoiceDetail>();
    }

    public class SaleInvoiceDetail
    {
        public string Account { get; set; }
        public string ItemCode { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public string Project { get; set; }
        public string Department { get; set; }
        /// <summary>
        /// Quantity, UnitPrice and Amount are nullable, so an unset value can be told apart from
        /// zero. Discount is text, not a number.
        /// </summary>
        public decimal? Quantity { get; set; }
        public string Uom { get; set; }
        public decimal? UnitPrice { get; set; }
        public string Discount { get; set; }
        public decimal? Amount { get; set; }
        public string GSTCode { get; set; }
        /// <summary>
        /// Unlike the other amounts, GSTAdjustment is not nullable and defaults to 0.
        /// </summary>
        public decimal GSTAdjustment { get; set; }
    }
}
