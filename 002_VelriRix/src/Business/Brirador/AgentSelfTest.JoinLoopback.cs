/*
 * Runs the join self-test against an in-process loopback HTTP server and reports each result
 * through a Runner, which counts passes and failures and prints one line per check. The listener
 * is started and its port read before either pairing attempt. The wrong code is sent before the
 * right one, so the first recorded pair body is the refused one and the last is the accepted one.
 * Only the accepted token reaches the mailbox. The checks run after the listener is stopped and
 * read only what the server object recorded. ServeOneAsync handles a single HTTP/1.1 request on a
 * stream: header, then Content-Length body, then a JSON reply from the handler.
 */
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
            var server = new PairingTestServer
            {
                pairBodies = new ConcurrentQueue<JObject>(),
                polls = new ConcurrentQueue<JObject>(),
                // The poll from which on the connector is handed its token - the third, not the first.
                approvedAt = 3,
                approvalAfter = "unset",
                listener = new TcpListener(IPAddress.Loopback, 0)
            };
            // The handler is assigned before the accept loop starts, so no request can arrive
            // without one.
            server.handler = server.Handle;
            TcpListener listener = server.listener;
            // Port 0 lets the OS choose a free port, which can only be read back from
            // LocalEndpoint after Start.
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The accept loop is not awaited, so the pairing calls below run while it accepts
            // connections.
            Task.Run(server.AcceptLoopAsync);

            string baseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            BookRef book = new BookRef { Server = @".\A2006", Database = "AED_ABC", Company = "ABC Trading Sdn Bhd" };
            AgentKey agentKey = AgentKey.CreateEphemeral(2048);

            try
            {
                // The dashed wrong code goes first; the first check expects this body's code as
                // "222222222", with the dashes stripped.
                server.refused = PairingClient.PairAsync(
                    baseUrl, null, "222-222-222", agentKey, "SELFTEST-JOIN", book, CancellationToken.None).GetAwaiter().GetResult();

                var paired = server.paired = PairingClient.PairAsync(
                    baseUrl, null, "4k7-qm2-xp9", agentKey, "SELFTEST-JOIN", book, CancellationToken.None).GetAwaiter().GetResult();

                // The section carries only the base URL and agent id, and a null logger keeps the
                // self-test output to PASS and FAIL lines.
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
                    // The loop keeps going until the pending state has been seen, Approval has
                    // gone back to null and at least approvedAt + 1 polls (4 here) have reached
                    // the server, or until 20 seconds pass. Whatever state it reaches is what gets
                    // checked.
                    while (deadline.Elapsed < TimeSpan.FromSeconds(20)
                        && (server.pendingSeen == null || mailbox.Approval != null || server.polls.Count < server.approvedAt + 1))
                    {
                        // The mailbox is sampled every 50 ms, so the fingerprint is captured only
                        // while it reports "pending".
                        if (mailbox.Approval == "pending") { server.pendingSeen = mailbox.Fingerprint; }
                        Thread.Sleep(50);
                    }
                    server.approvalAfter = mailbox.Approval;
                    server.served = mailbox.CurrentConnections().Select(c => c.Name).ToList();
                    // Stop is bounded at 5 seconds, and the using block then disposes the mailbox.
                    mailbox.Stop(TimeSpan.FromSeconds(5));
                }
            }
            finally
            {
                // The listener is stopped and the key disposed even if pairing throws. The
                // exception still propagates, so the checks below run only after a completed join.
                listener.Stop();
                agentKey.Dispose();
            }

            // LastOrDefault picks the right-code request. If none was recorded it is null, and the
            // indexer throws inside Check, which turns that into a FAIL.
            JObject pair = server.pair = server.pairBodies.LastOrDefault();
            r.Check("joining sends the code normalised, the key, a signature and the book", () =>
                server.PairRequestWasSent()
                && (string)pair["agentKey"]["n"] == agentKey.Modulus
                && pair["signature"] != null
                && (string)pair["machineName"] == Environment.MachineName
                && (string)pair["book"]["server"] == @".\A2006"
                && server.pairBodies.Count == 2 && (string)server.pairBodies.First()["code"] == "222222222");

            r.Check("joining answers the workspace and its own token", server.PairingSucceeded, server.DescribePaired);

            r.Check("a wrong code comes back with Brirador's reason", server.RefusalNamesUnknownCode);

            r.Check("while it waits for approval the mailbox says so, with the fingerprint Brirador shows", server.PendingFingerprintSeen);

            r.Check("a connection to a book this workspace was not given is refused", server.OnlyApprovedBookServed, server.DescribeServed);
        }

        private static readonly string[] PocTables = new string[]
        {
            "dbo.Debtor", "dbo.Creditor", "dbo.Item", "dbo.ItemUOM", "dbo.QT", "dbo.QTDTL", "dbo.SO",
            "dbo.SODTL", "dbo.IV", "dbo.IVDTL", "dbo.PO", "dbo.PODTL"
        };

        /// <summary>
        /// Collects results and writes one line per check: "PASS name" or "FAIL name", with an
        /// optional "  [detail]" suffix.
        /// </summary>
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
                // An exception from the test counts as a failure, and its type name and short
                // message become the detail.
                try { ok = test(); }
                catch (Exception exception) { ok = false; detail = exception.GetType().Name + ": " + ErrorMapper.ShortMessage(exception.Message); }
                // The note is consulted only when no exception detail exists, and an exception
                // from the note itself just drops the detail.
                if (detail == null && note != null) { try { detail = note(); } catch (Exception) { detail = null; } }
                if (ok) { Passed++; } else { Failed++; }
                output.WriteLine((ok ? "PASS " : "FAIL ") + name + (string.IsNullOrEmpty(detail) ? string.Empty : "  [" + detail + "]"));
            }

            /// <summary>
            /// Passes only for a ConnectorException whose Kind matches. Any other exception escapes
            /// the inner lambda and Check records it as a failure with its type name. No exception
            /// at all is reported as "no error".
            /// </summary>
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

        /// <summary>
        /// Returns false if the stream ends before the header or body is complete, or if the header
        /// grows past 64 KiB. It returns true once a reply has been written and flushed.
        /// </summary>
        private static async Task<bool> ServeOneAsync(Stream stream, Func<FakeRequest, Tuple<int, string>> handler)
        {
            List<byte> header = new List<byte>();
            byte[] one = new byte[1];
            bool complete = false;
            while (!complete)
            {
                // Reading one byte at a time stops exactly at the blank line, so no body bytes are
                // consumed as header.
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0)
                {
                    return false;
                }
                header.Add(one[0]);
                int n = header.Count;
                // The header ends at CR LF CR LF (bytes 13, 10, 13, 10).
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
            // For "POST /pair HTTP/1.1", element 0 is the method and element 1 the path.
            string[] requestLine = lines[0].Split(new char[]
            {
                ' '
            });
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int j = 1; j < lines.Length; j++)
            {
                int colon = lines[j].IndexOf(':');
                // Requiring colon > 0 skips the empty lines after the header and any line that
                // starts with a colon. A repeated header keeps its last value.
                if (colon > 0)
                {
                    headers[lines[j].Substring(0, colon).Trim()] = lines[j].Substring(colon + 1).Trim();
                }
            }
            string contentLength;
            // A missing Content-Length means an empty body; a non-numeric value makes int.Parse
            // throw.
            int length = headers.TryGetValue("Content-Length", out contentLength)
                ? int.Parse(contentLength, CultureInfo.InvariantCulture)
                : 0;
            byte[] body = new byte[length];
            int offset = 0;
            // ReadAsync may return fewer bytes than asked for, so the loop runs until the full
            // declared length has arrived.
            while (offset < length)
            {
                int read = await stream.ReadAsync(body, offset, length - offset).ConfigureAwait(false);
                if (read == 0)
                {
                    return false;
                }
                offset += read;
            }
            // The handler returns the status code and the JSON text to send back.
            Tuple<int, string> response = handler(new FakeRequest
            {
                Method = requestLine[0],
                Path = ((requestLine.Length > 1) ? requestLine[1] : string.Empty),
                Headers = headers,
                Body = Encoding.UTF8.GetString(body)
            });
            byte[] payload = Encoding.UTF8.GetBytes(response.Item2);
            // The reason phrase is "OK" only for 200 and "Error" for every other status.
            // Content-Length counts UTF-8 bytes, not characters; for example "é" counts as 2.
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

            public string Header(string name)
            {
                string value;
                // Lookup is case-insensitive because ServeOneAsync builds the dictionary with
                // OrdinalIgnoreCase. It returns null when Headers is null or the header is absent.
                return Headers != null && Headers.TryGetValue(name, out value) ? value : null;
            }

            public string Authorization { get { return Header("Authorization"); } }

            /// <summary>The media type, without its parameters (charset).</summary>
            public string ContentType { get { return Header("Content-Type") == null ? null : Header("Content-Type").Split(';')[0].Trim(); } }
        }
    }
}
