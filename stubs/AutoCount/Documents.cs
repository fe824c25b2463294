// Stands in for AutoCount Accounting's SDK (AutoCount.dll): what its documents share. A document is its header row
// and its lines (DataTableDetail, each line with its DtlKey and Seq); AddNew gives it a DocKey, Save gives it a DocNo
// and keeps it in the book (see Data.cs), with its ledger row (ARInvoice, ARCN ...), its G/L postings (GLDTL), the
// knock-offs it makes and the quantities it transfers from other documents. Edit and View return what was saved.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using AutoCount.Authentication;
using AutoCount.Data;

namespace AutoCount.Document
{
    public enum DocumentStatus { Draft, Approved, Rejected, Void }

    public enum DocumentRoundingMethod { NoRounding, TotalRoundUp, TotalRoundDown, TotalRoundNearest, LineByLine, LineByLineAndTotal }

    /// <summary>An object whose properties are the columns of its row.</summary>
    public abstract class RowEntity
    {
        internal DataRow Row;
        internal Book book;

        protected T Get<T>([CallerMemberName] string name = null) => Book.Get<T>(Row, name);

        protected void Set<T>(T value, [CallerMemberName] string name = null)
        {
            Book.Put(Row, name, value, typeof(T));
            Changed(name);
        }

        internal virtual void Changed(string name) { }

        public UDFRecord UDF => new UDFRecord(Row);
    }

    /// <summary>A line of a document.</summary>
    public abstract class LineEntity : RowEntity
    {
        internal DocumentEntity Document;

        public long DtlKey => Get<long>();
        public long Seq => Get<long>();
        public string AccNo { get => Get<string>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public string FurtherDescription { get => Get<string>(); set => Set(value); }
        public string ProjNo { get => Get<string>(); set => Set(value); }
        public string DeptNo { get => Get<string>(); set => Set(value); }
        public string TaxCode { get => Get<string>(); set => Set(value); }

        /// <summary>What the line adds to the document's total.</summary>
        internal abstract decimal LineTotal { get; }

        /// <summary>What the line posts to its account.</summary>
        internal virtual decimal Posting => LineTotal;
    }

    /// <summary>A line of an amount: credit and debit note entries, cash book lines.</summary>
    public class AmountDetail : LineEntity
    {
        public decimal? Amount { get => Get<decimal?>(); set => Set(value); }
        public decimal? Tax { get => Get<decimal?>(); set => Set(value); }

        internal override decimal LineTotal => Amount.GetValueOrDefault() + Tax.GetValueOrDefault();
    }

    /// <summary>A line of an item or an account on a sales, purchase or stock document.</summary>
    public class DocumentDetail : LineEntity
    {
        public string ItemCode
        {
            get => Get<string>();
            set { Set(value); Document.FillFromItem(this); }
        }

        public string UOM
        {
            get => Get<string>();
            set { Set(value); Document.FillPrice(this); }
        }

        public string Location { get => Get<string>(); set => Set(value); }
        public string BatchNo { get => Get<string>(); set => Set(value); }
        public decimal? Qty { get => Get<decimal?>(); set => Set(value); }
        public decimal? FOCQty { get => Get<decimal?>(); set => Set(value); }
        public decimal? UnitPrice { get => Get<decimal?>(); set => Set(value); }

        /// <summary>"10%" or an amount.</summary>
        public string Discount { get => Get<string>(); set => Set(value); }
        public decimal? SubTotal { get => Get<decimal?>(); set => Set(value); }
        public decimal? Tax { get => Get<decimal?>(); set => Set(value); }
        public decimal? TaxAdjustment { get => Get<decimal?>(); set => Set(value); }
        public string FromDocType => Get<string>();
        public string FromDocNo => Get<string>();
        public long? FromDtlKey => Get<long?>();
        public decimal? TransferedQty => Get<decimal?>();

