// Stands in for AutoCount Accounting's SDK (AutoCount.dll): the general ledger. G/L accounts (the book's GLMast),
// cash book entries (payment and receipt vouchers), journal entries, bank reconciliation over the book's BankTrans,
// account balances, the next debtor and creditor codes, and tax entities.
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using AutoCount.Authentication;
using AutoCount.Data;
using AutoCount.Document;

namespace AutoCount.Accounting { internal static class Namespace { } }
namespace AutoCount.Accounting.DatasetValidator { internal static class Namespace { } }
namespace AutoCount.Accounting.DocumentSystem { internal static class Namespace { } }
namespace AutoCount.CustomField { internal static class Namespace { } }
namespace AutoCount.CustomReport { internal static class Namespace { } }
namespace AutoCount.DAL { internal static class Namespace { } }

namespace AutoCount.GL
{
    public class InvalidAutoDebtorCodeFormatException : AppException { public InvalidAutoDebtorCodeFormatException(string message) : base(message) { } }

    /// <summary>Works out the next debtor or creditor code: the control account's prefix, the name's first letter and a running number ("300-A001").</summary>
    public class AccountCodeHelper
    {
        private DBSetting dbSetting;

        public static AccountCodeHelper Create(DBSetting dbSetting) => new AccountCodeHelper { dbSetting = dbSetting };

        public string GetNextDebtorCode(string controlAccNo, string companyName) => Next("Debtor", controlAccNo, companyName);

        public string GetNextCreditorCode(string controlAccNo, string companyName) => Next("Creditor", controlAccNo, companyName);

        private string Next(string table, string controlAccNo, string companyName)
        {
            var prefix = (controlAccNo ?? "").Split('-')[0].Trim();
            if (prefix.Length == 0) throw new InvalidAutoDebtorCodeFormatException("The control account gives no code prefix.");
            var letter = (companyName ?? "").Trim().Select(char.ToUpperInvariant).FirstOrDefault(char.IsLetterOrDigit);
            var book = dbSetting.Book;
            lock (book)
            {
                for (var n = 1; n < 1000; n++)
                {
                    var code = prefix + "-" + (letter == default(char) ? 'X' : letter) + n.ToString("000", CultureInfo.InvariantCulture);
                    if (book.Row(table, "AccNo", code) == null) return code;
                }
            }
            return "";
        }
    }

    /// <summary>An account's balance: its opening balance and its bank transactions and postings up to a date.</summary>
    public class AccountBalance
    {
        private DBSetting dbSetting;

        public static AccountBalance Create(DBSetting dbSetting) => new AccountBalance { dbSetting = dbSetting };

        public decimal? GetUpToDateBalance(string accNo, DateTime date)
        {
            var book = dbSetting.Book;
            lock (book)
            {
                var account = book.Row("GLMast", "AccNo", accNo);
                if (account == null) return null;
                return Book.Get<decimal>(account, "OpeningBalance")
                    + book.Rows("BankTrans", "AccNo", accNo).Where(x => Book.Get<DateTime>(x, "DocDate").Date <= date.Date).Sum(x => Book.Get<decimal>(x, "PaymentAmt"))
                    + book.Rows("GLDTL", "AccNo", accNo).Where(x => Book.Get<DateTime>(x, "DocDate").Date <= date.Date).Sum(x => Book.Get<decimal>(x, "Amount"));
            }
        }
    }
}

namespace AutoCount.GL.AccountMaintenance
{
    public enum SpecialAccType { None, SDC, SCC, SCH, SBK, SAD, SFA, SOP, SRE, SPL }

    /// <summary>A G/L account: its row in GLMast.</summary>
    public class Account : RowEntity
    {
        internal bool isNew;

        public string AccNo { get => Get<string>(); set => Set(value); }
        public string ParentAccNo { get => Get<string>(); set => Set(value); }
        public string AccType { get => Get<string>(); set => Set(value); }
        public string CurrencyCode { get => Get<string>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public object Desc2 { get => Get<object>(); set => Book.Put(Row, "Desc2", value, typeof(string)); }

        public SpecialAccType SpecialAccType
        {
            get { SpecialAccType type; return Enum.TryParse(Get<string>() ?? "", out type) ? type : SpecialAccType.None; }
            set => Set(value == SpecialAccType.None ? null : value.ToString());
        }
    }

    public class AccountCommand
    {
        private UserSession session;

