// Stands in for AutoCount Accounting's report framework (AutoCount.Report), the Stock Card (AutoCount.Stock.StockCard)
// and the search filter (AutoCount.SearchFilter): report types registered once per process, the book's default report templates (its
// table ReportTemplate: ReportType, TemplateName, IsDefault), and an export that writes a plain PDF of the rows it is
// given. The Stock Card reads the stand-in's book (see Data.cs): its Item and StockDTL tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AutoCount.Authentication;
using AutoCount.Data;

namespace AutoCount.Report
{
    public enum ExportFormat { Pdf }

    public class BasicReportOption
    {
    }

    /// <summary>What is printed: the report's name, its print and export commands, and the document it prints.</summary>
    public class ReportInfo
    {
        public ReportInfo(string reportName, string printCommand, string exportCommand, string filter)
        {
            ReportName = reportName;
        }

        public string ReportName { get; }
        public string DocType { get; set; }
        public long DocKey { get; set; }
        public string UpdatePrintCountTableName { get; set; }
    }

    /// <summary>The handler of a report type; each report's own derives from it.</summary>
    public class ReportTypeHandler
    {
    }

    public static class AutoCountReport
    {
        private static readonly Dictionary<string, Type> registered = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Registers a report type's handler; a type registered before throws ArgumentException.</summary>
        public static void RegisterReportType(string reportType, Type handler)
        {
            if (handler == null || !typeof(ReportTypeHandler).IsAssignableFrom(handler)) throw new ArgumentException("A report type handler derives from ReportTypeHandler.", nameof(handler));
            lock (registered)
            {
                if (registered.ContainsKey(reportType)) throw new ArgumentException("The report type " + reportType + " is already registered.", nameof(reportType));
                registered[reportType] = handler;
            }
        }
    }

    /// <summary>The report templates an account book keeps.</summary>
    public class ReportDBUtil
    {
        private readonly DBSetting db;

        private ReportDBUtil(DBSetting db) { this.db = db; }

        public static ReportDBUtil Create(DBSetting dbSetting) => new ReportDBUtil(dbSetting);

        /// <summary>The default template of a report type, or null when the book has none.</summary>
        public string GetDefaultReport(string reportType)
        {
            var book = db.Book;
            lock (book)
            {
                var rows = book.Rows("ReportTemplate", "ReportType", reportType).ToList();
                var chosen = rows.FirstOrDefault(x => Book.Get<bool>(x, "IsDefault")) ?? rows.FirstOrDefault();
                return Book.Get<string>(chosen, "TemplateName");
            }
        }
    }

