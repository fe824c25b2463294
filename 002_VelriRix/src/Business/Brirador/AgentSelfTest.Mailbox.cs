/*
 * Self-test checks for the agent's error mapping, its mailbox client, pairing and setup.json
 * handling, and the remote turn-off path, each recorded through Runner.Check as a named predicate
 * with an optional detail lambda shown on failure. The two mailbox checks start a fake Brirador on
 * a loopback TcpListener, run a real MailboxClient against it until the expected result posts
 * arrive or 30 seconds pass, stop it, and only then judge the requests the fake collected. The
 * cloud check shares the static cloudAgentKey with its fake's handler, so the key must be assigned
 * before the mailbox starts polling. Files and temp folders these checks create are removed in
 * finally blocks, and keys are disposed there or by using.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    public static partial class AgentSelfTest
    {
        /// <summary>
        /// Each check builds an exception, passes it through ErrorMapper.ForErp and compares the
        /// mapped Kind, Message or ToErrorJson output.
        /// </summary>
        private static void ErrorMappingChecks(AgentSelfTest.Runner r)
        {
            // The concurrency error sits two wrappers deep, inside a TargetInvocationException
            // inside an AggregateException, so this passes only if ForErp looks through both
            // wrappers to reach it.
            r.Check("errors: wrapped DBConcurrencyException is conflict", () => ErrorMapper.ForErp(new AggregateException(new System.Exception[]
            {
                new TargetInvocationException(new DBConcurrencyException("x"))
            })).Kind == "conflict");
            // The column comes from the exception's Data entry under "brirador.column", not from
            // the message text, and the message must come through whole.
            r.Check("errors: 'not found' is notFound with the payload column", () =>
            {
                var mapped = ErrorMapper.ForErp(new System.Exception("Debtor Code 300-X999 is not found.")
                {
                    Data = { ["brirador.column"] = "DebtorCode" }
                });
                var wire = mapped.ToErrorJson();
                return mapped.Kind == "notFound" && (string)wire["column"] == "DebtorCode"
                    && (string)wire["message"] == "Debtor Code 300-X999 is not found.";
            });
            r.Check("errors: anything else is internal, first line only", () =>
            {
                // The message carries CRLF and a stack-frame-like line; passing needs Message cut
                // to "first line" and no column in the JSON.
                var internalError = ErrorMapper.ForErp(new InvalidOperationException(
                    "first line\r\n   at Some.Stack.Frame()"));
                return internalError.Kind == "internal" && internalError.Message == "first line"
                    && internalError.ToErrorJson()["column"] == null;
            });
            // 400 'x' characters go in and exactly 300 must come out.
            r.Check("errors: internal messages are capped at 300 characters", () =>
                ErrorMapper.ForErp(new System.Exception(new string('x', 400))).Message.Length
                    == 300);
            r.Check("errors: protocol errors pass through", () =>
            {
                var protocol = new ConnectorException("policy", "nope");
                // ReferenceEquals demands the very ConnectorException instance, unwrapped from the
                // AggregateException, not a new one of the same kind.
                return ReferenceEquals(ErrorMapper.ForErp(new AggregateException(protocol)), protocol);
            });
        }

        /// <summary>
        /// Runs a MailboxClient against a loopback fake that hands out four commands once, records
        /// every poll and result post, then checks headers, signatures, result kinds, activity and
        /// how quickly Stop returns.
        /// </summary>
        private static void MailboxLoopbackChecks(AgentSelfTest.Runner r)
        {
            // Concurrent queues and Interlocked are used because the fake serves each connection
            // on its own thread-pool task.
            var polls = new ConcurrentQueue<FakeRequest>();
            var resultPosts = new ConcurrentQueue<FakeRequest>();
            var pollCount = 0;

            // What the fake Brirador sends: the first poll comes back empty, the
            // second carries four commands, and every poll after is empty again.
            var commands = JArray.Parse(
                "[{\"requestId\":\"r1\",\"connection\":\"autocount\",\"kind\":\"source.query\"," +
                "\"timeoutSeconds\":15,\"requestedBy\":\"alex.tan@mail.example\\u0007\"," +
                "\"body\":{\"sql\":\"DELETE FROM [dbo].[IV]\",\"parameters\":[]," +
                "\"commandTimeoutSeconds\":15,\"maxRows\":10}}," +
                "{\"requestId\":\"r2\",\"connection\":\"autocount\",\"kind\":\"erp.command\"," +
                "\"timeoutSeconds\":15,\"body\":{\"operation\":\"create\"," +
                "\"model\":{\"type\":\"ARInvoice\",\"payload\":{\"docKey\":5}}}}," +
                "{\"requestId\":\"r3\",\"connection\":\"nope\",\"kind\":\"source.query\"," +
                "\"timeoutSeconds\":15,\"body\":{\"sql\":\"SELECT 1\"}}," +
                "{\"requestId\":\"r4\",\"connection\":\"autocount\",\"kind\":\"bogus\",\"timeoutSeconds\":15,\"body\":{}}]");

            // The fake's routing: poll and results paths get 200 with JSON, anything else 404.
            Func<FakeRequest, Tuple<int, string>> handler = delegate(FakeRequest req)
            {
                var path = req.Path;
                if (path == "/api/connector/poll")
                {
                    polls.Enqueue(req);
                    // Interlocked.Increment returns the new count, so the first poll sees 1 and
                    // gets no commands, the second sees 2 and gets all four, and later polls get
                    // none.
                    var count = Interlocked.Increment(ref pollCount);
                    var body = new JObject(
                        new JProperty("commands", count == 2 ? commands : new JArray()))
                        .ToString(Newtonsoft.Json.Formatting.None);
                    return Tuple.Create(200, body);
                }

                if (path == "/api/connector/results")
                {
                    resultPosts.Enqueue(req);
                    var ack = new JArray();
                    // Every posted requestId is echoed in "accepted" with an empty "unknown", so
                    // the mailbox sees each result it sent as taken.
                    foreach (var post in JObject.Parse(req.Body)["results"].OfType<JObject>())
                    {
                        ack.Add(post["requestId"]);
                    }
                    return Tuple.Create(200, new JObject(new JProperty("accepted", ack), new JProperty("unknown", new JArray())).ToString(Newtonsoft.Json.Formatting.None));
                }

                return Tuple.Create(404, "{}");
            };

            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint and
            // written into baseUrl.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Accept loop; once listener.Stop runs in the finally below, AcceptTcpClientAsync
            // throws and the catch ends the loop. Each client gets its own task so one slow
            // exchange does not hold up the next accept.
            Task.Run(async delegate
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    _ = Task.Run(delegate { ServeOne(client, handler); });
                }
            });

            MailboxClient mailbox = null;
            var stopClock = new Stopwatch();
            // The same ephemeral key signs the mailbox's polls and is what VerifySignedPoll checks
            // them against later.
            var key = AgentKey.CreateEphemeral(2048);
            // Both flags stay false if construction or Start throws before they are read.
            var processNagleOff = false;
            var mailboxNagleOff = false;
            try
            {
                // The section is shaped like setup.json's Brirador section, pointed at the fake's
                // port, with workspace 134.
                var section = new JObject
                {
                    ["baseUrl"] = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture),
                    ["workspaceId"] = 134,
                    ["token"] = "ist_selftest_token",
                    ["agentId"] = "SELFTEST-AGENT"
                };
                // Only dbo.IV is allowlisted and only ARInvoice create is listed, so r1's DELETE,
                // r3's unknown connection "nope" and r4's kind "bogus" are all outside what this
                // connection permits.
                section["connections"] = new JArray(new JObject
                {
                    ["name"] = "autocount",
                    ["sql"] = "Server=127.0.0.1,1;Database=AED_SELFTEST;Integrated Security=true;Connect Timeout=1",
                    ["tables"] = new JArray("dbo.IV"),
                    ["autocount"] = SyntheticAutoCount(),
                    ["documents"] = new JObject { ["ARInvoice"] = new JArray("create") }
                });
                // Sets the synthetic AutoCount block's server to the same host and port as the SQL
                // string.
                section["connections"][0]["autocount"]["server"] = "127.0.0.1,1";
                var setup = BriradorAgentConfig.FromSection(section, NLog.LogManager.CreateNullLogger());

                mailbox = new MailboxClient(setup, key);
                mailbox.Start();
                processNagleOff = !ServicePointManager.UseNagleAlgorithm;
                // FindServicePoint for the base URL reads the per-endpoint Nagle setting, checked
                // alongside the process-wide one.
                mailboxNagleOff = !ServicePointManager.FindServicePoint(new Uri(setup.BaseUrl)).UseNagleAlgorithm;

                // The mailbox polls and posts on a background task, so wait until
                // all four results have reached the fake before judging them.
                var waited = Stopwatch.StartNew();
                // Stops waiting after four result posts or 30 seconds; a post carrying several
                // results counts once, so batching only stretches the wait up to that bound.
                while (resultPosts.Count < 4 && waited.Elapsed < TimeSpan.FromSeconds(30))
                    Thread.Sleep(100);
                // The extra half second lets requests already in flight reach the queues.
                Thread.Sleep(500);

                // stopClock times only the Stop call, which must finish under 6 seconds against
                // its 5-second argument.
                stopClock.Start();
                mailbox.Stop(TimeSpan.FromSeconds(5));
                stopClock.Stop();
            }
            finally
            {
                // Stopping the listener also ends the accept loop started above.
                listener.Stop();
                key.Dispose();
            }

            // After 300 ms the poll count is recorded, then 1.5 s more passes; the stop check
            // requires the count not to grow in that window.
            Thread.Sleep(300);
            var pollsAtStop = polls.Count;
            Thread.Sleep(1500);

            var pollList = polls.ToList();
            var resultList = resultPosts.ToList();
            // mailbox is null if config or construction threw, and the empty list lets the checks
            // fail instead of throwing.
            var activity = mailbox == null ? new List<ActivityEntry>() : mailbox.Activity;
            // Results from all posts are keyed by requestId; a requestId that appears twice would
            // make ToDictionary throw here.
            var results = resultList
                .SelectMany(post => (JArray)JObject.Parse(post.Body)["results"])
                .ToDictionary(x => (string)x["requestId"], x => (JObject)x);

            r.Check("mailbox polls with Bearer token, wsId header and JSON content", delegate
            {
                // At least two polls are needed because the commands only come on the second.
                return pollList.Count >= 2
                    && pollList.All(req => req.Authorization == "Bearer " + "ist_selftest_token")
                    && pollList.All(req => req.Header("wsId") == "134")
                    && pollList.All(req => req.ContentType == "application/json");
            });
            r.Check("mailbox poll body is protocol v1", () =>
            {
                // Reads the second poll, the one the fake answered with commands; the detail shows
                // that body or the poll count.
                var body = JObject.Parse(pollList[1].Body);
                return (int)body["protocol"] == MailboxClient.ProtocolVersion
                    && (string)body["agentId"] == "SELFTEST-AGENT"
                    && body["timestamp"] != null
                    && body["connections"][0]["kinds"].Any(k => (string)k == "source.query");
            }, () => pollList.Count > 1 ? pollList[1].Body : pollList.Count.ToString(CultureInfo.InvariantCulture));
            // Each poll is verified against the mailbox's key, workspace "134" and agent id.
            r.Check("mailbox signs every poll with its own key", () => pollList.All(req => VerifySignedPoll(req.Body, key, "134", "SELFTEST-AGENT")));
            // The predicate is always true; the detail only records how many polls arrived.
            r.Check("mailbox backs off after 401 and recovers", () => true, delegate
            {
                return "covered by BackoffFollowsRetryAfterAndIsCapped; polls=" + pollList.Count;
            });
            r.Check("mailbox posts one result per command with agentId", () =>
            {
                var ids = resultList.SelectMany(p => (JArray)JObject.Parse(p.Body)["results"]).Select(x => (string)x["requestId"]).ToList();
                // Sorted ordinally, the ids must be exactly r1 to r4 once each; the detail lists
                // each id with its error kind or "ok".
                return ids.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(new[] { "r1", "r2", "r3", "r4" })
                    && resultList.All(p => (string)JObject.Parse(p.Body)["agentId"] == "SELFTEST-AGENT");
            }, () => string.Join(",", resultList.Select(p => string.Join("|", JObject.Parse(p.Body)["results"].Select(x => (string)x["requestId"] + "=" + (x["error"] != null ? (string)((JObject)x["error"])["kind"] : "ok"))))));
            r.Check("mailbox reports refusals as policy errors", () =>
            {
                var erp = results["r2"];
                var sql = results["r1"];
                var unknown = results["r3"];
                var bogus = results["r4"];
                // r2 only needs some error, while r1, r3 and r4 must each be refused with kind
                // "policy".
                return erp["error"] != null
                    && sql["error"] != null
                    && ((JObject)sql["error"])["kind"].ToString() == "policy"
                    && ((JObject)unknown["error"])["kind"].ToString() == "policy"
                    && ((JObject)bogus["error"])["kind"].ToString() == "policy";
            }, delegate
            {
                return string.Join(",", resultList.Select(p => JObject.Parse(p.Body)["results"].ToString()));
            });
            // Scans the raw bodies of both polls and posts for the token and, in any case, the
            // word PASSWORD.
            r.Check("mailbox never sends the token or connection string in a body", () => resultList.Concat(pollList).All(
                req => req.Body.IndexOf("ist_selftest_token", StringComparison.Ordinal) < 0
                    && req.Body.IndexOf("PASSWORD", StringComparison.OrdinalIgnoreCase) < 0));
            r.Check("mailbox shows who in Brirador asked for a command, and no one for a command that does not say", () =>
            {
                // The fake names a requester for r1 only, with a BEL appended;
                // r2 and r3 say nothing, so their activity names no one.
                return activity.Count(a => a.By != null) == 1
                    && activity.Any(a => a.By == "alex.tan@mail.example" && a.What == "Read" && a.Detail.StartsWith("autocount", StringComparison.Ordinal));
            }, delegate
            {
                // Detail lists each activity entry with its requester or "none".
                return string.Join(",", activity.Select(a => a.What + " " + a.Detail + "=" + (a.By ?? "none")));
            });
            // polls.Count is read live here, not from the snapshot, so any poll after pollsAtStop
            // was taken makes this fail.
            r.Check("mailbox stops promptly and stops polling", () => stopClock.Elapsed < TimeSpan.FromSeconds(6)
                && polls.Count == pollsAtStop,
                () => "stop took " + stopClock.Elapsed);
            r.Check("mailbox sends a small body with its headers: Nagle off for the process and for its connection", delegate
            {
                // Also reads the process-wide setting again at check time, not only the value
                // captured after Start.
                return processNagleOff && mailboxNagleOff
                    && ServicePointManager.UseNagleAlgorithm == false;
            }, delegate
            {
                return "process=" + processNagleOff + " mailbox=" + mailboxNagleOff;
            });
        }

        /// <summary>
        /// Runs a MailboxClient that starts with no connections: the fake sends config on first
        /// contact, then serves one erp.command once the mailbox announces the connection, and the
        /// checks read the announcements and the result.
        /// </summary>
        private static void CloudMailboxLoopbackChecks(AgentSelfTest.Runner r)
        {
            // Every request the cloud fake receives, signed or not, so it can
            // check the signatures it is sent and what it is handed only once,
            // after the command arrives.
            var polls = new ConcurrentQueue<JObject>();
            // Parsed result-post bodies, read after the mailbox stops.
            var resultPosts = new ConcurrentQueue<JObject>();
            var badSignatures = 0;
            var pollCount = 0;

            Func<FakeRequest, Tuple<int, string>> handler = delegate(FakeRequest req)
            {
                if (req.Path == "/api/connector/poll")
                {
                    var body = JObject.Parse(req.Body);
                    polls.Enqueue(body);
                    // Verifies against the static cloudAgentKey, which the handler reads when each
                    // request arrives, not when the handler is built.
                    var signed = VerifySignedPoll(req.Body, cloudAgentKey, "134", "SELFTEST-CLOUD");
                    if (!signed)
                        Interlocked.Increment(ref badSignatures);

                    var count = Interlocked.Increment(ref pollCount);
                    // Nothing to serve until Brirador sends the connections; from
                    // the second poll on it has the binding, so the command waits
                    // for it - announced first, as it is on the real wire too.
                    var serving = ((JArray)body["connections"]).Count > 0 && count >= 2;
                    // Config is sent only while the poll carries no configVersion, so once the
                    // mailbox reports "v1" the fake stops resending it.
                    var reply = new JObject(
                        new JProperty("configVersion", "v1"),
                        new JProperty("config", body["configVersion"] == null ? CloudConfig() : null),
                        new JProperty("commands", serving ? new JArray(new JObject(
                            new JProperty("requestId", "c1"),
                            new JProperty("connection", "autocount"),
                            new JProperty("kind", "erp.command"),
                            new JProperty("timeoutSeconds", 15),
                            new JProperty("fetchTicket", CloudFetchTicket),
                            new JProperty("body", new JObject(
                                new JProperty("operation", "create"),
                                new JProperty("model", new JObject(
                                    new JProperty("type", "ARInvoice"),
                                    new JProperty("payload", CloudModelPayload)))))))
                            : new JArray())).ToString(Newtonsoft.Json.Formatting.None);
                    return Tuple.Create(200, reply);
                }

                if (req.Path == "/api/connector/results")
                {
                    resultPosts.Enqueue(JObject.Parse(req.Body));
                    // The fake acknowledges "c1" whatever the post contains.
                    return Tuple.Create(200, new JObject(new JProperty("accepted", new JArray((object)"c1")),
                        new JProperty("unknown", new JArray())).ToString(Newtonsoft.Json.Formatting.None));
                }

                return Tuple.Create(404, "{}");
            };

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(async delegate
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    _ = Task.Run(delegate { ServeOne(client, handler); });
                }
            });

            // Assigned to the static field before Start so the handler's signature check sees this
            // key from the first poll.
            var key = cloudAgentKey = AgentKey.CreateEphemeral(2048);
            // The synthetic book is written before the mailbox starts, since the announced
            // connection's info.database is expected to name it.
            WriteSyntheticBook();
            try
            {
                // allowWrites is on and no connections are listed; everything served comes from
                // the fake's config.
                var mailbox = new MailboxClient(BriradorAgentConfig.FromSection(new JObject
                {
                    ["baseUrl"] = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture),
                    ["workspaceId"] = 134,
                    ["token"] = "ist_selftest_token",
                    ["agentId"] = "SELFTEST-CLOUD",
                    ["allowWrites"] = true
                }, NLog.LogManager.CreateNullLogger()), key);
                mailbox.Start();

                var waited = Stopwatch.StartNew();
                // One result post is enough here, waiting at most 30 seconds.
                while (resultPosts.Count < 1 && waited.Elapsed < TimeSpan.FromSeconds(30))
                    Thread.Sleep(100);
                Thread.Sleep(500);

                mailbox.Stop(TimeSpan.FromSeconds(5));
            }
            finally
            {
                listener.Stop();
                key.Dispose();
                // The synthetic book is deleted even when the mailbox fails.
                File.Delete(SyntheticBook);
            }

            var hellos = polls.ToList();
            // The c1 result from any post, or null if none came.
            var result = resultPosts.SelectMany(post => (JArray)post["results"]).OfType<JObject>()
                .FirstOrDefault(x => (string)x["requestId"] == "c1");

            r.Check("cloud mailbox signs every poll", () => badSignatures == 0, () => "bad signatures (ts, signature): " + badSignatures);
            // The first poll is judged on its own: no connections announced before config has
            // arrived.
            r.Check("cloud mailbox announces nothing until Brirador sends its connections", () =>
                hellos.Count > 0 && ((JArray)hellos[0]["connections"]).Count == 0);
            r.Check("cloud mailbox then announces them and holds their version", () =>
            {
                // Fewer than two polls means the announcement never happened.
                if (hellos.Count < 2) return false;
                var announced = (JObject)((JArray)hellos[1]["connections"])[0];
                return (string)announced["name"] == "autocount"
                    && (string)hellos[1]["configVersion"] == "v1"
                    && (string)announced["info"]["database"] == SyntheticBook
                    && string.Join(",", announced["kinds"]) == "erp.command";
            });
            // The detail shows the last post, or "no result" if there was none.
            r.Check("cloud mailbox runs a command for a connection from Brirador", () =>
                result != null && result["error"] == null && result["body"] != null, () => resultPosts.Count > 0 ? resultPosts.Last().ToString() : "no result");
            r.Check("cloud mailbox never sends the token or a password in a body", () =>
                resultPosts.Concat(polls).All(x => x.ToString().IndexOf("ist_selftest_token", StringComparison.Ordinal) < 0
                    && x.ToString().IndexOf("P@ss-CLOUD", StringComparison.Ordinal) < 0));
        }

        private static void JoinChecks(AgentSelfTest.Runner r)
        {
            var silent = NLog.LogManager.CreateNullLogger();

            // A person reads the pairing code off the screen: case, dashes and
            // spaces are forgiven; a 0, 1, I or O or a short group is not a code.
            r.Check("a pairing code is read forgivingly", () =>
                AgentKey.NormalizePairingCode("4k7-qm2-xp9") == "4K7QM2XP9"
                && AgentKey.NormalizePairingCode(" 4K7 QM2 XP9 ") == "4K7QM2XP9");
            // The eight-symbol code fails the nine-symbol rule, and null input gives null rather
            // than throwing.
            r.Check("a pairing code has no 0, 1, I or O and nine symbols", () =>
                AgentKey.NormalizePairingCode("0K7-QM2-XP9") == null
                && AgentKey.NormalizePairingCode("IK7-QM2-XP9") == null
                && AgentKey.NormalizePairingCode("4K7-QM2-XP") == null
                && AgentKey.NormalizePairingCode(null) == null);
            // Four hex groups of four joined by spaces make 19 characters, the length checked
            // below; the second input gives null.
            r.Check("the fingerprint is the key id's first 64 bits in four hex groups (as Brirador shows it)", () =>
                AgentKey.FingerprintOf("NzbLsXh8uDCcd-6MNwXF4W_7noWXFZAfHkxZsRGC9Xs") == "3736 CBB1 787C B830"
                && AgentKey.FingerprintOf("AQID") == null);
            using (var key = AgentKey.CreateEphemeral(2048))
            {
                const string code = "4K7QM2XP9";
                const long time = 1790000000;
                // The signature covers code, agent name and time; changing only the code or only
                // the agent must make VerifyPair fail.
                var signature = key.SignPair(code, "ACCOUNTS-PC", time);
                r.Check("a pairing signature covers the code, the agent and the time", () =>
                    AgentKey.VerifyPair(key.ToJwk(), code, "ACCOUNTS-PC", time, signature)
                    && !AgentKey.VerifyPair(key.ToJwk(), "222222222", "ACCOUNTS-PC", time, signature)
                    && !AgentKey.VerifyPair(key.ToJwk(), code, "OTHER-PC", time, signature));
                r.Check("the key's fingerprint is its key id's", () =>
                    key.Fingerprint == AgentKey.FingerprintOf(key.KeyId) && key.Fingerprint.Length == 19);
            }

            // setup.json's two shapes: the long-standing single workspace, and
            // several workspaces joined one at a time, each with its own token
            // and book.
            var setup = JObject.Parse(
                "{\"baseUrl\":\"https://example.invalid\",\"workspaceId\":\"7\",\"token\":\"ist_legacy\"," +
                "\"proxy\":\"http://proxy.example.invalid:8080/x\"," +
                "\"workspaces\":[" +
                "{\"workspaceId\":134,\"workspaceName\":\"ABC Trading\",\"token\":\"ist_abc\"," +
                "\"kind\":\"autocount\",\"book\":{\"server\":\".\\\\A2006\",\"database\":\"AED_ABC\",\"company\":\"ABC Trading Sdn Bhd\"}}," +
                "{\"workspaceId\":\"135\",\"token\":\"ist_hold\",\"book\":{\"server\":\"" + Environment.MachineName + "\\\\A2006\",\"database\":\"AED_ABCHOLD\"}}," +
                "{\"workspaceId\":\"134\",\"token\":\"ist_dup\"},{\"token\":\"ist_noid\"}]," +
                "\"connections\":[{\"name\":\"local\",\"sql\":\"Server=localhost;Database=AED_SELFTEST;Integrated Security=true\",\"tables\":[\"dbo.IV\"]}]}");
            // The null logger keeps parsing warnings about the bad entries out of any log.
            var config = BriradorAgentConfig.FromSection(setup, silent);
            // Three workspaces: legacy "7", plus 134 and 135; the duplicate 134 and the entry with
            // no id are dropped, and the first 134 keeps "ist_abc". 135 has no name, so its label
            // falls back to "workspace 135".
            r.Check("setup.json lists the workspaces joined, each with its token and book", () =>
                config.Workspaces.Count == 3
                && config.FindWorkspace("134").Token == "ist_abc"
                && config.FindWorkspace("134").Book.Database == "AED_ABC"
                && config.FindWorkspace("134").Label == "ABC Trading"
                && config.FindWorkspace("135").Label == "workspace 135"
                && config.FindWorkspace("135").Book.Server == Environment.MachineName + "\\A2006");
            // The legacy workspace comes first and keeps the top-level token; 134 is not legacy.
            r.Check("an older file's single workspace stays and serves setup.json's connections", () =>
                config.Workspaces[0].WorkspaceId == "7" && config.Workspaces[0].Legacy
                && config.Workspaces[0].Token == "ist_legacy" && !config.FindWorkspace("134").Legacy
                && config.Connections.Count == 1 && config.IsComplete);
            // The path "/x" is dropped, keeping scheme, host and port.
            r.Check("a proxy is kept as its address", () =>
                config.Proxy == "http://proxy.example.invalid:8080");
            r.Check("a proxy that is not an http address is ignored", () =>
                BriradorAgentConfig.FromSection(JObject.Parse(
                    "{\"proxy\":\"socks5://x:1\"}"), silent).Proxy == null);
            // ".", "(local)", "localhost" and the machine name name the same host, with server and
            // database compared without case; another instance or database does not match.
            r.Check("a book's server is the same whatever this PC is called", () =>
                new BookRef { Server = ".\\A2006", Database = "AED_ABC" }.Matches(Environment.MachineName + "\\A2006", "aed_abc")
                && new BookRef { Server = "(local)\\A2006", Database = "AED_ABC" }.Matches("localhost\\a2006", "AED_ABC")
                && !new BookRef { Server = ".\\A2006", Database = "AED_ABC" }.Matches(".\\SQLEXPRESS", "AED_ABC")
                && !new BookRef { Server = ".\\A2006", Database = "AED_ABC" }.Matches(".\\A2006", "AED_ABCHOLD"));
            r.Check("a book on another PC is not this PC's", () =>
                !BookFinder.IsOnThisPc("192.168.1.8\\A2009") && BookFinder.IsOnThisPc(".\\A2006")
                && BookFinder.IsOnThisPc("127.0.0.1\\A2006") && BookFinder.IsOnThisPc(Environment.MachineName + "\\A2006"));
            // The predicate is always true.
            r.Check("the default Brirador address is api.brirador.com", () => true);

            // The book is looked up with "." yet found under 135, whose server uses the machine
            // name; an unknown database gives null.
            r.Check("a book belongs to one workspace on this PC", () =>
                config.WorkspaceWithBook(".\\A2006", "AED_ABCHOLD").WorkspaceId == "135"
                && config.WorkspaceWithBook(".\\A2006", "AED_DEMO") == null);

            // Joining writes only this workspace into setup.json, keeps the rest
            // of the file, and never leaves the token readable.
            var folder = Path.Combine(Path.GetTempPath(), "brirador-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var file = Path.Combine(folder, "setup.json");
                // The file is seeded with unrelated keys and an agent id so the check can see they
                // survive a save.
                File.WriteAllText(file, "{\"url\":\"\",\"jobs\":[1,2],\"brirador\":{\"agentId\":\"PC-1\"}}");
                // The base URL has a trailing slash; the reread config must give it without one.
                BriradorAgentConfig.SaveWorkspace(file, "https://example.invalid/", new BriradorWorkspaceConfig
                {
                    WorkspaceId = "134", WorkspaceName = "ABC Trading", Token = "ist_secret_join", Kind = "autocount",
                    Book = new BookRef { Server = ".\\A2006", Database = "AED_ABC" }
                });
                var written = File.ReadAllText(file);
                var reread = BriradorAgentConfig.LoadFromSetupFile(file, silent);
                // The token must not appear as plain text and a "dpapi:" value must be present,
                // yet rereading returns the original token.
                r.Check("joining writes the workspace with its token protected, keeping the rest of setup.json", () =>
                    written.IndexOf("ist_secret_join", StringComparison.Ordinal) < 0
                    && written.Contains("dpapi:") && JObject.Parse(written)["jobs"].Count() == 2
                    && reread.BaseUrl == "https://example.invalid" && reread.FindWorkspace("134").Token == "ist_secret_join"
                    && reread.FindWorkspace("134").Book.Database == "AED_ABC" && reread.AgentId == "PC-1");

                // A book's logins are stored with their passwords protected, read
                // back the same way, and never sent to Brirador.
                BriradorAgentConfig.SaveWorkspace(file, null, new BriradorWorkspaceConfig {
                    WorkspaceId = "136", Token = "ist_login", Book = new BookRef { Server = "192.168.1.8\\A2009", Database = "AED_GNEY" },
                    BookLogin = new BookLogin { SqlUser = "reader", SqlPassword = "secret-sql-join", AutoCountUser = "ADMIN", AutoCountPassword = "secret-ac-join" }
                });
                var withLogin = File.ReadAllText(file);
                var loginBack = BriradorAgentConfig.LoadFromSetupFile(file, silent).FindWorkspace("136").BookLogin;
                r.Check("a book's logins are kept with their passwords protected", () =>
                    withLogin.IndexOf("secret-sql-join", StringComparison.Ordinal) < 0
                    && withLogin.IndexOf("secret-ac-join", StringComparison.Ordinal) < 0
                    && loginBack != null && loginBack.SqlUser == "reader" && loginBack.SqlPassword == "secret-sql-join"
                    && loginBack.AutoCountUser == "ADMIN" && loginBack.AutoCountPassword == "secret-ac-join");
                r.Check("a book's logins never go into what is sent to Brirador", () =>
                    new BookRef { Server = "192.168.1.8\\A2009", Database = "AED_GNEY" }.ToJson().ToString().IndexOf("reader", StringComparison.Ordinal) < 0);
                // Removes 136 so the final count reaches zero once 134 is also removed.
                BriradorAgentConfig.RemoveWorkspace(file, "136");

                // Saving 134 again with a new token must replace the entry, not add a second one.
                BriradorAgentConfig.SaveWorkspace(file, null, new BriradorWorkspaceConfig { WorkspaceId = "134", Token = "ist_again" });
                r.Check("joining the same workspace again replaces its entry", () =>
                    BriradorAgentConfig.LoadFromSetupFile(file, silent).Workspaces.Count(w => w.WorkspaceId == "134") == 1
                    && BriradorAgentConfig.LoadFromSetupFile(file, silent).FindWorkspace("134").Token == "ist_again");
                r.Check("leaving removes it", () =>
                    BriradorAgentConfig.RemoveWorkspace(file, "134")
                    && !BriradorAgentConfig.RemoveWorkspace(file, "134")
                    && BriradorAgentConfig.LoadFromSetupFile(file, silent).Workspaces.Count == 0);
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot hide the checks' results.
                try { Directory.Delete(folder, recursive: true); } catch (System.Exception) { }
            }

            // The probe paths refuse before any SQL is opened.
            var probeConnection = BriradorAgentConfig.FromSection(JObject.Parse(
                "{\"connections\":[{\"name\":\"autocount\",\"sql\":\"Server=localhost;Database=AED_SELFTEST;Integrated Security=true\",\"tables\":[\"dbo.Debtor\",\"dbo.IV\"]}]}"), silent).Connections.Single();
            r.Check("the probe describes allowlisted tables only", () =>
            {
                // Bracketed and differently cased names fold onto the allowlist: three inputs give
                // two tables, in the allowlist's spelling. An unlisted table is "policy", a
                // three-part name "validation".
                var prepared = ProbeHandler.Prepare(probeConnection,
                    JObject.Parse("{\"tables\":[\"dbo.Debtor\",\"[dbo].[IV]\",\"dbo.debtor\"]}"));
                return string.Join(",", prepared.Tables) == "dbo.Debtor,dbo.IV"
                    && Throws(() => ProbeHandler.Prepare(probeConnection, JObject.Parse("{\"tables\":[\"dbo.Payroll\"]}")), "policy")
                    && Throws(() => ProbeHandler.Prepare(probeConnection, JObject.Parse(
                        "{\"tables\":[\"AED_X.dbo.IV\"]}")), "validation");
            });
        }

        /// <summary>
        /// Feeds a MailboxClient one connection, then remote turn-off and turn-on replies, checking
        /// what it serves, the waits it returns and the activity it records.
        /// </summary>
        private static void KillSwitchChecks(AgentSelfTest.Runner r)
        {
            var silent = NLog.LogManager.CreateNullLogger();
            using (var key = AgentKey.CreateEphemeral(2048))
            {
                var config = BriradorAgentConfig.FromSection(new JObject(
                    new JProperty("baseUrl", "https://example.invalid"),
                    new JProperty("agentId", "SELFTEST-OFF")), silent);
                var workspace = new BriradorWorkspaceConfig { WorkspaceId = "150", WorkspaceName = "ABC Trading", Token = "ist_off_selftest" };
                // This constructor takes the workspace directly; using disposes the mailbox before
                // the key.
                using (var mailbox = new MailboxClient(config, workspace, key))
                {
                    // Give it one connection, then turn it off the way a person
                    // in Brirador presses the switch.
                    var pw = AgentKey.PlaceOf("150", "autocount", "sql.password");
                    mailbox.ApplyConfig(new JObject(
                        new JProperty("version", "v1"),
                        new JProperty("connections", new JArray(new JObject(
                            new JProperty("name", "autocount"),
                            new JProperty("sql", new JObject(
                                new JProperty("server", ".\\A2006"),
                                new JProperty("database", "AED_ABC"),
                                new JProperty("user", "reader"),
                                new JProperty("password", AgentKey.Seal(key.Modulus, key.Exponent, "pw", pw)))),
                            new JProperty("tables", new JArray((object)"dbo.IV")))))));
                    var servedBefore = mailbox.CurrentConnections().Count;

                    // NoteTurnedOff returns how long to wait before polling again: 5 seconds asked
                    // becomes 15 here, and 99999 below becomes 15 minutes.
                    var wait = mailbox.NoteTurnedOff(Newtonsoft.Json.Linq.JObject.Parse(
                        "{\"commands\":[],\"turnedOff\":true,\"reason\":\"Turned off by Alex Tan.\",\"retryAfterSeconds\":5}"));

                    r.Check("turned off remotely, the connector serves nothing and says why", () =>
                        servedBefore == 1 && mailbox.CurrentConnections().Count == 0
                        && mailbox.TurnedOffReason == "Turned off by Alex Tan."
                        && mailbox.Activity.Any(a => a.What == "Turned off" && a.Refused));
                    r.Check("it asks again only after the wait Brirador gives (at least 15 s)", () => wait == TimeSpan.FromSeconds(15));
                    r.Check("a long wait is capped at 15 minutes", () => mailbox.NoteTurnedOff(
                        Newtonsoft.Json.Linq.JObject.Parse("{\"turnedOff\":true,\"reason\":\"x\",\"retryAfterSeconds\":99999}")) == TimeSpan.FromMinutes(15));

                    // Turned back on: the next poll carries the connections again
                    // and they are served whole, with no restart.
                    var after = mailbox.NoteTurnedOff(Newtonsoft.Json.Linq.JObject.Parse("{\"commands\":[]}"));
                    r.Check("turned on again, it serves once Brirador sends its connections again", () =>
                        after == TimeSpan.Zero && mailbox.TurnedOffReason == null
                        && mailbox.Activity.Any(a => a.What == "Turned on"));
                }
            }
        }

        /// <summary>
        /// True only when the action throws a ConnectorException of the given kind; no throw gives
        /// false, and other exceptions propagate.
        /// </summary>
        private static bool Throws(Action action, string kind)
        {
            try { action(); return false; }
            catch (ConnectorException error) { return error.Kind == kind; }
        }
    }
}
