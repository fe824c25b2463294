// Stands in for AutoCount Accounting's SDK (AutoCount.dll): accounts receivable and payable. Debtors and creditors
// (kept in the book's Debtor and Creditor tables by AccNo), the A/R and A/P entries (ARInvoice, ARDN, ARCN, APDN,
// APCN), the payments that knock documents off (ARPayment, APPayment) and the debtor statement.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoCount.Authentication;
using AutoCount.Data;
using AutoCount.Document;

namespace AutoCount.ARAP
{
    public enum StatementZeroBalanceOption { IncludeAllDebtorBF, ExcludeZeroBalance }

    /// <summary>A debtor or creditor: its row in the book, its contacts in DebtorContact / CreditorContact.</summary>
    public abstract class PartyEntity : RowEntity
    {
        internal abstract string TableName { get; }
        internal DataTable contacts;
        internal bool isNew;

        public string AccNo { get => Get<string>(); set => Set(value); }
        public string CompanyName { get => Get<string>(); set => Set(value); }
        public string Desc2 { get => Get<string>(); set => Set(value); }
        public string ControlAccount { get => Get<string>(); set => Set(value); }
        public string Address1 { get => Get<string>(); set => Set(value); }
        public string Address2 { get => Get<string>(); set => Set(value); }
        public string Address3 { get => Get<string>(); set => Set(value); }
        public string Address4 { get => Get<string>(); set => Set(value); }
        public string PostCode { get => Get<string>(); set => Set(value); }
        public string Phone1 { get => Get<string>(); set => Set(value); }
        public string Attention { get => Get<string>(); set => Set(value); }
        public string EmailAddress { get => Get<string>(); set => Set(value); }
        public string CurrencyCode { get => Get<string>(); set => Set(value); }
        public string DisplayTerm { get => Get<string>(); set => Set(value); }
        public string TaxRegisterNo { get => Get<string>(); set => Set(value); }
        public string Note { get => Get<string>(); set => Set(value); }
        public decimal? CreditLimit { get => Get<decimal?>(); set => Set(value); }
        public bool IsActive { get => Get<string>() != "F"; set => Set(value ? "T" : "F"); }
        public DataTable ContactTable => contacts;

        internal void Open(Book book, DataRow saved)
        {
            this.book = book;
            var own = book.Table(TableName).Clone();
            contacts = book.Table(TableName + "Contact").Clone();
            Book.Column(contacts, "AccNo", typeof(string));
            Book.Column(contacts, "Name", typeof(string));
            isNew = saved == null;
            if (saved == null) Row = own.Rows.Add();
            else
            {
                own.ImportRow(saved);
                Row = own.Rows[0];
                foreach (var c in book.Rows(TableName + "Contact", "AccNo", AccNo)) contacts.ImportRow(c);
            }
        }

        protected TContact Contact<TContact>(DataRow row) where TContact : RowEntity, new() => row == null ? null : new TContact { Row = row, book = book };

        protected DataRow NewContactRow()
        {
            var row = contacts.Rows.Add();
            row["Name"] = "Contact " + contacts.Rows.Count;
            return row;
        }

        protected DataRow ContactRow(string name) => contacts.Rows.Cast<DataRow>().FirstOrDefault(x => x.RowState != DataRowState.Deleted && Book.Same(x["Name"], name));

        public void DeleteContact(string name) => ContactRow(name)?.Delete();

        internal void Save(string userID)
        {
            lock (book)
            {
                if (string.IsNullOrWhiteSpace(AccNo)) throw new AppException("The account number is empty.");
                var saved = book.Row(TableName, "AccNo", AccNo);
                if (isNew && saved != null) throw new AppException(TableName + " " + AccNo + " already exists.");
                if (saved == null && string.IsNullOrWhiteSpace(CompanyName)) throw new AppException("The company name of " + AccNo + " is empty.");
                var control = ControlAccount;
                if (!string.IsNullOrWhiteSpace(control) && book.Row("GLMast", "AccNo", control) == null) throw new AppException("Control account " + control + " is not found in this account book.");
                Book.Put(Row, "LastModifiedUserID", userID);
                Ledgers.Copy(Row, saved ?? book.Table(TableName).Rows.Add());
                var table = book.Table(TableName + "Contact");
                foreach (var old in book.Rows(TableName + "Contact", "AccNo", AccNo).ToList()) table.Rows.Remove(old);
                foreach (var c in contacts.Rows.Cast<DataRow>().Where(x => x.RowState != DataRowState.Deleted))
                {
                    c["AccNo"] = AccNo;
                    Ledgers.Copy(c, table.Rows.Add());
                }
                book.Write();
                isNew = false;
            }
        }
    }