    public static class ReportTool
    {
        /// <summary>Exports the data source (a DataSet or a DataTable) with a template to a file: a plain PDF of its rows.</summary>
        public static void ExportReportByName(string templateName, object dataSource, UserSession userSession, BasicReportOption option, ReportInfo reportInfo, string fileName, ExportFormat format)
        {
            if (string.IsNullOrEmpty(templateName)) throw new ArgumentException("A report template is needed.", nameof(templateName));
            var tables = dataSource as DataSet;
            if (tables == null && dataSource is DataTable)
            {
                tables = new DataSet();
                tables.Tables.Add(((DataTable)dataSource).Copy());
            }
            if (tables == null) throw new ArgumentException("The report's data source is a DataSet or a DataTable.", nameof(dataSource));

            var lines = new List<string> { reportInfo.ReportName + " - " + templateName + (reportInfo.DocType == null ? "" : " (" + reportInfo.DocType + " " + reportInfo.DocKey.ToString(CultureInfo.InvariantCulture) + ")"), "" };
            foreach (DataTable table in tables.Tables)
            {
                lines.Add(table.TableName);
                lines.Add(string.Join(" | ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in table.Rows)
                {
                    lines.Add(string.Join(" | ", row.ItemArray.Select(x => x is DateTime ? ((DateTime)x).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Convert.ToString(x, CultureInfo.InvariantCulture))));
                }
                lines.Add("");
            }
            File.WriteAllBytes(fileName, PlainPdf.Write(lines));
        }
    }

    /// <summary>A PDF of text lines, 60 to a page, in Courier.</summary>
    internal static class PlainPdf
    {
        public static byte[] Write(IList<string> lines)
        {
            var pages = Enumerable.Range(0, Math.Max(1, (lines.Count + 59) / 60)).Select(p => lines.Skip(p * 60).Take(60).ToList()).ToList();
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i).ToString(CultureInfo.InvariantCulture) + " 0 R")) + "] /Count " + pages.Count.ToString(CultureInfo.InvariantCulture) + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>"
            };
            foreach (var page in pages)
            {
                var text = new StringBuilder("BT /F1 8 Tf 10 TL 30 810 Td");
                foreach (var line in page)
                {
                    text.Append(" (").Append(new string(line.Select(c => c < 32 || c > 126 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '");
                }
                text.Append(" ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2).ToString(CultureInfo.InvariantCulture) + " 0 R >>");
                objects.Add("<< /Length " + text.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n" + text + "\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}

namespace AutoCount.SearchFilter
{
    /// <summary>A report's filter on one kind of code: no codes given means every one.</summary>
    public class Filter
    {
        public List<string> Codes { get; } = new List<string>();

        public void ByOne(string code) { Codes.Clear(); Codes.Add(code); }

        internal bool Takes(string code) => Codes.Count == 0 || Codes.Any(x => string.Equals(x, code?.TrimEnd(), StringComparison.OrdinalIgnoreCase));
    }
}

namespace AutoCount.Stock.StockCard
{
    using AutoCount.SearchFilter;

    public class StockCardCriteria
    {
        // Declared object, as AutoCount declares them; a date is put in.
        public object FromDate { get; set; }
        public object ToDate { get; set; }
        public bool ActiveItem { get; set; } = true;
        public bool InactiveItem { get; set; }
        public bool IncludeZeroBalance { get; set; }
        public bool IncludeNonTransactionItem { get; set; }
        public bool MergeSameCost { get; set; }
        public Filter StockItemFilter { get; } = new Filter();
        public Filter LocationFilter { get; } = new Filter();
    }

    /// <summary>The Stock Card: each item's movements at each location (the book's StockDTL rows) with their running balance.</summary>
    public class StockCardFormHelper
    {
        private static readonly string[] DetailColumns = { "StockDTLKey", "DocDate", "DocType", "DocNo", "ItemCode", "Description", "Location", "UOM", "BatchNo", "ProjNo", "DeptNo",
            "Qty", "InQty", "OutQty", "Balance", "Cost", "TotalCost", "BalanceCost", "AverageBalanceCost", "RefDocNo", "SupplierInvoiceNo" };

        private static readonly string[] MasterColumns = { "Location", "ItemCode", "Description", "UOM", "BatchNo", "PastBalance", "BalanceQty", "OnHandQty",
            "TotalCost", "BalanceCost", "AverageBalanceCost", "CostingMethodString" };

        private readonly UserSession session;

        public StockCardFormHelper(UserSession userSession) { session = userSession; }

        public StockCardCriteria Criteria { get; } = new StockCardCriteria();

        public DataSet ResultDataSet { get; private set; }

        public void Inquire(DateTime fromDate, DateTime toDate)
        {
            if (session == null || !session.IsLogin) throw new InvalidOperationException("The Stock Card is inquired by a signed-in user.");
            var result = new DataSet();
            var master = result.Tables.Add("Master");
            var detail = result.Tables.Add("Detail");
            foreach (var c in MasterColumns) master.Columns.Add(c, c.EndsWith("Balance") || c.EndsWith("Qty") || c.EndsWith("Cost") ? typeof(decimal) : typeof(string));
            foreach (var c in DetailColumns) detail.Columns.Add(c, c == "DocDate" ? typeof(DateTime) : c == "StockDTLKey" ? typeof(long) : c.EndsWith("Qty") || c.EndsWith("Cost") || c == "Balance" ? typeof(decimal) : typeof(string));

            var book = session.DBSetting.Book;
            lock (book)
            {
                var items = book.Rows("Item").Where(x => Criteria.StockItemFilter.Takes(Book.Get<string>(x, "ItemCode"))
                    && ((Book.Get<string>(x, "IsActive") ?? "T") == "F" ? Criteria.InactiveItem : Criteria.ActiveItem)).ToDictionary(x => Book.Get<string>(x, "ItemCode"), StringComparer.OrdinalIgnoreCase);
                var lines = book.Rows("StockDTL").Where(x => items.ContainsKey(Book.Get<string>(x, "ItemCode") ?? "") && Criteria.LocationFilter.Takes(Book.Get<string>(x, "Location"))
                    && Book.Get<DateTime>(x, "DocDate").Date <= toDate.Date).ToList();
                var cards = lines.GroupBy(x => Tuple.Create(Book.Get<string>(x, "Location") ?? "", Book.Get<string>(x, "ItemCode"))).ToDictionary(x => x.Key, x => x.ToList());
                if (Criteria.IncludeNonTransactionItem)
                {
                    foreach (var item in items.Keys.Where(k => !cards.Keys.Any(x => string.Equals(x.Item2, k, StringComparison.OrdinalIgnoreCase)))) cards[Tuple.Create("", item)] = new List<DataRow>();
                }
                foreach (var card in cards.OrderBy(x => x.Key.Item2).ThenBy(x => x.Key.Item1))
                {
                    var item = items[card.Key.Item2];
                    Func<DataRow, decimal> qty = x => Book.Get<decimal>(x, "Qty");
                    Func<DataRow, decimal> cost = x => x.Table.Columns.Contains("TotalCost") && x["TotalCost"] != DBNull.Value ? Book.Get<decimal>(x, "TotalCost") : qty(x) * Book.Get<decimal>(x, "Cost");
                    var before = card.Value.Where(x => Book.Get<DateTime>(x, "DocDate").Date < fromDate.Date).ToList();
                    var period = card.Value.Except(before).OrderBy(x => Book.Get<DateTime>(x, "DocDate")).ThenBy(x => Book.Get<long>(x, "StockDTLKey")).ToList();
                    decimal balance = before.Sum(qty), balanceCost = before.Sum(cost), past = balance;
                    if (period.Count == 0 && balance == 0 && !Criteria.IncludeZeroBalance && card.Value.Count > 0) continue;
                    foreach (var line in period)
                    {
                        balance += qty(line);
                        balanceCost += cost(line);
                        var row = detail.NewRow();
                        foreach (var c in DetailColumns.Where(c => line.Table.Columns.Contains(c) && line[c] != DBNull.Value)) row[c] = Convert.ChangeType(line[c], detail.Columns[c].DataType, CultureInfo.InvariantCulture);
                        row["Description"] = Book.Get<string>(line, "Description") ?? Book.Get<string>(item, "Description");
                        row["InQty"] = Math.Max(qty(line), 0);
                        row["OutQty"] = Math.Max(-qty(line), 0);
                        row["TotalCost"] = cost(line);
                        row["Balance"] = balance;
                        row["BalanceCost"] = balanceCost;
                        row["AverageBalanceCost"] = balance == 0 ? 0 : Math.Round(balanceCost / balance, 4);
                        detail.Rows.Add(row);
                    }
                    master.Rows.Add(card.Key.Item1, card.Key.Item2, Book.Get<string>(item, "Description"), Book.Get<string>(item, "BaseUOM") ?? Book.Get<string>(item, "UOM"), null,
                        past, balance, balance, period.Sum(cost), balanceCost, balance == 0 ? 0 : Math.Round(balanceCost / balance, 4), "Weighted Average");
                }
            }
            ResultDataSet = result;
        }
    }
}
