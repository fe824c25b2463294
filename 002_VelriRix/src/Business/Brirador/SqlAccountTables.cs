/*
 * Lists SQL Account's known tables in named groups, which DatabaseTables.Sections uses to build
 * the picker's SQL Account section. Sections walks the groups in this order and keeps only the
 * tables a database actually has. It drops any group left empty, so this list's order is the order
 * the picker shows. Names are compared after SqlGuard.NormalizeTableName, so a spelling here need
 * only normalize the same as the database's.
 */
using System.Collections.Generic;

namespace VelriRix.Business.Brirador
{
    // SQL Account's tables, grouped by what they hold.
    public static class SqlAccountTables
    {
        /// <summary>
        /// Each entry is a heading plus the tables it covers, written under dbo. On Firebird,
        /// DatabaseTables.Display shows them without that prefix. Sections checks each group
        /// against the database's tables on its own and does not skip tables an earlier group took,
        /// so a table named in two groups would be offered in both. In the picker a group shows its
        /// name, two spaces and its tables in brackets. For example, Batches shows as Batches
        /// (dbo.ST_BATCH) when Display returns the name as written here, because NameOf gives
        /// ST_BATCH, which differs from the heading.
        /// </summary>
        public static readonly IReadOnlyList<TableGroup> Groups = new List<TableGroup>
        {
            new TableGroup("Customers", new[] { "dbo.AR_CUSTOMER", "dbo.AR_CUSTOMERBRANCH" }),
            new TableGroup("Suppliers", new[] { "dbo.AP_SUPPLIER", "dbo.AP_SUPPLIERBRANCH" }),
            new TableGroup("Products", new[] { "dbo.ST_ITEM", "dbo.ST_ITEM_UOM" }),
            new TableGroup("Stock movements", new[] { "dbo.ST_TR", "dbo.ST_TR_WMA", "dbo.ST_TR_FIFO", "dbo.ST_TR_SN" }),
            new TableGroup("Stock adjustments", new[] { "dbo.ST_AJ", "dbo.ST_AJDTL" }),
            new TableGroup("Batches", new[] { "dbo.ST_BATCH" }),
            new TableGroup("What was delivered, invoiced or received against what", new[] { "dbo.ST_XTRANS" }),
            new TableGroup("Quotations", new[] { "dbo.SL_QT", "dbo.SL_QTDTL" }),
            new TableGroup("Sales orders", new[] { "dbo.SL_SO", "dbo.SL_SODTL" }),
            new TableGroup("Delivery orders", new[] { "dbo.SL_DO", "dbo.SL_DODTL" }),
            new TableGroup("Invoices", new[] { "dbo.SL_IV", "dbo.SL_IVDTL" }),
            new TableGroup("Cash sales", new[] { "dbo.SL_CS", "dbo.SL_CSDTL" }),
            new TableGroup("Sales credit notes", new[] { "dbo.SL_CN", "dbo.SL_CNDTL" }),
            new TableGroup("Sales debit notes", new[] { "dbo.SL_DN", "dbo.SL_DNDTL" }),
            new TableGroup("Purchase orders", new[] { "dbo.PH_PO", "dbo.PH_PODTL" }),
            new TableGroup("Goods received", new[] { "dbo.PH_GR", "dbo.PH_GRDTL" }),
            new TableGroup("Purchase invoices", new[] { "dbo.PH_PI", "dbo.PH_PIDTL" }),
            new TableGroup("Receivables (what customers owe)", new[] { "dbo.AR_IV", "dbo.AR_IVDTL" }),
            new TableGroup("Customer payments", new[] { "dbo.AR_PM" }),
            new TableGroup("Customer credit notes", new[] { "dbo.AR_CN", "dbo.AR_CNDTL" }),
            new TableGroup("Customer debit notes", new[] { "dbo.AR_DN", "dbo.AR_DNDTL" }),
            new TableGroup("Customer refunds", new[] { "dbo.AR_CF" }),
            new TableGroup("What customer payments settle", new[] { "dbo.AR_KNOCKOFF" }),
            new TableGroup("Payables (what you owe suppliers)", new[] { "dbo.AP_PI", "dbo.AP_PIDTL" }),
            new TableGroup("Supplier payments", new[] { "dbo.AP_SP" }),
            new TableGroup("Supplier credit notes", new[] { "dbo.AP_SC", "dbo.AP_SCDTL" }),
            new TableGroup("Supplier debit notes", new[] { "dbo.AP_SD", "dbo.AP_SDDTL" }),
            new TableGroup("What supplier payments settle", new[] { "dbo.AP_KNOCKOFF" }),
            new TableGroup("Chart of accounts", new[] { "dbo.GL_ACC" }),
            new TableGroup("General ledger (every posting)", new[] { "dbo.GL_TRANS" }),
            new TableGroup("Journal entries", new[] { "dbo.GL_JE", "dbo.GL_JEDTL" }),
            new TableGroup("Payment and receipt vouchers (cash book)", new[] { "dbo.GL_CB", "dbo.GL_CBDTL" }),
            new TableGroup("Stock locations", new[] { "dbo.ST_LOCATION" }),
            new TableGroup("Company profile", new[] { "dbo.SY_PROFILE" }),
            new TableGroup("Agents and terms", new[] { "dbo.AGENT", "dbo.TERMS" }),
            new TableGroup("Audit trail", new[] { "dbo.AUDIT", "dbo.AUDITDTL" }),
            new TableGroup("SQL Account's users, sign-ins and keys", new[] { "dbo.SY_USER", "dbo.SY_PASSKEY", "dbo.SY_TOKEN", "dbo.SY_SESSION", "dbo.REGUSER", "dbo.REGDATA" }),
        };
    }
}
