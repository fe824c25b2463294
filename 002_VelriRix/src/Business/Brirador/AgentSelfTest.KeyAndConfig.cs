using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// The agent key, setup.json's connections, the configuration Brirador pushes (sealed secrets, and a
    /// signed mailbox against <see cref="PollTestServer"/>) and the preparation of source.query.
    /// </summary>
    public static partial class AgentSelfTest
    {
        /// <summary>The book the AutoCount stand-in keeps for the checks that write to AutoCount.</summary>
        private static readonly string SyntheticBook = Path.Combine(Path.GetTempPath(), "brirador-selftest-" + Guid.NewGuid().ToString("N") + ".json");

        /// <summary>The key of the mailbox CloudMailboxLoopbackChecks runs; its fake checks the polls with it.</summary>
        private static AgentKey cloudAgentKey;

        private const string CloudFetchTicket = "ft_selftest_cloud";

        /// <summary>An invoice of the synthetic book's debtor and item.</summary>
        private static JObject CloudModelPayload
        {
            get
            {
                return JObject.Parse("{\"DebtorCode\":\"300-T003\",\"DocDate\":\"2026-10-02\",\"Description\":\"Brirador self-test\","
                    + "\"details\":[{\"ItemCode\":\"CAT6-305\",\"Qty\":\"4\",\"UnitPrice\":\"285.00\"}]}");
            }
        }

        /// <summary>An AutoCount side with every field, naming the synthetic book.</summary>
        private static JObject SyntheticAutoCount()
        {
            return new JObject
            {
                ["server"] = "localhost\\A2006",
                ["database"] = SyntheticBook,
                ["dbUsername"] = "sa",
                ["dbPassword"] = "P@ss-CLOUD",
                ["user"] = "ADMIN",
                ["password"] = "P@ss-CLOUD"
            };
        }

        /// <summary>Writes the synthetic book: its user, a debtor and an item.</summary>
        private static void WriteSyntheticBook()
        {
            File.WriteAllText(SyntheticBook, "{\"Users\":[{\"UserID\":\"ADMIN\",\"Password\":\"P@ss-CLOUD\"}],"
                + "\"Debtor\":[{\"AccNo\":\"300-T003\",\"CompanyName\":\"Tan Brothers\",\"CurrencyCode\":\"MYR\",\"ControlAccount\":\"300-0000\"}],"
                + "\"Item\":[{\"ItemCode\":\"CAT6-305\",\"Description\":\"Cat6 cable 305 m\",\"BaseUOM\":\"BOX\"}],"
                + "\"ItemUOM\":[{\"ItemCode\":\"CAT6-305\",\"UOM\":\"BOX\",\"Rate\":1}],"
                + "\"GLMast\":[{\"AccNo\":\"300-0000\",\"Description\":\"Trade debtors\",\"SpecialAccType\":\"SDC\"},{\"AccNo\":\"500-0000\",\"Description\":\"Sales\"}]}");
        }

        /// <summary>What the cloud fake pushes: the synthetic book, its passwords sealed to the mailbox's key, writing invoices.</summary>
        private static JObject CloudConfig()
        {
            var autocount = SyntheticAutoCount();
            foreach (var field in new[] { "dbPassword", "password" })
                autocount[field] = AgentKey.Seal(cloudAgentKey.Modulus, cloudAgentKey.Exponent, (string)autocount[field],
                    AgentKey.PlaceOf("134", "autocount", "autocount." + field));
            return new JObject
            {
                ["version"] = "v1",
                ["connections"] = new JArray(new JObject
                {
                    ["name"] = "autocount",
                    ["autocount"] = autocount,
                    ["documents"] = new JObject { ["ARInvoice"] = new JArray("create") }
                })
            };
        }

        /// <summary>Serves every request of one connection until it closes.</summary>
        private static void ServeOne(TcpClient client, Func<FakeRequest, Tuple<int, string>> handler)
        {
            using (client)
            {
                try
                {
                    while (ServeOneAsync(client.GetStream(), handler).GetAwaiter().GetResult()) { }
                }
                catch (Exception) { }
            }
        }

        /// <summary>True when a poll carries this key and its signature over the workspace, the agent and a timestamp of now.</summary>
        private static bool VerifySignedPoll(string body, AgentKey key, string workspaceId, string agentId)
        {
            var poll = JObject.Parse(body);
            var jwk = poll["agentKey"] as JObject;
            var timestamp = poll["timestamp"] != null && poll["timestamp"].Type == JTokenType.Integer ? (long)poll["timestamp"] : 0L;
            return jwk != null && (string)jwk["n"] == key.Modulus && (string)jwk["e"] == key.Exponent
                && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) < 300
                && AgentKey.VerifyPoll(jwk, workspaceId, agentId, timestamp, (string)poll["signature"]);
        }

        private static void AgentKeyChecks(Runner r)
        {
            r.Check("agent key: the key id is the RFC 7638 thumbprint", () =>
                AgentKey.Thumbprint(RfcExampleModulus, "AQAB") == "NzbLsXh8uDCcd-6MNwXF4W_7noWXFZAfHkxZsRGC9Xs");
            using (var key = AgentKey.CreateEphemeral(2048))
            using (var other = AgentKey.CreateEphemeral(1024))
            {
                const long time = 1790000000;
                var signature = key.SignPoll("134", "SELFTEST", time);
                r.Check("agent key: a poll signature covers the workspace, the agent and the time, by this key", () =>
                    AgentKey.VerifyPoll(key.ToJwk(), "134", "SELFTEST", time, signature)
                    && !AgentKey.VerifyPoll(key.ToJwk(), "135", "SELFTEST", time, signature)
                    && !AgentKey.VerifyPoll(key.ToJwk(), "134", "OTHER", time, signature)
                    && !AgentKey.VerifyPoll(key.ToJwk(), "134", "SELFTEST", time + 1, signature)
                    && !AgentKey.VerifyPoll(other.ToJwk(), "134", "SELFTEST", time, signature)
                    && !AgentKey.VerifyPoll(key.ToJwk(), "134", "SELFTEST", time, "bm90IGEgc2lnbmF0dXJl"));
                r.Check("agent key: it travels as kty, n and e, never d", () =>
                {
                    var jwk = key.ToJwk();
                    return jwk.Count == 3 && (string)jwk["kty"] == "RSA" && (string)jwk["n"] == key.Modulus
                        && (string)jwk["e"] == key.Exponent && key.KeyId == AgentKey.Thumbprint(key.Modulus, key.Exponent);
                });

                var place = AgentKey.PlaceOf("134", "autocount", "sql.password");
                var sealedValue = AgentKey.Seal(key.Modulus, key.Exponent, "selftest-ÄÖ-secret", place);
                var parts = sealedValue.Split('.');
                parts[2] = (parts[2][0] == 'A' ? "B" : "A") + parts[2].Substring(1);
                r.Check("agent key: a sealed secret opens with its key for its place", () =>
                    AgentKey.IsSealed(sealedValue) && sealedValue.IndexOf("selftest", StringComparison.Ordinal) < 0
                    && key.Unseal(sealedValue, place) == "selftest-ÄÖ-secret"
                    && !AgentKey.IsSealed("selftest-sql") && !AgentKey.IsSealed(null));
                r.Check("agent key: a sealed secret does not open with another key", () => FailsToOpen(() => other.Unseal(sealedValue, place)));
                r.Check("agent key: a sealed secret does not open for another workspace, connection or field", () =>
                    FailsToOpen(() => key.Unseal(sealedValue, AgentKey.PlaceOf("135", "autocount", "sql.password")))
                    && FailsToOpen(() => key.Unseal(sealedValue, AgentKey.PlaceOf("134", "sneaky", "sql.password")))
                    && FailsToOpen(() => key.Unseal(sealedValue, AgentKey.PlaceOf("134", "autocount", "autocount.password"))));
                r.Check("agent key: a malformed or altered sealed value does not open", () =>
                    FailsToOpen(() => key.Unseal("selftest-sql", place))
                    && FailsToOpen(() => key.Unseal(sealedValue.Substring(0, sealedValue.LastIndexOf('.')), place))
                    && FailsToOpen(() => key.Unseal(string.Join(".", parts), place)));
            }

            var folder = Path.Combine(Path.GetTempPath(), "brirador-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var path = Path.Combine(folder, "brirador-agent.key");
                bool created, again;
                string first, second;
                using (var key = AgentKey.LoadOrCreate(path, out created)) first = key.KeyId;
                using (var key = AgentKey.LoadOrCreate(path, out again)) second = key.KeyId;
                var stored = File.ReadAllText(path);
                r.Check("agent key: created once, kept protected for this PC, and opened again", () =>
                    created && !again && first == second && SecretProtector.IsProtected(stored)
                    && stored.IndexOf("RSAKeyValue", StringComparison.Ordinal) < 0);
                File.WriteAllText(path, "<RSAKeyValue><Modulus>" + RfcExampleModulus + "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                r.Check("agent key: a key file that is not protected for this PC does not open", () => FailsToOpen(() => AgentKey.LoadOrCreate(path, out again)));
                File.WriteAllText(path, "dpapi:" + Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }));
                r.Check("agent key: a damaged key file does not open", () => FailsToOpen(() => AgentKey.LoadOrCreate(path, out again)));
            }
            finally
            {
                try { Directory.Delete(folder, recursive: true); } catch (Exception) { }
            }
        }

        private static void ConfigChecks(Runner r)
        {
            var silent = NLog.LogManager.CreateNullLogger();
            var section = new JObject
            {
                ["baseUrl"] = "https://example.invalid/",
                ["workspaceId"] = 134,
                ["token"] = "ist_config_selftest",
                ["connections"] = new JArray(
                    new JObject { ["name"] = "sql", ["sql"] = SyntheticSql, ["tables"] = new JArray("dbo.IV", "[dbo].[IVDTL]", "IV x", "a.b.c", 7) },
                    new JObject
                    {
                        ["name"] = "book", ["sql"] = SyntheticSql, ["tables"] = new JArray("dbo.IV"), ["autocount"] = SyntheticAutoCount(),
                        ["documents"] = JObject.Parse("{\"ARInvoice\":[\"create\",\"Delete\",\"CANCEL\"]}"), ["reports"] = new JArray("debtorStatement", "glListing")
                    },
                    new JObject { ["name"] = "half", ["autocount"] = new JObject { ["server"] = "localhost\\A2006", ["database"] = "AED_X" } },
                    new JObject { ["name"] = "SQL", ["sql"] = SyntheticSql })
            };
            var config = BriradorAgentConfig.FromSection(section, silent);
            var sql = config.FindConnection("sql");
            var book = config.FindConnection("book");
            r.Check("config: tables kept in canonical form, a name that is not schema.name left out", () =>
                sql.Tables.SetEquals(new[] { SqlGuard.NormalizeTableName("dbo.IV"), SqlGuard.NormalizeTableName("dbo.IVDTL") }));
            r.Check("config: a connection with SQL only announces exactly source.query", () => string.Join(",", sql.Kinds) == "source.query");
            r.Check("config: an AutoCount side adds erp.command, and erp.report with a known report", () =>
                string.Join(",", book.Kinds) == "source.query,erp.command,erp.report"
                && book.Reports.SetEquals(new[] { "debtorStatement" }) && book.DatabaseName == SyntheticBook);
            r.Check("config: documents allow the known operations in any case, nothing else", () =>
                book.IsOperationAllowed("ARInvoice", "create") && book.IsOperationAllowed("ARInvoice", "cancel")
                && !book.IsOperationAllowed("ARInvoice", "delete") && !book.IsOperationAllowed("ARInvoice", "update")
                && !book.IsOperationAllowed("SalesOrder", "create"));
            r.Check("config: a connection with nothing usable and a repeated name are ignored", () =>
                config.FindConnection("half") == null && config.Connections.Count == 2);
            r.Check("config: setup.json's workspace id and token serve its connections", () =>
                config.Workspaces.Count == 1 && config.Workspaces[0].Legacy && config.Workspaces[0].WorkspaceId == "134"
                && config.Workspaces[0].Token == "ist_config_selftest" && config.IsComplete);
            r.Check("config: sharing leaves the unshared tables out and names them", () =>
            {
                var unshared = sql.ShareOnly(new HashSet<string> { SqlGuard.NormalizeTableName("dbo.IV") });
                return unshared.Count == 1 && unshared[0].IndexOf("IVDTL", StringComparison.Ordinal) >= 0
                    && sql.Tables.Count == 1 && sql.IsNotShared(SqlGuard.NormalizeTableName("dbo.IVDTL"))
                    && !sql.IsNotShared(SqlGuard.NormalizeTableName("dbo.IV"));
            });
            r.Check("config: a Brirador address is https, http only on this PC, and without credentials", () =>
                BriradorAgentConfig.FromSection(JObject.Parse("{\"baseUrl\":\"http://example.invalid\"}"), silent).BaseUrl == null
                && BriradorAgentConfig.FromSection(JObject.Parse("{\"baseUrl\":\"https://u:p@example.invalid\"}"), silent).BaseUrl == null
                && BriradorAgentConfig.FromSection(JObject.Parse("{\"baseUrl\":\"http://127.0.0.1:8080/\"}"), silent).BaseUrl == "http://127.0.0.1:8080"
                && config.BaseUrl == "https://example.invalid");
            book.WritesAllowedHere = false;
            r.Check("config: writing turned off on this PC withdraws erp.command", () => !book.Kinds.Contains("erp.command"));
            r.Throws("config: writing turned off on this PC refuses a write", "policy", () =>
                ErpCommandHandler.Validate(book, JObject.Parse("{\"operation\":\"create\",\"model\":{\"type\":\"ARInvoice\",\"payload\":{}}}")));
        }

        private static void CloudConfigChecks(Runner r)
        {
            var silent = NLog.LogManager.CreateNullLogger();
            using (var key = AgentKey.CreateEphemeral(2048))
            using (var other = AgentKey.CreateEphemeral(1024))
            {
                Func<AgentKey, string, string, string> seal = (to, name, field) =>
                    AgentKey.Seal(to.Modulus, to.Exponent, "selftest-sql", AgentKey.PlaceOf("134", name, field));
                Func<string, string, JObject> sqlOf = (name, password) => new JObject
                {
                    ["name"] = name,
                    ["sql"] = new JObject { ["server"] = "127.0.0.1,1", ["database"] = "AED_SELFTEST", ["user"] = "selftest", ["password"] = password },
                    ["tables"] = new JArray("dbo.IV")
                };
                var autocount = SyntheticAutoCount();
                autocount["dbPassword"] = seal(key, "book", "autocount.dbPassword");
                autocount["password"] = seal(key, "book", "autocount.password");
                var swapped = SyntheticAutoCount();
                swapped["dbPassword"] = seal(key, "swapped", "autocount.password");
                swapped["password"] = seal(key, "swapped", "autocount.dbPassword");
                var pushed = new JObject
                {
                    ["version"] = "v1",
                    ["connections"] = new JArray(
                        sqlOf("autocount", seal(key, "autocount", "sql.password")),
                        sqlOf("otherkey", seal(other, "otherkey", "sql.password")),
                        sqlOf("moved", seal(key, "autocount", "sql.password")),
                        sqlOf("plain", "selftest-sql"),
                        new JObject { ["name"] = "book", ["autocount"] = autocount, ["documents"] = JObject.Parse("{\"ARInvoice\":[\"create\"]}") },
                        new JObject { ["name"] = "swapped", ["autocount"] = swapped })
                };
                var connections = BriradorAgentConfig.FromCloud(pushed, "134", key, silent);
                r.Check("cloud config: a SQL password sealed to this key opens into the connection string", () =>
                {
                    var builder = new SqlConnectionStringBuilder(connections.First(c => c.Name == "autocount").SqlConnectionString);
                    return builder.UserID == "selftest" && builder.Password == "selftest-sql" && builder.InitialCatalog == "AED_SELFTEST"
                        && builder.DataSource == "127.0.0.1,1";
                });
                r.Check("cloud config: a password sealed to another key, for another connection or not sealed drops its connection", () =>
                    string.Join(",", connections.Select(c => c.Name)) == "autocount,book",
                    () => string.Join(",", connections.Select(c => c.Name)));
                r.Check("cloud config: AutoCount passwords open for their own fields", () =>
                {
                    var book = connections.First(c => c.Name == "book");
                    return (string)book.AutoCount["dbPassword"] == "selftest-sql" && (string)book.AutoCount["password"] == "selftest-sql"
                        && string.Join(",", book.Kinds) == "erp.command" && book.IsOperationAllowed("ARInvoice", "create");
                });
                r.Check("cloud config: a Book's own login completes an AutoCount side Brirador sends without one", () =>
                {
                    var bare = new JObject { ["server"] = "localhost\\A2006", ["database"] = "AED_ABC" };
                    var list = BriradorAgentConfig.FromCloud(new JObject { ["connections"] = new JArray(new JObject { ["name"] = "book", ["autocount"] = bare }) },
                        "134", key, silent, new BookRef { Server = "localhost\\A2006", Database = "AED_ABC" },
                        new BookLogin { SqlUser = "reader", SqlPassword = "pw-sql", AutoCountUser = "ADMIN", AutoCountPassword = "pw-ac" });
                    var none = BriradorAgentConfig.FromCloud(new JObject { ["connections"] = new JArray(new JObject { ["name"] = "book", ["autocount"] = bare }) },
                        "134", key, silent);
                    return list.Count == 1 && (string)list[0].AutoCount["password"] == "pw-ac" && (string)list[0].AutoCount["dbUsername"] == "reader"
                        && none.Count == 0;
                });

                var server = new PollTestServer
                {
                    polls = new ConcurrentQueue<JObject>(),
                    resultPosts = new ConcurrentQueue<JObject>(),
                    listener = new TcpListener(IPAddress.Loopback, 0)
                };
                server.handler = server.Handle;
                server.listener.Start();
                Task.Run(server.AcceptLoopAsync);
                try
                {
                    using (var mailbox = new MailboxClient(BriradorAgentConfig.FromSection(new JObject
                    {
                        ["baseUrl"] = "http://127.0.0.1:" + ((IPEndPoint)server.listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture),
                        ["workspaceId"] = 134,
                        ["token"] = "ist_selftest_token",
                        ["agentId"] = "SELFTEST-CLOUD"
                    }, silent), key))
                    {
                        mailbox.Start();
                        var waited = Stopwatch.StartNew();
                        while ((server.resultPosts.IsEmpty || server.pollCount < 3) && waited.Elapsed < TimeSpan.FromSeconds(30))
                            Thread.Sleep(100);
                        mailbox.Stop(TimeSpan.FromSeconds(5));
                    }
                }
                finally
                {
                    server.listener.Stop();
                }
                server.pollList = server.polls.ToList();
                server.result = server.resultPosts.SelectMany(post => (JArray)post["results"]).OfType<JObject>()
                    .FirstOrDefault(x => (string)x["requestId"] == "c1");

                r.Check("cloud config: every poll is signed with the key it carries", server.PollsWereSigned, server.DescribePolls);
                r.Check("cloud config: nothing is announced before Brirador pushes its configuration", server.FirstPollHasNoConnections);
                r.Check("cloud config: a pushed connection with a sealed SQL password is announced as source.query, with its version",
                    server.SecondPollListsConnection);
                r.Check("cloud config: a query of a table the pushed connection does not list is refused by policy",
                    server.QueryWasRefusedByPolicy, server.DescribeResult);
                r.Check("cloud config: no poll carries the token or the SQL password", server.PollsCarryNoSecrets);
            }
        }

        private static void SourceQueryChecks(Runner r)
        {
            var connection = new BriradorConnectionConfig { Name = "autocount", SqlConnectionString = SyntheticSql };
            foreach (var table in new[] { "dbo.IV", "dbo.IVDTL", "dbo.Payroll" })
                connection.Tables.Add(SqlGuard.NormalizeTableName(table));
            connection.ShareOnly(new HashSet<string> { SqlGuard.NormalizeTableName("dbo.IV"), SqlGuard.NormalizeTableName("dbo.IVDTL") });
            Func<string, PreparedQuery> prepare = json => SourceQueryHandler.Prepare(connection, JObject.Parse(json));

            r.Check("source.query: a read with its parameters, its timeout capped", () =>
            {
                var query = prepare("{\"sql\":\"SELECT [DocNo] FROM [dbo].[IV] WHERE [DocKey] = @p0\","
                    + "\"parameters\":[{\"name\":\"@p0\",\"type\":\"BigInt\",\"value\":7}],\"commandTimeoutSeconds\":9999,\"maxRows\":10}");
                return query.Sql == "SELECT [DocNo] FROM [dbo].[IV] WHERE [DocKey] = @p0"
                    && query.Parameters.Single().ParameterName == "@p0" && Equals(query.Parameters[0].Value, 7L)
                    && query.CommandTimeoutSeconds == SourceQueryHandler.MaxCommandTimeoutSeconds && query.MaxRows == 10;
            });
            r.Check("source.query: without limits it takes the defaults; a row limit is capped", () =>
            {
                var query = prepare("{\"sql\":\"SELECT COUNT_BIG(*) FROM [dbo].[IVDTL]\"}");
                return query.Parameters.Count == 0 && query.CommandTimeoutSeconds == SourceQueryHandler.DefaultCommandTimeoutSeconds
                    && query.MaxRows == SourceQueryHandler.DefaultMaxRows
                    && prepare("{\"sql\":\"SELECT 1 FROM [dbo].[IV]\",\"maxRows\":999999999}").MaxRows == SourceQueryHandler.MaxRows;
            });
            r.Throws("source.query refuses a write", "policy", () => prepare("{\"sql\":\"DELETE FROM [dbo].[IV]\"}"));
            r.Throws("source.query refuses a table not on the allowlist", "policy", () => prepare("{\"sql\":\"SELECT * FROM [dbo].[GLDTL]\"}"));
            r.Throws("source.query refuses a table its owner has not shared here", "notShared", () => prepare("{\"sql\":\"SELECT * FROM [dbo].[Payroll]\"}"));
            r.Throws("source.query refuses a shared table joined to an unshared one", "notShared", () =>
                prepare("{\"sql\":\"SELECT i.[DocNo] FROM [dbo].[IV] i JOIN [dbo].[Payroll] p ON p.[DocKey] = i.[DocKey]\"}"));
            r.Throws("source.query refuses an unshared table joined to one not on the allowlist as policy", "policy", () =>
                prepare("{\"sql\":\"SELECT * FROM [dbo].[Payroll] p, [dbo].[GLDTL] g\"}"));
            r.Throws("source.query refuses a connection without SQL", "policy", () =>
                SourceQueryHandler.Prepare(new BriradorConnectionConfig { Name = "book", AutoCount = SyntheticAutoCount() },
                    JObject.Parse("{\"sql\":\"SELECT * FROM [dbo].[IV]\"}")));
            r.Throws("source.query requires a body", "validation", () => SourceQueryHandler.Prepare(connection, null));
            r.Throws("source.query refuses a row limit that is not a positive whole number", "validation", () =>
                prepare("{\"sql\":\"SELECT * FROM [dbo].[IV]\",\"maxRows\":0}"));
            r.Throws("source.query refuses a timeout given as text", "validation", () =>
                prepare("{\"sql\":\"SELECT * FROM [dbo].[IV]\",\"commandTimeoutSeconds\":\"15\"}"));
            r.Throws("source.query refuses a parameter without @", "validation", () =>
                prepare("{\"sql\":\"SELECT * FROM [dbo].[IV]\",\"parameters\":[{\"name\":\"p0\",\"type\":\"Int\",\"value\":1}]}"));
        }
    }
}
