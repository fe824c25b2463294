using System;
using AutoCount.Authentication;
using AutoCount.Invoicing.Sales.Invoice;

namespace VelriRix.Business.AutoCount
{
    /// <summary>
    /// Saves a Sales Invoice from a <see cref="SaleInvoiceSource"/>: its header values, then one line per detail.
    /// </summary>
    public class SalesInvoiceManager
    {
        UserSession session;

        public SalesInvoiceManager(UserSession session)
        {
            this.session = session;
        }

        public Invoice Create(SaleInvoiceSource source)
        {
            Invoice invoice = InvoiceCommand.Create(session, session.DBSetting).AddNew();

            invoice.DebtorCode = source.CustomerCode;
            if (!string.IsNullOrWhiteSpace(source.DocumentNo))
            {
                invoice.DocNo = source.DocumentNo;
            }
            invoice.DocDate = source.DocumentDate == default(DateTime) ? DateTime.Today : source.DocumentDate;
            invoice.Description = source.Description;
            invoice.SalesAgent = source.SalesPerson;
            invoice.InclusiveTax = source.Inclusive;
            invoice.CurrencyRate = source.CurrencyRate;
            invoice.RoundingMethod = source.RoundMethod;

            foreach (SaleInvoiceDetail line in source.Details)
            {
                var detail = invoice.AddDetail();
                if (line.ItemCode != null) detail.ItemCode = line.ItemCode;
                if (line.Uom != null) detail.UOM = line.Uom;
                if (line.Account != null) detail.AccNo = line.Account;
                if (line.Description != null) detail.Description = line.Description;
                detail.Location = line.Location;
                detail.ProjNo = line.Project;
                detail.DeptNo = line.Department;
                if (line.Quantity.HasValue) detail.Qty = line.Quantity;
                if (line.UnitPrice.HasValue) detail.UnitPrice = line.UnitPrice;
                if (line.Discount != null) detail.Discount = line.Discount;
                if (line.Amount.HasValue) detail.SubTotal = line.Amount;
                if (line.GSTCode != null) detail.TaxCode = line.GSTCode;
                detail.TaxAdjustment = line.GSTAdjustment;
            }

            invoice.Save();
            return invoice;
        }
    }
}
