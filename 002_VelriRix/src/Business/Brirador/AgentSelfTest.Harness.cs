/*
 * Fake connector servers and SQL guard cases for the agent self-test. PollTestServer and
 * PairingTestServer each accept TCP clients in AcceptLoopAsync and hand every client to a
 * connection object that calls ServeOneAsync with the server's handler until it returns false.
 * Each Handle method plays the cloud side: it counts polls with Interlocked and picks its reply
 * from that count, so the order of polls decides what the agent receives. The check methods read
 * the pollList, result, pair, paired, refused, pendingSeen, approvalAfter and served fields.
 * GuardCase, AllowedCase and RefusedCase wrap SqlGuard.Evaluate for use with Check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    public static partial class AgentSelfTest
    {
        private sealed class PollTestServer
        {
            public ConcurrentQueue<JObject> polls;

            /// <summary>
            /// Shared across connection tasks and raised only through Interlocked, so concurrent
            /// polls do not lose a count.
            /// </summary>
            public int badSignatures;

            /// <summary>
            /// Counts only polls whose proof verified; rejected polls raise badSignatures instead
            /// and do not move the script forward.
            /// </summary>
            public int pollCount;

            public ConcurrentQueue<JObject> resultPosts;
            public TcpListener listener;
            public Func<FakeRequest, Tuple<int, string>> handler;

            public List<JObject> pollList;
            public JObject result;

            internal Tuple<int, string> Handle(FakeRequest request)
            {
                // Three endpoints: poll and results are scripted, and any other path gets 404 with
                // an empty JSON body.
                if (request.Path == "/api/connector/poll")
                {
                    JObject poll = JObject.Parse(request.Body);
                    this.polls.Enqueue(poll);
                    // The agent's key travels on every poll, next to the proof it signed.
                    JObject jwk = poll["agentKey"] as JObject;
                    // The proof is checked against the fixed values "134" and "SELFTEST-CLOUD". A
                    // poll with no agentKey object is rejected as well, since there is no key to
                    // check it against.
                    if (jwk == null || !AgentKey.VerifyPoll(jwk, "134", "SELFTEST-CLOUD",
                            (long)poll["timestamp"], (string)poll["signature"]))
                    {
                        Interlocked.Increment(ref this.badSignatures);
                        return Tuple.Create(403, "{\"error\":\"agent_proof_invalid\"}");
                    }
                    
                    int count = Interlocked.Increment(ref this.pollCount);
                    // The first verified poll is answered with the config. Its password is sealed
                    // to the public modulus and exponent the agent just sent, bound to a place
                    // derived from "134", the connection name and "sql.password", so only that key
                    // can open it at that place.
                    if (count == 1)
                    {
                        string place = AgentKey.PlaceOf("134", "autocount", "sql.password");
                        JObject config = new JObject()
                        {
                            ["version"] = "v1",
                            ["connections"] = new JArray(new JObject()
                                {
                                    ["name"] = "autocount",
                                    ["sql"] = new JObject()
                                    {
                                        ["server"] = "127.0.0.1,1",
                                        ["database"] = "AED_SELFTEST",
                                        ["user"] = "selftest",
                                        ["password"] = AgentKey.Seal(
                                            (string)jwk["n"], (string)jwk["e"], "selftest-sql", place)
                                    },
                                    ["tables"] = new JArray("dbo.IV")
                                }
                            )
                        };
                        return Tuple.Create(200, new JObject()
                            {
                                ["commands"] = new JArray(),
                                ["configVersion"] = "v1",
                                ["config"] = config
                            }.ToString(Formatting.None));
                    }
                    
                    // The second verified poll carries one source.query against dbo.Payroll. The
                    // config only allows dbo.IV, so QueryWasRefusedByPolicy expects the agent to
                    // refuse this query.
                    if (count == 2)
                    {
                        JObject command = new JObject()
                        {
                            ["requestId"] = "c1",
                            ["connection"] = "autocount",
                            ["kind"] = "source.query",
                            ["timeoutSeconds"] = 15,
                            ["body"] = new JObject()
                            {
                                ["sql"] = "SELECT [x] FROM [dbo].[Payroll]",
                                ["parameters"] = new JArray(),
                                ["commandTimeoutSeconds"] = 15,
                                ["maxRows"] = 10
                            }
                        };
                        return Tuple.Create(200, new JObject()
                            {
                                ["commands"] = new JArray(command),
                                ["configVersion"] = "v1"
                            }.ToString(Formatting.None));
                    }
                    
                    // The third and later verified polls wait 300 ms and return no commands, so
                    // the agent's loop keeps polling without a tight spin.
                    Thread.Sleep(300);
                    return Tuple.Create(200, "{\"commands\":[],\"configVersion\":\"v1\"}");
                }
                
                if (request.Path == "/api/connector/results")
                {
                    JObject post = JObject.Parse(request.Body);
                    this.resultPosts.Enqueue(post);
                    // Every requestId in the posted results is echoed back as accepted, and none
                    // is reported as unknown. A post without a results array fails the cast and
                    // throws.
                    IEnumerable<string> accepted = ((JArray)post["results"]).Select(x => (string)x["requestId"]);
                    return Tuple.Create(200, new JObject()
                    {
                        ["accepted"] = new JArray(accepted),
                        ["unknown"] = new JArray()
                    }.ToString(Formatting.None));
                }
                
                return Tuple.Create(404, "{}");

            }
            
            internal async Task AcceptLoopAsync()
            {
                // Any failure from the accept call, such as the listener being stopped, ends the
                // loop. Each client is served on its own task and not awaited, so one slow
                // connection does not block the next accept.
                while (true)
                {
                    PollConnection connection = new PollConnection();
                    connection.owner = this;
                    try
                    {
                        connection.client = await this.listener.AcceptTcpClientAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    
                    _ = Task.Run(connection.ServeAsync);
                }
                
            }
            /// <summary>
            /// Three polls is the smallest run that reaches the config poll, the command poll and
            /// at least one idle poll. Any rejected proof fails the check.
            /// </summary>
            internal bool PollsWereSigned() =>
                this.pollList.Count >= 3 && badSignatures == 0;

            internal string DescribePolls() => "polls=" + this.pollList.Count.ToString(CultureInfo.InvariantCulture) + ", bad signatures=" + this.badSignatures.ToString(CultureInfo.InvariantCulture);

            internal bool FirstPollHasNoConnections()
            {
                // The agent's first poll must come before it holds any config: it announces no
                // connections and sends no configVersion.
                return this.pollList.Count > 0 && ((JArray)this.pollList[0]["connections"]).Count == 0 && this.pollList[0]["configVersion"] == null;
            }
            
            internal bool SecondPollListsConnection()
            {
                if (this.pollList.Count < 2)
                    return false;
                
                // Single throws, rather than returning false, when the second poll lists zero or
                // more than one connection. Joining kinds with commas and comparing to
                // "source.query" requires exactly that one kind.
                JObject announced = (JObject)((JArray)this.pollList[1]["connections"]).Single();
                if ((string)announced["name"] == "autocount" && string.Join(",", announced["kinds"].Select(k => (string)k)) == "source.query")
                    return (string)this.pollList[1]["configVersion"] == "v1";
                
                return false;
            }

            /// <summary>
            /// A policy error whose message is "Unknown connection." is excluded, so the refusal
            /// must come from the table rule and not from a missing connection. If ok or error is
            /// absent, the casts throw.
            /// </summary>
            internal bool QueryWasRefusedByPolicy() => this.result != null && !(bool)this.result["ok"] && (string)this.result["error"]["kind"] == "policy" && (string)this.result["error"]["message"] != "Unknown connection.";

            internal string DescribeResult() => this.result == null ? "no result" : this.result.ToString(Formatting.None);

            /// <summary>
            /// Each poll is serialized and searched ordinally. Neither the token text nor the
            /// unsealed password "selftest-sql" may appear in any poll.
            /// </summary>
            internal bool PollsCarryNoSecrets() =>
                this.pollList.All(poll => poll.ToString(Formatting.None).IndexOf("ist_selftest_token", StringComparison.Ordinal) < 0 && poll.ToString(Formatting.None).IndexOf("selftest-sql", StringComparison.Ordinal) < 0);
        }
        private sealed class PollConnection
        {
            public TcpClient client;
            public AgentSelfTest.PollTestServer owner;

            internal async Task ServeAsync()
            {
                // The client and its stream are disposed when serving ends. Exceptions are
                // swallowed, so a dropped or broken connection just ends this task.
                using (TcpClient connection = this.client)
                using (NetworkStream stream = this.client.GetStream())
                {
                    try
                    {
                        while (await AgentSelfTest.ServeOneAsync(stream, this.owner.handler).ConfigureAwait(false))
                        {
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        private sealed class PairingTestServer
        {
            public ConcurrentQueue<JObject> pairBodies;

            public ConcurrentQueue<JObject> polls;

            public int pollCount;
            public int approvedAt;
            public TcpListener listener;
            public Func<FakeRequest, Tuple<int, string>> handler;

            public JObject pair;
            public PairingResult paired;
            public PairingResult refused;
            public string pendingSeen;
            public string approvalAfter;
            public List<string> served;

            internal Tuple<int, string> Handle(FakeRequest request)
            {
                // The signature is verified before the code is compared. A bad proof gets 403 even
                // when the code is also wrong, and only "4K7QM2XP9" reaches the 200 reply.
                if (request.Path == "/api/connector/pair") {
                    JObject body = JObject.Parse(request.Body);
                    this.pairBodies.Enqueue(body);
                    if (!AgentKey.VerifyPair((JObject)body["agentKey"], (string)body["code"], (string)body["agentId"],
                            (long)body["timestamp"], (string)body["signature"]))
                        return Tuple.Create(403,
                            "{\"error\":\"agent_proof_invalid\",\"message\":\"bad signature\"}");
                    if ((string)body["code"] != "4K7QM2XP9")
                        return Tuple.Create(404,
                            "{\"error\":\"code_unknown\",\"message\":\"This code is not known.\"}");
                    
                    // The reply echoes the caller's agentId and reports status pending. Its
                    // fingerprint is computed from the thumbprint of the key in the request, so
                    // the agent can compare it with its own key.
                    return Tuple.Create(200, new JObject()
                    {
                        ["workspaceId"]   = 140,
                        ["workspaceName"] = "ABC Trading",
                        ["agentId"]       = body["agentId"],
                        ["kind"]          = "autocount",
                        ["token"]         = "ist_paired_selftest",
                        ["fingerprint"]   = AgentKey.FingerprintOf(AgentKey.Thumbprint((string)body["agentKey"]["n"], (string)body["agentKey"]["e"])),
                        ["status"]        = "pending"
                    }.ToString(Formatting.None));
                }
                
                if (request.Path == "/api/connector/poll")
                {
                    JObject poll = JObject.Parse(request.Body);
                    this.polls.Enqueue(poll);
                    int count = Interlocked.Increment(ref this.pollCount);
                    // Pairing polls are not signature-checked here. Example with approvedAt = 3:
                    // polls 1 and 2 get the pending answer with the fixed fingerprint, poll 3 gets
                    // the config, and poll 4 onwards waits 200 ms and gets nothing. With
                    // approvedAt at 0 or below, the config is never sent.
                    if (count < this.approvedAt)
                        return Tuple.Create(200,
                            "{\"commands\":[],\"approval\":\"pending\",\"fingerprint\":\"AAAA BBBB CCCC DDDD\"}");
                    
                    if (count == this.approvedAt) {
                        JObject jwk = (JObject)poll["agentKey"];
                        // Each password is sealed for the polling agent's key at a place built
                        // from "140" and that connection's own name. A sealed value therefore
                        // belongs to one named connection only.
                        Func<string, string, JObject> makeConnection = (name, database) => new JObject()
                        {
                            ["name"] = name,
                            ["sql"] = new JObject()
                            {
                                ["server"] = ".\\A2006",
                                ["database"] = database,
                                ["user"] = "reader",
                                ["password"] = AgentKey.Seal((string)jwk["n"], (string)jwk["e"], "pw", AgentKey.PlaceOf("140", name, "sql.password"))
                            },
                            ["tables"] = new JArray("dbo.IV")
                        };
                        var config = new JObject();
                        config["version"] = "v1";
                        // Two connections are sent, "autocount" and "sneaky".
                        // OnlyApprovedBookServed expects only "autocount" to end up served.
                        config["connections"] = new JArray((object)new[]

                        {
                            makeConnection("autocount", "AED_ABC"),
                            makeConnection("sneaky", "AED_ABCHOLD")
                        });
                        return Tuple.Create(200, new JObject
                        {
                            ["commands"] = new JArray((object)new object[0]),
                            ["configVersion"] = "v1",
                            ["config"] = config
                        }.ToString(Formatting.None));
                    }

                    Thread.Sleep(200);
                    return Tuple.Create(200, "{\"commands\":[],\"configVersion\":\"v1\"}");
                }
                return Tuple.Create(404, "{}");
            }
            
            /// <summary>
            /// Works like the poll server's loop: any accept failure ends it, and each client is
            /// served on an unawaited task.
            /// </summary>
            internal async Task AcceptLoopAsync()
            {
                while (true)
                {
                    AgentSelfTest.PairingConnection connection = new PairingConnection();
                    connection.owner = this;
                    try
                    {
                        connection.client = await this.listener.AcceptTcpClientAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    _ = Task.Run(connection.ServeAsync);
                }
                
            }
            /// <summary>
            /// Besides the code, agent id and book details, the sent agentKey must have no "d"
            /// member. In an RSA JWK, d is the private exponent, so only the public half may leave
            /// the agent.
            /// </summary>
            internal bool PairRequestWasSent() =>
                this.pair != null && (string)this.pair["code"] == "4K7QM2XP9" &&
                (string)this.pair["agentId"] == "SELFTEST-JOIN" && (string)this.pair["book"]["database"] == "AED_ABC" &&
                (string)this.pair["book"]["company"] == "ABC Trading Sdn Bhd" && this.pair["agentKey"]["d"] == null;

            internal bool PairingSucceeded() => this.paired != null && this.paired.Ok && this.paired.WorkspaceId == "140" && this.paired.WorkspaceName == "ABC Trading" && this.paired.Token == "ist_paired_selftest";

            internal string DescribePaired() => this.paired == null ? "no answer" : this.paired.ErrorCode + " " + this.paired.ErrorMessage;

            internal bool RefusalNamesUnknownCode()
            {
                return this.refused != null && !this.refused.Ok && this.refused.ErrorCode == "code_unknown" && this.refused.ErrorMessage == "This code is not known.";
            }
            
            /// <summary>
            /// The fingerprint must match the fixed text in the pending poll answers, and
            /// approvalAfter must still be null.
            /// </summary>
            internal bool PendingFingerprintSeen() =>
                this.pendingSeen == "AAAA BBBB CCCC DDDD" && this.approvalAfter == null;

            /// <summary>
            /// SequenceEqual requires exactly one served name, "autocount", so serving "sneaky" as
            /// well fails the check.
            /// </summary>
            internal bool OnlyApprovedBookServed() => this.served != null && served.SequenceEqual(new[] { "autocount" });

            internal string DescribeServed() => this.served == null ? "none" : string.Join(",", this.served);
        }
        private sealed class PairingConnection
        {
            public TcpClient client;
            public AgentSelfTest.PairingTestServer owner;

            internal async Task ServeAsync()
            {
                // Same serving loop as PollConnection, dispatching to the pairing server's
                // handler.
                using (TcpClient connection = this.client)
                using (NetworkStream stream = this.client.GetStream())
                {
                    try
                    {
                        while (await AgentSelfTest.ServeOneAsync(stream, this.owner.handler).ConfigureAwait(false))
                        {
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        private sealed class GuardCase
        {
            public Runner r;
            public HashSet<string> tables;

            /// <summary>
            /// A fresh case object is made for each call, so each check keeps its own sql and
            /// refusal. Its Passes and Refusal methods are passed to r.Check under a name prefixed
            /// with "guard allows: ".
            /// </summary>
            internal void Allows(string name, string sql)
            {
                AllowedCase allowed = new AllowedCase();

                allowed.owner    = this;
                allowed.sql      = sql;
                allowed.refusal = null;
                this.r.Check("guard allows: " + name, allowed.Passes, allowed.Refusal);
            }
            
            /// <summary>
            /// Mirrors Allows, but passes only when SqlGuard returns a refusal, and the name is
            /// prefixed with "guard refuses: ".
            /// </summary>
            internal void Refuses(string name, string sql)
            {
                RefusedCase refused = new RefusedCase();
                
                refused.owner    = this;
                refused.sql      = sql;
                refused.refusal  = null;
                this.r.Check("guard refuses: " + name, refused.Passes, refused.Refusal);
            }
        }
        private sealed class AllowedCase
        {
            public string refusal;

            public string sql;

            public AgentSelfTest.GuardCase owner;

            /// <summary>
            /// Passes stores the Evaluate result before comparing it, so Refusal returns the reason
            /// only after Passes has run. A null result means the SQL was allowed.
            /// </summary>
            internal bool Passes() => (this.refusal = SqlGuard.Evaluate(this.sql, this.owner.tables)) == null;
            internal string Refusal() => this.refusal;
        }
        private sealed class RefusedCase
        {
            public string refusal;

            public string sql;

            public AgentSelfTest.GuardCase owner;

            /// <summary>
            /// A non-null Evaluate result is the refusal text, and here that counts as a pass. When
            /// the guard wrongly allows the SQL, Refusal returns null.
            /// </summary>
            internal bool Passes() => (this.refusal = SqlGuard.Evaluate(this.sql, this.owner.tables)) != null;
            internal string Refusal() => refusal;
        }
    }
}
