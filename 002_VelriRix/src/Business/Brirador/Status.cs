/*
 * Keeps one MailboxClient running per workspace that the setup file lists and that may be served,
 * and rebuilds that set whenever the setup file or the pause file changes, a timed pause ends, or
 * Pause or Resume is called. Every path goes through Reload: file events go through a one-second
 * debounce timer, and pause ends go through a wake timer. Both timers call SafeReload. Reload,
 * Snapshot and the properties share the mailbox table, the key, the loaded config and the pause
 * state, all guarded by one lock. Snapshot and CheckAsync read that table to build WorkspaceStatus
 * rows for the settings and a live probe. Start must run first. After Stop, any further reload
 * does nothing.
 */
namespace VelriRix.Business.Brirador
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using NLog;

    /// <summary>
    /// What the agent knows about one workspace, for the Brirador section in the settings. Filled from
    /// the mailbox itself (its approval status, what it is connected to, its fingerprint).
    /// </summary>
    public sealed class WorkspaceStatus
    {
        public string WorkspaceId { get; set; }
        public string WorkspaceName { get; set; }
        public BookRef Book { get; set; }
        public string BaseUrl { get; set; }

        /// <summary>
        /// online, connecting, pending (waiting for the person to accept it in Brirador), failing,
        /// paused or off. "off" means Brirador told this agent to stop serving the workspace.
        /// </summary>
        public string State { get; set; }
        /// <summary>
        /// Filled only for rows built from the config while a pause is still running. Rows built
        /// from a running mailbox leave it null.
        /// </summary>
        public DateTime? PausedUntilUtc { get; set; }
        /// <summary>
        /// When both are set, the reason the workspace was turned off wins over the last problem.
        /// </summary>
        public string Problem { get; set; }
        public DateTime? LastContactUtc { get; set; }
        public List<string> Connections { get; set; }

        /// <summary>
        /// What this agent may do to the books, per company, for example "Test_A: list customers,
        /// save invoices, create items".
        /// </summary>
        public List<string> Writes { get; set; }

        public bool AllowWrites { get; set; }

        /// <summary>
        /// Built the same way as Writes, but from the connections that have AutoCount settings
        /// rather than those that support ERP commands.
        /// </summary>
        public List<string> RequestedWrites { get; set; }

        public List<string> ReadTables { get; set; }

        public List<string> RequestedTables { get; set; }

        public string Kind { get; set; }

        public List<DatabaseRef> Databases { get; set; }

        public string Fingerprint { get; set; }
        /// <summary>
        /// Left empty for paused rows, which have no mailbox.
        /// </summary>
        public List<ActivityEntry> Activity { get; set; }
    }

    /// <summary>One thing that happened, for the journal row.</summary>
    public sealed class ActivityEntry
    {
        public DateTime TimeUtc { get; set; }
        public string What { get; set; }
        public string Detail { get; set; }
        public long Milliseconds { get; set; }
        public bool Refused { get; set; }

        public string By { get; set; }

        /// <summary>
        /// The time uses the round-trip "o" format, so the UTC kind and full precision survive.
        /// </summary>
        public JObject ToJson()
        {
            return new JObject {
                ["timeUtc"] = TimeUtc.ToString("o"),
                ["what"] = What,
                ["detail"] = Detail,
                ["milliseconds"] = Milliseconds,
                ["refused"] = Refused,
                ["by"] = By,
            };
        }
    }

    /// <summary>
    /// Keeps the mailboxes in step with the settings, a pause, and what this PC and Brirador have
    /// agreed. Nothing is served until there is a token, an address for Brirador, and no pause; the
    /// pause state is never written by us, only read.
    /// </summary>
    public sealed class AgentHost : IDisposable
    {
        /// <summary>
        /// A new file event restarts the countdown. Also the shortest wait the wake timer will arm.
        /// </summary>
        private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1);
        /// <summary>
        /// A pause ending in three hours re-arms after one hour. That reload then computes the
        /// remaining wait again.
        /// </summary>
        private static readonly TimeSpan MaxWake = TimeSpan.FromHours(1);

        private readonly string setupPath;
        private readonly string pausePath;
        private readonly string keyPath;
        private readonly Logger logger;
        /// <summary>
        /// Guards running, key, current, stopped and both pause states. baseUrl is written under it
        /// but read without it.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<string, Running> running = new Dictionary<string, Running>(StringComparer.Ordinal);
        private readonly List<System.IO.FileSystemWatcher> watchers = new List<System.IO.FileSystemWatcher>();

        private AgentKey key;
        private System.Threading.Timer reloadTimer;
        private System.Threading.Timer wakeTimer;
        private StatusPipeServer pipe;
        private bool stopped;
        private DateTime? pausedUntilUtc;
        /// <summary>
        /// Replaced as a whole on each reload from the pause file, so it holds only what that file
        /// said at the last reload.
        /// </summary>
        private Dictionary<string, DateTime> workspacePauses = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private string baseUrl;
        private BriradorAgentConfig current;

        public AgentHost(string setupPath, Logger logger, string keyPath = null)
        {
            this.setupPath = setupPath;
            this.logger = logger;
            this.keyPath = keyPath ?? AgentKey.DefaultPath;
            this.pausePath = WorkspacePause.BesideSetup(setupPath);
        }

        public void Start()
        {
            // Both timers start disarmed. The wake timer must exist before the first reload,
            // because ArmWake does nothing while it is null.
            this.reloadTimer = new System.Threading.Timer(_ => this.SafeReload(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            this.wakeTimer = new System.Threading.Timer(_ => this.SafeReload(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // The first reload runs before the watchers exist. A change made in between is only
            // seen at the next file event or wake.
            this.SafeReload();
            this.watchers.Add(this.Watch(this.setupPath));
            this.watchers.Add(this.Watch(this.pausePath));
            this.pipe = new StatusPipeServer(this, logger);
            this.pipe.Start();
        }

        private System.IO.FileSystemWatcher Watch(string path)
        {
            // Watches the directory, filtered to the one file name, so events arrive even for a
            // file created later.
            var watcher = new System.IO.FileSystemWatcher(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)), System.IO.Path.GetFileName(path)) {
                NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.CreationTime,
            };
            System.IO.FileSystemEventHandler changed = (sender, args) => this.ScheduleReload();
            // Created, Deleted and Renamed are caught as well, so a save that replaces the file
            // still triggers a reload.
            watcher.Changed += changed; watcher.Created += changed; watcher.Deleted += changed;
            watcher.Renamed += (sender, args) => this.ScheduleReload();
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        /// <summary>
        /// Null until the first reload that has something to serve loads the key.
        /// </summary>
        public string Fingerprint { get { lock (gate) return key == null ? null : key.Fingerprint; } }
        public string BaseUrl { get { return baseUrl; } }
        /// <summary>
        /// Reports null once the time has passed, even before a reload clears the field.
        /// </summary>
        public DateTime? PausedUntilUtc { get { lock (gate) return pausedUntilUtc != null && pausedUntilUtc > DateTime.UtcNow ? pausedUntilUtc : null; } }

        /// <summary>Stops serving for a while.</summary>
        public void Pause(TimeSpan duration)
        {
            lock (gate)
            {
                if (stopped) return;
                // Counts from now and replaces any earlier pause rather than extending it.
                pausedUntilUtc = DateTime.UtcNow + duration;
                logger.Info("Brirador: paused until " + pausedUntilUtc.Value.ToLocalTime().ToString("t") + ".");
            }
            // Called after the lock is released. Reload takes the lock itself and stops or starts
            // mailboxes at once.
            SafeReload();
        }

        public void Resume()
        {
            // Does not check stopped, but the following reload returns early once the host is
            // stopped.
            lock (gate) pausedUntilUtc = null;
            logger.Info("Brirador: resumed.");
            SafeReload();
        }

        private void ScheduleReload()
        {
            // Each call moves the single due time to one second from now. Ten events within half a
            // second produce one reload, one second after the last event.
            lock (gate) if (!stopped && reloadTimer != null) reloadTimer.Change(Debounce, System.Threading.Timeout.InfiniteTimeSpan);
        }

        private void SafeReload()
        {
            // Timer callbacks must not throw, so failures are only logged, and only by exception
            // type name.
            try { Reload(); }
            catch (Exception e) { logger.Error("Brirador: the mailboxes could not be (re)started (" + e.GetType().Name + ")."); }
        }

        /// <summary>
        /// Runs entirely under the lock, including stopping old mailboxes for up to ten seconds
        /// each. Snapshot and the properties wait meanwhile.
        /// </summary>
        public void Reload()
        {
            lock (gate)
            {
                if (stopped) return;
                var now = DateTime.UtcNow;
                var config = BriradorAgentConfig.LoadFromSetupFile(setupPath, logger);
                current = config;
                baseUrl = config == null ? null : config.BaseUrl;
                var paused = pausedUntilUtc != null && pausedUntilUtc.Value > now;
                // Clears an expired pause, so later checks see no pause.
                if (!paused) pausedUntilUtc = null;
                workspacePauses = new WorkspacePause(pausePath).PausedUntilUtc(now);
                // Armed only after both pause sources are refreshed, so the next wake targets the
                // nearest current end.
                this.ArmWake(now);

                var wanted = new Dictionary<string, BriradorWorkspaceConfig>(StringComparer.Ordinal);
                // While the whole agent is paused, nothing is wanted, and the loop below stops
                // every running mailbox.
                if (!paused && config != null)
                {
                    foreach (var w in config.Workspaces)
                    {
                        if (string.IsNullOrWhiteSpace(w.Token) || string.IsNullOrWhiteSpace(w.WorkspaceId))
                        { logger.Warn("Brirador: " + w.Label + " has no usable token and is not served."); continue; }
                        if (string.IsNullOrWhiteSpace(config.BaseUrlOf(w)))
                        { logger.Warn("Brirador: " + w.Label + " has no usable Brirador address (baseUrl) and is not served."); continue; }
                        DateTime workspacePaused;
                        if (workspacePauses.TryGetValue(w.WorkspaceId, out workspacePaused))
                        { logger.Info("Brirador: " + w.Label + " is paused until " + workspacePaused.ToLocalTime().ToString("g") + "; it is not served until then."); continue; }
                        wanted[w.WorkspaceId] = w;
                    }
                }

                // Copies the keys so that entries can be removed while looping.
                foreach (var id in running.Keys.ToList())
                {
                    BriradorWorkspaceConfig w;
                    // A changed signature stops the mailbox here. Because it is also removed from
                    // running, the start loop below creates a new one with the new settings.
                    if (!wanted.TryGetValue(id, out w) || SignatureOf(config, w) != running[id].Signature)
                    {
                        var mailbox = running[id].Mailbox;
                        running.Remove(id);
                        mailbox.Stop(TimeSpan.FromSeconds(10));
                        mailbox.Dispose();
                        logger.Info("Brirador: stopped serving " + mailbox.Workspace.Label + ".");
                    }
                }

                // The key is loaded only when there is something to serve. If loading fails,
                // running is already empty, because no mailbox can start without a key.
                if (wanted.Count > 0 && key == null)
                {
                    bool created;
                    try { key = AgentKey.LoadOrCreate(keyPath, out created); }
                    catch (Exception e)
                    {
                        // A key from another PC in the profile, or one locked away, must not spin forever.
                        logger.Error("Brirador: the agent key brirador-agent.key does not open on this PC (" + e.GetType().Name + "). It may come from another PC: move it away to create a new key, then join the workspaces again.");
                        // Leaves the wanted workspaces unstarted. The key is tried again only at
                        // the next reload, from a file change or a wake, not in a loop.
                        return;
                    }
                    if (created) logger.Info("Brirador: created the agent key brirador-agent.key.");
                }

                foreach (var pair in wanted)
                {
                    // A mailbox that survived the loop above has an unchanged signature and keeps
                    // running.
                    if (running.ContainsKey(pair.Key)) continue;
                    var client = new MailboxClient(config, pair.Value, key) { WarmsUpAutoCount = true };
                    client.Start();
                    running[pair.Key] = new Running { Mailbox = client, Signature = SignatureOf(config, pair.Value) };
                }
            }
        }

        /// <summary>
        /// Sleeps until the next timed pause ends - never fixed polling - waiting at least Debounce
        /// and at most MaxWake; nothing is scheduled when nothing is paused.
        /// </summary>
        private void ArmWake(DateTime now)
        {
            if (wakeTimer == null) return;
            // Takes the end times of the per-workspace pauses plus the agent-wide pause, if one is
            // set.
            var ends = workspacePauses.Values.ToList();
            if (pausedUntilUtc != null) ends.Add(pausedUntilUtc.Value);
            if (ends.Count == 0) { wakeTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite); return; }
            // The extra 200 ms lands the reload just after the end, so the strict "later than now"
            // checks see the pause as over. Example: an end 30 minutes ahead waits 30 min 0.2 s.
            // An end 0.5 s ahead is raised to one second.
            var wait = ends.Min() - now + TimeSpan.FromMilliseconds(200);
            wakeTimer.Change(wait < Debounce ? Debounce : wait > MaxWake ? MaxWake : wait, System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Live reachability per workspace, for the tray probe: for each served mailbox, a JSON
        /// array of results from its connection check, all bounded by one deadline.
        /// </summary>
        public async System.Threading.Tasks.Task<Dictionary<string, JArray>> CheckAsync(TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
        {
            List<MailboxClient> mailboxes;
            // The mailbox list is copied under the lock, and the checks run outside it.
            lock (gate) mailboxes = running.Values.Select(x => x.Mailbox).ToList();
            var deadlineUtc = DateTime.UtcNow + timeout;
            var checks = new Dictionary<string, JArray>(StringComparer.Ordinal);
            // The checks run one after another against a single deadline, so a later mailbox gets
            // whatever time the earlier ones left.
            foreach (var mailbox in mailboxes) checks[mailbox.Workspace.WorkspaceId] = await mailbox.CheckConnectionsAsync(deadlineUtc, cancellationToken).ConfigureAwait(false);
            return checks;
        }

        /// <summary>
        /// What decides whether a mailbox must restart: the agent-level settings plus the fields
        /// this workspace's own mailbox reads.
        /// </summary>
        public static string SignatureOf(BriradorAgentConfig config, BriradorWorkspaceConfig workspace)
        {
            // Parts are joined with "|". Passwords appear only as hashes. Table lists are sorted,
            // so reordering them in the setup causes no restart. For legacy workspaces, every
            // agent-level connection string also counts.
            return string.Join("|", new[]
            {
                config.BaseUrlOf(workspace) ?? "",
                config.AgentId ?? "",
                config.Proxy ?? "",
                workspace.WorkspaceId ?? "",
                workspace.Token ?? "",
                workspace.WorkspaceName ?? "",
                workspace.Book == null ? "" : (workspace.Book.Server ?? "") + "/" + (workspace.Book.Database ?? ""),
                workspace.BookLogin == null ? "" : (workspace.BookLogin.SqlUser ?? "") + "/" + Hash(workspace.BookLogin.SqlPassword) + "/" + (workspace.BookLogin.AutoCountUser ?? "") + "/" + Hash(workspace.BookLogin.AutoCountPassword),
                workspace.AllowWrites ? "writes" : "read",
                workspace.ReadTables == null ? "all tables" : string.Join(",", workspace.ReadTables.OrderBy(t => t, StringComparer.Ordinal)),
                workspace.Legacy ? string.Join(",", config.Connections.Select(c => c.Name + ":" + c.SqlConnectionString)) : "",
            }) + (workspace.Databases == null ? "" : "|" + string.Join(";", workspace.Databases.Select(d => d.Key + "/" + d.User + "/" + Hash(d.Password) + "/" + (d.ReadTables == null ? "all tables" : string.Join(",", d.ReadTables.OrderBy(t => t, StringComparer.Ordinal))))));
        }

        /// <summary>
        /// A null secret hashes like an empty one. The result is only compared with signatures
        /// computed in the same process.
        /// </summary>
        private static string Hash(string secret) { return (secret ?? "").GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>What to show for each workspace, right away, with no network round trip.</summary>
        public List<WorkspaceStatus> Snapshot()
        {
            lock (gate)
            {
                var now = DateTime.UtcNow;
                // Builds a row from the config alone, with no mailbox. Writes is an empty list
                // when the workspace is read-only here and null otherwise.
                Func<BriradorWorkspaceConfig, WorkspaceStatus> asPaused = w => new WorkspaceStatus {
                    WorkspaceId = w.WorkspaceId, WorkspaceName = w.WorkspaceName, Book = w.Book,
                    BaseUrl = current == null ? w.BaseUrl : current.BaseUrlOf(w),
                    State = "paused", PausedUntilUtc = OwnPause(w.WorkspaceId, now),
                    Connections = new List<string>(), Writes = ReadOnlyHere(w) ? new List<string>() : null,
                    AllowWrites = w.AllowWrites, ReadTables = w.ReadTableNames, Kind = w.Kind, Databases = w.Databases, Fingerprint = key == null ? null : key.Fingerprint,
                    Activity = new List<ActivityEntry>(),
                };
                // During an agent-wide pause, every configured workspace is listed as paused,
                // including those without a token. With no config loaded, the code falls through
                // to the mailbox rows, and there are none.
                if (pausedUntilUtc != null && pausedUntilUtc.Value > now && current != null)
                    return current.Workspaces.Select(asPaused).ToList();
                var fromMailboxes = running.Values.Select(x => x.Mailbox).Select(m => new WorkspaceStatus {
                    WorkspaceId = m.Workspace.WorkspaceId, WorkspaceName = m.Workspace.WorkspaceName, Book = m.Workspace.Book,
                    BaseUrl = current == null ? m.Workspace.BaseUrl : current.BaseUrlOf(m.Workspace),
                    State = m.TurnedOffReason != null ? "off" : (m.Approval == "pending" ? "pending" : (m.LastProblem != null ? "failing" : (m.LastContactUtc != null ? "online" : "connecting"))),
                    Problem = m.TurnedOffReason ?? m.LastProblem, LastContactUtc = m.LastContactUtc,
                    Connections = m.CurrentConnections().Select(c => c.Name).ToList(),
                    Writes = WritesOf(m.CurrentConnections()) ?? (ReadOnlyHere(m.Workspace) ? new List<string>() : null),
                    AllowWrites = m.Workspace.AllowWrites, RequestedWrites = WritesOf(m.CurrentConnections(), true), ReadTables = m.Workspace.ReadTableNames, RequestedTables = TablesOf(m.CurrentConnections()), Kind = m.Workspace.Kind, Databases = m.Workspace.Databases, Fingerprint = m.Fingerprint,
                    Activity = m.Activity,
                }).ToList();
                if (current != null)
                    fromMailboxes.AddRange(current.Workspaces.Where(w => w.WorkspaceId != null && !string.IsNullOrWhiteSpace(w.Token) && workspacePauses.ContainsKey(w.WorkspaceId) && !running.ContainsKey(w.WorkspaceId)).Select(asPaused).Select(s => { if (s.PausedUntilUtc == null) s.State = "connecting"; return s; }));
                // Sorted by name, or by id when there is no name, ignoring case.
                return fromMailboxes.OrderBy(x => x.WorkspaceName ?? x.WorkspaceId, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>
        /// What this agent is giving - what it may do to the books - per company, each action shown
        /// once. Null when there are no connections.
        /// </summary>
        public static List<string> WritesOf(List<BriradorConnectionConfig> connections, bool requested = false)
        {
            // Null only when there are no connections. When connections exist but none grant
            // anything, the result is an empty list.
            if (connections == null || connections.Count == 0) return null;
            // Example: one connection with "Test_A" → [save invoices, list customers] and another
            // with "Test_A" → [list customers] gives "Test_A: list customers, save invoices".
            return connections.Where(c => requested ? c.AutoCount != null : c.SupportsErpCommand)
                .SelectMany(c => c.Documents.Where(d => d.Value.Count > 0))
                .GroupBy(d => d.Key, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Key + ": " + string.Join(", ", g.SelectMany(d => d.Value).Distinct().OrderBy(o => o, StringComparer.Ordinal)))
                .ToList();
        }

        public static List<string> TablesOf(List<BriradorConnectionConfig> connections)
        {
            if (connections == null || connections.Count == 0) return null;
            return connections
                .SelectMany(c => (c.RequestedTables.Count > 0 ? c.RequestedTables : c.Tables).Select(c.NameOf))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private bool ReadOnlyHere(BriradorWorkspaceConfig workspace)
        {
            // With no config loaded, the workspace counts as read-only only when it neither allows
            // writes nor is legacy.
            return current == null ? (!workspace.AllowWrites && !workspace.Legacy) : current.IsReadOnlyHere(workspace);
        }

        private DateTime? OwnPause(string workspaceId, DateTime now)
        {
            DateTime workspacePaused;
            // Only a pause strictly later than now counts. An entry that has already ended gives
            // null.
            return workspaceId != null && workspacePauses.TryGetValue(workspaceId, out workspacePaused) && workspacePaused > now ? (DateTime?)workspacePaused : null;
        }

        public void Stop(TimeSpan grace)
        {
            List<MailboxClient> mailboxes;
            lock (gate)
            {
                // Set first, so a concurrent reload, scheduled reload or pause does nothing from
                // here on.
                stopped = true;
                foreach (var w in watchers) w.EnableRaisingEvents = false;
                mailboxes = running.Values.Select(x => x.Mailbox).ToList();
                // Cleared under the lock. The mailboxes are stopped outside it, so the lock is not
                // held during the grace period.
                running.Clear();
            }
            if (pipe != null) { pipe.Dispose(); pipe = null; }
            // The mailboxes stop in parallel, so the total wait is about one grace period rather
            // than one per mailbox.
            System.Threading.Tasks.Task.WaitAll(mailboxes.Select(m => System.Threading.Tasks.Task.Run(() => m.Stop(grace))).ToArray());
            foreach (var m in mailboxes) m.Dispose();
        }

        public void Dispose()
        {
            // A second call to Stop finds no mailboxes and no pipe, so calling Dispose after Stop
            // is harmless.
            Stop(TimeSpan.Zero);
            foreach (var w in watchers) w.Dispose();
            if (reloadTimer != null) reloadTimer.Dispose();
            if (wakeTimer != null) wakeTimer.Dispose();
            if (key != null) key.Dispose();
        }

        /// <summary>
        /// The signature is the one computed when the mailbox started, and each reload compares
        /// against it.
        /// </summary>
        private sealed class Running { public MailboxClient Mailbox; public string Signature; }
    }
}
