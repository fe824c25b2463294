using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// Tests of the side-agent mailbox, against a loopback pipe that answers as Brirador does.
    ///
    /// These are not end-to-end tests of Brirador - Brirador is not where they run - and they
    /// are not tests of AutoCount either. They pin down what this part of the process must get
    /// right rather than merely survive: it POSTs the bearer and the workspace header rather
    /// than a query string, it reports every command back exactly once either way, and it stops
    /// polling the moment it is asked to.
    /// </summary>
    public static partial class AgentSelfTest
    {
        /// <summary>
        /// Joining against a loopback pipe: a wrong code and a right one are offered, then the
        /// mailbox is watched while it waits for approval and once it is approved, to see which
        /// connections it then serves.
        /// </summary>
        private static void JoinLoopbackChecks(Runner r)
        {
            var pairBodies = new ConcurrentQueue<JObject>();
            var polls = new ConcurrentQueue<JObject>();
            int pollCount = 0;
            // The poll from which on the connector is handed its token - the third, not the first.
            int approvedAt = 3;

            Func<FakeRequest, Tuple<int, string>> handler = request =>
            {
                if (request.Method == "POST" && request.Path == "/pair")
                {
                    pairBodies.Enqueue(JObject.Parse(request.Body));
                    string code = JObject.Parse(request.Body)["code"].ToString();
                    if (code == "222-222-222")
                    {
                        return Tuple.Create(400, "{\"error\":\"That code is not valid, or has been used.\"}");
                    }
                    return Tuple.Create(200, new JObject
                    {
                        ["briradorVersion"] = "1.14.8",
                        ["workspace"] = new JObject { ["id"] = 134, ["name"] = "ABC Trading Sdn Bhd" },
                        ["token"] = "ist_paired_token"
                    }.ToString(Formatting.None));
                }

                if (request.Path != "/api/connector/poll")
                {
                    return Tuple.Create(404, "{}");
                }

                JObject payload = JObject.Parse(request.Body);
                polls.Enqueue(payload);
                int index = Interlocked.Increment(ref pollCount);
                string auth;
                request.Headers.TryGetValue("Authorization", out auth);

                if (auth == "Bearer ist_awaiting")
                {
                    bool firstAttempt = (string)payload["key"]["code"] == "222-222-222";
                    return Tuple.Create(403, new JObject
                    {
                        ["error"] = "I do not know workspace 134. Send the section again, with the 'pair' value my administrator gave you.",
                        ["reason"] = "workspace_unknown",
                        ["joining"] = firstAttempt
                    }.ToString(Formatting.None));
                }
                if (auth == null)
                {
                    bool firstAttempt = (string)payload["key"]["code"] == "222-222-222";
                    return Tuple.Create(200, new JObject
                    {
                        ["pending"] = true,
                        ["fingerprint"] = payload["key"]["fingerprint"].ToString(),
                        ["workspace"] = new JObject { ["id"] = 134, ["name"] = "ABC Trading Sdn Bhd" },
                        ["message"] = firstAttempt ? "That code is not valid." : "This connector is waiting for approval.",
                        ["token"] = index >= approvedAt ? "ist_selftest_token" : null
                    }.ToString(Formatting.None));
                }
                if (auth == "Bearer ist_stale")
                {
                    return Tuple.Create(401, new JObject
                    {
                        ["error"] = "This agent is not paired with a valid token."
                    }.ToString(Formatting.None));
                }
                Thread.Sleep(300);
                return Tuple.Create(200, "{\"commands\":[]}");
            };

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (Exception) { break; }
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            NetworkStream stream = client.GetStream();
                            // Keep-alive: requests on one socket are served until it closes.
                            while (await ServeOneAsync(stream, handler).ConfigureAwait(false)) { }
                        }
                    });
                }
            });

            string baseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            BookRef book = new BookRef { Server = @".\A2006", Database = "AED_ABC", Company = "ABC Trading Sdn Bhd" };
            AgentKey agentKey = AgentKey.CreateEphemeral(2048);

            PairOfferResult paired = null;
            PairOfferResult refused = null;
            string pendingSeen = null;
            string approvalAfter = "unset";
            List<string> served = null;
            try
            {
                refused = PairingClient.PairAsync(
                    baseUrl, null, "222-222-222", agentKey, "SELFTEST-JOIN", book, CancellationToken.None).GetAwaiter().GetResult();

                paired = PairingClient.PairAsync(
                    baseUrl, null, "4k7-qm2-xp9", agentKey, "SELFTEST-JOIN", book, CancellationToken.None).GetAwaiter().GetResult();

                BriradorAgentConfig agent = BriradorAgentConfig.FromSection(new JObject
                {
                    ["baseUrl"] = baseUrl,
                    ["agentId"] = "SELFTEST-JOIN"
                }, NLog.LogManager.CreateNullLogger());
                BriradorWorkspaceConfig workspace = new BriradorWorkspaceConfig
                {
                    WorkspaceId = paired.WorkspaceId,
                    WorkspaceName = paired.WorkspaceName,
                    Token = paired.Token,
                    Book = book
                };

                using (MailboxClient mailbox = new MailboxClient(agent, workspace, agentKey))
                {
                    mailbox.Start();
                    // Watched from outside, as people watch it: what the mailbox holds while the
                    // person has not yet approved, and what it holds once they have.
                    Stopwatch deadline = Stopwatch.StartNew();
                    while (deadline.Elapsed < TimeSpan.FromSeconds(20)
                        && (pendingSeen == null || mailbox.Approval != null || polls.Count < approvedAt + 1))
                    {
                        if (mailbox.Approval == "pending") { pendingSeen = mailbox.Fingerprint; }
                        Thread.Sleep(50);
                    }
                    approvalAfter = mailbox.Approval;
                    served = mailbox.CurrentConnections().Select(c => c.Name).ToList();
                    mailbox.Stop(TimeSpan.FromSeconds(5));
                }
            }
            finally
            {
                listener.Stop();
                agentKey.Dispose();
            }

            JObject pair = pairBodies.LastOrDefault();
            r.Check("joining sends the code normalised, the key, a signature and the book", () =>
                pair != null
                && (string)pair["code"] == "222222222"
                && (string)pair["key"]["n"] == agentKey.Modulus
                && pair["fingerprint"] != null
                && pair["signature"] != null
                && (string)pair["machine"] == Environment.MachineName
                && (string)pair["book"]["database"] == "AED_ABC"
                && (string)pair["book"]["server"] == @".\A2006");

            r.Check("joining answers the workspace and its own token", () =>
                paired != null
                && paired.WorkspaceId == 134
                && paired.Token == "ist_paired_token",
                () => paired == null ? (refused == null ? "no outcome" : refused.Message) : paired.Token);

            r.Check("a wrong code comes back with Brirador's reason", () =>
                refused != null
                && refused.Message.IndexOf("not valid", StringComparison.OrdinalIgnoreCase) >= 0);

            r.Check("while it waits for approval the mailbox says so, with the fingerprint Brirador shows", () =>
                pendingSeen == "unapproved"
                && string.Equals(pendingSeen, paired.Fingerprint, StringComparison.OrdinalIgnoreCase));

            r.Check("a connection to a book this workspace was not given is refused", () =>
                approvalAfter == "approved"
                && served != null
                && served.Count == 1
                && served[0] == "autocount",
                () => string.Join(", ", served ?? new List<string>()));
        }

        private static readonly string[] PocTables = new string[]
        {
            "dbo.Debtor", "dbo.Creditor", "dbo.Item", "dbo.ItemUOM", "dbo.QT", "dbo.QTDTL", "dbo.SO",
            "dbo.SODTL", "dbo.IV", "dbo.IVDTL", "dbo.PO", "dbo.PODTL"
        };

        private sealed class Runner
        {
            private readonly TextWriter output;
            public Runner(TextWriter output) { this.output = output; }
            public int Passed { get; private set; }
            public int Failed { get; private set; }

            public void Check(string name, Func<bool> test, Func<string> note = null)
            {
                bool ok;
                string detail = null;
                try { ok = test(); }
                catch (Exception exception) { ok = false; detail = exception.GetType().Name + ": " + ErrorMapper.ShortMessage(exception.Message); }
                if (detail == null && note != null) { try { detail = note(); } catch (Exception) { detail = null; } }
                if (ok) { Passed++; } else { Failed++; }
                output.WriteLine((ok ? "PASS " : "FAIL ") + name + (string.IsNullOrEmpty(detail) ? string.Empty : "  [" + detail + "]"));
            }

            public void Throws(string name, string expectedKind, Action action)
            {
                string actual = null;
                Check(name, () =>
                {
                    try { action(); }
                    catch (ConnectorException exception) { actual = exception.Kind + ": " + exception.Message; return exception.Kind == expectedKind; }
                    actual = "no error";
                    return false;
                }, () => actual);
            }
        }

        private static async Task<bool> ServeOneAsync(Stream stream, Func<FakeRequest, Tuple<int, string>> handler)
        {
            List<byte> header = new List<byte>();
            byte[] one = new byte[1];
            bool complete = false;
            while (!complete)
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0)
                {
                    return false;
                }
                header.Add(one[0]);
                int n = header.Count;
                complete = n >= 4 && header[n - 4] == 13 && header[n - 3] == 10 && header[n - 2] == 13 && header[n - 1] == 10;
                if (!complete && n > 65536)
                {
                    return false;
                }
            }
            string[] lines = Encoding.ASCII.GetString(header.ToArray()).Split(new string[]
            {
                "\r\n"
            }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(new char[]
            {
                ' '
            });
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int j = 1; j < lines.Length; j++)
            {
                int colon = lines[j].IndexOf(':');
                if (colon > 0)
                {
                    headers[lines[j].Substring(0, colon).Trim()] = lines[j].Substring(colon + 1).Trim();
                }
            }
            string contentLength;
            int length = headers.TryGetValue("Content-Length", out contentLength)
                ? int.Parse(contentLength, CultureInfo.InvariantCulture)
                : 0;
            byte[] body = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int read = await stream.ReadAsync(body, offset, length - offset).ConfigureAwait(false);
                if (read == 0)
                {
                    return false;
                }
                offset += read;
            }
            Tuple<int, string> response = handler(new FakeRequest
            {
                Method = requestLine[0],
                Path = ((requestLine.Length > 1) ? requestLine[1] : string.Empty),
                Headers = headers,
                Body = Encoding.UTF8.GetString(body)
            });
            byte[] payload = Encoding.UTF8.GetBytes(response.Item2);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + response.Item1.ToString(CultureInfo.InvariantCulture) + ((response.Item1 == 200) ? " OK" : " Error") + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + payload.Length.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
            await stream.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
            return true;
        }

        private sealed class FakeRequest
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Headers;
            public string Body;
        }
    }
}
