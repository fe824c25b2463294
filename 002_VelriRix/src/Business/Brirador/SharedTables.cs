using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    // The Shared Tables catalogue and helpers to read, compare and summarise
    // table selections.
    public static class SharedTables
    {
        // The dependency groups an AutoCount deployment can pull together: each
        // group is one checkbox and the tables it ticks.
        public static readonly IReadOnlyList<TableGroup> AutoCount = new List<TableGroup>
        {
            new TableGroup("Customers", new[] { "dbo.Debtor" }),
            new TableGroup("Suppliers", new[] { "dbo.Creditor" }),
            new TableGroup("Products", new[] { "dbo.Item" }),
            new TableGroup("Stock levels", new[] { "dbo.ItemUOM", "dbo.vItemBalQty", "dbo.vItemBatchBalQty" }),
            new TableGroup("Locations", new[] { "dbo.Location" }),
            new TableGroup("Quotations", new[] { "dbo.QT", "dbo.QTDTL" }),
            new TableGroup("Sales orders", new[] { "dbo.SO", "dbo.SODTL" }),
            new TableGroup("Delivery orders", new[] { "dbo.DO", "dbo.DODTL" }),
            new TableGroup("Delivery returns", new[] { "dbo.DR", "dbo.DRDTL" }),
            new TableGroup("Invoices", new[] { "dbo.IV", "dbo.IVDTL" }),
            new TableGroup("Cash sales", new[] { "dbo.CS", "dbo.CSDTL" }),
            new TableGroup("Purchase orders", new[] { "dbo.PO", "dbo.PODTL" }),
            new TableGroup("Goods received", new[] { "dbo.GR", "dbo.GRDTL" }),
            new TableGroup("Purchase invoices", new[] { "dbo.PI", "dbo.PIDTL" }),
            new TableGroup("Receivables (what customers owe)", new[] { "dbo.ARInvoice" }),
            new TableGroup("Customer payments", new[] { "dbo.ARPayment", "dbo.ARPaymentDTL" }),
            new TableGroup("What customer payments settled", new[] { "dbo.ARPaymentKnockOff" }),
            new TableGroup("Credit notes", new[] { "dbo.ARCN", "dbo.ARCNDTL" }),
            new TableGroup("Debit notes", new[] { "dbo.ARDN" }),
            new TableGroup("Payables (what you owe suppliers)", new[] { "dbo.APInvoice" }),
            new TableGroup("Supplier payments", new[] { "dbo.APPayment", "dbo.APPaymentDTL" }),
            new TableGroup("Supplier credit notes", new[] { "dbo.APCN", "dbo.APCNDTL" }),
            new TableGroup("Supplier debit notes", new[] { "dbo.APDN" }),
            new TableGroup("Cash book", new[] { "dbo.CB", "dbo.CBDTL" }),
            new TableGroup("Chart of accounts", new[] { "dbo.GLMast", "dbo.AccType" }),
            new TableGroup("General ledger (every posting)", new[] { "dbo.GLDTL" }),
        };

        // The catalogue groups (for AutoCount) followed by one group for each requested
        // table outside the catalogue, in name order.
        public static List<TableGroup> Choices(IEnumerable<string> requested, bool autocount)
        {
            // This copies the catalogue so that adding requested tables never changes the static
            // list.
            var groups = autocount ? AutoCount.ToList() : new List<TableGroup>();
            // These are seeded with the catalogue's names, so a requested table already in a group
            // gets no group of its own.
            var seen = new HashSet<string>(groups.SelectMany(g => g.Canonical), StringComparer.Ordinal);
            // A null request counts as empty. Sorting here puts the extra groups in
            // case-insensitive name order.
            foreach (var name in (requested ?? Enumerable.Empty<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var canonical = SqlGuard.NormalizeTableName(name);
                if (canonical == null || !seen.Add(canonical)) continue;
                groups.Add(new TableGroup(Display(name), new[] { Display(name) }));
            }
            return groups;
        }

        // The tables of the ticked groups; an undecided group contributes its shared
        // tables. Null when every group is ticked.
        public static List<string> Chosen(IList<TableGroup> choices, IList<bool?> ticked, ICollection<string> shared)
        {
            // An empty ticked list also yields null, the same as all ticked. Otherwise ticked
            // needs at least one entry per choice, or indexing throws.
            if (ticked.All(t => t.GetValueOrDefault())) return null;
            var tables = new List<string>();
            for (int i = 0; i < choices.Count; i++)
            {
                if (ticked[i].GetValueOrDefault())
                    tables.AddRange(choices[i].Tables);
                else if (!ticked[i].HasValue && shared != null)
                    tables.AddRange(choices[i].Tables.Where(t => shared.Contains(SqlGuard.NormalizeTableName(t))));
            }
            // Case-insensitive de-duplication and sorting keep the result stable however the
            // groups overlap.
            return tables.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // True when both selections name the same tables, or both are null.
        public static bool Same(IEnumerable<string> a, IEnumerable<string> b)
        {
            // A null selection never equals an empty one. Canonical drops names it cannot
            // normalise, so lists that differ only by such names compare equal.
            if (a is null || b is null) return a is null && b is null;
            return Canonical(a).SetEquals(Canonical(b));
        }

        // "N of M tables" for a requested list, "N tables shared" when nothing was
        // requested; null when there are no read tables.
        public static string Summary(ICollection<string> readTables, ICollection<string> requested)
        {
            if (readTables is null) return null;
            var shared = Canonical(readTables);
            // Only a null requested list gives the "shared" form; an empty list gives "0 of 0
            // tables". With requested Item, Debtor and Creditor and dbo.Item and dbo.Debtor
            // shared, the result is "2 of 3 tables".
            var total = Canonical(requested);
            // Invariant culture keeps the digits the same on every machine.
            if (total is null)
                return shared.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " table" + (shared.Count == 1 ? "" : "s") + " shared";
            return total.Count(shared.Contains).ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + total.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " tables";
        }

        // True when every table a group ticks is shared - a split
        // group (half shared, half not) is not offered as shared.
        public static bool IsShared(TableGroup group, ICollection<string> shared) =>
            shared is null || group.Canonical.All(shared.Contains);

        // The name a group ticks: brackets removed, and dbo. added when no schema is given.
        public static string Display(string table)
        {
            // Null or blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(table)) return table;
            // Brackets are removed wherever they appear, so "[Sales].[Order]" becomes
            // "Sales.Order" and "Item" becomes "dbo.Item".
            var name = table.Trim().Replace("[", string.Empty).Replace("]", string.Empty);
            return name.IndexOf('.') < 0 ? "dbo." + name : name;
        }

        // The chosen table names from a JSON array. An entry that is not a string or
        // not a valid table name is dropped and its position reported through ignored.
        public static List<string> Read(JToken token, Action<int> ignored)
        {
            // Anything other than an array, including null, returns null, which is kept apart from
            // an empty array's empty list.
            if (!(token is JArray array)) return null;
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < array.Count; i++)
            {
                // Only JSON strings are accepted, so numbers and other values are reported as
                // ignored rather than converted.
                var raw = array[i] is JValue v && v.Type == JTokenType.String ? ((string)array[i]).Trim() : null;
                var canonical = raw is null ? null : SqlGuard.NormalizeTableName(raw);
                if (canonical is null)
                {
                    ignored?.Invoke(i);
                    continue;
                }
                // A duplicate of an earlier entry is dropped without being reported through
                // ignored. The first spelling is kept.
                if (seen.Add(canonical)) names.Add(Display(raw));
            }
            return names;
        }

        // Selection comparison in canonical dbo.Name form, ordinal case-sensitive.
        public static HashSet<string> Canonical(IEnumerable<string> names) =>
            names is null ? null : new HashSet<string>(
                names.Select(SqlGuard.NormalizeTableName).Where(x => x != null), StringComparer.Ordinal);
    }
}
