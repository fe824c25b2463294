using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brirador.ModuleSources.Databases;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using VelriRix.Business.Brirador;
using Xunit;

namespace VelriRix.Tests
{
    // The agent's core: its key, the connections it announces, the mailbox and the read handlers.
    public class AgentTests
    {
        static readonly Logger Silent = LogManager.CreateNullLogger();
        // RSA keys are slow to make under Mono: the tests that only use a key share these two.
        static readonly Lazy<AgentKey> Key = new Lazy<AgentKey>(() => AgentKey.CreateEphemeral(2048)), Other = new Lazy<AgentKey>(() => AgentKey.CreateEphemeral(2048));

        static void Refused(string kind, Action action)
        {
            Assert.Equal(kind, Assert.Throws<ConnectorException>(action).Kind);
        }

        // ---- S1: the service's AgentHost runs a mailbox per workspace against Brirador ----

        [Fact]
        public void AgentHostPollsSignedAppliesConfigAnswersCommandsAndHonoursApprovalAndTheKillSwitch()
        {
            var dir = Path.Combine(Path.GetTempPath(), "vx-agent-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var port = FreePort();
            var polls = new ConcurrentQueue<JObject>();
            var results = new ConcurrentDictionary<string, JObject>();
            var badSignatures = 0;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Func<string, JObject, JObject> answer = (path, body) =>
            {
                if (path == "/api/connector/results")
                {
                    foreach (JObject result in body["results"]) results[(string)result["requestId"]] = result;
                    return new JObject { ["accepted"] = new JArray(), ["unknown"] = new JArray() };
                }
                polls.Enqueue(body);
                if (!AgentKey.VerifyPoll((JObject)body["agentKey"], "ws-1", "PC-T", (long)body["timestamp"], (string)body["signature"])) Interlocked.Increment(ref badSignatures);
                var jwk = (JObject)body["agentKey"];
                switch (polls.Count)
                {
                    case 1:
                        return new JObject
                        {
                            ["commands"] = new JArray(), ["approval"] = "pending", ["fingerprint"] = "AAAA BBBB CCCC DDDD",
                            ["config"] = new JObject
                            {
                                ["version"] = "v1",
                                ["connections"] = new JArray(new JObject
                                {
                                    ["name"] = "books",
                                    ["sql"] = new JObject { ["server"] = "127.0.0.1,1", ["database"] = "AED_T", ["user"] = "reader",
                                        ["password"] = AgentKey.Seal((string)jwk["n"], (string)jwk["e"], "pw-secret", AgentKey.PlaceOf("ws-1", "books", "sql.password")) },
                                    ["tables"] = new JArray("dbo.IV", "dbo.GL"),
                                }),
                            },
                        };
                    case 2:
                        Func<string, string, JObject> query = (id, sql) => new JObject { ["requestId"] = id, ["connection"] = "books", ["kind"] = "source.query", ["body"] = new JObject { ["sql"] = sql } };
                        return new JObject { ["approval"] = "approved", ["commands"] = new JArray(query("c1", "SELECT [x] FROM [dbo].[Payroll]"), query("c2", "SELECT * FROM dbo.GL"), query("c3", "DELETE FROM dbo.IV")) };
                    default:
                        return new JObject { ["turnedOff"] = true, ["reason"] = "Turned off by Alex." };
                }
            };
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    Task.Run(() =>
                    {
                        var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                        var bytes = Encoding.UTF8.GetBytes(answer(context.Request.Url.AbsolutePath, body).ToString(Formatting.None));
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    });
                }
            });
            var setup = Path.Combine(dir, "setup.json");
            File.WriteAllText(setup, new JObject
            {
                ["brirador"] = new JObject
                {
                    ["baseUrl"] = "http://127.0.0.1:" + port, ["agentId"] = "PC-T",
                    ["workspaces"] = new JArray(new JObject { ["workspaceId"] = "ws-1", ["workspaceName"] = "ABC", ["token"] = "ist_t", ["kind"] = "autocount", ["readTables"] = new JArray("dbo.IV") }),
                },
            }.ToString());
            var host = new AgentHost(setup, Silent, Path.Combine(dir, "agent.key"));
            try
            {
                host.Reload(); // the mailboxes, without the status pipe (one name per machine under Mono)
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while ((results.Count < 3 || polls.Count < 3) && DateTime.UtcNow < deadline) Thread.Sleep(100);
                Thread.Sleep(300);
                var seen = polls.ToList();
                Assert.True(seen.Count >= 3, "polls: " + seen.Count);
                Assert.Equal(0, badSignatures);
                Assert.Empty((JArray)seen[0]["connections"]);
                Assert.Equal("v1", (string)seen[1]["configVersion"]);
                Assert.True((bool)seen[1]["pending"]);
                var announced = (JObject)seen[1]["connections"].Single();
                Assert.Equal("books", (string)announced["name"]);
                Assert.Equal(new[] { "source.query" }, announced["kinds"].Select(k => (string)k));
                Assert.DoesNotContain(seen, p => p.ToString().Contains("pw-secret") || p.ToString().Contains("ist_t"));
                Assert.Equal("policy", (string)results["c1"]["error"]["kind"]);
                Assert.Equal("notShared", (string)results["c2"]["error"]["kind"]);
                Assert.Equal("policy", (string)results["c3"]["error"]["kind"]);
                var status = (JObject)StatusPipeServer.Status(host)["workspaces"].Single();
                Assert.Equal("off", (string)status["state"]);
                Assert.Equal("Turned off by Alex.", (string)status["problem"]);
                Assert.Empty((JArray)status["connections"]);
            }
            finally
            {
                host.Dispose();
                listener.Stop();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ACommandDroppedAfterTheMailboxRestartsRunsAndIsAnswered()
        {
            var dir = Path.Combine(Path.GetTempPath(), "vx-cloud-" + Guid.NewGuid().ToString("N"));
            var port = FreePort().ToString();
            Directory.CreateDirectory(Path.Combine(dir, "ws-c", "commands"));
            File.WriteAllText(Path.Combine(dir, "config.json"), "{version:'v1',connections:[{name:'books',sql:{server:'127.0.0.1,1',database:'AED_T',user:'reader',password:{seal:'pw'}},tables:['dbo.IV']}]}");
            File.WriteAllText(Path.Combine(dir, "setup.json"), "{brirador:{baseUrl:'http://127.0.0.1:" + port + "',agentId:'PC-C',workspaces:[{workspaceId:'ws-c',workspaceName:'C',token:'ist_c',kind:'autocount'}]}}");
            new Thread(() => BriradorCloud.Program.Main(new[] { port, dir })) { IsBackground = true }.Start();
            var host = new AgentHost(Path.Combine(dir, "setup.json"), Silent, Path.Combine(dir, "agent.key"));
            Action<int> polls = count => { for (var until = DateTime.UtcNow.AddSeconds(30); (!Directory.Exists(Path.Combine(dir, "received")) || Directory.GetFiles(Path.Combine(dir, "received")).Length < count) && DateTime.UtcNow < until;) Thread.Sleep(100); };
            try
            {
                host.Reload();
                polls(2); // the config, then a long poll that waits
                host.Pause(TimeSpan.FromMinutes(1)); // the mailbox stops while its long poll waits, then starts anew
                host.Resume();
                polls(3);
                for (var i = 0; i < 4; i++)
                {
                    var result = Path.Combine(dir, "results", "c" + i + ".json");
                    File.WriteAllText(Path.Combine(dir, "ws-c", "commands", "c" + i + ".json"), "{connection:'books',kind:'source.query',body:{sql:'DELETE FROM dbo.IV'}}");
                    for (var until = DateTime.UtcNow.AddSeconds(10); !File.Exists(result) && DateTime.UtcNow < until;) Thread.Sleep(100);
                    Assert.True(File.Exists(result), "no result for c" + i);
                }
            }
            finally
            {
                host.Stop(TimeSpan.FromSeconds(10)); // as the service stops it: the poll loop ends before the key is disposed
                host.Dispose();
                Directory.Delete(dir, true);
            }
        }

        internal static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // ---- S2: the status pipe's requests, answered by the host (the pipe's ACL is Windows only) ----

        [Fact]
        public void StatusPauseAndResumeAnswerFromTheHost()
        {
            var dir = Path.Combine(Path.GetTempPath(), "vx-agent-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var setup = Path.Combine(dir, "setup.json");
            File.WriteAllText(setup, "{\"brirador\":{\"baseUrl\":\"http://127.0.0.1:9\",\"workspaces\":[{\"workspaceId\":\"ws-db\",\"workspaceName\":\"Shop\",\"token\":\"t\",\"kind\":\"database\","
                + "\"databases\":[{\"engine\":\"firebird\",\"product\":\"sqlaccount\",\"host\":\"127.0.0.1\",\"file\":\"/data/ACC.FDB\",\"readTables\":[\"dbo.ST_ITEM\"]}]}]}}");
            using (var host = new AgentHost(setup, Silent, Path.Combine(dir, "agent.key")))
            {
                host.Reload();
                var status = StatusPipeServer.Status(host);
                var workspace = (JObject)status["workspaces"].Single();
                Assert.Equal("ws-db", (string)workspace["workspaceId"]);
                Assert.Equal("database", (string)workspace["kind"]);
                Assert.Equal("127.0.0.1", (string)workspace["databases"][0]["host"]);
                Assert.Equal("dbo.ST_ITEM", (string)workspace["databases"][0]["readTables"][0]);
                Assert.Equal(host.Fingerprint, (string)status["fingerprint"]);
                host.Pause(TimeSpan.FromMinutes(5));
                status = StatusPipeServer.Status(host);
                Assert.NotNull((string)status["pausedUntilUtc"]);
                Assert.Equal("paused", (string)status["workspaces"][0]["state"]);
                host.Resume();
                Assert.Null((string)StatusPipeServer.Status(host)["pausedUntilUtc"]);
            }
            Directory.Delete(dir, true);
        }

        // ---- S1a: db.read on a SQL Account company in Firebird ----

        internal static string FirebirdPassword()
        {
            var given = Environment.GetEnvironmentVariable("VELRIRIX_FIREBIRD_PASSWORD");
            if (!string.IsNullOrEmpty(given)) return given;
            var line = File.ReadAllLines("/etc/firebird/3.0/SYSDBA.password").First(l => l.StartsWith("ISC_PASSWORD=", StringComparison.Ordinal));
            return line.Substring("ISC_PASSWORD=".Length).Trim('"');
        }

        // A Firebird company made for a test: the database at file with the given statements run; its SYSDBA connection string.
        internal static string Company(string file, params string[] sql)
        {
            var admin = new FbConnectionStringBuilder { DataSource = "127.0.0.1", Database = file, UserID = "SYSDBA", Password = FirebirdPassword(), Charset = "UTF8" }.ConnectionString;
            FbConnection.CreateDatabase(admin, 8192, true, true);
            using (var db = new FbConnection(admin))
            {
                db.Open();
                foreach (var statement in sql)
                    using (var command = new FbCommand(statement, db)) command.ExecuteNonQuery();
            }
            FbConnection.ClearAllPools();
            return admin;
        }

        // A database workspace joined with one company, and the connection Brirador asks for, as the mailbox builds it.
        static BriradorConnectionConfig Connection(string file, string password, params string[] cloudTables)
        {
            var section = JObject.Parse("{\"workspaces\":[{\"workspaceId\":\"ws-db\",\"token\":\"t\",\"kind\":\"database\",\"databases\":[{\"engine\":\"firebird\",\"product\":\"sqlaccount\","
                + "\"host\":\"127.0.0.1\",\"file\":" + JsonConvert.ToString(file) + ",\"login\":{\"user\":\"SYSDBA\",\"password\":" + JsonConvert.ToString(password) + "},\"readTables\":[\"dbo.ST_ITEM\"]}]}]}");
            var workspace = BriradorAgentConfig.FromSection(section, Silent).Workspaces.Single();
            var cloud = new JObject { ["connections"] = new JArray(new JObject { ["name"] = "acc", ["database"] = new JObject { ["engine"] = "firebird", ["host"] = "localhost", ["file"] = file } }) };
            if (cloudTables.Length > 0) cloud["connections"][0]["tables"] = new JArray(cloudTables);
            return DatabaseConnections.FromCloud(cloud, workspace, Silent, null).Single();
        }

        static JObject Read(BriradorConnectionConfig connection, string plan)
        {
            var body = new JObject { ["plan"] = JObject.Parse(plan), ["maxRows"] = 100 };
            return DbReadHandler.RunAsync(connection, body, DateTime.UtcNow.AddSeconds(30), CancellationToken.None).GetAwaiter().GetResult();
        }

        const string ItemsPlan = "{\"v\":1,\"kind\":\"rows\",\"object\":{\"schema\":\"dbo\",\"name\":\"ST_ITEM\"},\"select\":[\"DOCKEY\",\"CODE\",\"REFPRICE\"],"
            + "\"where\":{\"op\":\"cmp\",\"column\":\"STOCKGROUP\",\"cmp\":\"=\",\"param\":\"@p0\"},\"orderBy\":[[\"CODE\",false]],\"offset\":0,\"take\":10,\"count\":true,"
            + "\"parameters\":[{\"name\":\"@p0\",\"scope\":\"row\",\"column\":\"STOCKGROUP\",\"type\":\"text\",\"value\":\"HW\"}]}";

        [Fact]
        public void DbReadOnFirebirdDescribesReadsFilteredRowsAndRefusesAnUnsharedTable()
        {
            var password = FirebirdPassword();
            var file = Path.Combine(Path.GetTempPath(), "vx-agent-" + Guid.NewGuid().ToString("N") + ".fdb");
            var admin = Company(file,
                "CREATE TABLE ST_ITEM (DOCKEY INTEGER NOT NULL PRIMARY KEY, CODE VARCHAR(30) NOT NULL, STOCKGROUP VARCHAR(20), REFPRICE NUMERIC(18,4))",
                "CREATE TABLE AR_CUSTOMER (CODE VARCHAR(10) NOT NULL PRIMARY KEY, COMPANYNAME VARCHAR(100))",
                "INSERT INTO ST_ITEM VALUES (1, 'CBL-010', 'HW', 8.9)", "INSERT INTO ST_ITEM VALUES (2, 'ANT-001', 'HW', 12.5)",
                "INSERT INTO ST_ITEM VALUES (3, 'SVC-INST', 'SVC', 150)", "INSERT INTO AR_CUSTOMER VALUES ('300-A001', 'ABC Trading')");
            try
            {
                var connection = Connection(file, password, "dbo.ST_ITEM", "dbo.AR_CUSTOMER");
                Assert.Null(connection.DatabaseProblem);
                Assert.Equal(new[] { "db.read" }, connection.Kinds);

                var described = DbReadWire.ReadAnswer(Read(connection, "{\"v\":1,\"kind\":\"describe\",\"describe\":[{\"schema\":\"dbo\",\"name\":\"ST_ITEM\"}]}")).Single();
                Assert.Equal(new[] { "DOCKEY", "CODE", "STOCKGROUP", "REFPRICE" }, described.Rows.Select(r => (string)r[2]));

                var packed = Read(connection, ItemsPlan);
                Assert.Equal(DbReadWire.Encoding, (string)packed["encoding"]);
                var sets = DbReadWire.ReadAnswer(packed);
                Assert.Equal(new[] { "ANT-001", "CBL-010" }, sets[0].Rows.Select(r => (string)r[1]));
                Assert.Equal(12.5m, (decimal)sets[0].Rows[0][2]);
                Assert.Equal(2L, Convert.ToInt64(sets[1].Rows[0][0]));

                var customers = "{\"v\":1,\"kind\":\"rows\",\"object\":{\"schema\":\"dbo\",\"name\":\"AR_CUSTOMER\"},\"select\":[\"CODE\"],\"offset\":0,\"take\":10,\"count\":false}";
                Refused("notShared", () => Read(connection, customers));
            }
            finally
            {
                FbConnection.ClearAllPools();
                FbConnection.DropDatabase(admin);
            }
        }

        // What a database connection may read, decided before any database is opened.
        [Theory]
        [InlineData("ST_ITEM", new[] { "dbo.ST_ITEM" }, null)]
        [InlineData("AR_CUSTOMER", new[] { "dbo.ST_ITEM", "dbo.AR_CUSTOMER" }, "notShared")]
        [InlineData("GL_ACC", new[] { "dbo.ST_ITEM" }, "policy")]
        [InlineData("RDB$RELATIONS", new string[0], "policy")]
        public void DbReadObjectRules(string table, string[] cloudTables, string refusal)
        {
            var connection = Connection("/nowhere/ACC.FDB", "pw", cloudTables);
            if (cloudTables.Length == 0) Assert.True(connection.AnyTableSetUp);
            var access = DatabaseConnections.Access(connection, SqlGuard.NormalizeTableName("dbo." + table));
            Assert.Equal(refusal == null ? ObjectAccess.Allowed : refusal == "notShared" ? ObjectAccess.NotShared : ObjectAccess.NotSetUp, access);
            if (refusal != null)
                Refused(refusal, () => Read(connection, ItemsPlan.Replace("ST_ITEM", table)));
        }

        // ---- S1b: source.query refuses without a database; S1c: source.probe's allowlist ----

        static BriradorConnectionConfig SqlConnection()
        {
            var section = JObject.Parse("{\"connections\":[{\"name\":\"books\",\"sql\":\"Server=127.0.0.1,1;Database=AED_T;User ID=r;Password=p\",\"tables\":[\"dbo.IV\",\"dbo.GL\"]}]}");
            var connection = BriradorAgentConfig.FromSection(section, Silent).Connections.Single();
            connection.ShareOnly(SharedTables.Canonical(new[] { "dbo.IV" }));
            return connection;
        }

        [Fact]
        public void SourceQueryRefusesAnEmptyStatement()
        {
            Refused("policy", () => SourceQueryHandler.Prepare(SqlConnection(), new JObject { ["sql"] = "" }));
        }

        // The guard reads a statement as T-SQL does: each relation of a parenthesised join, statements with no semicolon between, comments to the line's end.
        [Theory]
        [InlineData("SELECT i.[DocNo] FROM ([dbo].[Payroll] g JOIN [dbo].[IV] i ON i.[DocKey] = g.[DocKey])", "policy")]
        [InlineData("SELECT [DocNo] FROM [dbo].[IV] CHECKPOINT", "policy")]
        [InlineData("SELECT [DocNo] FROM [dbo].[IV] -- page one\fit's the invoices\nWHERE [DocNo] = 'I-1'", null)]
        public void SourceQueryGuardReadsTheStatementAsTheServerDoes(string sql, string refusal)
        {
            if (refusal == null) SourceQueryHandler.Prepare(SqlConnection(), new JObject { ["sql"] = sql });
            else Refused(refusal, () => SourceQueryHandler.Prepare(SqlConnection(), new JObject { ["sql"] = sql }));
        }

        [Fact]
        public void SourceProbeDescribesAllowlistedTablesAndNamesTheUnsharedOnes()
        {
            var prepared = ProbeHandler.Prepare(SqlConnection(), JObject.Parse("{\"tables\":[\"dbo.IV\",\"[dbo].[GL]\"]}"));
            Assert.Equal(new[] { "dbo.IV" }, prepared.Tables);
            Assert.Equal(new[] { "dbo.GL" }, prepared.NotShared);
        }

        // The check answer's workspace kind and product give the join; a database of either product joins as a database.
        [Theory]
        [InlineData("autocount", null, "autocount")]
        [InlineData("database", "sqlaccount", "sqlaccount")]
        [InlineData("database", "autocount", "database")]
        [InlineData("database", "other", null)]
        public void PairingCheckGivesTheJoinOfTheWorkspace(string kind, string product, string join)
        {
            Assert.Equal(join, PairingClient.ReadCheck(200, new JObject { ["workspaceName"] = "ABC", ["kind"] = kind, ["product"] = product }).JoinKind);
        }

        // ---- the agent key: what the self-test leaves out ----

        [Fact]
        public void PollSignaturesAreNoPairSignaturesAndUnreadableOnesDoNotVerify()
        {
            var key = Key.Value;
            Assert.False(AgentKey.VerifyPair(key.ToJwk(), "ws-1", "PC", 1790000000L, key.SignPoll("ws-1", "PC", 1790000000L)));
            var signature = key.SignPair("4K7QM2XP9", "PC", 5);
            Assert.False(AgentKey.VerifyPair(Other.Value.ToJwk(), "4K7QM2XP9", "PC", 5, signature));
            Assert.False(AgentKey.VerifyPair(key.ToJwk(), "4K7QM2XP9", "PC", 5, "%%%"));
            Assert.False(AgentKey.Verify(new JObject { ["kty"] = "EC" }, signature, "x"));
            Assert.Null(AgentKey.FingerprintOf("not base64!"));
        }

        // ---- C1 --protect and C3 --fingerprint ----

        [Collection("VelriRix.exe folder")]
        public class CliModes
        {
            [Fact]
            public void ProtectPrintsADpapiValueThatRevealsHere()
            {
                var output = RunCli("--protect", "s3cret-ä");
                Assert.StartsWith("dpapi:", output.Trim());
                Assert.Equal("s3cret-ä", SecretProtector.Reveal(output.Trim()));
            }

            [Fact]
            public void FingerprintCreatesTheKeyBesideTheProgramOnceAndShowsIt()
            {
                var path = AgentKey.DefaultPath;
                var kept = File.Exists(path) ? File.ReadAllText(path) : null;
                try
                {
                    File.Delete(path);
                    var first = RunCli("--fingerprint");
                    var second = RunCli("--fingerprint");
                    Assert.StartsWith("Created ", first);
                    Assert.StartsWith("Agent key ", second);
                    using (var key = AgentKey.LoadOrCreate(path, out var created))
                        Assert.Contains("Fingerprint: " + key.Fingerprint + Environment.NewLine + "Key id:      " + key.KeyId, second);
                }
                finally
                {
                    if (kept == null) File.Delete(path); else File.WriteAllText(path, kept);
                }
            }
        }

        static string RunCli(params string[] args)
        {
            var was = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try
            {
                int code;
                Assert.True(AgentCli.TryRun(args, out code));
                Assert.Equal(0, code);
            }
            finally
            {
                Console.SetOut(was);
            }
            return text.ToString();
        }
    }
}
