// Stands in for AutoCount Accounting's SDK (AutoCount.dll): the sales and purchase documents (quotation, sales order,
// delivery order, invoice, cash sale and its payment, credit and debit note, delivery return, purchase order,
// purchase invoice, goods received note) and their commands, kept in the book as Documents.cs describes.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoCount.Authentication;
using AutoCount.Data;
using AutoCount.Document;

namespace AutoCount.Invoicing
{
    public enum FullTransferOption { General, CopyAll }

    /// <summary>A sales document: a customer's.</summary>
    public abstract class SalesDocument : DocumentEntity<DocumentDetail>
    {
        internal override string PartyColumn => "DebtorCode";
        internal override string PartyTable => "Debtor";

        public string DebtorCode { get => Get<string>(); set => Set(value); }
        public string DebtorName { get => Get<string>(); set => Set(value); }
        public string SalesAgent { get => Get<string>(); set => Set(value); }
        public string DisplayTerm { get => Get<string>(); set => Set(value); }
        public bool InclusiveTax { get => Get<bool>(); set => Set(value); }
        public Document.DocumentRoundingMethod RoundingMethod { get => (Document.DocumentRoundingMethod)Get<int>(); set => Set((int)value); }

        /// <summary>Takes the open lines of the named documents into this one; false when nothing is left to take.</summary>
        internal bool Transfer(string fromTable, IEnumerable<string> docNos, string itemCode = null, string uom = null, decimal? qty = null, decimal? focQty = null)
        {
            var taken = false;
            foreach (var docNo in docNos)
            {
                var party = Book.Get<string>(Row, PartyColumn);
                var from = string.IsNullOrWhiteSpace(party) ? book.Row(fromTable, "DocNo", docNo, "Cancelled", "F") : book.Row(fromTable, "DocNo", docNo, PartyColumn, party, "Cancelled", "F");
                if (from == null) return false;
                if (string.IsNullOrWhiteSpace(party)) Book.Put(Row, PartyColumn, Book.Get<string>(from, PartyColumn));
                var lines = book.Rows(fromTable + "DTL", "DocKey", from["DocKey"]).Where(x => itemCode == null || Book.Same(x["ItemCode"], itemCode) && Book.Same(x["UOM"], uom));
                foreach (var line in lines.OrderBy(x => Book.Get<long>(x, "Seq")).ToList())
                {
                    var open = Book.Get<decimal?>(line, "Qty").GetValueOrDefault(1) - Book.Get<decimal>(line, "TransferedQty");
                    var take = qty ?? open;
                    if (open <= 0 || take > open) continue;
                    var detail = AddDetail();
                    foreach (var column in new[] { "ItemCode", "Description", "UOM", "Location", "AccNo", "Discount", "TaxCode", "ProjNo", "DeptNo" })
                        Book.Put(detail.Row, column, Book.Get<object>(line, column), line.Table.Columns.Contains(column) ? line.Table.Columns[column].DataType : typeof(string));
                    detail.UnitPrice = Book.Get<decimal?>(line, "UnitPrice");
                    detail.Qty = take;
                    if (focQty.GetValueOrDefault() > 0) detail.FOCQty = focQty;
                    Book.Put(detail.Row, "FromDocType", fromTable);
                    Book.Put(detail.Row, "FromDocNo", docNo);
                    Book.Put(detail.Row, "FromDtlKey", Book.Get<long>(line, "DtlKey"));
                    taken = true;
                    if (qty != null) break;
                }
            }
            return taken;
        }
    }

    /// <summary>A purchase document: a supplier's.</summary>
    public abstract class PurchaseDocument : SalesDocument
    {
        internal override string PartyColumn => "CreditorCode";
        internal override string PartyTable => "Creditor";
        internal override string ItemAccount => "PurchaseCode";
        internal override string PriceColumn => "Cost";

        public string CreditorCode { get => Get<string>(); set => Set(value); }
        public string CreditorName { get => Get<string>(); set => Set(value); }
        public string SupplierDONo { get => Get<string>(); set => Set(value); }
        public string SupplierInvoiceNo { get => Get<string>(); set => Set(value); }
    }
}

namespace AutoCount.Invoicing.Sales
{
    public enum TransferFrom { Quotation, SalesOrder, DeliveryOrder }

    /// <summary>The payment a cash sale is paid with; saved with the cash sale as an A/R payment.</summary>
    public class SalesPayment : DocumentEntity<SalesPaymentDetail>
    {
        internal override string TableName => "ARPayment";
        internal override string DetailTable => "ARPaymentDTL";
        internal override string Prefix => "OR-";