    /// <summary>A contact person of a debtor or creditor.</summary>
    public abstract class PartyContact : RowEntity
    {
        public string Name { get => Get<string>(); set => Set(value); }
        public string Phone { get => Get<string>(); set => Set(value); }
        public string EmailAddress { get => Get<string>(); set => Set(value); }
        public string Position { get => Get<string>(); set => Set(value); }
    }

    /// <summary>An A/R or A/P entry: a credit or debit note entered straight into the ledger, with lines of accounts and amounts.</summary>
    public abstract class EntryEntity<TLine> : KnockOffDocument<TLine> where TLine : LineEntity, new()
    {
        internal override string Ledger => null;
        internal override bool PostsToGL => true;
        internal override Dictionary<string, string> Settles => Party == "DebtorCode"
            ? new Dictionary<string, string> { { "RI", "ARInvoice" }, { "RD", "ARDN" } }
            : new Dictionary<string, string> { { "PB", "APInvoice" }, { "PD", "APDN" } };
        internal abstract string Party { get; }
        internal override string PartyColumn => Party;
        internal override string PartyTable => Party == "DebtorCode" ? "Debtor" : "Creditor";

        public string JournalType { get => Get<string>(); set => Set(value); }

        /// <summary>The lines' total; an entry posted by a sales document has none of its own and keeps that document's.</summary>
        public override decimal? NetTotal => Lines.Any() ? Total : Get<decimal?>();
    }

    /// <summary>The commands of the A/R and A/P entries, by AutoCount's data-access names.</summary>
    public abstract class EntryDataAccess<TDoc, TAccess> : DocumentCommand<TDoc> where TDoc : DocumentEntity, new() where TAccess : EntryDataAccess<TDoc, TAccess>, new()
    {
        public static TAccess Create(UserSession session, DBSetting dbSetting) => Make<TAccess>(session);

        public void Save(TDoc entity, string userID) => entity.Save();
    }
}

namespace AutoCount.ARAP.AR
{
    internal static class Namespace { }
}

namespace AutoCount.ARAP.Debtor
{
    public class DebtorEntity : ARAP.PartyEntity
    {
        internal override string TableName => "Debtor";

        public ContactEntity GetContact(string name) => Contact<ContactEntity>(ContactRow(name));

        public ContactEntity NewContact() => Contact<ContactEntity>(NewContactRow());
    }

    public class ContactEntity : ARAP.PartyContact { }

    public class DebtorDataAccess
    {
        private UserSession session;

        public static DebtorDataAccess Create(UserSession session, DBSetting dbSetting) => new DebtorDataAccess { session = session };

        public DebtorEntity NewDebtor()
        {
            var debtor = new DebtorEntity();
            debtor.Open(session.DBSetting.Book, null);
            return debtor;
        }

        /// <summary>The saved debtor, or null.</summary>
        public DebtorEntity GetDebtor(string accNo)
        {
            var row = session.DBSetting.Book.Row("Debtor", "AccNo", accNo);
            if (row == null) return null;
            var debtor = new DebtorEntity();
            debtor.Open(session.DBSetting.Book, row);
            return debtor;
        }

        public void SaveDebtor(DebtorEntity debtor, string userID) => debtor.Save(userID);
    }
}

namespace AutoCount.ARAP.Creditor
{
    public class CreditorEntity : ARAP.PartyEntity
    {
        internal override string TableName => "Creditor";

        public ContactEntity GetContact(string name) => Contact<ContactEntity>(ContactRow(name));

        public ContactEntity NewContact() => Contact<ContactEntity>(NewContactRow());
    }

    public class ContactEntity : ARAP.PartyContact { }

    public class CreditorDataAccess
    {
        private UserSession session;

        public static CreditorDataAccess Create(UserSession session, DBSetting dbSetting) => new CreditorDataAccess { session = session };

        public CreditorEntity NewCreditor()
        {
            var creditor = new CreditorEntity();
            creditor.Open(session.DBSetting.Book, null);
            return creditor;
        }

        public CreditorEntity GetCreditor(string accNo)
        {
            var row = session.DBSetting.Book.Row("Creditor", "AccNo", accNo);
            if (row == null) return null;
            var creditor = new CreditorEntity();
            creditor.Open(session.DBSetting.Book, row);
            return creditor;
        }

        public void SaveCreditor(CreditorEntity creditor, string userID) => creditor.Save(userID);
    }
}

namespace AutoCount.ARAP.ARInvoice
{
    public class ARInvoiceRecordNotFoundException : AppException { public ARInvoiceRecordNotFoundException(string message) : base(message) { } }

    /// <summary>An A/R invoice entered straight into the ledger.</summary>
    public class ARInvoiceEntity : ARAP.EntryEntity<AmountDetail>
    {
        internal override string TableName => "ARInvoice";
        internal override string Prefix => "ARI-";
        internal override string Party => "DebtorCode";