        public static AccountCommand Create(UserSession session, DBSetting dbSetting) => new AccountCommand { session = session };

        public Account NewAccount() => new Account { book = session.DBSetting.Book, Row = session.DBSetting.Book.Table("GLMast").Clone().Rows.Add(), isNew = true };

        public Account GetAccount(string accNo)
        {
            var book = session.DBSetting.Book;
            var saved = book.Row("GLMast", "AccNo", accNo);
            if (saved == null) return null;
            var own = saved.Table.Clone();
            own.ImportRow(saved);
            return new Account { book = book, Row = own.Rows[0] };
        }

        public void SaveAccount(DBSetting dbSetting, Account account)
        {
            var book = account.book;
            lock (book)
            {
                var saved = book.Row("GLMast", "AccNo", account.AccNo);
                if (account.isNew && saved != null) throw new AppException("Account " + account.AccNo + " already exists.");
                if (string.IsNullOrWhiteSpace(account.AccNo) || string.IsNullOrWhiteSpace(account.Description)) throw new AppException("An account needs its number and description.");
                if (account.isNew && book.Row("AccType", "AccType", account.AccType) == null) throw new AppException("Account type " + account.AccType + " is not found.");
                Ledgers.Copy(account.Row, saved ?? book.Table("GLMast").Rows.Add());
                book.Write();
                account.isNew = false;
            }
        }
    }
}

namespace AutoCount.GL.CashBook
{
    public enum CashBookType { Receipt, Payment }

    public class CashBookDetail : AmountDetail { }

    public class CashBookPaymentDetail : RowEntity
    {
        public string PaymentMethod { get => Get<string>(); set => Set(value); }
        public string ChequeNo { get => Get<string>(); set => Set(value); }
        public decimal? PaymentAmt { get => Get<decimal?>(); set => Set(value); }
        public decimal? BankCharge { get => Get<decimal?>(); set => Set(value); }
    }

    /// <summary>A payment or receipt voucher: its lines of accounts and the payments that pay them.</summary>
    public class CashBook : DocumentEntity<CashBookDetail>
    {
        private DataTable payments;

        internal override string TableName => "CB";
        internal override bool PostsToGL => true;
        internal override string Prefix => CashBookType == CashBookType.Payment ? "PV-" : "OR-";

        public CashBookType CashBookType => Get<string>() == "P" ? CashBookType.Payment : CashBookType.Receipt;
        public string DealWith { get => Get<string>(); set => Set(value); }
        public int? TaxEntityID { get => Get<int?>(); set => Set(value); }

        internal override void Opened(bool isNew)
        {
            payments = book.Table("CBPaymentDTL").Clone();
            Book.Column(payments, "DocKey", typeof(long));
            foreach (var row in book.Rows("CBPaymentDTL", "DocKey", DocKey)) payments.ImportRow(row);
        }

        internal void SetType(CashBookType type) => Book.Put(Row, "CashBookType", type == CashBookType.Payment ? "P" : "R");

        public void ClearPaymentDetails() => payments.Clear();

        public CashBookPaymentDetail AddPaymentDetail()
        {
            var row = payments.Rows.Add();
            row["DocKey"] = DocKey;
            return new CashBookPaymentDetail { Row = row, book = book };
        }

        internal override void Validate()
        {
            base.Validate();
            var paid = payments.Rows.Cast<DataRow>().Sum(x => Book.Get<decimal>(x, "PaymentAmt"));
            if (payments.Rows.Count > 0 && paid != NetTotal.GetValueOrDefault())
                throw new AppException("The payments (" + paid.ToString("0.00", CultureInfo.InvariantCulture) + ") do not match the total of the lines (" + NetTotal.GetValueOrDefault().ToString("0.00", CultureInfo.InvariantCulture) + ").");
            foreach (DataRow row in payments.Rows)
                if (book.Row("PaymentMethod", "PaymentMethod", Book.Get<string>(row, "PaymentMethod")) == null)
                    throw new AppException("Payment method " + Book.Get<string>(row, "PaymentMethod") + " is not found in this account book.");
        }

        internal override void Store()
        {
            base.Store();
            var table = book.Table("CBPaymentDTL");
            foreach (var old in book.Rows("CBPaymentDTL", "DocKey", DocKey).ToList()) table.Rows.Remove(old);
            foreach (DataRow row in payments.Rows) Ledgers.Copy(row, table.Rows.Add());
        }
    }

