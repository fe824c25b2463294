using Newtonsoft.Json.Linq;
using SOLRILOR.Business.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelriRix.Business;
using VelriRix.Common;
using Xunit;

namespace VelriRix.Tests
{
    // The scheduled sync (SynchronizeJob -> SQLDataSynchronizer over jobs.json) and the SignalR push. jobs.json, setup.json and
    // push-pause.json sit beside the program, here the test's base directory, shared with other tests: hence the collection.
    [Collection("VelriRix.exe folder")]
    public class SyncTests : IDisposable
    {
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        readonly Hooks hooks = new Hooks();

        public void Dispose()
        {
            hooks.Dispose();
            foreach (string file in new[] { "jobs.json", "jobs.json.bak", PushPause.FileName }) File.Delete(Path.Combine(Base, file));
            if (Directory.Exists(Path.Combine(Base, "sync-tests"))) Directory.Delete(Path.Combine(Base, "sync-tests"), true);
        }

        static void WriteJobs(params JObject[] jobs)
        {
            File.WriteAllText(Path.Combine(Base, "jobs.json"), new JObject { ["SQLSync"] = new JArray(jobs) }.ToString());
        }

        static async Task<JObject> RunJob(JObject job)
        {
            WriteJobs(job);
            await new SQLDataSynchronizer().Run();
            return (JObject)JObject.Parse(File.ReadAllText(Path.Combine(Base, "jobs.json")))["SQLSync"][0];
        }

        // A from:"file" job over sync-tests/<name>/in holding a.txt, archiving to sync-tests/<name>/done.
        JObject FileJob(string name)
        {
            string working = Path.Combine("sync-tests", name, "in");
            Directory.CreateDirectory(Path.Combine(Base, working));
            File.WriteAllText(Path.Combine(Base, working, "a.txt"), "hello");
            return new JObject
            {
                ["name"] = name, ["from"] = "file", ["hook"] = hooks.Url + name,
                ["file"] = new JObject { ["working"] = working, ["archive"] = Path.Combine("sync-tests", name, "done") }
            };
        }

        [Fact]
        public async Task FileJobPostsEachFileToItsHookAndArchivesIt()
        {
            await RunJob(FileJob("file"));

            JObject document = (JObject)hooks.Bodies("/file").Single()["document"];
            Assert.Equal("a.txt", (string)document["fileName"]);
            Assert.Equal("hello", Encoding.UTF8.GetString(Convert.FromBase64String((string)document["content"])));
            Assert.True(File.Exists(Path.Combine(Base, "sync-tests", "file", "done", "a.txt")));
            Assert.Empty(Directory.GetFiles(Path.Combine(Base, "sync-tests", "file", "in")));
        }

