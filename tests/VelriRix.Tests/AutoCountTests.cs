using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VelriRix.Business.AutoCount;
using VelriRix.Business.Brirador;
using Xunit;

namespace VelriRix.Tests
{
    // erp.command and erp.check on the AutoCount stand-in, over a copy of the book AutoCountBook.json.
    public class AutoCountTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "vx-autocount-" + Guid.NewGuid().ToString("N"));
        readonly JObject server;
        readonly BriradorConnectionConfig connection;

        public AutoCountTests()
        {
            Directory.CreateDirectory(dir);
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "VelriRix.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var book = Path.Combine(dir, "AED_TEST.json");
            File.Copy(Path.Combine(root, "tests", "VelriRix.Tests", "AutoCountBook.json"), book);
            server = new JObject { ["server"] = "127.0.0.1", ["database"] = book, ["dbUsername"] = "sa", ["dbPassword"] = "x", ["user"] = "ADMIN", ["password"] = "admin-pass" };
            connection = new BriradorConnectionConfig { Name = "autocount", AutoCount = server };
            foreach (var type in AutoCountManager.Documents) connection.Documents[type] = new System.Collections.Generic.HashSet<string> { "create", "update", "cancel" };
            connection.Documents["GoodsReceivedNote"].Remove("update");
        }

        public void Dispose() => Directory.Delete(dir, true);

        JObject Erp(string operation, string type, string payload)
        {
            var body = new JObject { ["operation"] = operation, ["model"] = new JObject { ["type"] = type, ["payload"] = JObject.Parse(payload) } };
            if (operation == "cancel") body["model"]["cancelled"] = true;
            return new ErpCommandHandler().ExecuteAsync(connection, ErpCommandHandler.Validate(connection, body), DateTime.UtcNow.AddMinutes(1), CancellationToken.None).GetAwaiter().GetResult();
        }

        string Refused(string operation, string type, string payload) => Assert.Throws<ConnectorException>(() => Erp(operation, type, payload)).Kind;

        object Sql(string sql, params object[] args) => AutoCountManager.NewDBSetting("127.0.0.1", "sa", "x", (string)server["database"]).ExecuteScalar(sql, args);

        decimal Amount(string sql, params object[] args) => Convert.ToDecimal(Sql(sql, args));

        [Fact]
        public void ErpCommandSavesEachKindOfDocumentAndRefusesWhatItMayNot()
        {
            var invoice = Erp("create", "ARInvoice", "{DebtorCode:'300-A001',details:[{ItemCode:'CEM-50',Qty:4,FurtherDescription:'Bags {50 kg}'},{AccNo:'500-1000',Description:'Delivery',UnitPrice:35}]}");
            Assert.Equal("I-000001", (string)invoice["docNo"]);
            Assert.Contains(@"Bags \{50 kg\}\par", (string)Sql("SELECT FurtherDescription FROM IVDTL WHERE DocKey=? AND Seq=?", (long)invoice["docKey"], 1));
            Assert.Equal(135m, Amount("SELECT NetTotal FROM IV WHERE DocKey=?", (long)invoice["docKey"]));
            Assert.Equal(2, Convert.ToInt32(Sql("SELECT COUNT(*) FROM IVDTL WHERE DocKey=?", (long)invoice["docKey"])));
            var cashSale = Erp("create", "CashSale", "{DebtorCode:'300-B001',paidBy:'CASH',details:[{ItemCode:'PVC-050',Qty:2}]}");
            Assert.Equal(25m, Amount("SELECT PaymentAmt FROM ARPaymentDTL WHERE DocKey=?", Sql("SELECT ReferPaymentDocKey FROM CS WHERE DocKey=?", (long)cashSale["docKey"])));
            Erp("create", "CN", "{DebtorCode:'300-A001',OurInvoiceNo:'I-000001',applyToInvoice:true,details:[{AccNo:'500-0000',UnitPrice:20}]}");
            Erp("create", "ARPayment", "{DebtorCode:'300-A001',details:[{PaymentMethod:'CASH',PaymentAmt:50}],paymentDetails:[{DocNo:'I-000001',Amount:50}]}");
            Assert.Equal(65m, Amount("SELECT Outstanding FROM ARInvoice WHERE DocNo=?", "I-000001"));
            Assert.Equal("JV-000001", (string)Erp("create", "JournalEntry", "{details:[{AccNo:'900-1000',DR:100},{AccNo:'400-0000',CR:100}]}")["docNo"]);
            Assert.Equal("OR-000001", (string)Erp("create", "ReceiptVoucher", "{docKey:'',details:[{AccNo:'500-1000',Amount:30}]}")["docNo"]);
            Assert.Equal("300-G001", (string)Erp("create", "ARDebtor", "{CompanyName:'Gamma Works'}")["docNo"]);
            Erp("update", "ItemPrice", "{docKey:101,Price:26.5}");
            Assert.Equal(26.5m, Amount("SELECT Price FROM ItemUOM WHERE AutoKey=?", 101));
            Erp("create", "PurchaseOrder", "{CreditorCode:'400-S001',details:[{ItemCode:'CEM-50',Qty:100,UnitPrice:17}]}");
            Erp("create", "GoodsReceivedNote", "{CreditorCode:'400-S001',details:[{PODocNo:'PO-000001',ItemCode:'CEM-50',UOM:'BAG',Qty:60}]}");
            Assert.Equal(60m, Amount("SELECT TransferedQty FROM PODTL WHERE ItemCode=?", "CEM-50"));
            var count = Erp("create", "StockTake", "{Location:'HQ',PostToAdjustment:true,details:[{ItemCode:'PVC-050',UOM:'LEN',PhysicalQty:95}]}");
            Assert.Equal(-3m, Amount("SELECT Qty FROM ADJDTL WHERE DocKey=?", (long)count["adjustmentDocKey"]));
            Assert.Equal("policy", Refused("update", "GoodsReceivedNote", "{docKey:1,Description:'x'}"));
            Assert.Equal("validation", Refused("update", "ARInvoice", "{docKey:" + invoice["docKey"] + ",details:[{DtlKey:99,Qty:1}]}"));
        }

        [Fact]
        public void ErpCheckReportsTheOperationsAndTriesTheSignInOncePerBook()
        {
            connection.Documents["Quotation"].Remove("cancel");
            var check = new ErpCheckHandler();
            var report = check.ExecuteAsync(connection, ErpCheckHandler.Prepare(JObject.Parse("{documents:[{type:'Quotation',operations:['create','cancel']}]}")), DateTime.UtcNow.AddMinutes(1), CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal(new[] { "create" }, report["documents"][0]["allowed"].Values<string>());
            Assert.Equal(new[] { "cancel" }, report["documents"][0]["refused"].Values<string>());
            Assert.True((bool)report["signIn"]["ok"]);
            ErpCommandHandler.WarmUpOnce(connection).Wait();
            Assert.False(((Task<bool>)ErpCommandHandler.WarmUpOnce(connection)).Result);
            server["password"] = "wrong";
            Assert.Contains("refused the sign-in of user ADMIN", check.Refusal(server));
        }

        [Theory]
        [InlineData("[{DtlKey:'{0}',Qty:6},{AccNo:'500-1000',UnitPrice:50}]", null, 200, 2)]
        [InlineData("[{DtlKey:'{1}',UnitPrice:40}]", null, 40, 1)]
        [InlineData("[{DtlKey:'{0}'},{DtlKey:'{0}'}]", "line {0} is sent twice", 135, 2)]
        [InlineData("[{DtlKey:'12345',Qty:1}]", "12345 is not a line of this document", 135, 2)]
        [InlineData("[{DtlKey:'x1',Qty:1}]", "x1 is not a line of this document", 135, 2)]
        public void LinesAreKeptByTheirDtlKey(string lines, string refusal, decimal total, int count)
        {
            var docKey = (long)Erp("create", "ARInvoice", "{DebtorCode:'300-A001',details:[{ItemCode:'CEM-50',Qty:4},{AccNo:'500-1000',UnitPrice:35}]}")["docKey"];
            var keys = new[] { 1, 2 }.Select(seq => Convert.ToInt64(Sql("SELECT DtlKey FROM IVDTL WHERE DocKey=? AND Seq=?", docKey, seq))).ToArray();
            var update = "{docKey:" + docKey + ",details:" + lines.Replace("{0}", keys[0].ToString()).Replace("{1}", keys[1].ToString()) + "}";
            if (refusal == null) Erp("update", "ARInvoice", update);
            else Assert.Contains(refusal.Replace("{0}", keys[0].ToString()), Assert.Throws<ConnectorException>(() => Erp("update", "ARInvoice", update)).Message);
            Assert.Equal(total, Amount("SELECT NetTotal FROM IV WHERE DocKey=?", docKey));
            Assert.Equal(count, Convert.ToInt32(Sql("SELECT COUNT(*) FROM IVDTL WHERE DocKey=?", docKey)));
        }

        [Theory]
        [InlineData("CASH", null, 1, 25)]
        [InlineData("CARD", null, 3, null)]
        [InlineData(null, null, 4, null)]
        [InlineData("VOUCHER", "'VOUCHER' is not an active payment method", 0, null)]
        public void ACashSaleIsPaidInFullByItsPaymentMethod(string paidBy, string refusal, int mode, int? cash)
        {
            var payload = "{DebtorCode:'300-B001'," + (paidBy == null ? "" : "paidBy:'" + paidBy + "',") + "details:[{ItemCode:'PVC-050',Qty:2}]}";
            if (refusal != null)
            {
                Assert.Contains(refusal, Assert.Throws<ConnectorException>(() => Erp("create", "CashSale", payload)).Message);
                return;
            }
            var docKey = (long)Erp("create", "CashSale", payload)["docKey"];
            Assert.Equal(mode, Convert.ToInt32(Sql("SELECT PaymentMode FROM CS WHERE DocKey=?", docKey)));
            Assert.Equal(cash, Sql("SELECT CashPayment FROM CS WHERE DocKey=?", docKey) is decimal paid ? (int?)paid : null);
            if (paidBy == null) return;
            Assert.Equal("policy", Refused("update", "CashSale", "{docKey:" + docKey + ",paidBy:'CASH'}"));
            var line = Sql("SELECT DtlKey FROM CSDTL WHERE DocKey=?", docKey);
            Assert.Contains("is paid, so its lines cannot change its total", Assert.Throws<ConnectorException>(() => Erp("update", "CashSale", "{docKey:" + docKey + ",details:[{DtlKey:" + line + ",Qty:3}]}")).Message);
        }

        [Theory]
        [InlineData("{DocNo:'I-000001',Amount:50}", null, 85)]
        [InlineData("{DocType:'RI',DocNo:'I-000001',Amount:135}", null, 0)]
        [InlineData("{DocNo:'I-999999',Amount:5}", "I-999999 is not an invoice of 300-A001", 135)]
        [InlineData("{DocType:'PB',DocNo:'I-000001',Amount:5}", "settles RI (invoice) or RD (debit note), not PB", 135)]
        [InlineData("{DocNo:'I-000001',Amount:500}", "is more than the outstanding 135.00", 135)]
        public void AReceiptKnocksOffInvoicesNamedByNumber(string settles, string refusal, decimal outstanding)
        {
            Erp("create", "ARInvoice", "{DebtorCode:'300-A001',details:[{ItemCode:'CEM-50',Qty:4},{AccNo:'500-1000',UnitPrice:35}]}");
            Erp("create", "ARInvoice", "{DebtorCode:'300-B001',details:[{AccNo:'500-1000',UnitPrice:10}]}");
            var payload = "{DebtorCode:'300-A001',details:[{PaymentMethod:'CASH',PaymentAmt:200}],paymentDetails:[" + settles + "]}";
            if (refusal == null) Erp("create", "ARPayment", payload);
            else Assert.Contains(refusal, Assert.Throws<ConnectorException>(() => Erp("create", "ARPayment", payload)).Message);
            Assert.Equal(outstanding, Amount("SELECT Outstanding FROM ARInvoice WHERE DocNo=?", "I-000001"));
            Assert.Equal(10m, Amount("SELECT Outstanding FROM ARInvoice WHERE DocNo=?", "I-000002"));
        }

        [Theory]
        [InlineData("ARPayment", "DebtorCode:'300-A001'")]
        [InlineData("APPayment", "CreditorCode:'400-S001'")]
        public void APaymentRefusesADocumentKeyThatSettlesNothing(string type, string party)
        {
            var payload = "{" + party + ",details:[{PaymentMethod:'CASH',PaymentAmt:5}],paymentDetails:[{DocKey:999999,Amount:5}]}";
            Assert.Contains("no document of key 999999 to settle", Assert.Throws<ConnectorException>(() => Erp("create", type, payload)).Message);
            Assert.Null(Sql("SELECT DocKey FROM " + type + " WHERE NetTotal=?", 5m));
        }

        [Theory]
        [InlineData("ARDebtor", "SDC")]
        [InlineData("APCreditor", "SCC")]
        public void ANewPartyUnderAControlAccountWithNoCodePrefixIsRefusedWithAutoCountsReason(string type, string special)
        {
            var book = (string)server["database"];
            var data = JObject.Parse(File.ReadAllText(book));
            ((JArray)data["GLMast"]).Add(new JObject { ["AccNo"] = "-X", ["Description"] = "Control", ["AccType"] = "CA", ["SpecialAccType"] = special });
            File.WriteAllText(book, data.ToString());
            var refused = Assert.Throws<ConnectorException>(() => Erp("create", type, "{CompanyName:'Gamma Works',ControlAccount:'-X'}"));
            Assert.Equal("validation", refused.Kind);
            Assert.Contains("gives no code prefix", refused.Message);
        }

        [Theory]
        [InlineData("CN", "{DebtorCode:'300-A001',details:[{AccNo:'500-0000',UnitPrice:20}]}", "CN")]
        [InlineData("JournalEntry", "{details:[{AccNo:'900-1000',DR:5},{AccNo:'400-0000',CR:5}]}", "JE")]
        [InlineData("StockTake", "{details:[{ItemCode:'PVC-050',UOM:'LEN',PhysicalQty:1}]}", "StockTake")]
        public void ACancelFindsItsDocumentOrAnswersNotFound(string type, string payload, string table)
        {
            var saved = Erp("create", type, payload);
            Assert.Equal("notFound", Refused("cancel", type, "{docKey:999999}"));
            var cancelled = Erp("cancel", type, "{docKey:" + saved["docKey"] + "}");
            Assert.Equal((string)saved["docNo"], (string)cancelled["docNo"]);
            Assert.Equal("T", Sql("SELECT Cancelled FROM " + table + " WHERE DocKey=?", (long)saved["docKey"]));
            var model = new JObject { ["type"] = type, ["cancelled"] = true, ["payload"] = new JObject { ["docKey"] = saved["docKey"] } };
            AutoCountManager.FillCancelDocNo(model, (sql, key) => Sql(sql, key));
            Assert.Equal(type == "CN" ? saved["docNo"] : null, model["payload"]["docNo"]);
        }
    }
}