        public static SalesPayment Create(long docKey, long sourceKey, string sourceType, UserSession session, DBSetting dbSetting)
        {
            var payment = new SalesPayment();
            payment.Attach(session, null);
            Book.Put(payment.Row, "SourceKey", sourceKey);
            Book.Put(payment.Row, "SourceType", sourceType);
            return payment;
        }

        public string DebtorCode { get => Get<string>(); set => Set(value); }
    }

    public class SalesPaymentDetail : LineEntity
    {
        public string PaymentMethod { get => Get<string>(); set => Set(value); }
        public decimal PaymentAmount { get => Get<decimal>("PaymentAmt"); set => Set(value, "PaymentAmt"); }

        internal override decimal LineTotal => PaymentAmount;
    }
}

namespace AutoCount.Invoicing.Sales.Quotation
{
    public class Quotation : Invoicing.SalesDocument { internal override string TableName => "QT"; }

    public class QuotationCommand : DocumentCommand<Quotation> { public static QuotationCommand Create(UserSession session, DBSetting dbSetting) => Make<QuotationCommand>(session); }
}

namespace AutoCount.Invoicing.Sales.SalesOrder
{
    public class SalesOrder : Invoicing.SalesDocument { internal override string TableName => "SO"; }

    public class SalesOrderCommand : DocumentCommand<SalesOrder> { public static SalesOrderCommand Create(UserSession session, DBSetting dbSetting) => Make<SalesOrderCommand>(session); }
}

namespace AutoCount.Invoicing.Sales.DeliveryOrder
{
    public class DeliveryOrder : Invoicing.SalesDocument
    {
        internal override string TableName => "DO";
        internal override int StockSign => -1;
    }

    public class DeliveryOrderCommand : DocumentCommand<DeliveryOrder> { public static DeliveryOrderCommand Create(UserSession session, DBSetting dbSetting) => Make<DeliveryOrderCommand>(session); }
}

namespace AutoCount.Invoicing.Sales.DeliveryReturn
{
    public class DeliveryReturn : Invoicing.SalesDocument
    {
        internal override string TableName => "DR";
        internal override int StockSign => 1;
    }

    public class DeliveryReturnCommand : DocumentCommand<DeliveryReturn> { public static DeliveryReturnCommand Create(UserSession session, DBSetting dbSetting) => Make<DeliveryReturnCommand>(session); }
}

namespace AutoCount.Invoicing.Sales.Invoice
{
    public class Invoice : Invoicing.SalesDocument
    {
        internal override string TableName => "IV";
        internal override int StockSign => -1;
        internal override string Prefix => "I-";
        internal override string Ledger => "ARInvoice";

        /// <summary>Takes every open line of the named quotations, sales orders or delivery orders.</summary>
        public bool FullTransfer(string[] docNos, Sales.TransferFrom from, FullTransferOption option, bool copyHeader)
        {
            return Transfer(from == Sales.TransferFrom.Quotation ? "QT" : from == Sales.TransferFrom.SalesOrder ? "SO" : "DO", docNos);
        }
    }

    public class InvoiceCommand : DocumentCommand<Invoice> { public static InvoiceCommand Create(UserSession session, DBSetting dbSetting) => Make<InvoiceCommand>(session); }

    /// <summary>The invoice document report: the invoice and its lines.</summary>
    public class InvoiceListingReport
    {
        private UserSession session;

        public static InvoiceListingReport Create(UserSession session) => new InvoiceListingReport { session = session };

        public object GetReportDataSource(long docKey)
        {
            var book = session.DBSetting.Book;
            lock (book)
            {
                var data = new DataSet("Invoice");
                foreach (var table in new[] { "IV", "IVDTL" })
                {
                    var copy = book.Table(table).Clone();
                    copy.TableName = table == "IV" ? "Master" : "Detail";
                    data.Tables.Add(copy);
                }
                foreach (var row in book.Rows("IV", "DocKey", docKey)) data.Tables["Master"].ImportRow(row);
                foreach (var row in book.Rows("IVDTL", "DocKey", docKey).OrderBy(x => Book.Get<long>(x, "Seq"))) data.Tables["Detail"].ImportRow(row);
                return data;
            }
        }
    }

    public class InvoiceDetailListingReportTypeHandler : Report.ReportTypeHandler { }
}

