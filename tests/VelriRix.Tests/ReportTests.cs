using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using VelriRix.Business.AutoCount;
using VelriRix.Business.Brirador;
using Xunit;

namespace VelriRix.Tests
{
    // erp.report on the AutoCount stand-in: a book of its own (a JSON file) with a debtor's ledger and an item's stock movements.
    public class ReportTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "vx-report-" + Guid.NewGuid().ToString("N"));
        readonly string book;

        internal const string StockCard = @"{ ""inputs"": [ { ""name"": ""itemCode"", ""what"": ""item code"" }, { ""name"": ""location"", ""what"": ""location"" } ],
            ""tables"": { ""Master"": [""ItemCode"", ""PastBalance"", ""BalanceQty""], ""Detail"": [""DocNo"", ""Qty"", ""Balance""] },
            ""helper"": ""AutoCount.Stock.StockCard.StockCardFormHelper"",
            ""criteria"": { ""FromDate"": ""$fromDate"", ""ToDate"": ""$toDate"", ""ActiveItem"": true, ""IncludeZeroBalance"": true },
            ""filters"": { ""StockItemFilter"": ""itemCode"", ""LocationFilter"": ""location"" }, ""result"": ""ResultDataSet"" }";

        public ReportTests()
        {
            book = WriteBook(dir);
        }

        internal static string WriteBook(string dir)
        {
            Directory.CreateDirectory(dir);
            var book = Path.Combine(dir, "AED_REPORT.json");
            File.WriteAllText(book, @"{
                ""Users"": [ { ""UserID"": ""ADMIN"", ""Password"": ""secret"" } ],
                ""Debtor"": [ { ""AccNo"": ""300-A001"", ""CompanyName"": ""ABC Trading"" }, { ""AccNo"": ""300-B002"", ""CompanyName"": ""Other"" } ],
                ""ReportTemplate"": [ { ""ReportType"": ""Debtor Statement"", ""TemplateName"": ""Statement A4"", ""IsDefault"": true } ],
                ""ARInvoice"": [ { ""DocKey"": 1, ""DocNo"": ""I-001"", ""DocDate"": ""2026-08-15"", ""DebtorCode"": ""300-A001"", ""NetTotal"": 100, ""Cancelled"": ""F"" },
                                 { ""DocKey"": 2, ""DocNo"": ""I-002"", ""DocDate"": ""2026-09-10"", ""DebtorCode"": ""300-A001"", ""NetTotal"": 250.5, ""Cancelled"": ""F"" },
                                 { ""DocKey"": 3, ""DocNo"": ""I-003"", ""DocDate"": ""2026-09-11"", ""DebtorCode"": ""300-A001"", ""NetTotal"": 999, ""Cancelled"": ""T"" },
                                 { ""DocKey"": 4, ""DocNo"": ""I-004"", ""DocDate"": ""2026-09-12"", ""DebtorCode"": ""300-B002"", ""NetTotal"": 7, ""Cancelled"": ""F"" } ],
                ""IV"": [ { ""DocKey"": 11, ""DocNo"": ""I-011"", ""DebtorCode"": ""300-A001"", ""NetTotal"": 20 }, { ""DocKey"": 12, ""DocNo"": ""I-012"", ""DebtorCode"": ""300-B002"", ""NetTotal"": 8 } ],
                ""IVDTL"": [ { ""DtlKey"": 1, ""DocKey"": 11, ""Seq"": 1, ""ItemCode"": ""CELCOM30"", ""Qty"": 2 }, { ""DtlKey"": 2, ""DocKey"": 12, ""Seq"": 1, ""ItemCode"": ""DIGI10"", ""Qty"": 4 } ],
                ""ARPayment"": [ { ""DocKey"": 5, ""DocNo"": ""OR-001"", ""DocDate"": ""2026-09-20"", ""DebtorCode"": ""300-A001"", ""NetTotal"": 100, ""Cancelled"": ""F"" } ],
                ""Item"": [ { ""ItemCode"": ""CELCOM30"", ""Description"": ""Celcom 30"" }, { ""ItemCode"": ""DIGI10"", ""Description"": ""Digi 10"" } ],
                ""StockDTL"": [ { ""StockDTLKey"": 1, ""ItemCode"": ""CELCOM30"", ""Location"": ""HQ"", ""DocDate"": ""2026-08-01"", ""DocType"": ""RC"", ""DocNo"": ""GR-1"", ""Qty"": 10, ""Cost"": 5 },
                               { ""StockDTLKey"": 2, ""ItemCode"": ""CELCOM30"", ""Location"": ""HQ"", ""DocDate"": ""2026-09-05"", ""DocType"": ""IV"", ""DocNo"": ""I-002"", ""Qty"": -3, ""Cost"": 5 },
                               { ""StockDTLKey"": 3, ""ItemCode"": ""DIGI10"", ""Location"": ""HQ"", ""DocDate"": ""2026-09-06"", ""DocType"": ""RC"", ""DocNo"": ""GR-2"", ""Qty"": 4, ""Cost"": 2 } ]
            }");
            return book;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        internal static JObject Section(string book, string password = "secret")
        {
            return new JObject
            {
                ["workspaceId"] = "ws-r", ["token"] = "ist_r", ["agentId"] = "PC-R",
                ["connections"] = new JArray(new JObject
                {
                    ["name"] = "autocount",
                    ["autocount"] = new JObject { ["server"] = "(local)", ["database"] = book, ["dbUsername"] = "sa", ["dbPassword"] = "x", ["user"] = "ADMIN", ["password"] = password },
                    ["reports"] = new JArray("debtorStatement", "stockCard"),
                    ["reportRecipes"] = new JObject { ["stockCard"] = JObject.Parse(StockCard), ["itemProfitMargin"] = JObject.Parse(StockCard) },
                }),
            };
        }

        BriradorConnectionConfig Connection(string password = "secret")
        {
            return BriradorAgentConfig.FromSection(Section(book, password), LogManager.CreateNullLogger()).Connections.Single();
        }

        static JObject Run(BriradorConnectionConfig connection, string body)
        {
            var plan = ErpReportHandler.Validate(connection, JObject.Parse(body));
            return new ErpReportHandler().ExecuteAsync(connection, plan, DateTime.UtcNow.AddMinutes(1), CancellationToken.None).GetAwaiter().GetResult();
        }

        static string PdfText(JObject result)
        {
            return Encoding.ASCII.GetString(Convert.FromBase64String((string)result["pdf"]));
        }

        // ---- S1f: erp.report through the mailbox ----

        [Fact]
        public void MailboxAnswersReportsAndRefusals()
        {
            var port = AgentTests.FreePort();
            var results = new ConcurrentDictionary<string, JObject>();
            var sent = 0;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Func<string, string, JObject> command = (id, body) => new JObject { ["requestId"] = id, ["connection"] = "autocount", ["kind"] = "erp.report", ["timeoutSeconds"] = 60, ["body"] = JObject.Parse(body) };
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    JObject answer = new JObject { ["commands"] = new JArray() };
                    if (context.Request.Url.AbsolutePath == "/api/connector/results")
                        foreach (JObject result in body["results"]) results[(string)result["requestId"]] = result;
                    else if (Interlocked.Increment(ref sent) == 1)
                        answer["commands"] = new JArray(
                            command("statement", "{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"toDate\":\"2026-09-30\"}"),
                            command("stock", "{\"report\":\"stockCard\",\"itemCode\":\"CELCOM30\",\"fromDate\":\"2026-09-01\",\"toDate\":\"2026-09-30\"}"),
                            command("unknown", "{\"report\":\"glListing\",\"toDate\":\"2026-09-30\"}"),
                            command("backwards", "{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"fromDate\":\"2026-10-01\",\"toDate\":\"2026-09-30\"}"),
                            command("stranger", "{\"report\":\"debtorStatement\",\"debtorCode\":\"999-X\",\"toDate\":\"2026-09-30\"}"));
                    var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            var section = Section(book);
            section["baseUrl"] = "http://127.0.0.1:" + port;
            var config = BriradorAgentConfig.FromSection(section, LogManager.CreateNullLogger());
            using (var key = AgentKey.CreateEphemeral(2048))
            using (var mailbox = new MailboxClient(config, key))
            {
                try
                {
                    mailbox.Start();
                    var deadline = DateTime.UtcNow.AddSeconds(30);
                    while (results.Count < 5 && DateTime.UtcNow < deadline) Thread.Sleep(100);
                }
                finally
                {
                    mailbox.Stop(TimeSpan.FromSeconds(2));
                    listener.Stop();
                }
            }
            var statement = (JObject)results["statement"]["body"];
            Assert.Equal("pdf", (string)statement["output"]);
            Assert.Equal("2026-09-01", (string)statement["fromDate"]);
            Assert.Contains("| I-002 | ARInvoice |", PdfText(statement));
            var stock = (JObject)results["stock"]["body"]["tables"];
            Assert.Equal("[[\"CELCOM30\",10.0,7.0]]", stock["Master"]["rows"].ToString(Formatting.None));
            Assert.Equal("policy", (string)results["unknown"]["error"]["kind"]);
            Assert.Equal("validation", (string)results["backwards"]["error"]["kind"]);
            Assert.Equal("notFound", (string)results["stranger"]["error"]["kind"]);
        }

        [Fact]
        public void DebtorStatementPrintsTheMonthFromTheBalanceBroughtForward()
        {
            var result = Run(Connection(), "{\"report\":\"debtorStatement\",\"debtorCode\":\" 300-A001 \",\"toDate\":\"2026-09-30\",\"statementType\":\"balanceBF\"}");
            var pdf = PdfText(result);
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.EndsWith("%%EOF\n", pdf);
            Assert.Equal("Statement A4", (string)result["template"]);
            Assert.Equal("balanceBF", (string)result["statementType"]);
            Assert.Equal(3, (int)result["rows"]);
            Assert.Contains("300-A001 | ABC Trading", pdf);
            Assert.Contains("| B/F | Balance brought forward | 100 | 0 | 100", pdf);
            Assert.Contains("| OR-001 | ARPayment |  | 0 | 100 | 250.5", pdf);
            Assert.DoesNotContain("I-003", pdf);
            Assert.DoesNotContain("I-004", pdf);
        }

        [Fact]
        public void DefaultDebtorStatementListsWhatRemainsOfEachOpenDocument()
        {
            var json = JObject.Parse(File.ReadAllText(book));
            json["KnockOff"] = JArray.Parse("[{FromDocKey:5,FromDocType:'ARPayment',KnockOffDocType:'ARInvoice',KnockOffDocKey:2,Amount:100,KnockOffDate:'2026-09-20'}]");
            File.WriteAllText(book, json.ToString());
            var result = Run(Connection(), "{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"toDate\":\"2026-09-30\"}");
            var pdf = PdfText(result);
            Assert.Equal(2, (int)result["rows"]);
            Assert.Contains("| I-001 | ARInvoice |  | 100 | 0 | 100", pdf);
            Assert.Contains("| I-002 | ARInvoice |  | 150.5 | 0 | 250.5", pdf);
            Assert.DoesNotContain("B/F", pdf);
            Assert.DoesNotContain("OR-001", pdf);
        }

        [Fact]
        public void RecipeReportGivesTheDeclaredTablesFilteredByItsInputs()
        {
            var all = Run(Connection(), "{\"report\":\"stockCard\",\"fromDate\":\"2026-09-01\",\"toDate\":\"2026-09-30\"}");
            var one = Run(Connection(), "{\"report\":\"stockCard\",\"itemCode\":\"DIGI10\",\"location\":\"HQ\",\"fromDate\":\"2026-09-01\",\"toDate\":\"2026-09-30\"}");
            Assert.Equal("rows", (string)all["output"]);
            Assert.Equal(new[] { "DocNo", "Qty", "Balance" }, all["tables"]["Detail"]["columns"].Select(x => (string)x));
            Assert.Equal(new[] { "I-002", "GR-2" }, all["tables"]["Detail"]["rows"].Select(x => (string)x[0]));
            Assert.Equal("DIGI10", (string)one["tables"]["Master"]["rows"].Single()[0]);
            Assert.False((bool)one["tables"]["Master"]["truncated"]);
        }

        [Fact]
        public void AWrongAutoCountLoginIsUnavailable()
        {
            var error = Assert.Throws<ConnectorException>(() => Run(Connection("wrong"), "{\"report\":\"stockCard\",\"fromDate\":\"2026-09-01\",\"toDate\":\"2026-09-30\"}"));
            Assert.Equal("unavailable", error.Kind);
        }

        // ---- a sync job's invoice PDF: AutoCountManager.Document, twice in one run ----

        [Fact]
        public void InvoicePdfsOfTwoInvoicesInOneRun()
        {
            var manager = new AutoCountManager();
            var first = Encoding.ASCII.GetString(manager.Document(Connection().AutoCount, 11, "invoice", "Invoice A4", dir).GetAwaiter().GetResult());
            var second = Encoding.ASCII.GetString(manager.Document(Connection().AutoCount, 12, "invoice", "Invoice A4", dir).GetAwaiter().GetResult());
            Assert.Contains("(Invoice - Invoice A4 \\(IV 11\\))", first);
            Assert.Contains("DIGI10", second);
            Assert.True(File.Exists(Path.Combine(dir, "I-012.pdf")));
        }

        // ---- the rules erp.report validates by ----

        [Theory]
        [InlineData("{\"report\":\"debtorStatement\",\"debtorCode\":7,\"toDate\":\"2026-09-30\"}", "validation")]
        [InlineData("{\"report\":\"stockCard\",\"toDate\":\"2026-09-30\"}", "validation")]
        [InlineData("{\"report\":\"stockCard\",\"itemCode\":\"ABCDEFGHIJKLMNOPQRSTUVWXYZ12345\",\"fromDate\":\"2026-09-01\",\"toDate\":\"2026-09-30\"}", "validation")]
        public void ReportRequestsAreRefusedWithTheirKind(string body, string kind)
        {
            Assert.Equal(kind, Assert.Throws<ConnectorException>(() => ErpReportHandler.Validate(Connection(), JObject.Parse(body))).Kind);
        }

        [Fact]
        public void ReportDatesDefaultAndAsAtReportsTakeTheToDate()
        {
            var connection = Connection();
            var recipe = JObject.Parse(StockCard);
            recipe["criteria"] = new JObject { ["ToDate"] = "$toDate" };
            recipe["inquire"] = new JArray("$toDate", "$toDate");
            string why;
            connection.ReportRecipes["asAt"] = ReportDefinition.ParseRecipe("asAt", recipe, out why);
            connection.Reports.Add("asAt");
            var month = ErpReportHandler.Validate(connection, JObject.Parse("{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"toDate\":\"2026-09-30\"}"));
            var asAt = ErpReportHandler.Validate(connection, JObject.Parse("{\"report\":\"asAt\",\"itemCode\":\" X1 \",\"location\":\"\",\"toDate\":\"2026-09-30\"}"));
            Assert.Equal(new DateTime(2026, 9, 1), month.FromDate);
            Assert.Equal("default", month.StatementType);
            Assert.Equal(asAt.ToDate, asAt.FromDate);
            Assert.Equal("X1", asAt.Input("itemCode"));
            Assert.False(asAt.Inputs.ContainsKey("location"));
            Assert.Null(asAt.DebtorCode);
        }

        // ---- the recipe guard, on the stand-in's Stock Card ----

        [Theory]
        [InlineData("{}", null)]
        [InlineData("{'helper':'AutoCount.Invoicing.Sales.Invoice.InvoiceCommand'}", "not a Command")]
        [InlineData("{'helper':'System.Diagnostics.Process'}", "not a Command")]
        [InlineData("{'helper':'AutoCount.Stock.StockCard.NoSuchFormHelper'}", "has no NoSuchFormHelper")]
        [InlineData("{'create':'Create'}", "static Create")]
        [InlineData("{'criteria':{'Nope':true}}", "Criteria.Nope")]
        [InlineData("{'criteria':{'ActiveItem':'yes'}}", "Criteria.ActiveItem")]
        [InlineData("{'criteria':{'FromDate':true}}", "Criteria.FromDate")]
        [InlineData("{'criteria':{'StockItemFilter':true},'filters':{}}", "is a filter")]
        [InlineData("{'filters':{'MergeSameCost':'itemCode'}}", "is not a filter")]
        [InlineData("{'inquire':['$fromDate']}", "Inquire taking 1")]
        [InlineData("{'inquire':['x','$toDate']}", "Inquire taking 2")]
        [InlineData("{'result':'Criteria'}", "not a DataSet")]
        public void RecipeGuardChecksEveryNameAgainstAutoCount(string patch, string refusal)
        {
            var recipe = JObject.Parse(StockCard);
            foreach (var property in JObject.Parse(patch).Properties()) recipe[property.Name] = property.Value;
            string why;
            var definition = ReportDefinition.ParseRecipe("stockCard", recipe, out why);
            var reason = definition == null ? why : ReportRecipeGuard.Check(definition.Recipe);
            if (refusal == null) Assert.Null(reason);
            else Assert.Contains(refusal, reason ?? "(accepted)");
        }
    }

    // ---- C15: --try-report from the command line, with setup.json beside the program (shared with CliTests) ----

    [Collection("VelriRix.exe folder")]
    public class TryReportTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "vx-try-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TryReportWritesTheStatementPdfAndTriesARecipeFile()
        {
            var book = ReportTests.WriteBook(dir);
            var beside = BriradorAgentConfig.DefaultSetupPath;
            var kept = File.Exists(beside) ? File.ReadAllText(beside) : null;
            File.WriteAllText(beside, new JObject { ["brirador"] = ReportTests.Section(book) }.ToString());
            var recipe = Path.Combine(dir, "onTrial.json");
            File.WriteAllText(recipe, ReportTests.StockCard);
            var pdf = Path.Combine(dir, "s.pdf");
            var outWas = Console.Out; var errWas = Console.Error;
            var text = new StringWriter();
            Console.SetOut(text); Console.SetError(text);
            try
            {
                int statement, trial, refused;
                AgentCli.TryRun(new[] { "--try-report", "autocount", "debtorStatement", "--debtorCode", "300-A001", "--toDate", "2026-09-30", "--out", pdf }, out statement);
                AgentCli.TryRun(new[] { "--try-report", "autocount", "onTrial", "--recipe", recipe, "--fromDate", "2026-09-01", "--toDate", "2026-09-30" }, out trial);
                AgentCli.TryRun(new[] { "--try-report", "autocount", "debtorStatement", "--toDate", "2026-09-30" }, out refused);
                Assert.Equal(new[] { 0, 0, 1 }, new[] { statement, trial, refused });
                Assert.StartsWith("%PDF", File.ReadAllText(pdf));
                Assert.Contains("\"GR-2\"", text.ToString());
                Assert.Contains("Refused (validation): debtorCode is required.", text.ToString());
            }
            finally
            {
                Console.SetOut(outWas); Console.SetError(errWas);
                if (kept == null) File.Delete(beside); else File.WriteAllText(beside, kept);
            }
        }
    }
}
