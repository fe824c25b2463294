using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// The agent's outbound connection to Brirador for one workspace. It long-polls the server, runs each command it is given and posts the
    /// result under the same requestId, so the PC running this agent needs nothing reachable from the Internet.
    ///
    /// Every poll carries this PC's key and a Unix-seconds timestamp signed together with the workspace id and the agent id. HTTP timeout
    /// 60 s, poll wait 25 s. Failures back off at 1, 2, 5, 10 and then 30 s, with up to 30 % jitter; a successful poll resets the sequence.
    ///
    /// A command of unknown kind is refused. In a legacy workspace a setup.json connection wins over a cloud connection of the same name.
    /// Stopping cancels the poll loop, waits for inflight commands up to the grace, then aborts the rest.
    /// </summary>
    public sealed class MailboxClient : IDisposable
    {
        /// <summary>Protocol version announced to Brirador; bump when the mailbox wire protocol changes incompatibly.</summary>
        public const int ProtocolVersion = 1;

        /// <summary>Upper bound on one poll round trip (server long-poll window plus slack).</summary>
        private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(60);

        /// <summary>How long the request may wait for work.</summary>
        public const int WaitSeconds = 25;

        /// <summary>Most commands asked for per poll.</summary>
        public const int MaxCommands = 8;

        /// <summary>Timeout used when a command does not name one.</summary>
        private const int DefaultCommandTimeoutSeconds = 30;

        /// <summary>Upper bound on a command's timeout so a buggy cloud cannot park calls for hours.</summary>
        private const int MaxCommandTimeoutSeconds = 600;

        /// <summary>
        /// The process caps outbound connections at two per host, so that concurrent commands would queue inside the .NET runtime behind the
        /// poll long-poll. Sixteen leaves room for the poll, the results posts and a full fan-out of commands.
        /// </summary>
        private const int MinConnectionsPerServer = 16;

        /// <summary>Longest value written to the log for an identifier from the cloud.</summary>
        private const int MaxLabel = 64;

        private static readonly int[] BackoffSeconds = { 1, 2, 5, 10, 30 };

        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly BriradorAgentConfig config;
        private readonly BriradorWorkspaceConfig workspace;
        private readonly HttpClient http;
        private readonly Uri pollUri;
        private readonly Uri resultsUri;
        /// <summary>Connections Brirador announced the last time it was reached.</summary>
        private volatile List<BriradorConnectionConfig> cloudConnections = new List<BriradorConnectionConfig>();
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly CancellationTokenSource aborting = new CancellationTokenSource();
        private readonly ConcurrentDictionary<long, Task> inflight = new ConcurrentDictionary<long, Task>();
        private readonly SourceQueryHandler sourceQuery = new SourceQueryHandler();
        private readonly ErpCommandHandler erpCommand = new ErpCommandHandler();
        private readonly ErpReportHandler erpReport = new ErpReportHandler();
        private readonly ProbeHandler probe = new ProbeHandler();
        private readonly ErpCheckHandler erpCheck = new ErpCheckHandler();
        private readonly string autocountVersion;
        private readonly AgentKey agentKey;
        private readonly bool ownsAgentKey;
        private readonly Random random = new Random();
        /// <summary>Newest config version Brirador returned; sent with the next poll so the server knows what this PC already has.</summary>
        private volatile string configVersion;
        private ServicePoint servicePoint;
        private Task pollLoop;
        /// <summary>Version of this agent, sent with every poll and in the User-Agent header.</summary>
        public static readonly string AgentVersion = VersionOf(typeof(MailboxClient).Assembly);
        private long sequence;
        /// <summary>The last few things this PC did, oldest first, bounded by ActivityKept.</summary>
        private readonly ConcurrentQueue<ActivityEntry> activity = new ConcurrentQueue<ActivityEntry>();
        private const int ActivityKept = 20;
        private int stopped;
        /// <summary>Why Brirador turned this connector off, while it is off; cleared when Brirador turns it back on.</summary>
        private volatile string turnedOffReason;
        /// <summary>Approval state Brirador reported: "pending", "approved", or null for a workspace that asks no question.</summary>
        private volatile string approval;
        /// <summary>Fingerprint Brirador uses for this PC, echoed from its answers so a supervisor can say which one to approve.</summary>
        private volatile string fingerprint;
        /// <summary>Why the last poll failed; null when polling succeeds.</summary>
        private volatile string lastProblem;

        /// <summary>The workspace this client polls for.</summary>
        public BriradorWorkspaceConfig Workspace
        {
            get { return workspace; }
        }

        /// <summary>Waiting for a workspace admin to approve this PC, or null when nothing is pending.</summary>
        public string Approval { get { return approval; } }

        /// <summary>This PC's key fingerprint, as Brirador shows it for approval.</summary>
        public string Fingerprint { get { return fingerprint ?? agentKey.Fingerprint; } }

        /// <summary>Why the last poll failed (timeout, status, network, unreadable); null while polling succeeds.</summary>
        public string LastProblem { get { return lastProblem; } }

        /// <summary>The last few things this PC did, newest first.</summary>
        public List<ActivityEntry> Activity
        {
            get { return activity.Reverse().ToList(); }
        }

        private void Record(string what, string detail, long milliseconds, bool refused, string by = null)
        {
            activity.Enqueue(new ActivityEntry { TimeUtc = DateTime.UtcNow, What = what, Detail = detail, Milliseconds = milliseconds, Refused = refused, By = by });
            ActivityEntry dropped;
            while (activity.Count > ActivityKept && activity.TryDequeue(out dropped))
            {
            }
        }

        /// <summary>The most recent time Brirador answered a poll; null until the first poll succeeds.</summary>
        public DateTime? LastContactUtc
        {
            get
            {
                var ticks = Interlocked.Read(ref lastContactTicks);
                return ticks == 0L ? (DateTime?)null : new DateTime(ticks, DateTimeKind.Utc);
            }
        }
        private long lastContactTicks;

        /// <summary>When set, every AutoCount connection Brirador announces is warmed up once as soon as it arrives.</summary>
        public bool WarmsUpAutoCount { get; set; }

        /// <summary>
        /// Applies process settings the agent depends on. Call once at process start, before any connection is opened (Nagle left on would
        /// add tens of milliseconds to every command's round trip).
        /// </summary>
        public static void ConfigureProcess()
        {
            ServicePointManager.UseNagleAlgorithm = false;
        }

        public MailboxClient(BriradorAgentConfig config)
            : this(config, null)
        {
        }

        /// <summary>Standalone mode: operate the first workspace of a config, with an explicit key.</summary>
        public MailboxClient(BriradorAgentConfig config, AgentKey key)
            : this(config, FirstWorkspace(config), key)
        {
        }

        public MailboxClient(BriradorAgentConfig config, BriradorWorkspaceConfig workspace, AgentKey key)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            var baseUrl = config.BaseUrlOf(workspace);
            // Without a workspace there is no token and no workspace id: the loop would have nothing to talk to.
            if (workspace == null || string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(workspace.Token)
                || string.IsNullOrWhiteSpace(workspace.WorkspaceId))
            {
                throw new ArgumentException("The brirador configuration needs baseUrl, token and workspaceId.", "config");
            }

            this.config = config;
            this.workspace = workspace;
            pollUri = new Uri(baseUrl + "/api/connector/poll");
            resultsUri = new Uri(baseUrl + "/api/connector/results");
            autocountVersion = DetectAutoCountVersion();
            if (key != null)
            {
                agentKey = key;
            }
            else
            {
                bool created;
                try
                {
                    agentKey = AgentKey.LoadOrCreate(AgentKey.DefaultPath, out created);
                }
                catch (Exception ex)
                {
                    // An existing key that does not open on this PC: say so where the operator looks.
                    logger.Error("Brirador: the agent key brirador-agent.key does not open on this PC (" + ex.GetType().Name
                        + "). It may come from another PC: move it away to create a new key, then ask a workspace admin to forget this agent's"
                        + " old key in Brirador.");
                    throw;
                }
                ownsAgentKey = true;
                if (created)
                {
                    logger.Info("Brirador: created the agent key brirador-agent.key.");
                }
            }
            // Own handler: automatic decompression, no cookies, and the proxy Brirador is reached through.
            http = new HttpClient(CreateHandler(config.Proxy));
            http.Timeout = HttpTimeout;
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", workspace.Token);
            http.DefaultRequestHeaders.TryAddWithoutValidation("wsId", workspace.WorkspaceId);
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            http.DefaultRequestHeaders.ExpectContinue = false;
            http.DefaultRequestHeaders.UserAgent.TryParseAdd("VelriRix/" + AgentVersion);
        }

        /// <summary>Shape of an error code in a server answer: short, lower case and underscores.</summary>
        private static readonly Regex ServerErrorCode = new Regex("^[a-z_]{1,64}$", RegexOptions.CultureInvariant);

        private static string VersionOf(Assembly assembly)
        {
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                return informational.Trim();
            }
            var file = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            return !string.IsNullOrWhiteSpace(file) ? file.Trim() : "0.0.0-dev";
        }

        /// <summary>
        /// The agent's HTTP message handler: compression, no cookies, and the operator's proxy when one is set, otherwise the system proxy
        /// settings, with the process's default credentials.
        /// </summary>
        public static HttpClientHandler CreateHandler(string proxy)
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false,
                UseProxy = true
            };
            IWebProxy chosen;
            if (!string.IsNullOrWhiteSpace(proxy))
            {
                chosen = new WebProxy(proxy) { BypassProxyOnLocal = true };
            }
            else
            {
                chosen = WebRequest.GetSystemWebProxy();
            }
            chosen.Credentials = CredentialCache.DefaultCredentials;
            handler.Proxy = chosen;
            return handler;
        }

        /// <summary>The workspace a standalone MailboxClient operates: the config's first, or a legacy single-workspace envelope.</summary>
        private static BriradorWorkspaceConfig FirstWorkspace(BriradorAgentConfig config)
        {
            if (config == null)
            {
                return null;
            }
            var first = config.Workspaces.FirstOrDefault();
            if (first == null)
            {
                first = new BriradorWorkspaceConfig
                {
                    WorkspaceId = config.WorkspaceId,
                    Token = config.Token,
                    Legacy = true
                };
            }
            return first;
        }

        /// <summary>Prepares the connection to Brirador and starts the long-poll loop.</summary>
        public void Start()
        {
            // Make sure TLS 1.2 is offered; older runtimes leave it out of the process-wide default.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Commands run concurrently with the long-poll, so the service point toward Brirador gets room for more than two connections.
            servicePoint = ServicePointManager.FindServicePoint(pollUri);
            if (servicePoint.ConnectionLimit < MinConnectionsPerServer)
            {
                servicePoint.ConnectionLimit = MinConnectionsPerServer;
            }
            servicePoint.UseNagleAlgorithm = false;
            var source = workspace.Legacy && config.Connections.Count > 0
                ? string.Join(", ", config.Connections.Select(c => c.Name + " [" + string.Join(", ", c.Kinds) + "]")) + " (setup.json) and from Brirador"
                : "from Brirador";
            logger.Info("Brirador mailbox starting: agentId=" + config.AgentId + ", server=" + pollUri.GetLeftPart(UriPartial.Authority) + ", workspace=" + workspace.WorkspaceId + (string.IsNullOrEmpty(workspace.WorkspaceName) ? string.Empty : " (" + workspace.WorkspaceName + ")") + (workspace.Book == null ? "" : ", book " + workspace.Book.Database + " on " + workspace.Book.Server) + ", agent key " + agentKey.KeyId + ", connections " + source + ".");
            pollLoop = Task.Run(() => PollLoopAsync(stopping.Token));
        }

        public void Stop(TimeSpan grace)
        {
            if (Interlocked.Exchange(ref stopped, 1) == 1)
            {
                return;
            }
            logger.Info("Brirador mailbox stopping.");
            var deadline = Stopwatch.StartNew();
            stopping.Cancel();
            try
            {
                pollLoop?.Wait(grace);
            }
            catch (AggregateException)
            {
                // A loop failure is logged inside the loop.
            }
            // Inflight commands get what is left of the grace period.
            var runningCommands = inflight.Values.ToArray();
            var remaining = grace - deadline.Elapsed;
            if (runningCommands.Length > 0 && remaining > TimeSpan.Zero)
            {
                try
                {
                    Task.WaitAll(runningCommands, remaining);
                }
                catch (AggregateException)
                {
                    // A command failure is logged inside the command.
                }
            }
            aborting.Cancel();
            var leftover = inflight.Count;
            if (leftover > 0)
            {
                logger.Warn("Brirador mailbox stopped with " + leftover.ToString(CultureInfo.InvariantCulture) + " command(s) still running.");
            }
            else
            {
                logger.Info("Brirador mailbox stopped.");
            }
        }

        public void Dispose()
        {
            Stop(TimeSpan.Zero);
            if (ownsAgentKey)
            {
                // Only a key this client loaded itself; a key passed in belongs to the caller.
                agentKey.Dispose();
            }
            http.Dispose();
            stopping.Dispose();
            aborting.Dispose();
        }

        private async Task PollLoopAsync(CancellationToken cancellationToken)
        {
            int failures = 0;
            string lastProblem = null;
            while (!cancellationToken.IsCancellationRequested)
            {
                string problem = null;
                JArray commands = null;
                TimeSpan offFor = TimeSpan.Zero;
                var clock = Stopwatch.StartNew();
                try
                {
                    var signedBody = BuildSignedPollBody();
                    using (var content = JsonContent(signedBody.ToString(Formatting.None)))
                    using (var response = await http.PostAsync(pollUri, content, cancellationToken).ConfigureAwait(false))
                    {
                        var body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            var parsed = BriradorAgentConfig.ParseJson(body) as JObject;
                            if (parsed == null)
                            {
                                problem = "unreadable response";
                            }
                            else
                            {
                                Interlocked.Exchange(ref lastContactTicks, DateTime.UtcNow.Ticks);
                                commands = parsed["commands"] as JArray ?? new JArray();
                                offFor = NoteTurnedOff(parsed);
                                NoteApproval(parsed);
                                ApplyConfig(parsed["config"] as JObject);
                            }
                        }
                        else
                        {
                            problem = DescribeHttpProblem(response.StatusCode, body);
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (TaskCanceledException)
                {
                    problem = "timed out";
                }
                catch (HttpRequestException ex)
                {
                    problem = DescribeNetworkProblem(ex);
                }
                catch (JsonException)
                {
                    problem = "unreadable response";
                }
                catch (Exception ex)
                {
                    problem = "unexpected " + ex.GetType().Name;
                }

                if (problem == null)
                {
                    if (lastProblem != null)
                    {
                        logger.Info("Brirador mailbox: poll recovered after " + failures.ToString(CultureInfo.InvariantCulture) + " failed attempt(s).");
                        lastProblem = null;
                    }
                    this.lastProblem = null;
                    failures = 0;
                    // Brirador turned this connector off: wait as long as it asked before polling again.
                    if (offFor > TimeSpan.Zero)
                    {
                        await DelayAsync(offFor, cancellationToken).ConfigureAwait(false);
                    }
                    else if (Dispatch(commands) == 0)
                    {
                        // A poll that came back early without work is paced instead of spinning.
                        if (clock.Elapsed < HotLoopGuard)
                        {
                            await DelayAsync(HotLoopGuard, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    if (problem != lastProblem)
                    {
                        logger.Warn("Brirador mailbox (" + workspace.Label + "): poll failed (" + problem + "); retrying with backoff.");
                        lastProblem = problem;
                    }
                    this.lastProblem = problem;
                    await DelayAsync(Backoff(failures++), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Starts every command object as its own task and returns how many were started.</summary>
        private int Dispatch(JArray commands)
        {
            int started = 0;
            foreach (var entry in commands)
            {
                var command = entry as JObject;
                if (command == null)
                {
                    continue;
                }
                var received = DateTime.UtcNow;
                var id = Interlocked.Increment(ref sequence);
                var task = Task.Run(() => HandleCommandAsync(command, received));
                inflight[id] = task;
                task.ContinueWith(_ => { Task removed; inflight.TryRemove(id, out removed); }, TaskScheduler.Default);
                started++;
            }
            return started;
        }

        private async Task HandleCommandAsync(JObject command, DateTime receivedUtc)
        {
            var requestId = ReadString(command, "requestId");
            if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 200)
            {
                logger.Warn("Brirador mailbox: ignored a command without a usable requestId.");
                return;
            }
            var kind = ReadString(command, "kind");
            var connectionName = ReadString(command, "connection");
            var requester = Requester(ReadString(command, "requestedBy"));
            var deadlineUtc = receivedUtc.AddSeconds(ReadTimeoutSeconds(command["timeoutSeconds"]));

            var clock = Stopwatch.StartNew();
            JObject result;
            string outcome;
            try
            {
                var connection = FindConnection(connectionName);
                if (connection == null)
                {
                    throw new ConnectorException("policy", "Unknown connection.");
                }
                if (connection.IsDatabase != (kind == "db.read"))
                {
                    throw new ConnectorException("policy", connection.IsDatabase
                        ? "Unsupported command kind for a database connection."
                        : "db.read reads only the databases a workspace joined with; this connection is not one.");
                }
                var body = command["body"] as JObject;
                JObject outcomeBody;
                if (kind == "source.query")
                {
                    outcomeBody = await RunSourceQueryAsync(connection, body, deadlineUtc).ConfigureAwait(false);
                }
                else if (kind == "erp.command")
                {
                    outcomeBody = await erpCommand.ExecuteAsync(connection, ErpCommandHandler.Validate(connection, body), deadlineUtc, stopping.Token).ConfigureAwait(false);
                }
                else if (kind == "erp.report")
                {
                    outcomeBody = await erpReport.ExecuteAsync(connection, ErpReportHandler.Validate(connection, body), deadlineUtc, stopping.Token).ConfigureAwait(false);
                }
                else if (kind == "erp.check")
                {
                    outcomeBody = await erpCheck.ExecuteAsync(connection, ErpCheckHandler.Prepare(body), deadlineUtc, stopping.Token).ConfigureAwait(false);
                }
                else if (kind == "source.probe")
                {
                    outcomeBody = await probe.ExecuteAsync(connection, ProbeHandler.Prepare(connection, body), autocountVersion, deadlineUtc, stopping.Token).ConfigureAwait(false);
                }
                else if (kind == "db.read")
                {
                    outcomeBody = await DbReadHandler.RunAsync(connection, body, deadlineUtc, stopping.Token).ConfigureAwait(false);
                }
                else
                {
                    // A kind this agent does not know is refused.
                    throw new ConnectorException("policy", "Unsupported command kind.");
                }
                result = new JObject
                {
                    ["requestId"] = requestId,
                    ["ok"] = true,
                    // An empty outcome still produces a body object.
                    ["body"] = outcomeBody ?? new JObject()
                };
                outcome = "ok";
            }
            catch (Exception ex)
            {
                var error = ex is OperationCanceledException
                    ? new ConnectorException("unavailable", stopping.IsCancellationRequested ? "The agent is shutting down." : "The command did not finish within its timeout.")
                    : ErrorMapper.ForUnexpected(ex);
                result = new JObject
                {
                    ["requestId"] = requestId,
                    ["ok"] = false,
                    ["error"] = error.ToErrorJson()
                };
                outcome = OutcomeOf(error, ex);
            }

            logger.Info("Brirador command " + Label(requestId) + " kind=" + Label(kind) + " connection=" + Label(connectionName) + (requester == null ? "" : " by=\"" + requester + "\"") + " -> " + outcome + " in " + clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms.");
            Record(ActivityLabel(kind), Label(connectionName) + (outcome == "ok" ? "" : ": " + outcome), clock.ElapsedMilliseconds, outcome.StartsWith("error policy", StringComparison.Ordinal) || outcome.StartsWith("error notShared", StringComparison.Ordinal), requester);
            await PostResultAsync(requestId, result, deadlineUtc).ConfigureAwait(false);
        }

        private async Task<JObject> RunSourceQueryAsync(BriradorConnectionConfig connection, JObject body, DateTime deadlineUtc)
        {
            var prepared = SourceQueryHandler.Prepare(connection, body);
            var remaining = deadlineUtc - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                throw new ConnectorException("unavailable", "The command expired before it could run.");
            }
            using (var wallClock = new CancellationTokenSource(remaining))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token, wallClock.Token))
            {
                // The deadline bounds the time spent waiting for a slot too.
                var entered = false;
                try
                {
                    await SourceQueryHandler.Slots.WaitAsync(linked.Token).ConfigureAwait(false);
                    entered = true;
                    return await sourceQuery.ExecuteAsync(connection, prepared, linked.Token).ConfigureAwait(false);
                }
                finally
                {
                    if (entered)
                    {
                        SourceQueryHandler.Slots.Release();
                    }
                }
            }
        }

        private static readonly TimeSpan HotLoopGuard = TimeSpan.FromSeconds(1);

        private async Task PostResultAsync(string requestId, JObject result, DateTime deadlineUtc)
        {
            var body = new JObject
            {
                ["agentId"] = config.AgentId,
                ["results"] = new JArray(result)
            };
            var payload = body.ToString(Formatting.None);
            var attempt = 0;
            string lastProblem = null;
            while (true)
            {
                string problem;
                bool retry;
                TimeSpan delay;
                try
                {
                    using (var content = JsonContent(payload))
                    using (var response = await http.PostAsync(resultsUri, content, aborting.Token).ConfigureAwait(false))
                    {
                        var responseText = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            if (IsListedAsUnknown(responseText, requestId))
                            {
                                logger.Warn("Brirador result " + Label(requestId) + " was not accepted (unknown: expired, already answered or not issued to this workspace).");
                            }
                            break;
                        }
                        problem = DescribeHttpProblem(response.StatusCode, responseText);
                        retry = (int)response.StatusCode >= 500;
                    }
                }
                catch (OperationCanceledException) when (aborting.IsCancellationRequested)
                {
                    logger.Warn("Brirador result " + Label(requestId) + " was not delivered: the agent stopped.");
                    break;
                }
                catch (TaskCanceledException)
                {
                    problem = "timed out";
                    retry = true;
                }
                catch (HttpRequestException ex)
                {
                    problem = DescribeNetworkProblem(ex);
                    retry = true;
                }
                catch (Exception ex)
                {
                    problem = "unexpected " + ex.GetType().Name;
                    retry = false;
                }

                if (problem != lastProblem)
                {
                    logger.Warn("Brirador result " + Label(requestId) + ": post failed (" + problem + ")" + (retry ? "; retrying." : "; giving up."));
                    lastProblem = problem;
                }
                if (!retry)
                {
                    break;
                }
                delay = Backoff(attempt++);
                if (DateTime.UtcNow + delay >= deadlineUtc)
                {
                    // Past the deadline nothing awaits this result any more: give up.
                    logger.Warn("Brirador result " + Label(requestId) + " was not delivered within the command timeout.");
                    break;
                }
                try
                {
                    await Task.Delay(delay, aborting.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    logger.Warn("Brirador result " + Label(requestId) + " was not delivered: the agent stopped.");
                    break;
                }
            }
        }

        /// <summary>Local setup.json connection by name, or null; only a legacy workspace has these.</summary>
        private BriradorConnectionConfig FindLocal(string name)
        {
            return workspace.Legacy ? config.FindConnection(name) : null;
        }

        /// <summary>The connection a command names: a local connection wins over one Brirador announced under the same name.</summary>
        public BriradorConnectionConfig FindConnection(string name)
        {
            var local = FindLocal(name);
            if (local != null || string.IsNullOrEmpty(name))
            {
                return local;
            }
            return cloudConnections.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Every connection this workspace may run: the local ones of a legacy workspace, then the cloud's whose name no local one takes.
        /// </summary>
        public List<BriradorConnectionConfig> CurrentConnections()
        {
            var all = new List<BriradorConnectionConfig>(workspace.Legacy ? config.Connections : new List<BriradorConnectionConfig>());
            all.AddRange(cloudConnections.Where(c => FindLocal(c.Name) == null));
            return all;
        }

        /// <summary>Checks every current connection in sequence, each with the same handlers a real command would use. Never throws.</summary>
        public async Task<JArray> CheckConnectionsAsync(DateTime deadlineUtc, CancellationToken cancellationToken)
        {
            var results = new JArray();
            foreach (var connection in CurrentConnections())
            {
                results.Add(await CheckConnectionAsync(connection, probe, erpCheck, autocountVersion, deadlineUtc, cancellationToken).ConfigureAwait(false));
            }
            return results;
        }

        /// <summary>What a check found for one connection: the database state, the SQL probe and the AutoCount document check.</summary>
        public static async Task<JObject> CheckConnectionAsync(BriradorConnectionConfig connection, ProbeHandler probe, ErpCheckHandler erpCheck, string autocountVersion, DateTime deadlineUtc, CancellationToken cancellationToken)
        {
            var result = new JObject { ["name"] = connection.Name };
            if (connection.IsDatabase)
            {
                result["database"] = new JObject
                {
                    ["ok"] = connection.DatabaseConnectionString != null && connection.DatabaseProblem == null,
                    ["problem"] = connection.DatabaseProblem
                };
                return result;
            }
            if (connection.SupportsSourceQuery)
            {
                try
                {
                    result["sql"] = await probe.ExecuteAsync(connection, new PreparedProbe { Tables = new List<string>(), NotShared = new List<string>() }, autocountVersion, deadlineUtc, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    result["sql"] = new JObject { ["error"] = CheckFailure(ex) };
                }
            }
            if (connection.AutoCount != null || connection.Documents.Count > 0)
            {
                var documents = connection.Documents
                    .OrderBy(d => d.Key, StringComparer.Ordinal)
                    .Select(d => new CheckedDocument { Type = d.Key, Operations = d.Value.OrderBy(o => o, StringComparer.Ordinal).ToList() })
                    .ToList();
                try
                {
                    result["autocount"] = await erpCheck.ExecuteAsync(connection, documents, deadlineUtc, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    result["autocount"] = new JObject { ["error"] = CheckFailure(ex) };
                }
            }
            return result;
        }

        private static string CheckFailure(Exception ex)
        {
            return ex is OperationCanceledException ? "It did not finish in time." : ErrorMapper.ForUnexpected(ex).Message;
        }

        /// <summary>
        /// The signed body of one poll: the agent identity and connections plus the key material and the timestamp the signature covers, so
        /// the cloud can recognise this PC again after a restart. Rebuilt for every attempt, so a retry carries a fresh timestamp.
        /// </summary>
        private JObject BuildSignedPollBody()
        {
            var body = BuildPollBody(config.AgentId, CurrentConnections(), autocountVersion);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            body["agentKey"] = agentKey.ToJwk();
            body["timestamp"] = timestamp;
            // Signed over the workspace id, the agent id and the timestamp.
            body["signature"] = agentKey.SignPoll(workspace.WorkspaceId, config.AgentId, timestamp);
            var version = configVersion;
            if (version != null)
            {
                body["configVersion"] = version;
            }
            if (approval == "pending")
            {
                // Sent while waiting for approval.
                body["pending"] = true;
            }
            return body;
        }

        #region Turned off, approval, configuration

        /// <summary>Reads the turnedOff flag of an answer and returns how long to wait before polling again; zero while serving.</summary>
        internal TimeSpan NoteTurnedOff(JObject answer)
        {
            if (answer["turnedOff"] == null || answer["turnedOff"].Type != JTokenType.Boolean || !(bool)answer["turnedOff"])
            {
                if (turnedOffReason != null)
                {
                    logger.Info("Brirador (" + workspace.Label + "): turned on again.");
                    Record("Turned on", "Brirador may read through this connector again", 0, false);
                    turnedOffReason = null;
                }
                return TimeSpan.Zero;
            }
            var reason = answer["reason"] != null && answer["reason"].Type == JTokenType.String ? (string)answer["reason"] : "Turned off in Brirador.";
            if (reason != turnedOffReason)
            {
                logger.Warn("Brirador (" + workspace.Label + "): turned off remotely; serving nothing until it is turned on. " + reason);
                Record("Turned off", reason, 0, true);
            }
            turnedOffReason = reason;
            // A turned-off workspace forgets the connections Brirador announced and the config version it had.
            cloudConnections = new List<BriradorConnectionConfig>();
            configVersion = null;
            var wait = answer["retryAfterSeconds"] != null && answer["retryAfterSeconds"].Type == JTokenType.Integer ? (int)answer["retryAfterSeconds"] : 60;
            return TimeSpan.FromSeconds(Math.Max(15, Math.Min(wait, 900)));
        }

        /// <summary>Why Brirador turned this connector off, or null while it is serving.</summary>
        public string TurnedOffReason { get { return turnedOffReason; } }

        /// <summary>Records the approval state and fingerprint Brirador reports, logging once per change (awaiting approval, approved).</summary>
        private void NoteApproval(JObject answer)
        {
            var state = answer["approval"] != null && answer["approval"].Type == JTokenType.String ? (string)answer["approval"] : null;
            if (answer["fingerprint"] != null && answer["fingerprint"].Type == JTokenType.String)
            {
                fingerprint = (string)answer["fingerprint"];
            }
            if (state == approval)
            {
                return;
            }
            if (state == "pending")
            {
                logger.Info("Brirador (" + workspace.Label + "): waiting for a workspace admin to approve this PC. They will see the fingerprint " + Fingerprint + ".");
            }
            else if (approval == "pending")
            {
                logger.Info("Brirador (" + workspace.Label + "): this PC was approved.");
            }
            approval = state;
        }

        /// <summary>
        /// Replaces the cloud-announced connection list with the one just read, recording its version. A connection of the same name in
        /// setup.json is reported with a warning; the local definition wins. A database workspace's configuration goes to ApplyDatabaseConfig.
        /// </summary>
        internal void ApplyConfig(JObject received)
        {
            if (received == null)
            {
                return;
            }
            if (workspace.IsDatabaseKind)
            {
                ApplyDatabaseConfig(received);
                return;
            }
            var all = BriradorAgentConfig.FromCloud(received, workspace.WorkspaceId, agentKey, logger, workspace.Book, workspace.BookLogin);
            // A joined book is fixed: a connection for another database or one for this database on another server is not served.
            if (workspace.Book != null)
            {
                var wrong = all.Where(c => !BriradorAgentConfig.IsOnBook(c, workspace.Book)).ToList();
                foreach (var refused in wrong)
                {
                    logger.Warn("Brirador: connection '" + refused.Name + "' (" + (refused.DatabaseName ?? "?") + ") is refused: " + workspace.Label + " may only read " + workspace.Book.Database + " on this PC.");
                    Record("Refused", (refused.DatabaseName ?? refused.Name) + " is not given to " + workspace.Label, 0, true);
                }
                all = all.Except(wrong).ToList();
            }
            // The PC's own switch applies to every connection alike.
            foreach (var connection in all)
            {
                connection.WritesAllowedHere = workspace.AllowWrites;
            }
            if (!workspace.AllowWrites && all.Any(c => c.AutoCount != null && c.Documents.Count > 0))
            {
                logger.Info("Brirador (" + workspace.Label + "): Brirador may create or change AutoCount documents, but writing is off for this book on this PC, so it is not offered. Its owner can turn it on in the connector's window.");
            }
            // Tables the owner has not shared here are left out and reported under "Not shared".
            var shared = workspace.ReadTables;
            var unshared = all.SelectMany(c => c.ShareOnly(shared)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (unshared.Count > 0)
            {
                logger.Info("Brirador (" + workspace.Label + "): " + string.Join(", ", unshared) + " not shared on this PC; Brirador cannot read " + (unshared.Count == 1 ? "it" : "them") + " until the connector's owner ticks " + (unshared.Count == 1 ? "it" : "them") + " in the window.");
                Record("Not shared", string.Join(", ", unshared), 0, true);
            }

            cloudConnections = all;
            configVersion = received["version"] != null && received["version"].Type == JTokenType.String ? (string)received["version"] : null;

            var overridden = all.Where(c => FindLocal(c.Name) != null).Select(c => c.Name).ToList();
            if (overridden.Count > 0)
            {
                logger.Warn("Brirador: setup.json also defines " + string.Join(", ", overridden) + "; its own definition is used.");
            }
            logger.Info("Brirador (" + workspace.Label + "): " + all.Count.ToString(CultureInfo.InvariantCulture) + " connection(s) from Brirador" + (all.Count == 0 ? "" : ": " + string.Join(", ", all.Select(c => c.Name + " [" + string.Join(", ", c.Kinds) + "]"))) + ".");
            if (WarmsUpAutoCount)
            {
                foreach (var connection in all)
                {
                    ErpCommandHandler.WarmUpOnce(connection);
                }
            }
        }

        /// <summary>Applies a database workspace's configuration, recording every connection it refuses.</summary>
        private void ApplyDatabaseConfig(JObject received)
        {
            var all = DatabaseConnections.FromCloud(received, workspace, logger, (name, detail) => Record("Refused", detail, 0, true));
            cloudConnections = all;
            configVersion = received["version"] != null && received["version"].Type == JTokenType.String ? (string)received["version"] : null;
            logger.Info("Brirador (" + workspace.Label + "): " + all.Count.ToString(CultureInfo.InvariantCulture) + " database connection(s) from Brirador" + (all.Count == 0 ? "" : ": " + string.Join(", ", all.Select(c => c.Name + " (" + c.Database.Label + ") [" + string.Join(", ", c.Kinds) + "]"))) + ".");
        }

        #endregion

        public static JObject BuildPollBody(BriradorAgentConfig config, string autocountVersion)
        {
            return BuildPollBody(config.AgentId, config.Connections, autocountVersion);
        }

        private static JObject BuildPollBody(string agentId, IEnumerable<BriradorConnectionConfig> announced, string autocountVersion)
        {
            var list = new JArray();
            foreach (var connection in announced)
            {
                if (connection.IsDatabase)
                {
                    // The engine and product are said even when the database is unreadable; the problem says why no command runs.
                    var info = new JObject { ["database"] = connection.DatabaseName, ["engine"] = connection.Database.Engine };
                    if (connection.Database.Product != null)
                    {
                        info["product"] = connection.Database.Product;
                    }
                    if (connection.DatabaseProblem != null)
                    {
                        info["problem"] = connection.DatabaseProblem;
                    }
                    list.Add(new JObject
                    {
                        ["name"] = connection.Name,
                        ["kinds"] = JArray.FromObject(connection.Kinds),
                        ["info"] = info
                    });
                }
                else
                {
                    list.Add(new JObject
                    {
                        ["name"] = connection.Name,
                        ["kinds"] = JArray.FromObject(connection.Kinds),
                        ["info"] = new JObject
                        {
                            ["database"] = connection.DatabaseName,
                            ["autocountVersion"] = autocountVersion
                        }
                    });
                }
            }
            return new JObject
            {
                ["agentId"] = agentId,
                ["agentVersion"] = AgentVersion,
                ["protocol"] = ProtocolVersion,
                ["waitSeconds"] = WaitSeconds,
                ["maxCommands"] = MaxCommands,
                ["connections"] = list
            };
        }

        /// <summary>
        /// The version of AutoCount installed on this PC, as the highest Accounting.exe under Program Files\AutoCount reports it; otherwise
        /// the version of the AutoCount.Accounting.dll beside this agent; null when neither is there or has a readable version.
        /// </summary>
        public static string DetectAutoCountVersion()
        {
            try
            {
                var roots = new[]
                {
                    Environment.GetEnvironmentVariable("ProgramW6432"),
                    Environment.GetEnvironmentVariable("ProgramFiles"),
                    Environment.GetEnvironmentVariable("ProgramFiles(x86)")
                }.Where(root => !string.IsNullOrEmpty(root)).Distinct(StringComparer.OrdinalIgnoreCase);

                // Each installed version may have its own folder, so every Accounting.exe found is read and the highest version wins.
                string best = null;
                Version bestVersion = null;
                foreach (var root in roots)
                {
                    var autoCountFolder = Path.Combine(root, "AutoCount");
                    if (!Directory.Exists(autoCountFolder))
                    {
                        continue;
                    }
                    foreach (var folder in Directory.GetDirectories(autoCountFolder, "Accounting*"))
                    {
                        var exe = Path.Combine(folder, "Accounting.exe");
                        if (!File.Exists(exe))
                        {
                            continue;
                        }
                        var reported = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                        Version parsed;
                        if (!string.IsNullOrWhiteSpace(reported) && Version.TryParse(reported.Trim(), out parsed) && (bestVersion == null || parsed > bestVersion))
                        {
                            bestVersion = parsed;
                            best = reported.Trim();
                        }
                    }
                }
                if (best != null)
                {
                    return best;
                }
                var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoCount.Accounting.dll");
                if (File.Exists(bundled))
                {
                    var reported = FileVersionInfo.GetVersionInfo(bundled).FileVersion;
                    if (!string.IsNullOrWhiteSpace(reported))
                    {
                        return reported.Trim();
                    }
                }
            }
            catch (Exception)
            {
                // IO problems must not block connecting or running commands.
            }
            return null;
        }

        /// <summary>Delay before the next attempt: 1, 2, 5, 10, then 30 s capped, with up to 30 % jitter so a restarted fleet does not retry in lockstep.</summary>
        private TimeSpan Backoff(int failures)
        {
            var seconds = BackoffSeconds[Math.Min(failures, BackoffSeconds.Length - 1)];
            double jitter;
            lock (random)
            {
                jitter = random.NextDouble() * 0.3;   // proportional, 1.0-1.3
            }
            return TimeSpan.FromSeconds(seconds * (1 + jitter));
        }

        private static async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Ends the loop or the backoff wait.
            }
        }

        private static StringContent JsonContent(string json)
        {
            return new StringContent(json, new UTF8Encoding(false), "application/json");
        }

        /// <summary>A positive integer token, clamped; the default otherwise.</summary>
        private static int ReadTimeoutSeconds(JToken token)
        {
            if (token == null || token.Type != JTokenType.Integer)
            {
                return DefaultCommandTimeoutSeconds;
            }
            long raw;
            try
            {
                raw = (long)token;
            }
            catch (Exception)
            {
                return DefaultCommandTimeoutSeconds;
            }
            return raw <= 0 ? DefaultCommandTimeoutSeconds : (int)Math.Min(raw, MaxCommandTimeoutSeconds);
        }

        /// <summary>A string property, or null when it is missing or not a string.</summary>
        private static string ReadString(JObject source, string property)
        {
            var token = source[property];
            return token == null || token.Type != JTokenType.String ? null : (string)token;
        }

        /// <summary>
        /// True when a successful answer lists the request as unknown (expired, already answered or not issued to this workspace). A body
        /// this agent cannot read counts as not listed.
        /// </summary>
        private static bool IsListedAsUnknown(string responseText, string requestId)
        {
            try
            {
                var parsed = BriradorAgentConfig.ParseJson(responseText) as JObject;
                var unknown = parsed == null ? null : parsed["unknown"] as JArray;
                return unknown != null && unknown.Any(item => item.Type == JTokenType.String && (string)item == requestId);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>The HTTP status of a failed answer, with the server's error code for 400, 403 and 409 when it carries one.</summary>
        private static string DescribeHttpProblem(HttpStatusCode status, string responseText)
        {
            var code = (int)status;
            var text = "HTTP " + code.ToString(CultureInfo.InvariantCulture);
            if (code == 401)
            {
                return text + " (token rejected)";
            }
            if (code == 403 || code == 409 || code == 400)
            {
                try
                {
                    var parsed = BriradorAgentConfig.ParseJson(responseText) as JObject;
                    var error = parsed == null ? null : parsed["error"];
                    if (error != null && error.Type == JTokenType.String && ServerErrorCode.IsMatch((string)error))
                    {
                        return text + ((string)error == "agent_key_changed"
                            ? " agent_key_changed: Brirador knows this agent by another key; a workspace admin must forget the old key"
                            : " " + (string)error);
                    }
                }
                catch (JsonException)
                {
                }
            }
            return text;
        }

        /// <summary>A network failure described by its web or socket status when one is known.</summary>
        private static string DescribeNetworkProblem(HttpRequestException ex)
        {
            var web = ex.InnerException as WebException;
            if (web != null)
            {
                return "network error " + web.Status.ToString();
            }
            var socket = ex.InnerException as System.Net.Sockets.SocketException;
            if (socket != null)
            {
                return "network error " + socket.SocketErrorCode.ToString();
            }
            return "network error";
        }

        /// <summary>Plain-language activity label for a command kind; unknown kinds show the raw (sanitised) value.</summary>
        private static string ActivityLabel(string kind)
        {
            if (kind == "source.query")
            {
                return "Read";
            }
            if (kind == "source.probe")
            {
                return "Checked the book";
            }
            if (kind == "erp.command")
            {
                return "AutoCount write";
            }
            if (kind == "erp.report")
            {
                return "Report";
            }
            if (kind == "erp.check")
            {
                return "Checked writes";
            }
            if (kind == "db.read")
            {
                return "Read";
            }
            return Label(kind);
        }

        /// <summary>
        /// Cleans the name of whoever asked for a command: no control characters, quotes, surrogates or line and paragraph separators, at most
        /// 120 characters. Empty or all-blank gives null.
        /// </summary>
        public static string Requester(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            var safe = new StringBuilder(Math.Min(value.Length, 120));
            var trimmed = value.Trim();
            for (var i = 0; i < trimmed.Length; i++)
            {
                var c = trimmed[i];
                if (safe.Length >= 120)
                {
                    break;
                }
                if (!char.IsControl(c) && c != '"' && !char.IsSurrogate(c)
                    && char.GetUnicodeCategory(c) != UnicodeCategory.LineSeparator
                    && char.GetUnicodeCategory(c) != UnicodeCategory.ParagraphSeparator)
                {
                    safe.Append(c);
                }
            }
            var text = safe.ToString().Trim();
            return text.Length == 0 ? null : text;
        }

        public static string OutcomeOf(ConnectorException error, Exception ex)
        {
            // An exception that is not a ConnectorException adds its type name.
            var marker = " (" + ex.GetType().Name + ")";
            var outcome = "error " + error.Kind + (ex is ConnectorException ? string.Empty : marker);
            // Under 'unavailable' the message says why, so the activity line and the log carry it.
            if (error.Kind == "unavailable" && !string.IsNullOrEmpty(error.Message))
            {
                outcome += ": " + error.Message;
            }
            return outcome;
        }

        /// <summary>Log-safe form of a value from the cloud: ASCII letters, digits and . - _ : kept, anything else as ?, at most MaxLabel characters.</summary>
        private static string Label(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "-";
            }
            var safe = new StringBuilder(Math.Min(value.Length, MaxLabel));
            foreach (var c in value)
            {
                if (safe.Length >= MaxLabel)
                {
                    break;
                }
                safe.Append(c < 0x80 && (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' || c == ':') ? c : '?');
            }
            return safe.ToString();
        }
    }
}