namespace AutoCount.Invoicing.Sales.CashSale
{
    public class CashSale : Invoicing.SalesDocument
    {
        internal override string TableName => "CS";
        internal override int StockSign => -1;
        internal override bool PostsToGL => true;
        internal override string ItemAccount => "CashSalesCode";

        public SalesPayment CashSalePayment { get; set; }
        public long? ReferPaymentDocKey { get => Get<long?>(); set => Set(value); }
        public short? PaymentMode { get => Get<short?>(); set => Set(value); }
        public decimal? CashPayment { get => Get<decimal?>(); set => Set(value); }

        /// <summary>A cancelled cash sale cancels its payment with it.</summary>
        internal override void Store()
        {
            base.Store();
            var payment = ReferPaymentDocKey == null ? null : book.Row("ARPayment", "DocKey", ReferPaymentDocKey.Value);
            if (payment != null) Book.Put(payment, "Cancelled", Cancelled ? "T" : "F");
        }

        public override void Save()
        {
            lock (book)
            {
                if (CashSalePayment != null)
                {
                    CashSalePayment.DocDate = DocDate;
                    CashSalePayment.Validate();
                }
                Commit();
                if (CashSalePayment != null)
                {
                    CashSalePayment.Description = "Payment of " + DocNo;
                    CashSalePayment.Commit();
                }
            }
        }
    }

    public class CashSaleCommand : DocumentCommand<CashSale> { public static CashSaleCommand Create(UserSession session, DBSetting dbSetting) => Make<CashSaleCommand>(session); }
}

namespace AutoCount.Invoicing.Sales.CreditNote
{
    public class CreditNote : Invoicing.SalesDocument
    {
        internal override string TableName => "CN";
        internal override int StockSign => 1;
        internal override string Ledger => "ARCN";

        public string OurInvoiceNo { get => Get<string>(); set => Set(value); }
        public string Reason { get => Get<string>(); set => Set(value); }
    }

    public class CreditNoteCommand : DocumentCommand<CreditNote> { public static CreditNoteCommand Create(UserSession session, DBSetting dbSetting) => Make<CreditNoteCommand>(session); }
}

namespace AutoCount.Invoicing.Sales.DebitNote
{
    public class DebitNote : Invoicing.SalesDocument
    {
        internal override string TableName => "DN";
        internal override string Ledger => "ARDN";

        public string OurInvoiceNo { get => Get<string>(); set => Set(value); }
    }

    public class DebitNoteCommand : DocumentCommand<DebitNote> { public static DebitNoteCommand Create(UserSession session, DBSetting dbSetting) => Make<DebitNoteCommand>(session); }
}

namespace AutoCount.Invoicing.Purchase
{
    public enum TransferFrom { PurchaseOrder }
}

namespace AutoCount.Invoicing.Purchase.PurchaseOrder
{
    public class PurchaseOrder : Invoicing.PurchaseDocument { internal override string TableName => "PO"; }

    public class PurchaseOrderCommand : DocumentCommand<PurchaseOrder> { public static PurchaseOrderCommand Create(UserSession session, DBSetting dbSetting) => Make<PurchaseOrderCommand>(session); }
}

namespace AutoCount.Invoicing.Purchase.PurchaseInvoice
{
    public class PurchaseInvoice : Invoicing.PurchaseDocument
    {
        internal override string TableName => "PI";
        internal override int StockSign => 1;
        internal override string Ledger => "APInvoice";
    }

    public class PurchaseInvoiceCommand : DocumentCommand<PurchaseInvoice> { public static PurchaseInvoiceCommand Create(UserSession session, DBSetting dbSetting) => Make<PurchaseInvoiceCommand>(session); }
}

namespace AutoCount.Invoicing.Purchase.GoodsReceivedNote
{
    public class GoodsReceivedNote : Invoicing.PurchaseDocument
    {
        internal override string TableName => "GRN";
        internal override int StockSign => 1;
        internal override string Prefix => "GR-";

        /// <summary>Receives a quantity of one item and UOM of a purchase order of this supplier; false when the order has not that much of it to come.</summary>
        public bool PartialTransfer(Purchase.TransferFrom from, string docNo, string itemCode, string uom, decimal qty, decimal focQty)
        {
            return Transfer("PO", new[] { docNo }, itemCode, uom, qty, focQty);
        }
    }

    public class GoodsReceivedNoteCommand : DocumentCommand<GoodsReceivedNote> { public static GoodsReceivedNoteCommand Create(UserSession session, DBSetting dbSetting) => Make<GoodsReceivedNoteCommand>(session); }
}
