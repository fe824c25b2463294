// Stands in for AutoCount Accounting's SDK (AutoCount.dll): stock. Items with their UOMs and prices (the book's Item,
// ItemUOM and ItemBOM tables; an ItemUOM row's BalQty is its quantity on hand), item packages, stock takes and the
// stock adjustments they post, and stock transfers.
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using AutoCount.Authentication;
using AutoCount.Data;
using AutoCount.Document;

namespace AutoCount.Stock.OpeningStock { internal static class Namespace { } }

namespace AutoCount.Stock.Item
{
    public enum ItemEntryAction { New, Edit, View }

    public class ItemValidationException : AppException { public ItemValidationException(string message) : base(message) { } }

    /// <summary>One UOM of an item: its rate and prices.</summary>
    public class ItemUomEntity : RowEntity
    {
        public string Uom { get => Get<string>("UOM"); set => Set(value, "UOM"); }
        public decimal? Rate { get => Get<decimal?>(); set => Set(value); }
        public decimal? StandardSellingPrice { get => Get<decimal?>("Price"); set => Set(value, "Price"); }
        public decimal? StandardSellingPrice2 { get => Get<decimal?>("Price2"); set => Set(value, "Price2"); }
        public decimal? Price3 { get => Get<decimal?>(); set => Set(value); }
        public decimal? Price4 { get => Get<decimal?>(); set => Set(value); }
        public decimal? Price5 { get => Get<decimal?>(); set => Set(value); }
        public decimal? Price6 { get => Get<decimal?>(); set => Set(value); }
        public bool AutoCalcPrice { get => Get<bool>(); set => Set(value); }
        public bool AutoCalcPrice2 { get => Get<bool>(); set => Set(value); }
        public bool AutoCalcPrice3 { get => Get<bool>(); set => Set(value); }
        public bool AutoCalcPrice4 { get => Get<bool>(); set => Set(value); }
        public bool AutoCalcPrice5 { get => Get<bool>(); set => Set(value); }
        public bool AutoCalcPrice6 { get => Get<bool>(); set => Set(value); }
        public decimal? Cost { get => Get<decimal?>(); set => Set(value); }
        public string BarCode { get => Get<string>(); set => Set(value); }
    }

    /// <summary>An item: its row in Item, its UOMs and its bill of materials.</summary>
    public class ItemEntity : RowEntity
    {
        internal DataTable uoms;
        internal bool isNew;

        public string ItemCode { get => Get<string>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public string Desc2 { get => Get<string>(); set => Set(value); }
        public string FurtherDescription { get => Get<string>(); set => Set(value); }
        public string ItemGroup { get => Get<string>(); set => Set(value); }
        public string ItemType { get => Get<string>(); set => Set(value); }
        public string TaxCode { get => Get<string>(); set => Set(value); }
        public string BaseUom { get => Get<string>("BaseUOM"); set => Set(value, "BaseUOM"); }
        public bool IsActive { get => Get<string>() != "F"; set => Set(value ? "T" : "F"); }
        public ItemUomEntity BaseUomRecord { get; private set; }
        public DataTable ItemBOMTable { get; private set; }

        internal void Open(Book book, DataRow saved)
        {
            this.book = book;
            var own = book.Table("Item").Clone();
            uoms = book.Table("ItemUOM").Clone();
            ItemBOMTable = book.Table("ItemBOM").Clone();
            foreach (var column in new[] { "ItemCode", "UOM" }) Book.Column(uoms, column, typeof(string));
            foreach (var column in new[] { "ItemCode", "SubItemCode" }) Book.Column(ItemBOMTable, column, typeof(string));
            Book.Column(uoms, "AutoKey", typeof(long));
            Book.Column(ItemBOMTable, "ItemBOMKey", typeof(long));
            Book.Column(ItemBOMTable, "Qty", typeof(decimal));
            Book.Column(ItemBOMTable, "OverheadCost", typeof(decimal));
            isNew = saved == null;
            if (isNew)
            {
                Row = own.Rows.Add();
                uoms.Rows.Add();
                Book.Put(uoms.Rows[0], "Rate", 1m);
            }
            else
            {
                own.ImportRow(saved);
                Row = own.Rows[0];
                foreach (var uom in book.Rows("ItemUOM", "ItemCode", ItemCode)) uoms.ImportRow(uom);
                foreach (var bom in book.Rows("ItemBOM", "ItemCode", ItemCode)) ItemBOMTable.ImportRow(bom);
            }
            BaseUomRecord = GetUomByName(BaseUom) ?? GetUom(0);
        }

        private ItemUomEntity Uom(DataRow row) => row == null ? null : new ItemUomEntity { Row = row, book = book };

        public ItemUomEntity GetUom(int index) => Uom(uoms.Rows.Cast<DataRow>().ElementAtOrDefault(index));

        public ItemUomEntity GetUomByName(string uom) => Uom(uoms.Rows.Cast<DataRow>().FirstOrDefault(x => uom != null && Book.Same(x["UOM"], uom)));

        public void NewItemBOM(string itemCode)
        {
            var row = ItemBOMTable.Rows.Add();
            Book.Put(row, "ItemBOMKey", book.NewKey());
            Book.Put(row, "ItemCode", itemCode);
        }
    }