        internal override decimal LineTotal => SubTotal.GetValueOrDefault() + Tax.GetValueOrDefault() + TaxAdjustment.GetValueOrDefault();

        internal override void Changed(string name)
        {
            if (name != "Qty" && name != "UnitPrice" && name != "Discount" || UnitPrice == null) return;
            var gross = Math.Round(Qty.GetValueOrDefault(1) * UnitPrice.Value, 2);
            Book.Put(Row, "SubTotal", gross - DiscountOf(Discount, gross), typeof(decimal));
        }

        internal static decimal DiscountOf(string discount, decimal gross)
        {
            var text = (discount ?? "").Trim();
            decimal value;
            if (text.EndsWith("%") && decimal.TryParse(text.TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out value)) return Math.Round(gross * value / 100, 2);
            if (text.Length == 0) return 0;
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value)) return value;
            throw new AppException("Discount " + text + " is neither an amount nor a percentage.");
        }
    }

    /// <summary>A document of AutoCount: its header and its lines.</summary>
    public abstract class DocumentEntity : RowEntity
    {
        internal UserSession Session;

        internal abstract string TableName { get; }
        internal virtual string DetailTable => TableName + "DTL";
        internal virtual string Prefix => TableName + "-";

        /// <summary>The ledger the document posts to (ARInvoice, ARCN ...); null for none.</summary>
        internal virtual string Ledger => null;
        internal virtual string PartyColumn => null;
        internal virtual string PartyTable => null;

        /// <summary>True when the document posts its lines to the G/L.</summary>
        internal virtual bool PostsToGL => Ledger != null;

        /// <summary>How the document moves its items' stock: -1 out, 1 in, 0 not at all.</summary>
        internal virtual int StockSign => 0;

        /// <summary>An item UOM's quantity on hand: its BalQty in ItemUOM and the stock the documents moved (StockDTL).</summary>
        internal static decimal OnHand(Book book, string itemCode, string uom) => Book.Get<decimal>(book.Row("ItemUOM", "ItemCode", itemCode, "UOM", uom), "BalQty")
            + book.Rows("StockDTL", "ItemCode", itemCode, "UOM", uom).Sum(x => Book.Get<decimal>(x, "Qty"));

        /// <summary>The item group's account for an item line, and the item UOM's price column.</summary>
        internal virtual string ItemAccount => "SalesCode";
        internal virtual string PriceColumn => "Price";

        public DataTable DataTableDetail { get; private set; }

        public long DocKey => Get<long>();
        public string DocNo { get => Get<string>(); set => Set(value); }
        public DateTime? DocDate { get => Get<DateTime?>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public string Ref { get => Get<string>(); set => Set(value); }
        public string Note { get => Get<string>(); set => Set(value); }
        public string Remark1 { get => Get<string>(); set => Set(value); }
        public string Remark2 { get => Get<string>(); set => Set(value); }
        public string CurrencyCode { get => Get<string>(); set => Set(value); }
        public decimal? CurrencyRate { get => Get<decimal?>(); set => Set(value); }
        public bool Cancelled => Get<string>() == "T";
        public DocumentStatus? DocStatus => Get<string>() == null ? (DocumentStatus?)null : (DocumentStatus)Enum.Parse(typeof(DocumentStatus), Get<string>());
        public string LastModifiedUserID => Get<string>();
        public decimal? Total => Lines.Sum(x => x.LineTotal);
        public virtual decimal? NetTotal => Total;
        public decimal? FinalTotal => NetTotal;
        public int DetailCount => Lines.Count();

        internal IEnumerable<LineEntity> Lines => DataTableDetail.Rows.Cast<DataRow>()
            .Where(x => x.RowState != DataRowState.Deleted && x.RowState != DataRowState.Detached)
            .OrderBy(x => Book.Get<long>(x, "Seq")).Select(Wrap).ToList();

        internal abstract LineEntity Wrap(DataRow row);

        /// <summary>Opens a new document (no row) or a saved one.</summary>
        internal void Attach(UserSession session, DataRow saved)
        {
            Session = session;
            book = session.DBSetting.Book;
            var own = book.Table(TableName).Clone();
            DataTableDetail = book.Table(DetailTable).Clone();
            foreach (var key in new[] { "DtlKey", "DocKey", "Seq" }) Book.Column(DataTableDetail, key, typeof(long));
            if (saved == null)
            {
                Row = own.Rows.Add();
                Book.Put(Row, "DocKey", book.NewKey(), typeof(long));
                Book.Put(Row, "DocNo", "<<New>>");
                Book.Put(Row, "DocDate", DateTime.Today);
                Book.Put(Row, "Cancelled", "F");
            }
            else
            {
                own.ImportRow(saved);
                Row = own.Rows[0];
                foreach (var line in book.Rows(DetailTable, "DocKey", DocKey).OrderBy(x => Book.Get<long>(x, "Seq"))) DataTableDetail.ImportRow(line);
            }
            Opened(saved == null);
        }

        internal virtual void Opened(bool isNew) { }

        protected LineEntity NewLine()
        {
            var row = DataTableDetail.NewRow();
            row["DtlKey"] = book.NewKey();
            row["DocKey"] = DocKey;
            row["Seq"] = Lines.Select(x => x.Seq).DefaultIfEmpty(0).Max() + 1;
            DataTableDetail.Rows.Add(row);
            return Wrap(row);
        }

        protected LineEntity LineOf(long dtlKey)
        {
            var line = Lines.FirstOrDefault(x => x.DtlKey == dtlKey);
            if (line == null) throw new AppException("Line " + dtlKey + " is not a line of " + DocNo + ".");
            return line;
        }

        public void DeleteDetail(long dtlKey) => LineOf(dtlKey).Row.Delete();

        public void ClearDetails()
        {
            foreach (var line in Lines) line.Row.Delete();
        }

        /// <summary>Fills an item line from the item: its description, base UOM, price and account.</summary>
        internal void FillFromItem(DocumentDetail line)
        {
            if (string.IsNullOrWhiteSpace(line.ItemCode)) return;
            var item = book.Row("Item", "ItemCode", line.ItemCode);
            if (item == null) throw new AppException("Item Code " + line.ItemCode + " is not found in this account book.");
            if (line.Description == null) Book.Put(line.Row, "Description", Book.Get<string>(item, "Description"));
            if (line.TaxCode == null && Book.Get<string>(item, "TaxCode") != null) Book.Put(line.Row, "TaxCode", Book.Get<string>(item, "TaxCode"));
            var group = book.Row("ItemGroup", "ItemGroup", Book.Get<string>(item, "ItemGroup"));
            var account = group == null ? null : Book.Get<string>(group, ItemAccount) ?? Book.Get<string>(group, "SalesCode");
            if (account != null) Book.Put(line.Row, "AccNo", account);
            line.UOM = Book.Get<string>(item, "BaseUOM");
        }

        internal void FillPrice(DocumentDetail line)
        {
            if (string.IsNullOrWhiteSpace(line.ItemCode) || string.IsNullOrWhiteSpace(line.UOM)) return;
            var uom = book.Row("ItemUOM", "ItemCode", line.ItemCode, "UOM", line.UOM);
            if (uom == null) throw new AppException("UOM " + line.UOM + " is not a UOM of item " + line.ItemCode + ".");
            var price = Book.Get<decimal?>(uom, PriceColumn);
            if (price.HasValue) line.UnitPrice = price;
        }

        /// <summary>Checks the document before it is saved; AutoCount's own refusals.</summary>
        internal virtual void Validate()
        {
            if (PartyColumn != null)
            {
                var party = Book.Get<string>(Row, PartyColumn);
                if (string.IsNullOrWhiteSpace(party)) throw new AppException(PartyColumn + " is empty.");
                if (book.Row(PartyTable, "AccNo", party) == null) throw new AppException(PartyColumn + " " + party + " is not found in this account book.");
            }
            foreach (var line in Lines)
            {
                if (!string.IsNullOrWhiteSpace(line.AccNo) && book.Row("GLMast", "AccNo", line.AccNo) == null)
                    throw new AppException("Account No. " + line.AccNo + " of line " + line.Seq + " is not found in this account book.");
            }
        }

        public virtual void Save() => Commit();

        internal void Commit()
        {
            lock (book)
            {
                if (!Cancelled) Validate();
                Store();
                Ledgers.Recalculate(book);
                book.Write();
            }
        }

        /// <summary>Writes the header, the lines, the ledger row and the G/L postings into the book.</summary>
        internal virtual void Store()
        {
            var header = book.Table(TableName);
            var docNo = DocNo?.Trim();
            if (string.IsNullOrEmpty(docNo) || docNo == "<<New>>")
            {
                var n = book.Rows(TableName).Count(x => (Book.Get<string>(x, "DocNo") ?? "").StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) + 1;
                while (book.Row(TableName, "DocNo", Prefix + n.ToString("000000", CultureInfo.InvariantCulture)) != null) n++;
                Book.Put(Row, "DocNo", Prefix + n.ToString("000000", CultureInfo.InvariantCulture));
            }
            else if (book.Rows(TableName, "DocNo", docNo).Any(x => Book.Get<long>(x, "DocKey") != DocKey))
            {
                throw new AppException("Document No. " + docNo + " already exists.");
            }
            Book.Put(Row, "Total", Total, typeof(decimal));
            Book.Put(Row, "NetTotal", NetTotal, typeof(decimal));
            Book.Put(Row, "FinalTotal", FinalTotal, typeof(decimal));
            Book.Put(Row, "LastModified", DateTime.Now);
            Book.Put(Row, "LastModifiedUserID", Session.LoginUserID);
            Ledgers.Copy(Row, book.Row(TableName, "DocKey", DocKey) ?? header.Rows.Add());
            var detail = book.Table(DetailTable);
            foreach (var old in book.Rows(DetailTable, "DocKey", DocKey).ToList()) detail.Rows.Remove(old);
            var seq = 0;
            foreach (var line in Lines)
            {
                Book.Put(line.Row, "Seq", (long)++seq);
                Ledgers.Copy(line.Row, detail.Rows.Add());
            }
            if (Ledger != null)
            {
                var ledger = book.Row(Ledger, "DocKey", DocKey) ?? book.Table(Ledger).Rows.Add();
                foreach (var column in new[] { "DocKey", "DocNo", "DocDate", PartyColumn, "Description", "CurrencyCode", "NetTotal", "Cancelled" })
                    Book.Put(ledger, column, Book.Get<object>(Row, column), Row.Table.Columns.Contains(column) ? Row.Table.Columns[column].DataType : typeof(string));
                Book.Put(ledger, "SourceType", TableName);
            }
            var stock = book.Table("StockDTL");
            foreach (var old in book.Rows("StockDTL", "DocKey", DocKey, "DocType", TableName).ToList()) stock.Rows.Remove(old);
            foreach (var line in Lines.OfType<DocumentDetail>().Where(x => StockSign != 0 && !Cancelled && !string.IsNullOrWhiteSpace(x.ItemCode) && x.FromDocType != "DO" && x.FromDocType != "GRN"))
            {
                var movement = stock.Rows.Add();
                Book.Put(movement, "StockDTLKey", book.NewKey());
                Book.Put(movement, "DocKey", DocKey);
                Book.Put(movement, "DocType", TableName);
                Book.Put(movement, "DocNo", DocNo);
                Book.Put(movement, "DocDate", DocDate, typeof(DateTime));
                foreach (var column in new[] { "ItemCode", "Description", "Location", "UOM", "BatchNo", "ProjNo", "DeptNo" }) Book.Put(movement, column, Book.Get<string>(line.Row, column), typeof(string));
                Book.Put(movement, "Qty", StockSign * (line.Qty.GetValueOrDefault(1) + line.FOCQty.GetValueOrDefault()));
                Book.Put(movement, "Cost", StockSign > 0 ? line.UnitPrice.GetValueOrDefault() : Book.Get<decimal>(book.Row("ItemUOM", "ItemCode", line.ItemCode, "UOM", line.UOM), "Cost"));
            }
            var gl = book.Table("GLDTL");
            foreach (var old in book.Rows("GLDTL", "SourceKey", DocKey, "SourceType", TableName).ToList()) gl.Rows.Remove(old);
            if (Cancelled || !PostsToGL) return;
            foreach (var line in Lines.Where(x => !string.IsNullOrWhiteSpace(x.AccNo)))
            {
                var posting = gl.Rows.Add();
                Book.Put(posting, "GLDTLKey", book.NewKey());
                Book.Put(posting, "SourceType", TableName);
                Book.Put(posting, "SourceKey", DocKey);
                Book.Put(posting, "DocNo", DocNo);
                Book.Put(posting, "DocDate", DocDate, typeof(DateTime));
                Book.Put(posting, "AccNo", line.AccNo);
                Book.Put(posting, "Amount", line.Posting);
            }
        }

        internal void Cancel(bool cancelled)
        {
            Book.Put(Row, "Cancelled", cancelled ? "T" : "F");
            Commit();
        }
    }

    public abstract class DocumentEntity<TLine> : DocumentEntity where TLine : LineEntity, new()
    {
        internal override LineEntity Wrap(DataRow row) => new TLine { Row = row, book = book, Document = this };

        public TLine AddDetail() => (TLine)NewLine();

        public TLine NewDetail() => (TLine)NewLine();

        public TLine EditDetail(long dtlKey) => (TLine)LineOf(dtlKey);

        public TLine GetDetail(long dtlKey) => (TLine)LineOf(dtlKey);
    }

    /// <summary>A document that settles others: payments and credit notes.</summary>
    public abstract class KnockOffDocument<TLine> : DocumentEntity<TLine> where TLine : LineEntity, new()
    {
        private DataTable knockOffs;

        /// <summary>The document types it settles, and their ledgers.</summary>
        internal abstract Dictionary<string, string> Settles { get; }

        public decimal KnockOffAmt => knockOffs.Rows.Cast<DataRow>().Sum(x => Book.Get<decimal>(x, "Amount"));

        internal override void Opened(bool isNew)
        {
            knockOffs = book.Table("KnockOff").Clone();
            foreach (var row in book.Rows("KnockOff", "FromDocKey", DocKey)) knockOffs.ImportRow(row);
        }

        public void ClearKnockOff() => knockOffs.Clear();

        /// <summary>Settles an amount of an open document of the same party, by its key; false when there is none.</summary>
        public bool KnockOff(string docType, long docKey, decimal amount, DateTime? knockOffDate)
        {
            string ledger;
            if (!Settles.TryGetValue(docType ?? "", out ledger)) throw new AppException("A " + TableName + " does not knock off a " + docType + ".");
            var target = book.Row(ledger, "DocKey", docKey, PartyColumn, Book.Get<string>(Row, PartyColumn), "Cancelled", "F");
            if (target == null) return false;
            var settled = book.Rows("KnockOff", "KnockOffDocKey", docKey).Where(x => Book.Get<long>(x, "FromDocKey") != DocKey).Sum(x => Book.Get<decimal>(x, "Amount"))
                + knockOffs.Rows.Cast<DataRow>().Where(x => Book.Get<long>(x, "KnockOffDocKey") == docKey).Sum(x => Book.Get<decimal>(x, "Amount"));
            var outstanding = Book.Get<decimal>(target, "NetTotal") - settled;
            if (amount <= 0) throw new AppException("The knock-off amount of " + Book.Get<string>(target, "DocNo") + " must be more than zero.");
            if (amount > outstanding) throw new AppException("The knock-off amount " + amount.ToString("0.00", CultureInfo.InvariantCulture) + " is more than the outstanding " + outstanding.ToString("0.00", CultureInfo.InvariantCulture) + " of " + Book.Get<string>(target, "DocNo") + ".");
            var row = knockOffs.Rows.Add();
            Book.Put(row, "FromDocKey", DocKey);
            Book.Put(row, "FromDocType", TableName);
            Book.Put(row, "KnockOffDocType", docType);
            Book.Put(row, "KnockOffDocKey", docKey);
            Book.Put(row, "KnockOffDocNo", Book.Get<string>(target, "DocNo"));
            Book.Put(row, "Amount", amount);
            Book.Put(row, "KnockOffDate", knockOffDate ?? DocDate ?? DateTime.Today, typeof(DateTime));
            return true;
        }

        /// <summary>Settles a document named by its number; false when the party has no such open document.</summary>
        public bool KnockOff(string docType, string docNo, decimal amount, DateTime? knockOffDate)
        {
            string ledger;
            if (string.IsNullOrWhiteSpace(docNo) || !Settles.TryGetValue(docType ?? "", out ledger)) return false;
            var target = book.Row(ledger, "DocNo", docNo.Trim(), PartyColumn, Book.Get<string>(Row, PartyColumn), "Cancelled", "F");
            return target != null && KnockOff(docType, Book.Get<long>(target, "DocKey"), amount, knockOffDate);
        }

        internal override void Validate()
        {
            base.Validate();
            if (KnockOffAmt > NetTotal.GetValueOrDefault()) throw new AppException("The knock-off amount " + KnockOffAmt.ToString("0.00", CultureInfo.InvariantCulture) + " is more than " + DocNo + "'s amount " + NetTotal.GetValueOrDefault().ToString("0.00", CultureInfo.InvariantCulture) + ".");
        }

        internal override void Store()
        {
            base.Store();
            var table = book.Table("KnockOff");
            foreach (var old in book.Rows("KnockOff", "FromDocKey", DocKey).ToList()) table.Rows.Remove(old);
            if (Cancelled) return;
            foreach (DataRow row in knockOffs.Rows) Ledgers.Copy(row, table.Rows.Add());
        }
    }

    /// <summary>The commands of a document type: new, edit, view, cancel and delete.</summary>
    public abstract class DocumentCommand<TDoc> where TDoc : DocumentEntity, new()
    {
        internal UserSession Session;

        protected static TCommand Make<TCommand>(UserSession session) where TCommand : DocumentCommand<TDoc>, new() => new TCommand { Session = session };

        public TDoc AddNew() => Open(null);

        public TDoc Edit(long docKey) => Find("DocKey", docKey);

        public TDoc View(long docKey) => Find("DocKey", docKey);

        public TDoc Edit(string docNo) => Find("DocNo", docNo);

        public TDoc View(string docNo) => Find("DocNo", docNo);

        public bool CancelDocument(long docKey, string userID = null) => Mark(docKey, true);

        public bool UncancelDocument(long docKey, string userID = null) => Mark(docKey, false);

        public void Delete(long docKey)
        {
            var doc = Find("DocKey", docKey);
            if (doc == null) throw new AppException("Document " + docKey + " is not found.");
            var book = doc.book;
            lock (book)
            {
                foreach (var table in new[] { doc.TableName, doc.DetailTable, doc.Ledger ?? doc.TableName })
                    foreach (var row in book.Rows(table, "DocKey", docKey).ToList()) row.Table.Rows.Remove(row);
                foreach (var row in book.Rows("KnockOff", "FromDocKey", docKey).Concat(book.Rows("GLDTL", "SourceKey", docKey, "SourceType", doc.TableName)).Concat(book.Rows("StockDTL", "DocKey", docKey, "DocType", doc.TableName)).ToList()) row.Table.Rows.Remove(row);
                Ledgers.Recalculate(book);
                book.Write();
            }
        }

        internal TDoc Open(DataRow saved)
        {
            var doc = new TDoc();
            doc.Attach(Session, saved);
            return doc;
        }

        internal TDoc Find(string column, object value)
        {
            var row = Session.DBSetting.Book.Row(new TDoc().TableName, column, value);
            return row == null ? null : Open(row);
        }

        private bool Mark(long docKey, bool cancelled)
        {
            var doc = Find("DocKey", docKey);
            if (doc == null) return false;
            doc.Cancel(cancelled);
            return true;
        }
    }

    /// <summary>What the book works out after every save: what is still owed on each document, and what has been transferred.</summary>
    internal static class Ledgers
    {
        internal static void Copy(DataRow from, DataRow to)
        {
            foreach (DataColumn column in from.Table.Columns) Book.Put(to, column.ColumnName, from[column], column.DataType);
        }

        internal static void Recalculate(Book book)
        {
            var knockOffs = book.Rows("KnockOff").ToList();
            foreach (var ledger in new[] { "ARInvoice", "ARDN", "APInvoice", "APDN" })
            {
                foreach (var row in book.Rows(ledger))
                {
                    var paid = knockOffs.Where(x => Book.Get<long>(x, "KnockOffDocKey") == Book.Get<long>(row, "DocKey")).Sum(x => Book.Get<decimal>(x, "Amount"));
                    Book.Put(row, "PaymentAmt", paid);
                    Book.Put(row, "Outstanding", Book.Get<string>(row, "Cancelled") == "T" ? 0 : Book.Get<decimal>(row, "NetTotal") - paid);
                }
            }
            foreach (var ledger in new[] { "ARCN", "APCN", "ARPayment", "APPayment" })
            {
                foreach (var row in book.Rows(ledger))
                    Book.Put(row, "KnockOffAmt", knockOffs.Where(x => Book.Get<long>(x, "FromDocKey") == Book.Get<long>(row, "DocKey")).Sum(x => Book.Get<decimal>(x, "Amount")));
            }
            var lines = book.Data.Tables.Cast<DataTable>().Where(x => x.TableName.EndsWith("DTL") && x.Columns.Contains("FromDtlKey"))
                .SelectMany(t => t.Rows.Cast<DataRow>().Where(x => x["FromDtlKey"] != DBNull.Value && Book.Get<string>(book.Row(t.TableName.Substring(0, t.TableName.Length - 3), "DocKey", x["DocKey"]), "Cancelled") != "T")).ToList();
            foreach (var source in new[] { "QT", "SO", "DO", "PO" })
            {
                foreach (var header in book.Rows(source).ToList())
                {
                    var sourceLines = book.Rows(source + "DTL", "DocKey", header["DocKey"]).ToList();
                    DataRow last = null;
                    foreach (var line in sourceLines)
                    {
                        var taken = lines.Where(x => Book.Get<long>(x, "FromDtlKey") == Book.Get<long>(line, "DtlKey")).ToList();
                        Book.Put(line, "TransferedQty", taken.Sum(x => Book.Get<decimal>(x, "Qty")));
                        last = taken.LastOrDefault() ?? last;
                    }
                    var full = last != null && sourceLines.All(x => Book.Get<decimal>(x, "TransferedQty") >= Book.Get<decimal?>(x, "Qty").GetValueOrDefault(1));
                    var target = full ? book.Data.Tables[last.Table.TableName.Substring(0, last.Table.TableName.Length - 3)] : null;
                    Book.Put(header, "ToDocType", target?.TableName);
                    Book.Put(header, "ToDocKey", full ? last["DocKey"] : null, typeof(long));
                }
            }
        }
    }
}