    public class CashBookCommand : DocumentCommand<CashBook>
    {
        public static CashBookCommand Create(UserSession session, DBSetting dbSetting) => Make<CashBookCommand>(session);

        public CashBook AddNew(CashBookType type)
        {
            var cashBook = AddNew();
            cashBook.SetType(type);
            return cashBook;
        }
    }
}

namespace AutoCount.GL.JournalEntry
{
    public class JournalEntryRecordNotFoundException : AppException { public JournalEntryRecordNotFoundException(string message) : base(message) { } }

    public class JournalEntryDetail : LineEntity
    {
        public decimal? DR { get => Get<decimal?>(); set => Set(value); }
        public decimal? CR { get => Get<decimal?>(); set => Set(value); }

        internal override decimal LineTotal => DR.GetValueOrDefault();
        internal override decimal Posting => DR.GetValueOrDefault() - CR.GetValueOrDefault();
    }

    public class JournalEntry : DocumentEntity<JournalEntryDetail>
    {
        internal override string TableName => "JE";
        internal override bool PostsToGL => true;
        internal override string Prefix => "JV-";

        public string JournalType { get => Get<string>(); set => Set(value); }

        internal override void Validate()
        {
            base.Validate();
            var lines = Lines.Cast<JournalEntryDetail>().ToList();
            var dr = lines.Sum(x => x.DR.GetValueOrDefault());
            var cr = lines.Sum(x => x.CR.GetValueOrDefault());
            if (dr != cr || dr == 0) throw new AppException("The journal entry is not balanced: debit " + dr.ToString("0.00", CultureInfo.InvariantCulture) + ", credit " + cr.ToString("0.00", CultureInfo.InvariantCulture) + ".");
            if (!string.IsNullOrWhiteSpace(JournalType) && book.Row("Journal", "JournalType", JournalType) == null) throw new AppException("Journal type " + JournalType + " is not found.");
        }
    }

    public class JournalEntryCommand : DocumentCommand<JournalEntry> { public static JournalEntryCommand Create(UserSession session, DBSetting dbSetting) => Make<JournalEntryCommand>(session); }
}

namespace AutoCount.GL.BankRecon
{
    /// <summary>A bank reconciliation being made: the account's uncleared bank transactions up to the statement date, to tick.</summary>
    public class BankReconEntity
    {
        internal Book book;
        internal string AccNo;
        internal DateTime Date;

        public DataTable DataTableDetail { get; internal set; }

        public void Save(decimal bankStatementBalance, bool updateBankTrans)
        {
            lock (book)
            {
                foreach (DataRow row in DataTableDetail.Rows)
                {
                    if (Book.Get<string>(row, "Tick") != "T") continue;
                    var trans = book.Row("BankTrans", "BankTransKey", row["BankTransKey"]);
                    if (trans == null) throw new AppException("Bank transaction " + row["BankTransKey"] + " is no longer in this account book.");
                    Book.Put(trans, "BankStatementDate", Date);
                }
                var recon = book.Table("BankRecon").Rows.Add();
                Book.Put(recon, "AutoKey", book.NewKey());
                Book.Put(recon, "AccNo", AccNo);
                Book.Put(recon, "BankStatementDate", Date);
                Book.Put(recon, "ActualBankStatementBalance", bankStatementBalance);
                book.Write();
            }
        }
    }

    public class BankReconCommand
    {
        private DBSetting dbSetting;

        public static BankReconCommand Create(UserSession session, DBSetting dbSetting) => new BankReconCommand { dbSetting = dbSetting };

        public bool IsBankStatementExist(string accNo, DateTime date) => dbSetting.Book.Row("BankRecon", "AccNo", accNo, "BankStatementDate", date.Date) != null;

        /// <summary>The amount of the account's bank transactions up to the date that no statement has cleared.</summary>
        public decimal InquireBankBalanceAmt(string accNo, DateTime date) => Uncleared(accNo, date).Sum(x => Book.Get<decimal>(x, "PaymentAmt"));

        private System.Collections.Generic.IEnumerable<DataRow> Uncleared(string accNo, DateTime date) =>
            dbSetting.Book.Rows("BankTrans", "AccNo", accNo).Where(x => Book.Get<object>(x, "BankStatementDate") == null && Book.Get<DateTime>(x, "DocDate").Date <= date.Date);