    public class SaveItemResult
    {
        public bool Success { get; internal set; }
        public string ItemCodeNeedToRecalculateStockCosting { get; internal set; }
    }

    public class ItemDataAccess
    {
        private UserSession session;

        public static ItemDataAccess Create(UserSession session, DBSetting dbSetting) => new ItemDataAccess { session = session };

        public ItemEntity NewItem()
        {
            var item = new ItemEntity();
            item.Open(session.DBSetting.Book, null);
            return item;
        }

        /// <summary>The saved item, or null.</summary>
        public ItemEntity LoadItem(string itemCode, ItemEntryAction action)
        {
            var row = session.DBSetting.Book.Row("Item", "ItemCode", itemCode);
            if (row == null) return null;
            var item = new ItemEntity();
            item.Open(session.DBSetting.Book, row);
            return item;
        }

        public SaveItemResult SaveData(ItemEntity item)
        {
            var book = item.book;
            lock (book)
            {
                var code = item.ItemCode?.Trim();
                if (string.IsNullOrEmpty(code)) throw new ItemValidationException("The item code is empty.");
                var saved = book.Row("Item", "ItemCode", code);
                if (item.isNew && saved != null) throw new ItemValidationException("Item " + code + " already exists.");
                if (string.IsNullOrWhiteSpace(item.Description)) throw new ItemValidationException("The description of item " + code + " is empty.");
                if (string.IsNullOrWhiteSpace(item.BaseUom)) throw new ItemValidationException("Item " + code + " has no base UOM.");
                foreach (var reference in new[] { "ItemGroup", "ItemType" })
                {
                    var value = Book.Get<string>(item.Row, reference);
                    if (!string.IsNullOrWhiteSpace(value) && book.Row(reference, reference, value) == null) throw new ItemValidationException(reference + " " + value + " is not found.");
                }
                foreach (DataRow bom in item.ItemBOMTable.Rows)
                    if (bom.RowState != DataRowState.Deleted && book.Row("Item", "ItemCode", bom["SubItemCode"]) == null) throw new ItemValidationException("BOM item " + bom["SubItemCode"] + " is not found.");
                Ledgers.Copy(item.Row, saved ?? book.Table("Item").Rows.Add());
                foreach (var table in new[] { "ItemUOM", "ItemBOM" })
                {
                    foreach (var old in book.Rows(table, "ItemCode", code).ToList()) old.Table.Rows.Remove(old);
                    foreach (DataRow row in (table == "ItemUOM" ? item.uoms : item.ItemBOMTable).Rows)
                    {
                        if (row.RowState == DataRowState.Deleted) continue;
                        row["ItemCode"] = code;
                        if (table == "ItemUOM" && row["AutoKey"] == DBNull.Value) row["AutoKey"] = book.NewKey();
                        Ledgers.Copy(row, book.Table(table).Rows.Add());
                    }
                }
                book.Write();
                item.isNew = false;
                return new SaveItemResult { Success = true };
            }
        }
    }
}

namespace AutoCount.Stock.ItemPackage
{
    /// <summary>An item package: a set of items sold together, for the total of its lines.</summary>
    public class ItemPackage : DocumentEntity<DocumentDetail>
    {
        internal override string TableName => "Package";
        internal override string Prefix => "PKG-";