        // A to:"autocount" job over a copy of the AutoCount stand-in's book AutoCountBook.json.
        JObject AutoCountJob(string document, string errorHook = null)
        {
            string root = Base;
            while (!File.Exists(Path.Combine(root, "VelriRix.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string book = Path.Combine(Base, "sync-tests", "book.json");
            Directory.CreateDirectory(Path.GetDirectoryName(book));
            File.Copy(Path.Combine(root, "tests", "VelriRix.Tests", "AutoCountBook.json"), book, true);
            hooks.Reply = path => (200, path == "/documents" ? "{\"results\":[" + document + "]}" : "{}");
            return new JObject
            {
                ["name"] = "invoices", ["to"] = "autocount", ["companyId"] = 7, ["hook"] = hooks.Url + "documents", ["callBackHook"] = hooks.Url + "done",
                ["errorHook"] = errorHook, ["lastSync"] = new DateTime(2026, 4, 1),
                ["server"] = new JObject { ["server"] = "127.0.0.1", ["database"] = book, ["dbUsername"] = "sa", ["dbPassword"] = "x", ["user"] = "ADMIN", ["password"] = "admin-pass" }
            };
        }

        [Fact]
        public async Task AutoCountJobHandsEachDocumentToAutoCountAndCallsBackWithItsResult()
        {
            JObject job = await RunJob(AutoCountJob("{type:'ARInvoice',LastModified:'2026-05-01T08:00:00',payload:{DebtorCode:'300-A001',details:[{ItemCode:'CEM-50',Qty:4}]}}"));

            Assert.Equal(7, (int)hooks.Bodies("/documents").Single()["company"]);
            JObject callback = hooks.Bodies("/done").Single();
            Assert.Equal("300-A001", (string)callback["document"]["payload"]["DebtorCode"]);
            Assert.Null(callback["document"]["LastModified"]);
            Assert.Equal("I-000001", (string)callback["result"]["docNo"]);
            Assert.Equal(new DateTime(2026, 5, 1, 8, 0, 0), job.Value<DateTime>("lastSync"));
        }

        [Fact]
        public async Task LocalFolderJobDownloadsEachAttachmentFromTheConnectorApiUrl()
        {
            Properties.Settings.Default["ConnectorApiUrl"] = hooks.Url;
            hooks.Reply = path => (200, path == "/attachments" ? "{results:[{directory:'INV-1',items:[{attachments:[{path:'files/a.txt',name:'a.txt'}]}]},{directory:'../up',items:[{attachments:[{path:'files/b.txt',name:'b.txt'}]}]}]}" : "got " + path);
            string root = Path.Combine(Base, "sync-tests", "local");
            await RunJob(new JObject { ["name"] = "local", ["to"] = "localfolder", ["hook"] = hooks.Url + "attachments", ["rootFolder"] = root });

            Assert.Equal("got /files/a.txt", File.ReadAllText(Path.Combine(root, "INV-1", "a.txt")));
            // A directory of parent segments stays inside the root folder.
            Assert.Equal("got /files/b.txt", File.ReadAllText(Path.Combine(root, "__", "up", "b.txt")));
            Assert.False(Directory.Exists(Path.Combine(Base, "sync-tests", "up")));
        }

        [Fact]
        public async Task LogicJobToAutoCountHandsEachDocumentToAutoCount()
        {
            JObject logic = AutoCountJob("{type:'ARDebtor',LastModified:'2026-05-02T09:00:00',payload:{CompanyName:'Gamma Works'}}");
            File.WriteAllText(Path.Combine(Base, "jobs.json"), new JObject { ["Logic"] = new JArray(logic) }.ToString());
            await new SQLDataSynchronizer().Run();

            Assert.Equal("300-G001", (string)hooks.Bodies("/done").Single()["result"]["docNo"]);
            JObject saved = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(Base, "jobs.json")))["Logic"][0];
            Assert.Equal(new DateTime(2026, 5, 2, 9, 0, 0), saved.Value<DateTime>("lastSync"));
        }

        [Fact]
        public async Task AutoCountJobSendsARefusedDocumentToItsErrorHookOrStops()
        {
            string refused = "{type:'Nonsense',payload:{}}";
            await RunJob(AutoCountJob(refused, hooks.Url + "failed"));
            Assert.Contains("is not a document", (string)hooks.Bodies("/failed").Single()["error"]);
            Assert.Empty(hooks.Bodies("/done"));

            await Assert.ThrowsAnyAsync<Exception>(() => RunJob(AutoCountJob(refused)));
        }

        [Fact]
        public async Task ConnectorPushSavesToTheAutoCountServerOfSetupJsonAndAnswersTheHub()
        {
            JObject server = (JObject)AutoCountJob("{}")["server"];
            server["name"] = "main";
            string setup = Path.Combine(Base, "setup.json");
            File.WriteAllText(setup, new JObject { ["AutoCountServers"] = new JArray(server), ["SQLAccountingServers"] = new JArray(new JObject { ["name"] = "main" }) }.ToString());
            string hub = Path.Combine(Path.GetTempPath(), "vx-hub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(hub, "push"));
            File.WriteAllText(Path.Combine(hub, "push", "1.json"), "{id:'p1',payload:{type:'autocount',name:'main',payload:{type:'ARDebtor',payload:{CompanyName:'Pushed Trading'}}}}");
            string port = AgentTests.FreePort().ToString();
            new Thread(() => SignalRHub.Program.Main(new[] { port, hub })) { IsBackground = true }.Start();

            var service = new SignalRClientService("http://127.0.0.1:" + port + "/signalr", "77");
            service.RegisterHandlers();
            await service.Start();
            string response = Path.Combine(hub, "responses", "1.json");
            for (int i = 0; i < 150 && !File.Exists(response); i++) await Task.Delay(200);
            await Task.Delay(200);
            File.Delete(setup);

            JObject answer = JObject.Parse(File.ReadAllText(response));
            Assert.Equal("p1", (string)answer["id"]);
            Assert.Equal("300-P001", (string)answer["result"]["docNo"]);
        }

        [Fact]
        public async Task FileJobKeepsTheFileWhenItsHookRefusesIt()
        {
            hooks.Reply = path => (500, "{\"error\":\"no\"}");
            await Assert.ThrowsAsync<ApplicationException>(() => RunJob(FileJob("refused")));
            Assert.True(File.Exists(Path.Combine(Base, "sync-tests", "refused", "in", "a.txt")));
        }

        [Fact]
        public async Task SynchronizeJobSkipsWhilePushIsPausedAndCatchesUpAfter()
        {
            WriteJobs(FileJob("paused"));
            Assert.Equal(0, PushPause.Run(new[] { "--pause-push", "30" }, true, PushPause.DefaultPath, DateTime.UtcNow));
            await new SynchronizeJob().Execute(null);
            Assert.Empty(hooks.Bodies("/paused"));

            Assert.Equal(0, PushPause.Run(new[] { "--resume-push" }, false, PushPause.DefaultPath, DateTime.UtcNow));
            await new SynchronizeJob().Execute(null);
            Assert.Single(hooks.Bodies("/paused"));
        }

        [Fact]
        public async Task CronJobFirstSetsItsNextRunThenRunsWhenDueAndMovesItOn()
        {
            JObject job = FileJob("cron");
            job["cron"] = new JObject { ["schedule"] = "0 0 * * * ?" };
            DateTime before = DateTime.Now;
            JToken cron = (await RunJob(job))["cron"];
            Assert.Empty(hooks.Bodies("/cron"));
            DateTime next = cron.Value<DateTime>("nextRun");
            Assert.True(next > before && next <= DateTime.Now.AddHours(1) && next.Minute == 0 && next.Second == 0);

            DateTime due = next.AddHours(-3);
            job["cron"]["nextRun"] = due;
            cron = (await RunJob(job))["cron"];
            Assert.Single(hooks.Bodies("/cron"));
            Assert.Equal(due.AddHours(1), cron.Value<DateTime>("nextRun"));
            Assert.Equal(JTokenType.Date, cron["lastRun"].Type);
        }

        [Theory]
        [InlineData("{\"enabled\":false}", false)]
        [InlineData("{\"interval\":60,\"lastSync\":\"2000-01-01T00:00:00\"}", true)]
        [InlineData("{\"interval\":60,\"lastSync\":\"2999-01-01T00:00:00\"}", false)]
        [InlineData("{\"interval\":60}", true)]
        [InlineData("{\"cron\":{}}", false)]
        [InlineData("{\"cron\":{\"schedule\":\"not a schedule\"}}", false)]
        [InlineData("{\"cron\":{\"schedule\":\"0 0 * * * ?\",\"nextRun\":\"2999-01-01T00:00:00\"}}", false)]
        [InlineData("{\"cron\":{\"schedule\":\"0 0 * * * ?\",\"nextRun\":\"2000-01-01T00:00:00\"}}", true)]
        public async Task AJobRunsOnlyWhenEnabledAndDue(string settings, bool runs)
        {
            JObject job = FileJob("due");
            job.Merge(JObject.Parse(settings));
            await RunJob(job);
            Assert.Equal(runs ? 1 : 0, hooks.Bodies("/due").Count);
        }

        [Theory]
        [InlineData("0 0 9 ? * MON-FRI", "2026-03-06T10:00:00", "2026-03-09T09:00:00")]
        [InlineData("0 0 0 1 1 ? 2020", "2026-01-01T00:00:00", null)]
        [InlineData("every hour", "2026-01-01T00:00:00", null)]
        public void ComputeNextRunGivesTheFirstMatchAfterFrom(string schedule, string from, string expected)
        {
            if (expected == null)
            {
                Assert.Throws<FormatException>(() => CronScheduleEvaluator.ComputeNextRun(schedule, DateTime.Parse(from)));
                return;
            }
            Assert.Equal(DateTime.Parse(expected), CronScheduleEvaluator.ComputeNextRun(schedule, DateTime.Parse(from)));
        }

        [Theory]
        [InlineData("2026-03-02T10:14:59", false)]
        [InlineData("2026-03-02T10:15:00", true)]
        public void IsDueOnceTheNextRunIsReached(string now, bool due)
        {
            Assert.Equal(due, CronScheduleEvaluator.IsDue(DateTime.Parse(now), DateTime.Parse("2026-03-02T10:15:00")));
        }

        [Theory]
        [InlineData("{\"v\":true}", true)]
        [InlineData("{\"v\":\"true\"}", false)]
        public void GetBoolTakesOnlyAJsonBoolean(string json, bool expected)
        {
            Assert.Equal(expected, JObject.Parse(json).GetBool("v", false));
        }

        [Theory]
        [InlineData("{\"v\":\"2026-01-02T03:04:05\"}", "2026-01-02T03:04:05")]
        [InlineData("{\"v\":\"2026-01-02 03:04\"}", "2026-01-02T03:04:00")]
        [InlineData("{\"v\":\"soon\"}", "1999-09-09T00:00:00")]
        public void GetDateTimeReadsADateOrFallsBack(string json, string expected)
        {
            Assert.Equal(DateTime.Parse(expected), JObject.Parse(json).GetDateTime("v", new DateTime(1999, 9, 9)));
        }

        [Theory]
        [InlineData("{\"v\":42}", "42")]
        [InlineData("{\"v\":null}", "none")]
        public void GetStringReadsAnyValueButNull(string json, string expected)
        {
            Assert.Equal(expected, JObject.Parse(json).GetString("v", "none"));
        }

        [Fact]
        public async Task PagingStartsOverAsAnIntegerWhenAPageComesBackEmpty()
        {
            JObject job = await RunJob(new JObject
            {
                ["name"] = "paged", ["connectionString"] = "Data Source=unused", ["hook"] = hooks.Url + "paged",
                ["sql"] = "SELECT * FROM Item ORDER BY ItemCode OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY",
                ["queryPayloadHook"] = hooks.Url + "payload", ["start"] = 40, ["pageSize"] = 20
            });

            Assert.Single(hooks.Bodies("/payload"));
            Assert.Empty(hooks.Bodies("/paged"));
            Assert.Equal(JTokenType.Integer, job["start"].Type);
            Assert.Equal(0, (int)job["start"]);
        }

        [Fact]
        public void PythonEngineRunsAScriptOverTheGivenValues()
        {
            var engine = new SOLRILORPythonUniversalEngine();
            JArray rows = JArray.Parse("[{\"Qty\":2},{\"Qty\":3}]");
            Assert.Equal(50, engine.RunScript<int>("sum(int(str(r['Qty'])) for r in rows) * factor", new Dictionary<string, object> { ["rows"] = rows, ["factor"] = 10 }));
            // Execute keeps the compiled script; each call still reads its own values.
            Assert.Equal("2 rows", engine.Execute<string>("str(len(rows)) + ' rows'", new Dictionary<string, object> { ["rows"] = rows }));
            Assert.Equal("0 rows", engine.Execute<string>("str(len(rows)) + ' rows'", new Dictionary<string, object> { ["rows"] = new JArray() }));

            // The script prefix's helpers over JSON objects: group nests one level per field; getInt reads a JSON number.
            string helpers = "import clr\nclr.AddReference('Newtonsoft.Json')\nclr.AddReference('VelriRix')\nfrom System import *\nfrom Newtonsoft.Json.Linq import *\n"
                + "from SOLRILOR.Business.Engine import JObjectExtensions\n" + engine.prefixScript.Substring(engine.prefixScript.IndexOf("from itertools"));
            JArray lines = JArray.Parse("[{\"A\":\"x\",\"B\":1,\"C\":\"p\",\"Q\":5},{\"A\":\"x\",\"B\":2,\"C\":\"q\"},{\"A\":\"y\",\"B\":1,\"C\":\"p\"},{\"A\":\"x\",\"B\":1,\"C\":\"q\"}]");
            Assert.Equal("x:1[p=1,q=1],2[q=1];y:1[p=1] 5", engine.RunScript<string>(helpers + "\n';'.join(str(a['Key']) + ':' + ','.join(str(b['Key']) + '[' + ','.join(str(c['Key']) + '=' + str(len(c['List'])) for c in b['Group']) + ']' for b in a['Group']) for a in group(list(lines), 'A', 'B', 'C')) + ' ' + str(getInt(lines[0], 'Q'))",
                new Dictionary<string, object> { ["lines"] = lines }));
        }


        // The jobs' hooks: records every body posted and answers with Reply(path).
        sealed class Hooks : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly List<KeyValuePair<string, JObject>> received = new List<KeyValuePair<string, JObject>>();
            public readonly string Url;
            public Func<string, (int, string)> Reply = path => (200, "{}");

            public Hooks()
            {
                Url = "http://127.0.0.1:" + AgentTests.FreePort() + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await listener.GetContextAsync(); } catch { return; }
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        lock (received) received.Add(new KeyValuePair<string, JObject>(context.Request.Url.AbsolutePath, body.Length == 0 ? new JObject() : JObject.Parse(body)));
                        (int status, string text) = Reply(context.Request.Url.AbsolutePath);
                        byte[] bytes = Encoding.UTF8.GetBytes(text);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            public List<JObject> Bodies(string path)
            {
                lock (received) return received.Where(x => x.Key == path).Select(x => x.Value).ToList();
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