        public string DebtorCode { get => Get<string>(); set => Set(value); }
    }

    public class ARInvoiceDataAccess : ARAP.EntryDataAccess<ARInvoiceEntity, ARInvoiceDataAccess> { }
}

namespace AutoCount.ARAP.ARInvoice.Validator
{
    internal static class Namespace { }
}

namespace AutoCount.ARAP.ARDN
{
    public class ARDNDTLEntity : AmountDetail { }

    public class ARDNEntity : ARAP.EntryEntity<ARDNDTLEntity>
    {
        internal override string TableName => "ARDN";
        internal override string Party => "DebtorCode";

        public string DebtorCode { get => Get<string>(); set => Set(value); }
    }

    public class ARDNDataAccess : ARAP.EntryDataAccess<ARDNEntity, ARDNDataAccess> { }
}

namespace AutoCount.ARAP.ARCN
{
    public class ARCNDTLEntity : AmountDetail { }

    public class ARCNEntity : ARAP.EntryEntity<ARCNDTLEntity>
    {
        internal override string TableName => "ARCN";
        internal override string Party => "DebtorCode";

        public string DebtorCode { get => Get<string>(); set => Set(value); }
        public string OurInvoiceNo { get => Get<string>(); set => Set(value); }
    }

    public class ARCNDataAccess : ARAP.EntryDataAccess<ARCNEntity, ARCNDataAccess>
    {
        /// <summary>The credit note of this number, or null.</summary>
        public ARCNEntity GetARCN(string docNo) => Edit(docNo);

        public void SaveARCN(ARCNEntity creditNote, string userID) => creditNote.Save();
    }
}

namespace AutoCount.ARAP.APDN
{
    public class APDNRecordNotFoundException : AppException { public APDNRecordNotFoundException(string message) : base(message) { } }

    public class APDNDTLEntity : AmountDetail { }

    public class APDNEntity : ARAP.EntryEntity<APDNDTLEntity>
    {
        internal override string TableName => "APDN";
        internal override string Party => "CreditorCode";

        public string CreditorCode { get => Get<string>(); set => Set(value); }
    }

    public class APDNDataAccess : ARAP.EntryDataAccess<APDNEntity, APDNDataAccess> { }
}

namespace AutoCount.ARAP.APCN
{
    public class APCNRecordNotFoundException : AppException { public APCNRecordNotFoundException(string message) : base(message) { } }

    public class APCNDTLEntity : AmountDetail { }

    public class APCNEntity : ARAP.EntryEntity<APCNDTLEntity>
    {
        internal override string TableName => "APCN";
        internal override string Party => "CreditorCode";

        public string CreditorCode { get => Get<string>(); set => Set(value); }
    }

    public class APCNDataAccess : ARAP.EntryDataAccess<APCNEntity, APCNDataAccess> { }
}

namespace AutoCount.ARAP.ARPayment
{
    public class ARPaymentRecordNotFoundException : AppException { public ARPaymentRecordNotFoundException(string message) : base(message) { } }

    /// <summary>A line of a payment: how much was paid by which method.</summary>
    public class PaymentDTLEntity : LineEntity
    {
        public string PaymentMethod { get => Get<string>(); set => Set(value); }
        public string ChequeNo { get => Get<string>(); set => Set(value); }
        public decimal? PaymentAmt { get => Get<decimal?>(); set => Set(value); }
        public decimal? BankCharge { get => Get<decimal?>(); set => Set(value); }

        internal override decimal LineTotal => PaymentAmt.GetValueOrDefault();
    }

    public class ARPaymentEntity : ARAP.EntryEntity<PaymentDTLEntity>
    {
        internal override string TableName => "ARPayment";
        internal override string Prefix => "OR-";
        internal override string Party => "DebtorCode";

        public string DebtorCode { get => Get<string>(); set => Set(value); }
        public DataTable ARPaymentDTLTable => DataTableDetail;
        public override decimal? NetTotal => Total;

        internal override void Validate()
        {
            base.Validate();
            foreach (PaymentDTLEntity line in Lines)
                if (!string.IsNullOrWhiteSpace(line.PaymentMethod) && book.Row("PaymentMethod", "PaymentMethod", line.PaymentMethod) == null)
                    throw new AppException("Payment method " + line.PaymentMethod + " is not found in this account book.");
        }
    }

    public class ARPaymentDataAccess : ARAP.EntryDataAccess<ARPaymentEntity, ARPaymentDataAccess> { }
}

namespace AutoCount.ARAP.ARPayment.Validator
{
    internal static class Namespace { }
}

namespace AutoCount.ARAP.APPayment
{
    public class APPaymentRecordNotFoundException : AppException { public APPaymentRecordNotFoundException(string message) : base(message) { } }

