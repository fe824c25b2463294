using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json.Linq;
using VelriRix.Business;
using VelriRix.Business.Brirador;
using Xunit;

namespace VelriRix.Tests
{
    // AgentCli's join, books, status, check and leave use setup.json and brirador-agent.key beside the
    // program (here the test folder), so these tests run one at a time and put those files back.
    [CollectionDefinition("VelriRix.exe folder", DisableParallelization = true)]
    public class ExeFolderCollection { }

    [Collection("VelriRix.exe folder")]
    public class CliTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "vx-cli-" + Guid.NewGuid().ToString("N"));
        readonly string setup;
        static readonly DateTime Now = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

        public CliTests()
        {
            Directory.CreateDirectory(dir);
            setup = Path.Combine(dir, "setup.json");
            File.WriteAllText(setup, new JObject
            {
                ["brirador"] = new JObject
                {
                    ["baseUrl"] = "http://127.0.0.1:9",
                    ["workspaces"] = new JArray(
                        new JObject { ["workspaceId"] = "ws-book", ["workspaceName"] = "Books", ["token"] = "t1", ["kind"] = "autocount",
                            ["book"] = new JObject { ["server"] = "PC1\\A2006", ["database"] = "AED_DEMO" } },
                        new JObject { ["workspaceId"] = "ws-db", ["workspaceName"] = "Shop", ["token"] = "t2", ["kind"] = "database",
                            ["databases"] = new JArray(new JObject { ["engine"] = "firebird", ["product"] = "sqlaccount", ["host"] = "127.0.0.1", ["file"] = "/data/ACC-0001.FDB" }) })
                }
            }.ToString());
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static JObject Workspace(string path, string id)
        {
            return JObject.Parse(File.ReadAllText(path))["brirador"]["workspaces"].OfType<JObject>().FirstOrDefault(w => (string)w["workspaceId"] == id);
        }

        // Runs a mode through AgentCli.TryRun (or PushPause first, like Program.Main), with stdin and the output captured.
        static int Run(out string output, string input, params string[] args)
        {
            var outWas = Console.Out; var errWas = Console.Error; var inWas = Console.In;
            var text = new StringWriter();
            Console.SetOut(text); Console.SetError(text); Console.SetIn(new StringReader(input ?? string.Empty));
            try
            {
                int code;
                Assert.True(PushPause.TryRunCli(args, out code) || AgentCli.TryRun(args, out code));
                return code;
            }
            finally
            {
                Console.SetOut(outWas); Console.SetError(errWas); Console.SetIn(inWas);
                output = text.ToString();
            }
        }

        // Runs with setup.json beside the program replaced by this test's one, and put back afterwards.
        int RunBeside(out string output, string input, params string[] args)
        {
            var beside = BriradorAgentConfig.DefaultSetupPath;
            var kept = File.Exists(beside) ? File.ReadAllText(beside) : null;
            File.Copy(setup, beside, true);
            try
            {
                return Run(out output, input, args);
            }
            finally
            {
                File.Copy(beside, setup, true);
                if (kept == null) File.Delete(beside); else File.WriteAllText(beside, kept);
            }
        }

        [Theory]
        [InlineData("join", "1K7-QM2-XP9")]
        [InlineData("join")]
        [InlineData("join", "4K7-QM2-XP9", "--engine", "oracle")]
        public void JoinRefusesABadCodeOrEngineBeforeAnythingElse(params string[] args)
        {
            string output;
            Assert.Equal(2, RunBeside(out output, null, args));
            Assert.False(File.Exists(Path.Combine(dir, "brirador-agent.key")));
        }

        [Fact]
        public void JoinSqlAccountCompanyPairsWithBriradorAndSavesTheDatabase()
        {
            var password = AgentTests.FirebirdPassword();
            var file = Path.Combine(dir, "ACC-0001.FDB");
            AgentTests.Company(file, "CREATE TABLE SY_PROFILE (COMPANYNAME VARCHAR(100))", "CREATE TABLE SL_IV (DOCKEY INTEGER, DOCNO VARCHAR(20))",
                "CREATE TABLE AR_CUSTOMER (CODE VARCHAR(10))", "INSERT INTO SY_PROFILE VALUES ('Demo Trading')");

            var listener = new HttpListener();
            var port = 40000 + new Random().Next(20000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            JObject offered = null;
            var serving = Task.Run(() =>
            {
                var context = listener.GetContext();
                offered = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                var answer = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath != "/api/connector/pair" ? "{}"
                    : new JObject { ["workspaceId"] = "ws-new", ["workspaceName"] = "Shop 2", ["kind"] = "database", ["token"] = "tok" }.ToString());
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/api/connector/pair" ? 200 : 404;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            });
            var keyPath = AgentKey.DefaultPath;
            var keptKey = File.Exists(keyPath) ? File.ReadAllBytes(keyPath) : null;
            try
            {
                string output;
                var code = RunBeside(out output, password + "\n", "join", "4k7-qm2-xp9", "--engine", "sqlaccount", "--host", "127.0.0.1",
                    "--file", file, "--read-tables", "SL_IV", "--base-url", "http://127.0.0.1:" + port);
                Assert.True(code == 0, output);
                serving.Wait(5000);
                Assert.Equal("4K7QM2XP9", (string)offered["code"]);
                Assert.Equal(file, (string)offered["source"]["file"]);
                var saved = Workspace(setup, "ws-new");
                Assert.Equal("database", (string)saved["kind"]);
                Assert.Equal(new[] { "SL_IV" }, saved["databases"][0]["readTables"].Select(t => ((string)t).Replace("dbo.", "")));
                Assert.NotEqual("tok", (string)saved["token"]); // protected on this PC
            }
            finally
            {
                listener.Stop();
                if (keptKey == null) File.Delete(keyPath); else File.WriteAllBytes(keyPath, keptKey);
                FbConnection.ClearAllPools();
            }
        }

        [Fact]
        public void BooksListsWhatItFindsAndSkipsAServerItCannotReach()
        {
            string output;
            Assert.Equal(0, RunBeside(out output, null, "books", "--server", "127.0.0.1,1"));
            Assert.Contains("Skipped 127.0.0.1,1", output);
            Assert.Contains("No AutoCount account book found.", output);
        }

        [Fact]
        public void StatusWithoutTheServiceReadsSetupJson()
        {
            if (StatusPipeClient.Ask(new JObject { ["op"] = "status" }, 500) != null) return; // a service runs here and answers instead
            string output;
            Assert.Equal(0, RunBeside(out output, null, "status"));
            Assert.Contains("not running", output);
            Assert.Contains("Books (id ws-book): AED_DEMO", output.Replace(": AED_DEMO,", ": AED_DEMO"));
            Assert.Contains("Shop (id ws-db)", output);
        }

        [Fact]
        public void CheckNamesAnUnknownWorkspaceAndFailsAnUnreachableBrirador()
        {
            string output;
            Assert.Equal(2, RunBeside(out output, null, "check", "ws-nobody"));
            Assert.Contains("has not joined workspace ws-nobody", output);
            Assert.Equal(1, RunBeside(out output, null, "check", "ws-db"));
            Assert.Contains("[FAIL] http://127.0.0.1:9", output);
        }

        [Fact]
        public void LeaveRemovesOnlyThatWorkspace()
        {
            string output;
            Assert.Equal(2, RunBeside(out output, null, "leave"));
            Assert.Equal(3, RunBeside(out output, null, "leave", "ws-nobody"));
            Assert.Equal(0, RunBeside(out output, null, "leave", "ws-book"));
            Assert.Null(Workspace(setup, "ws-book"));
            Assert.NotNull(Workspace(setup, "ws-db"));
        }

        [Fact]
        public void AllowWritesAndReadOnlyChangeOneWorkspace()
        {
            Assert.Equal(0, AgentCli.SetWrites(new[] { "--allow-writes", "ws-book" }, true, setup));
            Assert.True((bool)Workspace(setup, "ws-book")["allowWrites"]);
            Assert.Null(Workspace(setup, "ws-db")["allowWrites"]);
            Assert.Equal(0, AgentCli.SetWrites(new[] { "--read-only", "ws-book" }, false, setup));
            Assert.Null(Workspace(setup, "ws-book")["allowWrites"]);
            Assert.Equal(3, AgentCli.SetWrites(new[] { "--allow-writes", "ws-nobody" }, true, setup));
            Assert.Equal(2, AgentCli.SetWrites(new[] { "--allow-writes" }, true, setup));
        }

        [Theory]
        [InlineData("dbo.IVDTL,Debtor", 0, "[\"dbo.Debtor\",\"dbo.IVDTL\"]")]
        [InlineData("none", 0, "[]")]
        [InlineData("all", 0, null)]
        [InlineData("dbo.IV,dbo..IV", 2, "unchanged")]
        public void ReadTablesWritesTheShareOfABookWorkspace(string value, int exit, string written)
        {
            AgentCli.SetReadTables(new[] { "--read-tables", "ws-book", "dbo.Item" }, setup);
            Assert.Equal(exit, AgentCli.SetReadTables(new[] { "--read-tables", "ws-book", value }, setup));
            var saved = Workspace(setup, "ws-book")["readTables"];
            Assert.Equal(written == "unchanged" ? "[\"dbo.Item\"]" : written, saved == null ? null : saved.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void ReadTablesOfADatabaseWorkspaceGoesToItsDatabase()
        {
            Assert.Equal(0, AgentCli.SetReadTables(new[] { "--read-tables", "ws-db", "SL_IV,AR_CUSTOMER" }, setup));
            Assert.Equal(2, (Workspace(setup, "ws-db")["databases"][0]["readTables"] as JArray).Count);
            Assert.Equal(2, AgentCli.SetReadTables(new[] { "--read-tables", "ws-db", "--database", "OTHER", "all" }, setup));
            Assert.Equal(3, AgentCli.SetReadTables(new[] { "--read-tables", "ws-nobody", "all" }, setup));
            Assert.Equal(2, AgentCli.SetReadTables(new[] { "--read-tables", "ws-book" }, setup));
        }

        [Fact]
        public void BookLoginIsSavedOnlyWhenItSignsIn()
        {
            Func<string, string> password = prompt => "secret";
            Assert.Equal(4, AgentCli.SetBookLogin(new[] { "--book-login", "ws-book", "--book-user", "reader" }, setup, (b, l) => "Login failed for user 'reader'.", password));
            Assert.Null(Workspace(setup, "ws-book")["bookLogin"]);
            Assert.Equal(0, AgentCli.SetBookLogin(new[] { "--book-login", "ws-book", "--book-user", "reader" }, setup, (b, l) => l.SqlPassword == "secret" ? null : "no", password));
            Assert.Equal("reader", (string)Workspace(setup, "ws-book")["bookLogin"]["sqlUser"]);
            Assert.Equal(2, AgentCli.SetBookLogin(new[] { "--book-login", "ws-book", "--autocount-user", "ADMIN", "--windows-sign-in" }, setup, (b, l) => null, password));
            Assert.Equal(3, AgentCli.SetBookLogin(new[] { "--book-login", "ws-db", "--book-user", "reader" }, setup, (b, l) => null, password));
        }

        [Fact]
        public void PauseWorkspaceHoldsOnlyAJoinedWorkspaceForItsMinutes()
        {
            var pauses = Path.Combine(dir, WorkspacePause.FileName);
            Assert.Equal(3, AgentCli.PauseWorkspace(new[] { "--pause-workspace", "ws-nobody" }, true, setup, pauses));
            Assert.False(File.Exists(pauses));
            Assert.Equal(2, AgentCli.PauseWorkspace(new[] { "--pause-workspace", "ws-db", "0" }, true, setup, pauses));
            Assert.Equal(0, AgentCli.PauseWorkspace(new[] { "--pause-workspace", "ws-db", "15" }, true, setup, pauses));
            var until = new WorkspacePause(pauses).PausedUntilUtc("ws-db", DateTime.UtcNow);
            Assert.InRange(until.Value, DateTime.UtcNow.AddMinutes(14), DateTime.UtcNow.AddMinutes(15));
            Assert.Null(new WorkspacePause(pauses).PausedUntilUtc("ws-db", DateTime.UtcNow.AddMinutes(16)));
            Assert.Equal(0, AgentCli.PauseWorkspace(new[] { "--resume-workspace", "ws-db" }, false, setup, pauses));
            Assert.False(File.Exists(pauses));
        }

        [Theory]
        [InlineData("--pause")]
        [InlineData("--resume")]
        public void PauseAndResumeSayWhenTheServiceIsNotRunning(string mode)
        {
            if (StatusPipeClient.Ask(new JObject { ["op"] = "status" }, 500) != null) return; // a service runs here: leave it alone
            string output;
            Assert.Equal(1, Run(out output, null, mode, "30"));
            Assert.Contains("service is not running", output);
        }

        [Theory]
        [InlineData("-service")]
        [InlineData("--pause")]
        [InlineData("status")]
        [InlineData(null)]
        public void PushPauseLeavesOtherArgumentsAlone(string arg)
        {
            int code;
            Assert.False(PushPause.TryRunCli(arg == null ? new string[0] : new[] { arg }, out code));
        }

        [Fact]
        public void TheServiceArgumentIsNoCliMode()
        {
            int code;
            Assert.False(AgentCli.TryRun(new[] { "-service" }, out code));
            Assert.False(AgentCli.TryRun(new string[0], out code));
        }

        [Fact]
        public void PushPauseCliPausesAndResumesBesideTheProgram()
        {
            string output;
            Assert.Equal(0, Run(out output, null, "--pause-push", "5"));
            try
            {
                Assert.InRange(new PushPause(PushPause.DefaultPath).PausedUntilUtc(DateTime.UtcNow).Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));
            }
            finally
            {
                Assert.Equal(0, Run(out output, null, "--resume-push"));
            }
            Assert.Contains("resumed", output);
            Assert.Null(new PushPause(PushPause.DefaultPath).PausedUntilUtc(DateTime.UtcNow));
        }

        [Theory]
        [InlineData(null, 0, 60)]
        [InlineData("15", 0, 15)]
        [InlineData("99999", 0, 7 * 24 * 60)]
        [InlineData("0", 2, -1)]
        [InlineData("soon", 2, -1)]
        public void PushPauseWindow(string minutes, int exit, int held)
        {
            var path = Path.Combine(dir, PushPause.FileName);
            var args = minutes == null ? new[] { "--pause-push" } : new[] { "--pause-push", minutes };
            Assert.Equal(exit, PushPause.Run(args, true, path, Now));
            var pause = new PushPause(path);
            if (held < 0) { Assert.False(File.Exists(path)); return; }
            Assert.Equal(Now.AddMinutes(held), pause.PausedUntilUtc(Now));
            Assert.Equal(Now.AddMinutes(held), pause.PausedUntilUtc(Now.AddMinutes(held).AddSeconds(-1)));
            Assert.Null(pause.PausedUntilUtc(Now.AddMinutes(held)));
        }

        [Theory]
        [InlineData("{ \"untilUtc\": 5 }")]
        [InlineData("{ \"untilUtc\": \"later\" }")]
        [InlineData("not json")]
        public void PushPauseFileThatDoesNotReadLetsPushingGoOn(string text)
        {
            var path = Path.Combine(dir, PushPause.FileName);
            File.WriteAllText(path, text);
            Assert.Null(new PushPause(path).PausedUntilUtc(Now));
            Assert.Equal(0, PushPause.Run(new[] { "--resume-push" }, false, path, Now));
            Assert.False(File.Exists(path));
        }
    }
}