        public BankReconEntity AddNew(string accNo, DateTime date)
        {
            var book = dbSetting.Book;
            Book.Column(book.Table("BankTrans"), "BankStatementDate", typeof(DateTime));
            var detail = new DataTable("BankReconDTL");
            detail.Columns.Add("BankTransKey", typeof(long));
            detail.Columns.Add("DocDate", typeof(DateTime));
            detail.Columns.Add("Description", typeof(string));
            detail.Columns.Add("PaymentAmt", typeof(decimal));
            detail.Columns.Add("Tick", typeof(string));
            detail.Columns.Add("BankStatementDate", typeof(DateTime));
            foreach (var trans in Uncleared(accNo, date).ToList())
                detail.Rows.Add(trans["BankTransKey"], trans["DocDate"], Book.Get<string>(trans, "Description"), Book.Get<decimal>(trans, "PaymentAmt"), "F", DBNull.Value);
            return new BankReconEntity { book = book, AccNo = accNo, Date = date.Date, DataTableDetail = detail };
        }

        /// <summary>Removes the account's reconciliation of that date and uncleares what it cleared.</summary>
        public void Delete(string accNo, DateTime date)
        {
            var book = dbSetting.Book;
            lock (book)
            {
                foreach (var recon in book.Rows("BankRecon", "AccNo", accNo, "BankStatementDate", date.Date).ToList()) recon.Table.Rows.Remove(recon);
                foreach (var trans in book.Rows("BankTrans", "AccNo", accNo, "BankStatementDate", date.Date)) trans["BankStatementDate"] = DBNull.Value;
                book.Write();
            }
        }
    }
}

namespace AutoCount.Tax
{
    /// <summary>A tax entity (a party's tax registration for e-invoices): its row in TaxEntity.</summary>
    public class TaxEntityRecord : RowEntity
    {
        public int TaxEntityID => Get<int>();
        public string Name { get => Get<string>(); set => Set(value); }
        public string TIN { get => Get<string>(); set => Set(value); }
        public string BRN { get => Get<string>(); set => Set(value); }
        public string SSTRegisterNo { get => Get<string>(); set => Set(value); }
        public string Address { get => Get<string>(); set => Set(value); }
        public string Phone { get => Get<string>(); set => Set(value); }
        public string EmailAddress { get => Get<string>(); set => Set(value); }
    }

    public class TaxEntityCommand
    {
        private UserSession session;

        public static TaxEntityCommand Create(UserSession session, DBSetting dbSetting) => new TaxEntityCommand { session = session };

        public TaxEntityRecord AddNew()
        {
            var book = session.DBSetting.Book;
            var record = new TaxEntityRecord { book = book, Row = book.Table("TaxEntity").Clone().Rows.Add() };
            lock (book) Book.Put(record.Row, "TaxEntityID", book.Rows("TaxEntity").Select(x => Book.Get<long>(x, "TaxEntityID")).DefaultIfEmpty(0).Max() + 1, typeof(long));
            return record;
        }

        public TaxEntityRecord Edit(long taxEntityID)
        {
            var book = session.DBSetting.Book;
            var saved = book.Row("TaxEntity", "TaxEntityID", taxEntityID);
            if (saved == null) return null;
            var own = saved.Table.Clone();
            own.ImportRow(saved);
            return new TaxEntityRecord { book = book, Row = own.Rows[0] };
        }

        public void Save(TaxEntityRecord record)
        {
            var book = record.book;
            lock (book)
            {
                if (string.IsNullOrWhiteSpace(record.Name)) throw new AppException("A tax entity needs its name.");
                if (book.Rows("TaxEntity", "Name", record.Name).Any(x => Book.Get<long>(x, "TaxEntityID") != record.TaxEntityID)) throw new AppException("Tax entity " + record.Name + " already exists.");
                Ledgers.Copy(record.Row, book.Row("TaxEntity", "TaxEntityID", (long)record.TaxEntityID) ?? book.Table("TaxEntity").Rows.Add());
                book.Write();
            }
        }

        public void Delete(long taxEntityID)
        {
            var book = session.DBSetting.Book;
            lock (book)
            {
                foreach (var row in book.Rows("TaxEntity", "TaxEntityID", taxEntityID).ToList()) row.Table.Rows.Remove(row);
                book.Write();
            }
        }
    }
}
