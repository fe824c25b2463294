using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using VelriRix.Business.AutoCount;
using VelriRix.Business.Brirador;
using VelriRix.HttpListeners;
using VelriRix.Sharepoint;
using Xunit;

namespace VelriRix.Tests
{
    // The legacy listener's routes through Web API's own pipeline as StartUp configures it.
    // The printer routes need the CUPS queue "StandIn-Printer" (stubs/RawPrint/install-standin-printer.sh):
    // System.Drawing only prints to an installed printer; the stand-in renderer then writes the job to printer-out/.
    // jobs.json and setup.json beside the program are shared with other tests, hence the collection.
    [Collection("VelriRix.exe folder")]
    public class ListenerTests
    {
        private const string Key = "listener-test-key-0123456789abcdef0123456789abcdef";
        private const string Printer = "StandIn-Printer";
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj <</Type /Page>> endobj\n2 0 obj <</Type /Page>> endobj\n3 0 obj <</Type /Pages>> endobj\n%%EOF\n");

        private static async Task<HttpResponseMessage> Send(HttpMethod method, string path, object body = null, string presented = Key, Func<string> key = null)
        {
            var config = new HttpConfiguration();
            StartUp.ConfigureWebApi(config, key ?? (() => Key));
            using (var client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") })
            {
                var request = new HttpRequestMessage(method, path);
                if (presented != null) request.Headers.TryAddWithoutValidation("Authorization", presented);
                if (body != null) request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(request);
                response.Content = response.Content ?? new StringContent("");
                await response.Content.LoadIntoBufferAsync();
                return response;
            }
        }

        private static (byte[] Job, string Log) LastJob(string printer)
        {
            var folder = Path.Combine(Base, "printer-out", printer);
            var job = Directory.GetFiles(folder).Where(f => !f.EndsWith("jobs.log")).OrderBy(f => f).Last();
            return (File.ReadAllBytes(job), File.ReadAllLines(Path.Combine(folder, "jobs.log")).Last());
        }

        [Theory]
        [InlineData("api/printer/Hello", Key, HttpStatusCode.OK, "\"Hello\"")]
        [InlineData("api/AutoCount/Hello", Key, HttpStatusCode.OK, "\"World.\"")]
        [InlineData("api/printer/Hello", null, HttpStatusCode.Unauthorized, "Invalid key")]
        [InlineData("api/AutoCount/Hello", "not-the-key", HttpStatusCode.Unauthorized, "Invalid key")]
        [InlineData("api/SharePointTest/TestConnection/any", "Bearer " + Key, HttpStatusCode.Unauthorized, "Invalid key")]
        public async Task HelloRoutesAnswerOnlyWithTheKey(string path, string presented, HttpStatusCode status, string body)
        {
            var response = await Send(HttpMethod.Get, path, presented: presented);
            Assert.Equal(status, response.StatusCode);
            Assert.Contains(body, await response.Content.ReadAsStringAsync());
        }

        [Theory]
        [InlineData("abc", "abc", true)]
        [InlineData("abc", "abd", false)]
        [InlineData("abc", "abcd", false)]
        [InlineData("ABC", "abc", false)]
        [InlineData(null, "abc", false)]
        [InlineData("abc", null, false)]
        [InlineData("", "", false)]
        public void KeyMatchesOnlyTheSameNonEmptyKey(string presented, string expected, bool matches)
        {
            Assert.Equal(matches, SecretKeyAuthorizationFilter.KeyMatches(presented, expected));
        }

        [Fact]
        public void PresentedKeyIsTheFirstAuthorizationValue()
        {
            var request = new HttpRequestMessage();
            Assert.Null(SecretKeyAuthorizationFilter.PresentedKey(request));
            request.Headers.TryAddWithoutValidation("Authorization", new[] { "first", "second" });
            Assert.Equal("first", SecretKeyAuthorizationFilter.PresentedKey(request));
        }

        [Fact]
        public async Task KeyIsReadAtEachRequestAndAnEmptyKeyRefusesAll()
        {
            var current = Key;
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "api/printer/Hello", key: () => current)).StatusCode);
            current = "rotated-key";
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "api/printer/Hello", key: () => current)).StatusCode);
            current = "";
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "api/printer/Hello", presented: "", key: () => current)).StatusCode);
        }

        [Fact]
        public async Task EscPosTestSendsRawLineFeedsToThePosPrinter()
        {
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "api/printer")).StatusCode);
            var (job, log) = LastJob("POS-80C1");
            Assert.Equal("testing" + new string('\n', 12), Encoding.ASCII.GetString(job));
            Assert.Contains("bytes=19", log);
        }

        [Fact]
        public async Task PrintFetchesThePdfWithTheTokenAndPrintsItOnTheNamedPrinter()
        {
            var port = AgentTests.FreePort();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                var served = server.GetContextAsync().ContinueWith(t =>
                {
                    var context = t.Result;
                    context.Response.Headers["filename"] = "invoice.pdf";
                    context.Response.OutputStream.Write(Pdf, 0, Pdf.Length);
                    context.Response.Close();
                    return context.Request.Headers["Authorization"];
                });

                var response = await Send(HttpMethod.Post, "api/printer/Print",
                    new { Url = $"http://127.0.0.1:{port}/invoice", Copy = 2, Token = "t0k", PrinterName = Printer });

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("bearer t0k", await served);
            }
            var (job, log) = LastJob(Printer);
            Assert.Equal(Pdf, job);
            Assert.Contains("pages=2\tcopies=2\t", log);
            Assert.Contains("landscape=True\tmode=CutMargin", log);
        }

        [Fact]
        public async Task TestPrintsTheTestDocumentOnTheDefaultPrinterAndPage()
        {
            var document = Path.Combine(Base, "listener-test.pdf");
            File.WriteAllBytes(document, Pdf);
            Properties.Settings.Default["TestDocumentPath"] = document;
            Properties.Settings.Default["defaultPrinter"] = Printer;
            Properties.Settings.Default["PrinterPageName"] = "Barcode Stick";

            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "api/printer/Test")).StatusCode);
            Assert.Contains("listener-test.pdf", LastJob(Printer).Log);
            Assert.Contains("paper=Barcode Stick\tlandscape=True", LastJob(Printer).Log);
        }

        [Theory]
        [InlineData("api/printer/List?Name=any")]
        [InlineData("api/printer/ListPageName?PrinterName=" + Printer)]
        public async Task PrinterListsAnswer(string path)
        {
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, path)).StatusCode);
        }

        private static void WriteSite()
        {
            var site = Path.Combine(Base, "sharepoint", "contoso.example", "sites", "finance");
            Directory.CreateDirectory(Path.Combine(site, "Documents"));
            Directory.CreateDirectory(Path.Combine(site, "Archive"));
            File.WriteAllText(Path.Combine(site, "site.json"), "{ \"title\": \"Finance\", \"users\": { \"ann@contoso.example\": \"s3cret\" } }");
        }

        private static JObject Job(string name, string to, string library = "Documents", string password = "s3cret") => new JObject
        {
            ["name"] = name, ["to"] = to, ["siteUrl"] = "https://contoso.example/sites/finance",
            ["documentLibraryName"] = library, ["username"] = "ann@contoso.example", ["password"] = password
        };

        [Theory]
        [InlineData("docs", HttpStatusCode.OK, "Connected to site 'Finance'; document library 'Documents' found.")]
        [InlineData("DOCS", HttpStatusCode.OK, "Connected to site 'Finance'")]
        [InlineData("logic-docs", HttpStatusCode.OK, "document library 'Archive' found.")]
        [InlineData("badpassword", HttpStatusCode.BadRequest, "sign-in name or password does not match")]
        [InlineData("nolibrary", HttpStatusCode.BadRequest, "List 'Missing' does not exist")]
        [InlineData("toautocount", HttpStatusCode.NotFound, "")]
        [InlineData("unknown", HttpStatusCode.NotFound, "")]
        [InlineData(null, HttpStatusCode.BadRequest, "Failed to read jobs.json")]
        public async Task SharePointTestConnectionChecksTheJobsSite(string job, HttpStatusCode status, string message)
        {
            WriteSite();
            var jobs = Path.Combine(Base, "jobs.json");
            File.Delete(jobs);
            if (job != null)
            {
                File.WriteAllText(jobs, new JObject
                {
                    ["SQLSync"] = new JArray(Job("docs", "sharepoint"), Job("badpassword", "sharepoint", password: "nope"),
                        Job("nolibrary", "sharepoint", "Missing"), Job("toautocount", "autocount")),
                    ["Logic"] = new JArray(Job("logic-docs", "sharepoint", "Archive"))
                }.ToString());
            }
            try
            {
                var response = await Send(HttpMethod.Get, "api/SharePointTest/TestConnection/" + (job ?? "docs"));
                Assert.Equal(status, response.StatusCode);
                Assert.Contains(message, await response.Content.ReadAsStringAsync());
            }
            finally
            {
                File.Delete(jobs);
            }
        }

        [Fact]
        public void CsomUploadThenListExistsDownloadAndDrives()
        {
            WriteSite();
            var job = Job("docs", "sharepoint");
            var folder = "run-" + Guid.NewGuid().ToString("N");
            using (var manager = new SharePointManager())
            {
                manager.CreateFolder(job, folder);
                manager.Upload(job, folder + "/2024/May", new MemoryStream(Pdf), "a.pdf");
                manager.Upload(job, folder + "-new/2025", new MemoryStream(Pdf), "b.pdf"); // a top folder not there yet
                Assert.True(manager.Exists(job, folder + "-new/2025", "b.pdf"));
                Assert.False(manager.Exists(job, folder + "/2023", "a.pdf"));
                Assert.True(manager.Exists(job, folder + "/2024/May", "A.PDF"));
                Assert.Equal(Pdf, manager.Download(job, folder + "/2024/May", "a.pdf"));

                var items = manager.ListFiles(job, folder + "/2024");
                Assert.Equal("May", Assert.Single(items).Name);
                Assert.True(items[0].IsFolder);
                Assert.Equal(Pdf.Length, Assert.Single(manager.ListFiles(job, folder + "/2024/May")).Size);

                var drives = manager.ListDrives(job);
                Assert.Equal(new[] { "Archive", "Documents" }, drives.Select(d => d.Name).OrderBy(n => n));
                Assert.Equal("Documents", drives.Single(d => d.IsDefault).Name);
            }
            Directory.Delete(Path.Combine(Base, "sharepoint", "contoso.example", "sites", "finance", "Documents", folder), true);
            Directory.Delete(Path.Combine(Base, "sharepoint", "contoso.example", "sites", "finance", "Documents", folder + "-new"), true);
        }
    
        private const string Book = @"{
            ""Users"": [ { ""UserID"": ""ADMIN"", ""Password"": ""pw"" } ],
            ""GLMast"": [ { ""AccNo"": ""300-0000"", ""Description"": ""Trade Debtors"", ""AccType"": ""CA"", ""SpecialAccType"": ""SDC"" },
                { ""AccNo"": ""500-0000"", ""Description"": ""Sales"", ""AccType"": ""SA"" }, { ""AccNo"": ""610-0000"", ""Description"": ""Purchases"", ""AccType"": ""CO"" } ],
            ""Debtor"": [ { ""AccNo"": ""300-A001"", ""CompanyName"": ""Alpha"", ""CurrencyCode"": ""MYR"", ""IsActive"": ""T"" } ],
            ""Creditor"": [ { ""AccNo"": ""400-S001"", ""CompanyName"": ""Sigma"", ""CurrencyCode"": ""MYR"", ""IsActive"": ""T"" } ],
            ""Item"": [ { ""ItemCode"": ""CEM-50"", ""Description"": ""Cement"", ""BaseUOM"": ""BAG"", ""TaxCode"": ""SR"", ""IsActive"": ""T"" } ],
            ""ItemUOM"": [ { ""AutoKey"": 1, ""ItemCode"": ""CEM-50"", ""UOM"": ""BAG"", ""Rate"": 1, ""Price"": 25 } ],
            ""PO"": [ { ""DocKey"": 10, ""DocNo"": ""PO-7"", ""DocDate"": ""2026-12-01"", ""Cancelled"": ""F"", ""CreditorCode"": ""400-S001"" } ],
            ""PODTL"": [ { ""DtlKey"": 11, ""DocKey"": 10, ""Seq"": 1, ""ItemCode"": ""CEM-50"", ""UOM"": ""BAG"", ""AccNo"": ""610-0000"", ""Qty"": 10, ""TransferedQty"": 0 } ]
        }";

        [Theory]
        [InlineData("api/AutoCount", "{type:'ARDebtor',payload:{CompanyName:'Gamma Hardware',CurrencyCode:'MYR'}}", HttpStatusCode.OK, "\"docNo\":\"300-G001\"", "Gamma Hardware")]
        [InlineData("api/AutoCount", "{type:'Nope',payload:{}}", HttpStatusCode.BadRequest, "'Nope' is not a document", null)]
        [InlineData("api/AutoCount/SalesInvoice", "{customerCode:'300-A001',details:[{itemCode:'CEM-50',uom:'BAG',quantity:4}]}", HttpStatusCode.OK, "{\"docNo\":\"I-000001\"}", "\"IVDTL\"")]
        [InlineData("api/AutoCount/SalesInvoice", "{customerCode:'300-ZZZ',details:[]}", HttpStatusCode.BadRequest, "AutoCount Error: DebtorCode 300-ZZZ", null)]
        [InlineData("api/AutoCount/GoodsReceivedNote", "{creditorCode:'400-S001',docDate:'2026-12-03',details:[{poDocNo:'PO-7',itemCode:'CEM-50',uom:'BAG',quantityToTransfer:6}]}", HttpStatusCode.OK, "{\"docNo\":\"GR-000001\"}", "\"TransferedQty\": 6.0")]
        [InlineData("api/AutoCount/GoodsReceivedNote", "{creditorCode:'400-S001',docDate:'2026-12-03',details:[{poDocNo:'PO-9',itemCode:'CEM-50',uom:'BAG',quantityToTransfer:6}]}", HttpStatusCode.BadRequest, "could not be received against PO-9", null)]
        public async Task AutoCountRoutesWriteToTheFirstServerOfSetupJson(string path, string body, HttpStatusCode status, string answer, string saved)
        {
            var book = Path.Combine(Base, "listener-book.json");
            var setup = Path.Combine(Base, "setup.json");
            var kept = File.Exists(setup) ? File.ReadAllText(setup) : null;
            File.WriteAllText(book, Book);
            File.WriteAllText(setup, new JObject { ["AutoCountServers"] = new JArray(new JObject
            {
                ["server"] = "(local)", ["database"] = book, ["dbUsername"] = "sa", ["dbPassword"] = SecretProtector.Protect("x"), ["user"] = "ADMIN", ["password"] = SecretProtector.Protect("pw")
            }) }.ToString());
            try
            {
                var response = await Send(HttpMethod.Post, path, JObject.Parse(body));
                Assert.Equal(status, response.StatusCode);
                Assert.Contains(answer, await response.Content.ReadAsStringAsync());
                if (saved != null) Assert.Contains(saved, File.ReadAllText(book));
                if (saved != null && path != "api/AutoCount") Assert.Contains("\"LastModifiedUserID\": \"ADMIN\"", File.ReadAllText(book)); // signed in with setup.json's protected password
                if (saved != null && path == "api/AutoCount/SalesInvoice") // a line that names no tax code keeps its item's
                    Assert.Equal("SR", AutoCountManager.NewDBSetting("(local)", "sa", "x", book).ExecuteScalar("SELECT TaxCode FROM IVDTL"));
            }
            finally
            {
                if (kept == null) File.Delete(setup); else File.WriteAllText(setup, kept);
                File.Delete(book);
            }
        }
    }
}