    public class APPaymentEntity : ARAP.EntryEntity<ARAP.ARPayment.PaymentDTLEntity>
    {
        internal override string TableName => "APPayment";
        internal override string Prefix => "PV-";
        internal override string Party => "CreditorCode";

        public string CreditorCode { get => Get<string>(); set => Set(value); }
        public DataTable APPaymentDTLTable => DataTableDetail;
        public override decimal? NetTotal => Total;
    }

    public class APPaymentDataAccess : ARAP.EntryDataAccess<APPaymentEntity, APPaymentDataAccess> { }
}

namespace AutoCount.ARAP.APPayment.Validator
{
    internal static class Namespace { }
}

namespace AutoCount.ARAP.DebtorStatement
{
    public enum DebtorStatementStringID { OpenItem, BalanceForward }

    /// <summary>The debtors a report is run for.</summary>
    public class DebtorFilter
    {
        internal readonly List<string> Codes = new List<string>();

        public void ByOne(string accNo) { Codes.Clear(); Codes.Add(accNo); }
    }

    public class DebtorStatementCriteria
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public DebtorStatementStringID StatementType { get; set; }
        public ARAP.StatementZeroBalanceOption ZeroBalanceMethod { get; set; }
        public DebtorFilter DebtorFilter { get; } = new DebtorFilter();
    }

    /// <summary>A debtor's statement, from the book's ledgers: BalanceForward gives the balance brought forward and the documents
    /// of the period; OpenItem gives each document up to ToDate that is not fully knocked off by then, with what remains.</summary>
    public class DebtorStatement
    {
        private UserSession session;
        private DataSet data;

        public static DebtorStatement Create(UserSession session) => new DebtorStatement { session = session };

        public DataTable Inquire(DebtorStatementCriteria criteria)
        {
            var book = session.DBSetting.Book;
            var rows = new DataTable("Statement");
            foreach (var column in new[] { "DebtorCode", "DocDate", "DocNo", "DocType", "Description", "Debit", "Credit", "Balance" })
                rows.Columns.Add(column, column == "DocDate" ? typeof(DateTime) : column == "Debit" || column == "Credit" || column == "Balance" ? typeof(decimal) : typeof(string));
            var openItem = criteria.StatementType == DebtorStatementStringID.OpenItem;
            lock (book)
            {
                foreach (var code in criteria.DebtorFilter.Codes)
                {
                    var entries = new[] { "ARInvoice", "ARDN", "ARCN", "ARPayment" }
                        .SelectMany(t => book.Rows(t, "DebtorCode", code, "Cancelled", "F").Select(r => new { Table = t, Row = r }))
                        .Where(x => Book.Get<DateTime?>(x.Row, "DocDate").GetValueOrDefault() <= criteria.ToDate)
                        .Select(x => new { x.Table, x.Row, Date = Book.Get<DateTime?>(x.Row, "DocDate").GetValueOrDefault(), Amount = (x.Table == "ARInvoice" || x.Table == "ARDN" ? 1 : -1) * (Book.Get<decimal>(x.Row, "NetTotal")
                            - (openItem ? book.Rows("KnockOff", x.Table == "ARInvoice" || x.Table == "ARDN" ? "KnockOffDocKey" : "FromDocKey", Book.Get<long>(x.Row, "DocKey"))
                                .Where(k => Book.Get<DateTime?>(k, "KnockOffDate").GetValueOrDefault() <= criteria.ToDate).Sum(k => Book.Get<decimal>(k, "Amount")) : 0)) })
                        .Where(x => !openItem || x.Amount != 0)
                        .OrderBy(x => x.Date).ToList();
                    var balance = openItem ? 0 : entries.Where(x => x.Date < criteria.FromDate).Sum(x => x.Amount);
                    if (!openItem) rows.Rows.Add(code, criteria.FromDate, "", "B/F", "Balance brought forward", balance > 0 ? balance : 0, balance < 0 ? -balance : 0, balance);
                    foreach (var x in entries.Where(x => openItem || x.Date >= criteria.FromDate))
                    {
                        balance += x.Amount;
                        rows.Rows.Add(code, x.Date, Book.Get<string>(x.Row, "DocNo"), x.Table, Book.Get<string>(x.Row, "Description"), x.Amount > 0 ? x.Amount : 0, x.Amount < 0 ? -x.Amount : 0, balance);
                    }
                }
                data = new DataSet("DebtorStatement");
                var master = book.Table("Debtor").Clone();
                master.TableName = "Master";
                foreach (var code in criteria.DebtorFilter.Codes) foreach (var row in book.Rows("Debtor", "AccNo", code)) master.ImportRow(row);
                data.Tables.Add(master);
                data.Tables.Add(rows.Copy());
            }
            return rows;
        }

        public object GetReportDataSource() => data;
    }
}