        public string PackageCode { get => Get<string>(); set => Set(value); }
        public bool IsActive { get => Get<string>() != "F"; set => Set(value ? "T" : "F"); }

        internal override void Validate()
        {
            base.Validate();
            if (string.IsNullOrWhiteSpace(PackageCode)) throw new AppException("The package code is empty.");
            if (book.Rows("Package", "PackageCode", PackageCode).Any(x => Book.Get<long>(x, "DocKey") != DocKey)) throw new AppException("Package " + PackageCode + " already exists.");
        }
    }

    public class ItemPackageCommand : DocumentCommand<ItemPackage> { public static ItemPackageCommand Create(UserSession session, DBSetting dbSetting) => Make<ItemPackageCommand>(session); }
}

namespace AutoCount.Stock.StockAdjustment
{
    /// <summary>A stock adjustment: its lines' quantities are added to the items' quantities on hand.</summary>
    public class StockAdjustment : DocumentEntity<DocumentDetail>
    {
        internal override string TableName => "ADJ";

        public string Location { get => Get<string>(); set => Set(value); }

        internal override int StockSign => 1;
        internal override bool PostsToGL => true;
    }
}

namespace AutoCount.Stock.StockTake
{
    public class StockTakeDetail : DocumentDetail
    {
        public decimal PhysicalQty { get => Get<decimal>(); set => Set(value); }
        public string Shelf { get => Get<string>(); set => Set(value); }
        public string Remarks { get => Get<string>(); set => Set(value); }
    }

    public class StockTake : DocumentEntity<StockTakeDetail>
    {
        internal override string TableName => "StockTake";
        internal override string Prefix => "STK-";

        public DateTime StockBalanceDate { get => Get<DateTime>(); set => Set(value); }
        public string Location { get => Get<string>(); set => Set(value); }
        public string RefDocNo { get => Get<string>(); set => Set(value); }

        internal override void Validate()
        {
            base.Validate();
            if (!string.IsNullOrWhiteSpace(Location) && book.Rows("Location").Any() && book.Row("Location", "Location", Location) == null) throw new AppException("Location " + Location + " is not found.");
        }

        /// <summary>A new stock adjustment of the differences between the counted and the book quantities.</summary>
        public StockAdjustment.StockAdjustment PostToStockAdjustment()
        {
            var adjustment = new StockAdjustment.StockAdjustment();
            adjustment.Attach(Session, null);
            adjustment.DocDate = DocDate;
            adjustment.Location = Location;
            adjustment.Description = "Stock take " + DocNo;
            foreach (StockTakeDetail line in Lines)
            {
                var uom = book.Row("ItemUOM", "ItemCode", line.ItemCode, "UOM", line.UOM);
                var difference = line.PhysicalQty - OnHand(book, line.ItemCode, line.UOM);
                if (difference == 0) continue;
                var detail = adjustment.AddDetail();
                detail.ItemCode = line.ItemCode;
                detail.UOM = line.UOM;
                detail.Qty = difference;
                detail.UnitPrice = Book.Get<decimal?>(uom, "Cost") ?? 0;
            }
            return adjustment;
        }
    }

    public class StockTakeCommand : DocumentCommand<StockTake> { public static StockTakeCommand Create(UserSession session, DBSetting dbSetting) => Make<StockTakeCommand>(session); }
}

namespace AutoCount.Stock.StockTransfer
{
    public class StockTransfer : DocumentEntity<DocumentDetail>
    {
        internal override string TableName => "XFER";
        internal override string Prefix => "XF-";

        public string FromLocation { get => Get<string>(); set => Set(value); }
        public string ToLocation { get => Get<string>(); set => Set(value); }
        public bool EnableAutoLoadItemDetail { get; set; }
    }

    public class StockTransferCommand : DocumentCommand<StockTransfer> { public static StockTransferCommand Create(UserSession session, DBSetting dbSetting) => Make<StockTransferCommand>(session); }
}
