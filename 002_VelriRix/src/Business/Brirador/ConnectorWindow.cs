/*
 * Runs a fixed-size window that walks a person through pairing this PC with a Brirador workspace
 * and then shows what the connector is serving. Each page method rebuilds the shared content and
 * footer panels through Page, and the pages pass answers to one another through instance fields:
 * the code, the server address, the kind, the chosen book or database, and the tables found.
 * Because of those fields, Back and Next can rebuild a page with earlier answers. Slow work runs
 * on Task.Run: searching SQL Server, reading tables, pairing and granting access. Its result is
 * used on the UI thread only while the page that asked is still shown. The status page polls the
 * service through onRefresh and AskStatus every three seconds, and demo mode puts fixed data in
 * place of the outside calls so the static Snapshot methods can draw each page to PNG files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace VelriRix.Business.Brirador
{
    public sealed class ConnectorWindow : Form
    {
        /// <summary>
        /// WinForms makes radio buttons exclusive only among siblings of one container, and the
        /// list pages put each radio in its own row panel, so this unticks the others by hand. It
        /// returns at once unless chosen is ticked. Unticking a button raises its CheckedChanged,
        /// which calls back here with an unticked button, so that echo stops at the first check.
        /// </summary>
        public static void KeepOneChecked(RadioButton chosen, IEnumerable<RadioButton> group)
        {
            if (chosen == null || !chosen.Checked || group == null) return;
            foreach (var b in group) if (b != chosen && b.Checked) b.Checked = false;
        }

        /// <summary>
        /// Page puts each page's FlowLayoutPanel in here and clears it when a page is left, so only
        /// one page's controls are ever inside.
        /// </summary>
        readonly Panel content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 22, 28, 8), BackColor = Color.White };
        /// <summary>
        /// Buttons flow right to left, so the first button a page adds (Next or Join) lands at the
        /// far right and later ones stack to its left.
        /// </summary>
        readonly FlowLayoutPanel footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(20, 12, 20, 12), BackColor = Color.White
        };
        /// <summary>
        /// Fixed by the constructor. When true, Config returns null, Fingerprint returns a fixed
        /// string, and network, service and SQL calls along the pages are skipped for fixed
        /// results.
        /// </summary>
        readonly bool demo;
        /// <summary>
        /// Ticks every 3000 ms while a waiting or status page polls. Page stops it on every page
        /// change, and each tick runs whatever onRefresh holds at that moment.
        /// </summary>
        readonly Timer refresh = new Timer { Interval = 3000 };
        /// <summary>
        /// One ToolTip serves the badges, links and rows of every page and dialog opened from this
        /// window; it is disposed when the form closes.
        /// </summary>
        readonly ToolTip tips = new ToolTip();

        public ConnectorWindow(bool demo = false)
        {
            // Stored first because later calls in this constructor and every page read it to
            // choose between fixed data and real calls.
            this.demo = demo;
            Text = "VelriRix";
            Icon = Ui.ExeIcon(32);
            Font = Ui.Body;
            BackColor = Color.White;
            // The size is fixed and the border cannot be dragged, so every page is laid out for a
            // 620 by 540 client area with 560-pixel-wide content.
            ClientSize = new Size(620, 540);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var divider = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.Line };
            // WinForms docks controls in reverse order of adding: the footer, added last, takes
            // the bottom first, the 1-pixel divider sits on top of it, and content fills the rest.
            Controls.Add(content);
            Controls.Add(divider);
            Controls.Add(footer);
            // The tick handler goes through OnRefresh rather than capturing a delegate, so it
            // always runs the delegate of the page shown now.
            refresh.Tick += delegate { OnRefresh(); };
            // Stopping the timer on close keeps a tick from reaching a disposed page; the tooltips
            // are released with the form.
            FormClosed += delegate { refresh.Stop(); tips.Dispose(); };
        }

        void OnRefresh()
        {
            // Reads the field once into a local and calls that, so the call proceeds on the
            // delegate that was current when the tick arrived even if it replaces the page.
            var refresh = onRefresh;
            if (refresh != null) refresh();
        }

        JObject StatusNow()
        {
            // Asks on the calling thread and returns the answer directly. The status page uses it
            // once to draw its first fill, and later ticks go through AskStatus. In demo mode it
            // returns the status set for a snapshot, or the fixed demo status when none was set.
            return demo ? (demoStatus ?? DemoStatus()) : StatusPipeClient.Ask(new JObject { ["op"] = "status" }, 1500);
        }

        // Asking the service takes a few milliseconds the screen cannot wait for, and a refresh that answers late can outlive the page it was asked for, so one ask is kept in the air and a later request takes over once it has come back.
        bool askingStatus;

        void AskStatus(Action<JObject> apply)
        {
            // While an ask is still out, further ticks are dropped rather than queued, so at most
            // one request is in flight.
            if (askingStatus) return;
            askingStatus = true;
            // The page is identified by its onRefresh delegate: Page clears it and each polling
            // page sets a fresh one. Comparing references in the continuation therefore tells
            // whether the answer still belongs to what is on screen.
            var page = onRefresh;
            Task.Run(delegate { return StatusPipeClient.Ask(new JObject { ["op"] = "status" }, 1500); })
                .ContinueWith(delegate(Task<JObject> task)
                {
                    // Cleared before the page check, so even an answer that arrives after its page
                    // is gone frees the next ask.
                    askingStatus = false;
                    // A faulted or cancelled ask reaches apply as null, and the callers show null
                    // as the service not running.
                    if (!IsDisposed && onRefresh == page) apply(task.Status == TaskStatus.RanToCompletion ? task.Result : null);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void ShowStart()
        {
            // Config returns null in demo mode, so a demo window always opens on the connect page.
            // A real one opens on status only when the setup file already lists at least one
            // workspace.
            var config = Config();
            if (config != null && config.Workspaces.Count > 0) ShowStatus();
            else ShowConnect();
        }

        FlowLayoutPanel Page(string title)
        {
            // Stopping the timer and clearing onRefresh before anything else makes a status answer
            // still in flight miss the onRefresh comparison in AskStatus. That answer is then
            // dropped instead of writing into controls that are about to be cleared.
            refresh.Stop();
            onRefresh = null;
            // Both panels are emptied, so the buttons and handlers of the previous page leave the
            // screen together with its content.
            content.Controls.Clear();
            footer.Controls.Clear();
            // AutoScroll with WrapContents off stacks the controls top to bottom and scrolls when
            // a page is taller than the content area.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            panel.Controls.Add(Ui.Label(title, Ui.Title, Ui.Text, 560));
            content.Controls.Add(panel);
            return panel;
        }

        BriradorAgentConfig Config()
        {
            // Re-read from the setup file on every call rather than cached, so each page and
            // status fill sees what was last saved. Its log output goes to a null logger. Returns
            // null in demo mode.
            return demo ? null : BriradorAgentConfig.LoadFromSetupFile(BriradorAgentConfig.DefaultSetupPath, LogManager.CreateNullLogger());
        }

        string Fingerprint()
        {
            // Demo mode shows a fixed fingerprint so no key file is read or created while drawing
            // snapshots.
            if (demo) return "7F3A 91C2 0B4E 55D1";
            try
            {
                bool created;
                // LoadOrCreate may create a new key when none exists; the created flag it reports
                // is not used here. Any exception turns into null, which the pages show as a key
                // that does not open.
                using (var key = AgentKey.LoadOrCreate(AgentKey.DefaultPath, out created)) return key.Fingerprint;
            }
            catch (Exception) { return null; }
        }

        // MARK: Page 1, the code

        public void ShowConnect()
        {
            // Rebuilt from the fields on every visit, so coming back from a later page, or being
            // sent back here by the server's answer, keeps the typed code, address and kind.
            var page = Page("Connect this PC to Brirador");
            var autocountKind = new RadioButton { Text = "An AutoCount account book", AutoSize = true, Location = new Point(0, 0), Font = Ui.Body };
            var sqlAccountKind = new RadioButton { Text = "A SQL Account company", AutoSize = true, Location = new Point(0, 28), Font = Ui.Body };
            var databaseKind = new RadioButton { Text = "Another database (SQL Server)", AutoSize = true, Location = new Point(0, 56), Font = Ui.Body };
            // All three radios share one panel, so WinForms keeps them exclusive. AutoCount ends
            // up ticked unless typedKind names one of the other two, which covers a null kind on a
            // first visit.
            sqlAccountKind.Checked = typedKind == JoinSqlAccount;
            databaseKind.Checked = typedKind == JoinDatabase;
            autocountKind.Checked = !sqlAccountKind.Checked && !databaseKind.Checked;
            // The kind question appears only after the server could not tell what the code is for;
            // on a first visit the radios exist but are never added to the page.
            if (askKind)
            {
                page.Controls.Add(Ui.Label("What are you connecting?", Ui.Bold, null, 540));
                page.Controls.Add(new Panel { Width = 560, Height = 84, Margin = new Padding(0, 0, 0, 10), Controls = { autocountKind, sqlAccountKind, databaseKind } });
            }
            // Without the question, the hint names no particular settings page. With it, the hint
            // follows the ticked kind and changes as the radios change.
            var where = Ui.Label(askKind ? CodeHint(autocountKind.Checked) : CodeHintAny, null, Ui.Muted, 540);
            page.Controls.Add(where);
            // One handler for all three radios, because any change of tick may change whether
            // AutoCount is the ticked one.
            EventHandler kind = delegate { where.Text = CodeHint(autocountKind.Checked); };
            autocountKind.CheckedChanged += kind;
            sqlAccountKind.CheckedChanged += kind;
            databaseKind.CheckedChanged += kind;

            page.Controls.Add(Ui.Label("Pairing code", Ui.Bold, null, 540));
            // Forced upper case and a limit of 11 characters fit a 9-character code written in
            // three groups of three with two dashes.
            var code = new TextBox { Font = Ui.Mono, Width = 560, CharacterCasing = CharacterCasing.Upper, MaxLength = 11, Text = typedCode ?? string.Empty, Margin = new Padding(0, 0, 0, 14) };
            page.Controls.Add(code);
            // A grey box with the machine name and the key's fingerprint, which the page text
            // tells the person their admin will also see.
            var who = new Panel { Width = 560, Height = 58, BackColor = Ui.Soft, Margin = new Padding(0, 0, 0, 12) };
            who.Controls.Add(new System.Windows.Forms.Label { Text = "This PC: " + Environment.MachineName, Font = Ui.Bold, AutoSize = true, Location = new Point(14, 9), ForeColor = Ui.Text });
            who.Controls.Add(new System.Windows.Forms.Label { Text = "Fingerprint " + (Fingerprint() ?? "(the key does not open)") + ". Your Brirador admin will see the same.", Font = Ui.Small, AutoSize = true, Location = new Point(14, 32), ForeColor = Ui.Muted });
            page.Controls.Add(who);
            var config = Config();
            var server = new Panel { Width = 560, Height = 30, Margin = new Padding(0, 0, 0, 6) };
            server.Controls.Add(new System.Windows.Forms.Label { Text = "Brirador", Font = Ui.Bold, AutoSize = true, Location = new Point(0, 4), ForeColor = Ui.Text });
            // The address box prefers what was typed on an earlier visit, then the address in the
            // setup file, then the built-in default.
            var baseUrl = new TextBox { Location = new Point(90, 0), Width = 470, Text = typedBaseUrl ?? (config != null && config.BaseUrl != null ? config.BaseUrl : BriradorAgentConfig.DefaultBaseUrl) };
            server.Controls.Add(baseUrl);
            page.Controls.Add(server);
            // connectNotice carries the reason this page was rebuilt after a check, and is shown
            // in the error label until the person types.
            var error = Ui.Label(connectNotice ?? string.Empty, Ui.Small, Ui.Error, 540);
            page.Controls.Add(error);

            var next = Ui.Button("Next", true);
            // The handler is async so the server check can run off the UI thread while the window
            // stays responsive.
            next.Click += async delegate
            {
                // Checks run in order: the code's shape, then the server address; the first
                // problem found is shown and nothing is saved or sent.
                if (AgentKey.NormalizePairingCode(code.Text) == null) { error.Text = "A code has 9 letters and digits, like 4K7-QM2-XP9."; return; }
                string normalized;
                var problem = BriradorAgentConfig.CheckBaseUrl(baseUrl.Text, out normalized);
                if (problem != null) { error.Text = problem; return; }
                // The trimmed code and normalized address are kept in fields so Back, the join
                // methods and a rebuilt connect page all read the same values.
                typedCode = code.Text.Trim();
                typedBaseUrl = normalized;
                if (askKind) // The code's own answer turned out to be unknown, and this is the window that asked the question.
                {
                    // When the kind was asked, the radios decide it and the join step opens at
                    // once without asking the server about the code again.
                    typedKind = sqlAccountKind.Checked ? JoinSqlAccount : databaseKind.Checked ? JoinDatabase : JoinAutoCount;
                    ShowJoinStep();
                    return;
                }
                // Next is disabled and relabelled while the check runs so a second click cannot
                // start another check.
                next.Enabled = false;
                next.Text = "Checking…";
                error.Text = string.Empty;
                // The code is copied into a local so the background call reads a fixed value even
                // if typedCode changes before it runs.
                var checking = typedCode;
                // In demo mode a fixed successful check built from typedKind is used; otherwise
                // PairingClient.CheckAsync runs on a pool thread and its result is awaited.
                var check = demo
                    ? new PairingCheck { Ok = true, WorkspaceName = "ABC Trading", Kind = typedKind == JoinSqlAccount || typedKind == JoinDatabase ? JoinDatabase : JoinAutoCount, Product = typedKind == JoinSqlAccount ? JoinSqlAccount : null }
                    : await Task.Run(delegate { return PairingClient.CheckAsync(normalized, config == null ? null : config.Proxy, checking, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); });
                // After the await, the window may have closed or another page may have replaced
                // this one; then the result is dropped rather than written into controls no longer
                // shown.
                if (IsDisposed || !content.Controls.Contains(page)) return;
                next.Enabled = true;
                next.Text = "Next";
                // A known kind from the server wins over any earlier choice and clears the notice
                // before the matching join page opens.
                if (check.JoinKind != null)
                {
                    typedKind = check.JoinKind;
                    connectNotice = null;
                    ShowJoinStep();
                }
                else if (check.NotSupported || check.Ok)
                {
                    // The server could not say what the code is for, so whoever typed the code chooses. An explicit refusal still stops here, below.
                    askKind = true;
                    // Rebuilding the page with askKind set shows the kind question. The notice
                    // says whether the connector or the server could not name what the code is
                    // for.
                    connectNotice = check.Ok ? "This connector does not know what that code is for. Choose below, or update the VelriRix." : "This Brirador server cannot say what the code is for. Choose below, then Next.";
                    ShowConnect();
                }
                else error.Text = check.ErrorMessage;
            };
            var cancel = Ui.Button("Cancel", false);
            cancel.Click += delegate { Close(); };
            footer.Controls.Add(next);
            footer.Controls.Add(cancel);
            // Enter presses Next, which runs the same checks as a click.
            AcceptButton = next;

            // Keeps the code grouped in threes as it is typed. For 4K7Q the letters and digits
            // give (4+2)/3 = 2 groups, 4K7 and Q, so the box shows 4K7-Q. Setting Text raises this
            // event again, but the second time the text already matches and nothing changes.
            code.TextChanged += delegate
            {
                var plain = new string(code.Text.Where(Char.IsLetterOrDigit).ToArray());
                var grouped = string.Join("-", Enumerable.Range(0, (plain.Length + 2) / 3).Select(i => plain.Substring(i * 3, Math.Min(3, plain.Length - i * 3))));
                // Regrouping stops past nine letters and digits, so an over-long paste is left as
                // typed for the Next check to refuse. The caret moves to the end after a rewrite
                // because changing Text resets it.
                if (grouped != code.Text && plain.Length <= 9) { code.Text = grouped; code.SelectionStart = code.Text.Length; }
                error.Text = string.Empty;
            };
            // The code box takes the focus, since it is the one thing the person must type.
            ActiveControl = code;
        }

        // MARK: Page 2, the book

        void ShowBooks()
        {
            // Lists account books found on a SQL Server so the person picks the one book the
            // workspace may read.
            var page = Page("Which account book may this workspace use?");
            page.Controls.Add(Ui.Label("The workspace sees only the book you pick; the others stay hidden from it.", null, Ui.Muted, 540));
            var searchPanel = new Panel { Width = 560, Height = 92, Margin = new Padding(0, 0, 0, 6) };
            searchPanel.Controls.Add(new System.Windows.Forms.Label { Text = "SQL Server", Font = Ui.Bold, AutoSize = true, Location = new Point(0, 4), ForeColor = Ui.Text });
            var serverBox = new TextBox { Location = new Point(110, 1), Width = 330, Text = searchServer ?? string.Empty };
            Ui.Cue(serverBox, "This PC's instances, or e.g. 192.168.1.8\\A2009");
            var find = Ui.Button("Search", false);
            find.Location = new Point(452, -3);
            find.Margin = Padding.Empty;
            // The SQL login tick starts on when an earlier search used a login, so returning here
            // shows the same search again.
            var useLogin = new CheckBox { Text = "SQL login", AutoSize = true, Location = new Point(0, 36), Font = Ui.Body, Checked = searchSqlUser != null };
            var userBox = new TextBox { Location = new Point(110, 34), Width = 160, Text = searchSqlUser ?? string.Empty, Enabled = useLogin.Checked };
            Ui.Cue(userBox, "Login");
            var passwordBox = new TextBox { Location = new Point(280, 34), Width = 160, UseSystemPasswordChar = true, Text = searchSqlPassword ?? string.Empty, Enabled = useLogin.Checked };
            Ui.Cue(passwordBox, "Password");
            // Login and password boxes are usable only while the SQL login tick is on.
            useLogin.CheckedChanged += delegate { userBox.Enabled = passwordBox.Enabled = useLogin.Checked; };
            searchPanel.Controls.Add(new System.Windows.Forms.Label { Text = "Leave empty for this PC. Use a SQL login when the server does not take your Windows sign-in.", Font = Ui.Small, ForeColor = Ui.Muted, AutoSize = true, Location = new Point(0, 68) });
            searchPanel.Controls.Add(serverBox);
            searchPanel.Controls.Add(find);
            searchPanel.Controls.Add(useLogin);
            searchPanel.Controls.Add(userBox);
            searchPanel.Controls.Add(passwordBox);
            page.Controls.Add(searchPanel);
            // AutoSize lets the list grow with its rows, and the page panel scrolls when the rows
            // run past the window.
            var list = new FlowLayoutPanel { Width = 560, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            page.Controls.Add(list);
            var error = Ui.Label(string.Empty, Ui.Small, Ui.Error, 540);
            page.Controls.Add(error);

            var next = Ui.Button("Next", true);
            var back = Ui.Button("Back", false);
            back.Click += delegate { ShowConnect(); };
            footer.Controls.Add(next);
            footer.Controls.Add(back);
            // Next stays off until a row is ticked. A row's CheckedChanged turns it on, and so
            // does the automatic pick of a single usable book.
            next.Enabled = false;

            // Each radio is paired with its book so Next can find the chosen book from whichever
            // radio is ticked.
            var radios = new List<Tuple<RadioButton, BookRef>>();
            // Rebuilds the rows from the books field. It is called after a search finishes and
            // directly when books were found on an earlier visit.
            Action fill = delegate
            {
                list.Controls.Clear();
                radios.Clear();
                var config = Config();
                // A null list and an empty list both show a note. The first problem reported by
                // the search explains an empty result when there is one.
                if (books == null || books.Count == 0)
                {
                    var where = searchServer == null ? "this PC's SQL Server instances" : searchServer;
                    list.Controls.Add(Ui.Label(bookProblems.Count > 0 ? "No AutoCount account book was found. " + bookProblems.First() : "No AutoCount account book was found on " + where + ".", null, Ui.Muted, 540));
                }
                foreach (var book in books ?? new List<BookRef>())
                {
                    // A book already given to a workspace in the setup file, matched either as a
                    // book or as the same SQL Server database, is shown greyed and cannot be
                    // picked.
                    var joined = config == null ? null : config.WorkspaceWithBook(book.Server, book.Database) ?? config.WorkspaceWithDatabase(new DatabaseRef { Engine = "sqlserver", Server = book.Server, Database = book.Database });
                    var row = new Panel { Width = 556, Height = 54, BackColor = Color.White, Margin = new Padding(0, 0, 0, 2), BorderStyle = BorderStyle.FixedSingle };
                    // Disabled radios keep their row and badge so the person can see which
                    // workspace holds that book.
                    var radio = new RadioButton { Text = book.DisplayName, Font = Ui.Bold, AutoSize = true, Location = new Point(10, 6), Enabled = joined == null, ForeColor = joined == null ? Ui.Text : Ui.Muted };
                    row.Controls.Add(radio);
                    row.Controls.Add(new System.Windows.Forms.Label { Text = book.Database + " · " + book.Server, Font = Ui.Small, AutoSize = true, Location = new Point(28, 30), ForeColor = Ui.Muted });
                    if (joined != null)
                    {
                        var badge = Ui.Badge("Given to " + joined.Label, false);
                        badge.Location = new Point(400, 16);
                        row.Controls.Add(badge);
                    }
                    // Ticking a row unticks the others, highlights this row, and sets Next from
                    // whether any row is ticked.
                    radio.CheckedChanged += delegate
                    {
                        KeepOneChecked(radio, radios.Select(x => x.Item1));
                        row.BackColor = radio.Checked ? Color.FromArgb(241, 249, 252) : Color.White;
                        next.Enabled = radios.Any(x => x.Item1.Checked);
                    };
                    radios.Add(Tuple.Create(radio, book));
                    list.Controls.Add(row);
                }
                // Exactly one usable book is the common case: it is the one to pick.
                var usable = radios.Where(x => x.Item1.Enabled).ToList();
                // Ticking here runs the CheckedChanged handler above, so Next turns on and the row
                // is highlighted.
                if (usable.Count == 1) usable[0].Item1.Checked = true;
            };

            // Stores the search fields first, so a rebuild of this page or the sign-in page can
            // reuse the server and login.
            Action search = delegate
            {
                // A ticked SQL login with an empty name is refused before anything is searched.
                if (useLogin.Checked && userBox.Text.Trim().Length == 0) { error.Text = "Type the SQL login, or untick it to use your Windows sign-in."; return; }
                error.Text = string.Empty;
                searchServer = serverBox.Text.Trim().Length == 0 ? null : serverBox.Text.Trim();
                searchSqlUser = useLogin.Checked ? userBox.Text.Trim() : null;
                searchSqlPassword = useLogin.Checked ? passwordBox.Text : null;
                // Clearing books makes a page rebuilt during the search run it again rather than
                // show stale results. In demo mode the rows are filled at once.
                books = null;
                if (demo) { fill(); return; }
                list.Controls.Clear();
                list.Controls.Add(Ui.Label("Looking for AutoCount account books" + (searchServer == null ? "" : " on " + searchServer) + "…", null, Ui.Muted, 540));
                // Search and Next are disabled until the search returns; only Search is turned
                // back on afterwards, because Next depends on a tick.
                next.Enabled = find.Enabled = false;
                // The values are copied into locals so the background search is not affected by
                // the fields changing while it runs.
                var server = searchServer;
                var user = searchSqlUser;
                var password = searchSqlPassword;
                string[] one = server == null ? null : new[] { server };
                // The search runs on a pool thread, and a faulted search continues with empty
                // books and no problems, which fill shows as nothing found.
                Task.Run(delegate { List<string> problem; var found = BookFinder.FindBooks(one, MailboxClient.DetectAutoCountVersion(), user, password, out problem); return Tuple.Create(found, problem); })
                    .ContinueWith(delegate(Task<Tuple<List<BookRef>, List<string>>> task)
                    {
                        // The continuation runs on the UI thread through the captured
                        // synchronization context, so it may touch the list and buttons directly.
                        books = task.Status == TaskStatus.RanToCompletion ? task.Result.Item1 : new List<BookRef>();
                        bookProblems = task.Status == TaskStatus.RanToCompletion ? task.Result.Item2 : new List<string>();
                        find.Enabled = true;
                        fill();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            find.Click += delegate { search(); };
            // On this page Enter runs the search, since Next may not be usable yet.
            AcceptButton = find;

            // The first visit searches at once. A return visit, or a demo run with books set,
            // redraws the rows found earlier without searching again.
            if (books == null && !demo) search();
            else fill();

            next.Click += delegate
            {
                // The chosen book is kept in chosenBook, which the sign-in page reads.
                var chosen = radios.FirstOrDefault(x => x.Item1.Checked);
                if (chosen == null) return;
                chosenBook = chosen.Item2;
                ShowSignIn();
            };
        }

        // MARK: Page 3, the sign-in

        void ShowSignIn()
        {
            // Read once, so this page and its handlers work on the book that was chosen when the
            // page opened.
            var book = chosenBook;
            var page = Page("How does the connector sign in to the book?");
            page.Controls.Add(Ui.Label(book.DisplayName + " · " + book.Database + " on " + book.Server + ". Logins are kept on this PC, protected, and never sent to Brirador.", null, Ui.Muted, 540));
            string why = null;
            // GranteeFor names the Windows account the connector would use on this server, or
            // returns null with the reason in why. A null grantee disables the Windows option and
            // forces a SQL login.
            var grantee = demo ? "NT SERVICE\\VelriRix" : BookFinder.GranteeFor(book.Server, out why);
            page.Controls.Add(Ui.Label("SQL Server", Ui.Bold, null, 540));
            var sql = new Panel { Width = 560, Height = 96, Margin = new Padding(0, 0, 0, 6) };
            // The Windows radio is labelled with the account that would be granted read access, or
            // says it is not possible.
            var useWindows = new RadioButton { Text = grantee != null ? "The connector's Windows sign-in (" + grantee + ")" : "The connector's Windows sign-in (not possible for this server)", AutoSize = true, Location = new Point(0, 0), Enabled = grantee != null, Font = Ui.Body };
            var useLogin = new RadioButton { Text = "SQL login", AutoSize = true, Location = new Point(0, 32), Font = Ui.Body };
            var sqlUser = new TextBox { Location = new Point(110, 30), Width = 200, Text = searchSqlUser ?? string.Empty };
            Ui.Cue(sqlUser, "Login");
            var sqlPassword = new TextBox { Location = new Point(320, 30), Width = 236, UseSystemPasswordChar = true, Text = searchSqlPassword ?? string.Empty };
            Ui.Cue(sqlPassword, "Password");
            sql.Controls.Add(useWindows);
            sql.Controls.Add(useLogin);
            sql.Controls.Add(sqlUser);
            sql.Controls.Add(sqlPassword);
            sql.Controls.Add(new System.Windows.Forms.Label { Text = grantee != null ? "Windows: joining gives " + grantee + " read-only access to the book, with your SQL Server rights." : why, Font = Ui.Small, ForeColor = Ui.Muted, Location = new Point(0, 62), Size = new Size(556, 34) });
            page.Controls.Add(sql);
            useLogin.CheckedChanged += delegate { sqlUser.Enabled = sqlPassword.Enabled = useLogin.Checked; };
            // The SQL login starts ticked when there is no grantee or when the book search used a
            // SQL login. The explicit Enabled line after these two settings covers the case where
            // no CheckedChanged fires because the tick did not change.
            useLogin.Checked = grantee == null || searchSqlUser != null;
            useWindows.Checked = !useLogin.Checked;
            sqlUser.Enabled = sqlPassword.Enabled = useLogin.Checked;
            page.Controls.Add(Ui.Label("AutoCount login (to create documents)", Ui.Bold, null, 540));
            var ac = new Panel { Width = 560, Height = 52, Margin = new Padding(0, 0, 0, 4) };
            var acUser = new TextBox { Location = new Point(0, 0), Width = 200 };
            Ui.Cue(acUser, "AutoCount user, e.g. ADMIN");
            var acPassword = new TextBox { Location = new Point(210, 0), Width = 200, UseSystemPasswordChar = true };
            Ui.Cue(acPassword, "Password");
            ac.Controls.Add(acUser);
            ac.Controls.Add(acPassword);
            ac.Controls.Add(new System.Windows.Forms.Label { Text = "Optional: empty uses the one set in Brirador. It needs the SQL login above.", Font = Ui.Small, ForeColor = Ui.Muted, AutoSize = true, Location = new Point(0, 30) });
            page.Controls.Add(ac);
            // The answer is read into chosenAllowWrites at Join and saved with the new workspace.
            var allowWrites = new CheckBox { Text = "Let this workspace write to the book through AutoCount (otherwise it only reads)", AutoSize = true, Font = Ui.Body, ForeColor = Ui.Text, Margin = new Padding(0, 0, 0, 8) };
            page.Controls.Add(allowWrites);
            var result = Ui.Label(string.Empty, Ui.Small, Ui.Error, 540);
            page.Controls.Add(result);

            var join = Ui.Button("Join", true);
            var test = Ui.Button("Test", false);
            var back = Ui.Button("Back", false);
            back.Click += delegate { ShowBooks(); };
            footer.Controls.Add(join);
            footer.Controls.Add(test);
            footer.Controls.Add(back);
            // Enter presses Join.
            AcceptButton = join;

            // Builds a BookLogin from the boxes. The SQL part comes only when the SQL login radio
            // is ticked, and the AutoCount part only when its user box is not blank. With the
            // Windows option and no AutoCount user the login is empty.
            Func<BookLogin> collect = delegate
            {
                var login = new BookLogin();
                if (useLogin.Checked) { login.SqlUser = sqlUser.Text.Trim(); login.SqlPassword = sqlPassword.Text; }
                if (acUser.Text.Trim().Length > 0) { login.AutoCountUser = acUser.Text.Trim(); login.AutoCountPassword = acPassword.Text; }
                return login;
            };
            // Both buttons run the same rule, which needs to know whether the SQL login radio is
            // ticked as well as what the login holds.
            Func<BookLogin, string> invalid = delegate(BookLogin login) { return SignInProblem(login, useLogin.Checked); };
            // One label reports both success and failure, in the OK or error colour.
            Action<string, bool> say = delegate(string text, bool ok) { result.ForeColor = ok ? Ui.OkText : Ui.Error; result.Text = text; };

            // Tests the typed logins against the book without joining or saving anything.
            test.Click += async delegate
            {
                var login = collect();
                var banned = invalid(login);
                if (banned != null) { say(banned, false); return; }
                // An empty login means the Windows sign-in. It is not tested here and is checked
                // during Join instead.
                if (login.IsEmpty) { say("The Windows sign-in is checked when you join.", true); return; }
                join.Enabled = test.Enabled = back.Enabled = false;
                say("Testing…", true);
                // The three buttons are off while the test runs on a pool thread. Demo mode
                // reports success without testing.
                var problem = demo ? null : await Task.Run(delegate { return login.Test(book); });
                join.Enabled = test.Enabled = back.Enabled = true;
                say(problem ?? Tested(book, login), problem == null);
            };
            // Joins on a pool thread. The text "grant_refused" is a signal from JoinWith that the
            // Windows account could not be given access. It leads to one retry with an
            // administrator's SQL login.
            join.Click += async delegate
            {
                var login = collect();
                var banned = invalid(login);
                if (banned != null) { say(banned, false); return; }
                join.Enabled = test.Enabled = back.Enabled = false;
                say("Joining…", true);
                // Stored before the join starts because JoinWith reads the field from the pool
                // thread when it saves the workspace.
                chosenAllowWrites = allowWrites.Checked;
                var problem = demo ? null : await Task.Run(delegate { return JoinWith(book, login, grantee, null, null); });
                // The person is asked for an administrator's login; JoinWith then runs again from
                // the start with that login used only for the grant. Cancelling the prompt ends
                // with a GRANT script to hand to whoever manages SQL Server.
                if (problem == "grant_refused")
                {
                    say(string.Empty, true);
                    string user, password;
                    if (AskSqlAdmin(out user, out password))
                        problem = await Task.Run(delegate { return JoinWith(book, login, grantee, user, password); });
                    else
                        problem = "Your Windows sign-in may not give access to " + book.Database + ". Ask whoever manages SQL Server to run:\r\n" + BookFinder.GrantScript(book.Database, grantee);
                }
                // A second refusal gets its own message; any other problem text is shown as it
                // came back. Either way the buttons come back on so the person can change the
                // logins and try again.
                if (problem != null)
                {
                    say(problem == "grant_refused" ? "The SQL Server login could not give access either." : problem, false);
                    join.Enabled = test.Enabled = back.Enabled = true;
                    return;
                }
                // Success moves to the waiting page, where the new workspace is polled until the
                // admin approves it.
                ShowWaiting();
            };
        }

        // A chosen SQL login must be typed, and an AutoCount login needs a SQL login: AutoCount signs in to SQL Server with it.
        static string SignInProblem(BookLogin login, bool sqlLoginChosen)
        {
            // Cases: the Windows option with an AutoCount user gives the AutoCount message; the
            // SQL option whose login has no SQL part gives the type-the-login message; everything
            // else passes with null. So an AutoCount login always needs a SQL one.
            if (!sqlLoginChosen || login.HasSql) return login.HasAutoCount && !login.HasSql ? "The AutoCount login needs a SQL login: AutoCount signs in to SQL Server with it." : null;
            return "Type the SQL login, or choose the Windows sign-in.";
        }

        static string Tested(BookRef book, BookLogin login)
        {
            // The AutoCount sentence is added only when the login carries an AutoCount user.
            return "The SQL login opens " + book.Database + "." + (login.HasAutoCount ? " AutoCount accepts " + login.AutoCountUser + "." : "");
        }

        // The whole join (test, grant, pair, save), so the same code runs a second time with an administrator's own login when the connector's cannot grant access itself.
        string JoinWith(BookRef book, BookLogin login, string grantee, string sqlUser, string sqlPassword)
        {
            // The login is tested first, so nothing is granted, paired or saved for a login that
            // cannot open the book.
            var problem = login.Test(book);
            if (problem != null) return problem;
            // With the Windows sign-in, the grantee gets read access to the book. Null sqlUser and
            // sqlPassword make the grant run with the window's own sign-in, and an administrator's
            // values do so on the retry.
            if (!login.HasSql && !BookFinder.GrantReadAccess(book.Server, book.Database, grantee, sqlUser, sqlPassword).Ok) return "grant_refused";
            // A missing setup file gives a fresh config, so the first join on a PC still has an
            // agent id and proxy to read.
            var config = Config() ?? new BriradorAgentConfig();
            // The address typed on the connect page wins over the saved one and the built-in
            // default.
            var baseUrl = typedBaseUrl ?? config.BaseUrl ?? BriradorAgentConfig.DefaultBaseUrl;
            try
            {
                bool created;
                // Loading the key may create it the first time a PC joins; the key is disposed
                // when the pairing is done.
                using (var key = AgentKey.LoadOrCreate(AgentKey.DefaultPath, out created))
                {
                    // The agent id falls back to the machine name when the setup file has none.
                    var agentId = string.IsNullOrWhiteSpace(config.AgentId) ? Environment.MachineName : config.AgentId;
                    // Called synchronously because JoinWith already runs on a pool thread.
                    var result = PairingClient.PairAsync(baseUrl, config.Proxy, typedCode, key, agentId, book, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    if (!result.Ok) return result.ErrorMessage;
                    // An empty login is saved as null, so the workspace uses the Windows sign-in.
                    // The join time is stored as an invariant round-trip UTC string.
                    var workspace = new BriradorWorkspaceConfig { WorkspaceId = result.WorkspaceId, WorkspaceName = result.WorkspaceName, Token = result.Token, Kind = result.Kind, Book = book, BookLogin = login.IsEmpty ? null : login, JoinedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), AllowWrites = chosenAllowWrites };
                    var failure = BriradorAgentConfig.SaveWorkspace(BriradorAgentConfig.DefaultSetupPath, baseUrl, workspace);
                    if (failure != null) return failure;
                    // joined is set only after the workspace is saved, so the waiting page has the
                    // id it polls for and the fingerprint the server returned.
                    joined = result;
                    return null;
                }
            }
            catch (Exception error)
            {
                // Any exception ends the join with its type name rather than letting it escape the
                // pool thread.
                return "The join did not finish (" + error.GetType().Name + ").";
            }
        }

        // A SQL login that may give the connector access to a database, typed once and not kept: GRANT is the one answer when the connector's own Windows sign-in cannot open the book, and only an administrator's login is allowed to say so.
        bool AskSqlAdmin(out string user, out string password)
        {
            // The instance overload makes the connector window the owner, so the prompt centres on
            // it and stays above it.
            return AskSqlAdmin(this, out user, out password);
        }

        static bool AskSqlAdmin(IWin32Window owner, out string user, out string password)
        {
            // Both outputs are cleared first so a cancelled prompt leaves nothing behind.
            user = password = null;
            using (var dialog = new Form
            {
                Text = "SQL Server sign-in", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(420, 210), MaximizeBox = false, MinimizeBox = false, Font = Ui.Body, BackColor = Color.White
            })
            {
                dialog.Controls.Add(new System.Windows.Forms.Label { Text = "Your Windows sign-in cannot give the connector access to the book. Sign in as a SQL Server administrator (often sa); it is used for this once and not kept.", Location = new Point(16, 12), Size = new Size(388, 58), ForeColor = Ui.Muted });
                // The login box starts with "sa" filled in.
                var username = new TextBox { Location = new Point(110, 78), Width = 290, Text = "sa" };
                var secret = new TextBox { Location = new Point(110, 112), Width = 290, UseSystemPasswordChar = true };
                dialog.Controls.Add(new System.Windows.Forms.Label { Text = "Login", Location = new Point(16, 81), AutoSize = true });
                dialog.Controls.Add(new System.Windows.Forms.Label { Text = "Password", Location = new Point(16, 115), AutoSize = true });
                dialog.Controls.Add(username);
                dialog.Controls.Add(secret);
                var yes = Ui.Button("Give access", true);
                yes.Location = new Point(270, 156);
                yes.DialogResult = DialogResult.OK;
                var no = Ui.Button("Cancel", false);
                no.Location = new Point(160, 156);
                no.DialogResult = DialogResult.Cancel;
                dialog.Controls.Add(yes);
                dialog.Controls.Add(no);
                dialog.AcceptButton = yes;
                dialog.CancelButton = no;
                // Give access maps to OK and Cancel to Cancel through the buttons' DialogResult,
                // so ShowDialog returns when either is pressed or Esc and Enter are used.
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                user = username.Text.Trim();
                password = secret.Text;
                // A blank login counts as declined, so the caller falls back to the GRANT script
                // message.
                return user.Length > 0;
            }
        }

        void ShowJoinStep()
        {
            // An unknown or null kind opens the book page.
            if (typedKind == JoinSqlAccount) ShowSqlAccountCompanies();
            else if (typedKind == JoinDatabase) ShowDatabases();
            else ShowBooks();
        }

        static string CodeHint(bool autocount)
        {
            // The AutoCount kind points to one settings page, and the other kinds to Data sources.
            return autocount
                ? "In Brirador, open Settings › AutoCount, then type the code shown there."
                : "In Brirador, open Settings › Data sources, then type the code shown there.";
        }

        // MARK: SQL Account: which company this PC serves, and its Firebird sign-in

        void ShowSqlAccountCompanies()
        {
            // Lists the SQL Account companies found on this PC, and also takes a Firebird server
            // and file typed by hand for a company not listed.
            var page = Page("Which SQL Account company may this workspace use?");
            page.Controls.Add(Ui.Label("The workspace sees only the company you pick, and of it only the tables you leave ticked. These are the companies SQL Account lists on this PC.", null, Ui.Muted, 540));
            var list = new FlowLayoutPanel { Width = 560, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
            page.Controls.Add(list);
            var custom = new Panel { Width = 560, Height = 88, Margin = new Padding(0, 0, 0, 4) };
            var other = new RadioButton { Text = "Another company", AutoSize = true, Location = new Point(0, 2), Font = Ui.Body };
            // The typed server, port and file come back from typedSqlAccount, so returning from
            // the sign-in page keeps a company typed by hand.
            var host = new TextBox { Location = new Point(150, 0), Width = 250, Text = typedSqlAccount == null ? string.Empty : typedSqlAccount.Host ?? string.Empty };
            Ui.Cue(host, "Firebird server, e.g. ACC-SERVER");
            var portBox = new TextBox { Location = new Point(410, 0), Width = 70, Text = typedSqlAccount != null && typedSqlAccount.Port.HasValue ? typedSqlAccount.Port.Value.ToString(CultureInfo.InvariantCulture) : string.Empty };
            Ui.Cue(portBox, "3050");
            var file = new TextBox { Location = new Point(150, 30), Width = 406, Text = typedSqlAccount == null ? string.Empty : typedSqlAccount.File ?? string.Empty };
            Ui.Cue(file, @"C:\eStream\SQLAccounting\DB\ACC-0001.FDB");
            custom.Controls.Add(other);
            custom.Controls.Add(host);
            custom.Controls.Add(portBox);
            custom.Controls.Add(file);
            custom.Controls.Add(new System.Windows.Forms.Label { Text = "The file is the company's path on the Firebird server's own disk, as SQL Account's group file shows it.", Font = Ui.Small, ForeColor = Ui.Muted, AutoSize = true, Location = new Point(0, 62) });
            page.Controls.Add(custom);
            var error = Ui.Label(string.Empty, Ui.Small, Ui.Error, 540);
            page.Controls.Add(error);

            var next = Ui.Button("Next", true);
            var back = Ui.Button("Back", false);
            back.Click += delegate { ShowConnect(); };
            footer.Controls.Add(next);
            footer.Controls.Add(back);
            AcceptButton = next;

            var radios = new List<Tuple<RadioButton, SqlAccountCompany>>();
            // Typing into any of the three boxes ticks Another company and clears the error, so
            // the person does not have to tick it first.
            EventHandler typing = delegate { if (!other.Checked) other.Checked = true; error.Text = string.Empty; };
            // Another company sits in its own panel, apart from the listed rows, so exclusivity
            // across them is kept by hand through KeepOneChecked.
            other.CheckedChanged += delegate { KeepOneChecked(other, radios.Select(x => x.Item1).Concat(new[] { other })); };
            host.TextChanged += typing;
            portBox.TextChanged += typing;
            file.TextChanged += typing;
            // Rebuilds the company rows and then decides which radio starts ticked.
            Action fill = delegate
            {
                list.Controls.Clear();
                radios.Clear();
                var config = Config();
                // A null list, as in demo mode with nothing set, shows the same empty note as an
                // empty one.
                var found = sqlAccountCompanies ?? new List<SqlAccountCompany>();
                // With no company listed, the first problem found by the search explains why when
                // there is one; otherwise the note points to the boxes below.
                if (found.Count == 0) list.Controls.Add(Ui.Label(sqlAccountProblems.Count > 0 ? "SQL Account's company list could not be read. " + sqlAccountProblems.First() : "SQL Account lists no company on this PC. Type the company's Firebird server and file below.", null, Ui.Muted, 540));
                foreach (var company in found)
                {
                    var database = company.Database;
                    // WorkspaceWithDatabase finds a workspace in the setup file already serving
                    // this company's database.
                    var joined = config == null ? null : config.WorkspaceWithDatabase(database);
                    // A company already given to a workspace, or one using the Standalone setting,
                    // is shown greyed and cannot be picked.
                    var refused = joined != null || company.Standalone;
                    var row = new Panel { Width = 556, Height = 54, BackColor = Color.White, Margin = new Padding(0, 0, 0, 2), BorderStyle = BorderStyle.FixedSingle };
                    var radio = new RadioButton { Text = database.DisplayName, Font = Ui.Bold, AutoSize = true, Location = new Point(10, 6), Enabled = !refused, ForeColor = refused ? Ui.Muted : Ui.Text };
                    row.Controls.Add(radio);
                    // A Standalone company shows only its file name; other companies show where
                    // their database lives.
                    row.Controls.Add(new System.Windows.Forms.Label { Text = company.Standalone ? Path.GetFileName(database.File ?? string.Empty) + " · Standalone, on this PC" : database.Where, Font = Ui.Small, AutoSize = true, Location = new Point(28, 30), ForeColor = Ui.Muted });
                    if (refused)
                    {
                        var badge = Ui.Badge(joined != null ? "Given to " + joined.Label : "Standalone", false);
                        badge.Location = new Point(400, 16);
                        row.Controls.Add(badge);
                        // Only the Standalone badge gets a tooltip, with the finder's explanation
                        // for that company.
                        if (joined == null) tips.SetToolTip(badge, SqlAccountFinder.StandaloneMessage(company));
                    }
                    radio.CheckedChanged += delegate
                    {
                        // Another company is included in the group, so ticking a row unticks it
                        // too.
                        KeepOneChecked(radio, radios.Select(x => x.Item1).Concat(new[] { other }));
                        row.BackColor = radio.Checked ? Color.FromArgb(241, 249, 252) : Color.White;
                    };
                    radios.Add(Tuple.Create(radio, company));
                    list.Controls.Add(row);
                }
                // One Standalone company gets its own message; several get a general sentence
                // followed by the finder's message without a company.
                if (found.Any(x => x.Standalone)) list.Controls.Add(Ui.Label(found.Count(x => x.Standalone) == 1 ? SqlAccountFinder.StandaloneMessage(found.First(x => x.Standalone)) : "These companies use SQL Account's Standalone setting. " + SqlAccountFinder.StandaloneMessage(null), Ui.Small, Ui.WarnText, 540));
                var usable = radios.Where(x => x.Item1.Enabled).ToList();
                // A company typed on an earlier visit takes precedence over picking the single
                // usable listed company.
                if (typedSqlAccount != null) other.Checked = true;
                else if (usable.Count == 1) usable[0].Item1.Checked = true;
            };
            // The companies are read once, on the UI thread, and kept in sqlAccountCompanies so
            // Back and return visits reuse them. Demo mode leaves them unread unless a snapshot
            // set them.
            if (sqlAccountCompanies == null && !demo)
            {
                List<string> why;
                sqlAccountCompanies = SqlAccountFinder.FindCompanies(null, out why);
                sqlAccountProblems = why;
            }
            fill();

            // Reads the chosen row or the typed company into chosenDatabase and moves on to the
            // Firebird sign-in.
            next.Click += delegate
            {
                var chosen = radios.FirstOrDefault(x => x.Item1.Checked);
                DatabaseRef database;
                if (chosen != null)
                {
                    var company = chosen.Item2;
                    // A fresh DatabaseRef is built from the listed company, so the User, Password,
                    // Company and ReadTables set on later pages do not change the entries kept in
                    // sqlAccountCompanies.
                    database = new DatabaseRef { Engine = company.Database.Engine, Product = company.Database.Product, Host = company.Database.Host, Port = company.Database.Port, File = company.Database.File, Company = company.Database.Company, User = company.User };
                    // Choosing a listed company forgets a company typed earlier, so the next visit
                    // ticks the listed one.
                    typedSqlAccount = null;
                }
                else if (other.Checked)
                {
                    string parsedHost;
                    int? parsedPort;
                    // The port, when given, is joined to the host as host/port for TryParseServer.
                    // For ACC-SERVER and 3051 the text is ACC-SERVER/3051.
                    var text = host.Text.Trim() + (portBox.Text.Trim().Length == 0 ? "" : "/" + portBox.Text.Trim());
                    // A blank host, or a server text TryParseServer cannot read, stops here with
                    // the message below.
                    if (host.Text.Trim().Length == 0 || !SqlAccountFinder.TryParseServer(text, out parsedHost, out parsedPort))
                    {
                        error.Text = "Type the Firebird server's name or address, and its port when it is not 3050.";
                        return;
                    }
                    if (file.Text.Trim().Length == 0)
                    {
                        error.Text = @"Type the company's file as the Firebird server sees it, like C:\eStream\SQLAccounting\DB\ACC-0001.FDB.";
                        return;
                    }
                    // A typed company gets the firebird engine and the SQL Account product; its
                    // company name is filled in later by a successful test.
                    database = new DatabaseRef { Engine = "firebird", Product = JoinSqlAccount, Host = parsedHost, Port = parsedPort, File = file.Text.Trim() };
                    var config = Config();
                    // The same file on the same server already given to a workspace is refused,
                    // since one company belongs to one workspace.
                    var taken = config == null ? null : config.WorkspaceWithDatabase(database);
                    if (taken != null)
                    {
                        error.Text = database.Where + " is given to " + taken.Label + " already. One company belongs to one workspace.";
                        return;
                    }
                    // The typed company is kept so a visit back to this page shows it ticked with
                    // its boxes filled.
                    typedSqlAccount = database;
                }
                else { error.Text = "Pick a company, or type another."; return; }
                chosenDatabase = database;
                // The table list is cleared so the tables page reads the tables of this company
                // rather than those of an earlier choice.
                databaseTables = null;
                ShowFirebirdSignIn();
            };
        }

        void ShowFirebirdSignIn()
        {
            // Changes made on this page (user, password, company name) go straight into
            // chosenDatabase, which the tables page and the join read.
            var database = chosenDatabase;
            var page = Page("How does the connector sign in to the company?");
            page.Controls.Add(Ui.Label(database.DisplayName + " (" + database.Where + "). The password is kept on this PC, protected, and never sent to Brirador. Brirador only reads: every read is a read-only transaction, which Firebird itself enforces.", null, Ui.Muted, 540));
            page.Controls.Add(Ui.Label("Firebird", Ui.Bold, null, 540));
            var sql = new Panel { Width = 560, Height = 70, Margin = new Padding(0, 0, 0, 6) };
            sql.Controls.Add(new System.Windows.Forms.Label { Text = "User", Font = Ui.Body, AutoSize = true, Location = new Point(0, 3), ForeColor = Ui.Text });
            // The user box starts with the company's own user when it has one, and with SYSDBA
            // otherwise.
            var userBox = new TextBox { Location = new Point(110, 0), Width = 200, Text = database.User ?? "SYSDBA" };
            sql.Controls.Add(userBox);
            var passwordBox = new TextBox { Location = new Point(320, 0), Width = 236, UseSystemPasswordChar = true, Text = database.Password ?? string.Empty };
            Ui.Cue(passwordBox, "Password");
            sql.Controls.Add(passwordBox);
            sql.Controls.Add(new System.Windows.Forms.Label { Text = "SQL Account's Firebird user: SYSDBA, unless your SQL Account dealer set another.", Font = Ui.Small, ForeColor = Ui.Muted, AutoSize = true, Location = new Point(0, 40) });
            page.Controls.Add(sql);
            var result = Ui.Label(string.Empty, Ui.Small, Ui.Error, 540);
            page.Controls.Add(result);

            var next = Ui.Button("Next", true);
            var test = Ui.Button("Test", false);
            var back = Ui.Button("Back", false);
            back.Click += delegate { ShowSqlAccountCompanies(); };
            footer.Controls.Add(next);
            footer.Controls.Add(test);
            footer.Controls.Add(back);
            AcceptButton = next;

            Action<string, bool> say = delegate(string text, bool ok) { result.ForeColor = ok ? Ui.OkText : Ui.Error; result.Text = text; };
            // Both a user and a password are required; when they are present they are written into
            // the database reference before Test or Next goes on.
            Func<bool> collect = delegate
            {
                if (userBox.Text.Trim().Length == 0 || passwordBox.Text.Length == 0) { say("Type the Firebird user and its password.", false); return false; }
                database.User = userBox.Text.Trim();
                database.Password = passwordBox.Text;
                return true;
            };
            // Tests the Firebird sign-in off the UI thread and reports the server version and
            // details through DatabaseFinder.Describe.
            test.Click += async delegate
            {
                if (!collect()) return;
                next.Enabled = test.Enabled = back.Enabled = false;
                say("Testing…", true);
                // Demo mode uses a fixed successful check that keeps the listed company name.
                var check = demo
                    ? new DatabaseCheck { Version = "5.0.4", UtcOffset = "+08:00", Company = database.Company, CanWrite = true }
                    : await Task.Run(delegate { return SqlAccountFinder.Check(database); });
                // The check returns the company's own name, which replaces the one listed or typed.
                if (check.Ok && check.Company != null) database.Company = check.Company;
                next.Enabled = test.Enabled = back.Enabled = true;
                say(DatabaseFinder.Describe(check, database), check.Ok);
            };
            // Next needs the same two fields as Test but does not test them; the tables page reads
            // the tables with this sign-in.
            next.Click += delegate
            {
                if (!collect()) return;
                databaseTables = null;
                ShowTables();
            };
            // With a password already known, Next takes the focus; otherwise the password box
            // does.
            ActiveControl = database.Password != null ? (Control)next : passwordBox;
        }

        /// <summary>
        /// Kept between visits to the connect page and read by both join methods.
        /// </summary>
        string typedCode;
        string typedBaseUrl;
        string searchServer;
        string searchSqlUser;
        string searchSqlPassword;
        /// <summary>
        /// Set by the book page, read by the sign-in page, and shown by name on the waiting page.
        /// </summary>
        BookRef chosenBook;
        /// <summary>
        /// Written on the UI thread before JoinWith runs, and read by it on the pool thread.
        /// </summary>
        bool chosenAllowWrites;
        /// <summary>
        /// Null until a join succeeds; the waiting page polls for its workspace id and shows its
        /// fingerprint.
        /// </summary>
        PairingResult joined;
        /// <summary>
        /// Null means not searched yet and makes the book page search on open; an empty list means
        /// searched and found nothing.
        /// </summary>
        List<BookRef> books;
        /// <summary>
        /// One of the three Join constants, or null before a kind is known.
        /// </summary>
        string typedKind;
        /// <summary>
        /// Set when the server could not say what a code is for, so the connect page asks the
        /// person instead.
        /// </summary>
        bool askKind;
        string connectNotice;
        /// <summary>
        /// The current page's polling delegate. Page clears it, and AskStatus compares references
        /// with it to drop answers meant for a page no longer shown.
        /// </summary>
        Action onRefresh;

        string databaseSearchServer;
        string databaseSearchUser;
        string databaseSearchPassword;
        /// <summary>
        /// The Windows account to grant read access to when a database join uses the Windows
        /// sign-in; null when a SQL login is used.
        /// </summary>
        string databaseGrantee;
        /// <summary>
        /// Null means not searched yet, like books.
        /// </summary>
        List<DatabaseChoice> databases;
        /// <summary>
        /// Problems reported by the last search, shown when nothing was found. They start empty so
        /// the pages can read them before any search.
        /// </summary>
        List<string> bookProblems = new List<string>();
        List<string> databaseProblems = new List<string>();
        List<string> sqlAccountProblems = new List<string>();
        /// <summary>
        /// Set by the database or company page and changed by the sign-in and tables pages before
        /// the join.
        /// </summary>
        DatabaseRef chosenDatabase;
        /// <summary>
        /// Null means the tables of chosenDatabase have not been read; each new choice or sign-in
        /// clears it so the tables page reads them again.
        /// </summary>
        List<string> databaseTables;
        List<SqlAccountCompany> sqlAccountCompanies;
        /// <summary>
        /// A company typed by hand on the SQL Account page, kept so that page can show it again.
        /// </summary>
        DatabaseRef typedSqlAccount;
        /// <summary>
        /// When set, StatusNow returns it in demo mode instead of the default demo status.
        /// </summary>
        JObject demoStatus;
        /// <summary>
        /// The lock and pencil signs are drawn once and shared by every row and dialog.
        /// </summary>
        static readonly Bitmap LockImage = Ui.Sign(14, Ui.DrawLock, Ui.OkText);
        static readonly Bitmap PencilImage = Ui.Sign(14, Ui.DrawPencil, Ui.WarnText);
        static readonly List<string> DemoShared = new List<string> { "dbo.ARInvoice", "dbo.Debtor", "dbo.IV", "dbo.IVDTL" };
        static readonly BookLogin DemoLogin = new BookLogin { SqlUser = "autoCountIntegrator", SqlPassword = "x", AutoCountUser = "ADMIN", AutoCountPassword = "y" };
        static readonly List<string> DemoTables = new List<string> { "HumanResources.Department", "HumanResources.Employee", "HumanResources.EmployeePayHistory", "Person.Address", "Person.Person", "Production.Product", "Production.ProductCategory", "Sales.Customer", "Sales.SalesOrderDetail", "Sales.SalesOrderHeader" };
        static readonly List<string> DemoSqlAccountTables = new List<string> { "AR_CUSTOMER", "AR_CUSTOMERBRANCH", "AR_IV", "AR_PM", "SL_IV", "SL_IVDTL", "SL_SO", "SL_SODTL", "ST_ITEM", "ST_ITEM_UOM", "GL_ACC", "GL_TRANS", "SY_PROFILE", "Z_DEALER_NOTES" };
        /// <summary>
        /// The three kind values are compared with typedKind and the server's kind; the database
        /// value is also what a database workspace reports as its kind on the status page.
        /// </summary>
        const string JoinAutoCount = "autocount", JoinSqlAccount = "sqlaccount", JoinDatabase = "database", CodeHintAny = "In Brirador, open the Settings page of what you are connecting, such as Settings › AutoCount, then type the code shown there.";

        /// <summary>
        /// Fixed databases for demo pages. The last carries an AutoCount book, so the database page
        /// shows its badge.
        /// </summary>
        static List<DatabaseChoice> DemoDatabases()
        {
            return new List<DatabaseChoice>
            {
                new DatabaseChoice { Database = new DatabaseRef { Engine = "sqlserver", Server = "ACCOUNTS-PC\\SQLEXPRESS", Database = "AdventureWorks2022" } },
                new DatabaseChoice { Database = new DatabaseRef { Engine = "sqlserver", Server = "ACCOUNTS-PC\\SQLEXPRESS", Database = "ERP_Live" } },
                new DatabaseChoice { Database = new DatabaseRef { Engine = "sqlserver", Server = "ACCOUNTS-PC\\A2006", Database = "AED_ABC" }, AutoCountBook = new BookRef { Server = "ACCOUNTS-PC\\A2006", Database = "AED_ABC", Company = "ABC Trading Sdn Bhd" } }
            };
        }

        /// <summary>
        /// Two fixed companies for demo pages, the second using the Standalone setting so its
        /// greyed row and warning are drawn.
        /// </summary>
        static List<SqlAccountCompany> DemoSqlAccountCompanies()
        {
            return new List<SqlAccountCompany>
            {
                new SqlAccountCompany { GroupFile = @"C:\ProgramData\eStream\SQLAccounting\Share\Default.DCF", Database = new DatabaseRef { Engine = "firebird", Product = JoinSqlAccount, Host = "ACC-SERVER", File = @"C:\eStream\SQLAccounting\DB\ACC-0001.FDB", Company = "ABC Trading Sdn Bhd" } },
                new SqlAccountCompany { GroupFile = @"C:\ProgramData\eStream\SQLAccounting\Share\Default.DCF", Standalone = true, Database = new DatabaseRef { Engine = "firebird", Product = JoinSqlAccount, Host = "localhost", File = @"C:\ProgramData\eStream\SQLAccounting\DB\ACC-0002.FDB", Company = "ABC Holdings" } },
            };
        }

        static JObject DemoDatabaseStatus()
        {
            // Every demo activity time is counted back from one moment, so the rows keep their
            // order.
            var now = DateTime.UtcNow;
            Func<int, string, string, long, bool, string, JObject> call = delegate(int seconds, string what, string detail, long ms, bool refused, string by)
            {
                return new JObject { ["timeUtc"] = now.AddSeconds(-seconds).ToString("o"), ["what"] = what, ["detail"] = detail, ["milliseconds"] = ms, ["refused"] = refused, ["by"] = by };
            };
            // Starts from the book demo status and inserts a database workspace second. It reads
            // every demo table except those under HumanResources, so the status row shows some
            // tables unticked.
            var answer = DemoStatus();
            var list = (JArray)answer["workspaces"];
            list.Insert(1, new JObject
            {
                ["workspaceId"] = "140", ["workspaceName"] = "ABC Analytics", ["state"] = "online", ["kind"] = JoinDatabase,
                ["writes"] = new JArray(), ["allowWrites"] = false,
                ["databases"] = new JArray(new DatabaseRef { Engine = "sqlserver", Server = "ACCOUNTS-PC\\SQLEXPRESS", Database = "AdventureWorks2022", ReadTables = DemoTables.Where(t => !t.StartsWith("HumanResources.", StringComparison.Ordinal)).ToList() }.ToStatusJson()),
                ["activity"] = new JArray(call(18, "Read", "adventureworks", 46, false, "clerk@trading.example"), call(64, "Not shared", "HumanResources.Employee", 0, true, "ops (via MCP)"))
            });
            return answer;
        }

        /// <summary>Draws every connector window, with demo data, into a directory as PNG.</summary>
        public static void Snapshot(string directory)
        {
            // Creating the directory first lets the PNG writes below succeed on a path that does
            // not yet exist.
            Directory.CreateDirectory(directory);
            // One demo window is reused for all five pages in order, so state set for one page,
            // such as typedCode and books, is there for the next.
            using (var window = new ConnectorWindow(demo: true))
            {
                // Placed far off screen and kept out of the taskbar so it can be shown and painted
                // without appearing to the person.
                window.StartPosition = FormStartPosition.Manual;
                window.Location = new Point(-4000, -4000);
                window.ShowInTaskbar = false;
                window.Show();
                window.typedCode = "4K7-QM2-XP9";
                // Three fixed books fill the book page; the first is the one the sign-in snapshot
                // uses.
                window.books = new List<BookRef>
                {
                    new BookRef { Server = "ACCOUNTS-PC\\A2006", Database = "AED_ABC", Company = "ABC Trading Sdn Bhd" },
                    new BookRef { Server = "ACCOUNTS-PC\\A2006", Database = "AED_ABCHOLD", Company = "ABC Holdings Sdn Bhd" },
                    new BookRef { Server = "ACCOUNTS-PC\\SQLEXPRESS", Database = "AED_DEMO", Company = "Demo company" },
                };
                // The keys become the file names, and the pages are drawn in the order listed.
                var pages = new Dictionary<string, Action>
                {
                    { "1-connect", window.ShowConnect },
                    { "2-book", window.ShowBooks },
                    { "3-sign-in", delegate { window.chosenBook = window.books[0]; window.ShowSignIn(); } },
                    { "4-waiting", window.ShowWaiting },
                    { "5-status", window.ShowStatus },
                };
                foreach (var page in pages)
                {
                    page.Value();
                    // PerformLayout and DoEvents let the new page lay out and paint before it is
                    // drawn to a bitmap.
                    window.PerformLayout();
                    Application.DoEvents();
                    using (var picture = new Bitmap(window.Width, window.Height))
                    {
                        // Draws the whole window, frame included, at its full size.
                        DrawWithChildren(window, picture, new Rectangle(0, 0, window.Width, window.Height));
                        picture.Save(Path.Combine(directory, page.Key + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                // The pause menu and the access window, as they appear over the status window.
                Func<Control, IEnumerable<Control>> all = null;
                // A recursive flattening of the control tree; it is declared null first so the
                // lambda can call itself.
                all = parent => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(all(c)));
                // The pause button of the first workspace that is not already paused is the one
                // the menu is drawn under.
                var pause = all(window).OfType<PauseButton>().First(b => !b.Resume);
                // The pause menu for the first demo workspace, built without showing it.
                using (var menu = window.PauseMenu("134", "ABC Trading"))
                {
                    using (var background = new Bitmap(window.Width, window.Height))
                    {
                        DrawWithChildren(window, background, new Rectangle(0, 0, window.Width, window.Height));
                        // Sized to its preferred size so DrawToBitmap has real bounds to paint.
                        menu.Size = menu.GetPreferredSize(Size.Empty);
                        using (var drawn = new Bitmap(menu.Width, menu.Height))
                        using (var graphics = Graphics.FromImage(background))
                        {
                            menu.DrawToBitmap(drawn, new Rectangle(0, 0, menu.Width, menu.Height));
                            // The menu's top-right corner sits at the button's bottom-right,
                            // matching the below-left placement ShowPauseMenu uses. Subtracting
                            // the window's position turns the screen point into a point on the
                            // window bitmap.
                            var corner = pause.PointToScreen(new Point(pause.Width - menu.Width, pause.Height));
                            graphics.DrawImage(drawn, corner.X - window.Left, corner.Y - window.Top);
                        }
                        background.Save(Path.Combine(directory, "6-pause-menu.png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                // A read-only workspace with one requested write and part of its tables shared.
                var access = new Access { Writes = new List<string>(), AllowWrites = false, Requested = new List<string> { "ARInvoice: create" }, ReadTables = DemoShared, RequestedTables = DemoRequested };
                // The access dialog is drawn with a sign-in summary but no save or change handler,
                // so nothing can be saved from it.
                Draw(AccessDialog("ABC Holdings", window.books[1], access, null, BookLogin.Summary(DemoLogin), _ => null), Path.Combine(directory, "7-access.png"));
            }
        }

        /// <summary>Draws the sign-in dialog as a joined workspace shows it, with both logins present.</summary>
        public static void SnapshotSignIn(string directory)
        {
            Directory.CreateDirectory(directory);
            // No test function and a save that succeeds at once, so the dialog can be built and
            // drawn without a database.
            var dialog = SignInDialog(
                new BookRef { Server = "ACCOUNTS-PC\\A2006", Database = "AED_ABCHOLD", Company = "ABC Holdings Sdn Bhd" },
                DemoLogin, "NT SERVICE\\VelriRix", null, null,
                delegate(Form form, BookLogin login) { return Task.FromResult((string)null); });
            Draw(dialog, Path.Combine(directory, "sign-in-change.png"));
        }

        // Mono's DrawToBitmap paints the control alone: there each visible child, its own inner ones (a list's rows, scroll bars) too, is drawn at its place.
        static void DrawWithChildren(Control control, Bitmap picture, Rectangle bounds)
        {
            // On .NET this one call paints the control and its children; on Mono the children are
            // painted by the loop below.
            control.DrawToBitmap(picture, bounds);
            // The Mono.Runtime type exists only under Mono, so elsewhere the method ends here.
            if (Type.GetType("Mono.Runtime") == null) return;
            // GetAllControls is not public and is reached by reflection. The list is reversed so
            // controls later in the collection, lower in the z-order, are painted first and the
            // topmost last. Each child's rectangle is clipped to its parent's.
            foreach (var child in ((IEnumerable<Control>)control.Controls.GetType().GetMethod("GetAllControls", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(control.Controls, null)).Reverse().Where(c => c.Visible))
                DrawWithChildren(child, picture, Rectangle.Intersect(new Rectangle(bounds.Location + (Size)child.Location, child.Size), bounds));
        }

        static void Draw(Form dialog, string path)
        {
            // The dialog is disposed once it has been drawn.
            using (dialog)
            {
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.Location = new Point(-4000, -4000);
                dialog.Show();
                dialog.PerformLayout();
                Application.DoEvents();
                using (var picture = new Bitmap(dialog.Width, dialog.Height))
                {
                    DrawWithChildren(dialog, picture, new Rectangle(0, 0, dialog.Width, dialog.Height));
                    picture.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

        /// <summary>The pages of a join whose data is a database rather than an AutoCount book, each set up with demo data.</summary>
        public static Dictionary<string, Action<ConnectorWindow>> DatabasePages()
        {
            // Shared demo state for every database page: a code, the demo databases with the first
            // chosen, and the demo table list.
            Action<ConnectorWindow> sample = delegate(ConnectorWindow window)
            {
                window.typedCode = "4K7-QM2-XP9";
                window.databases = DemoDatabases();
                window.chosenDatabase = window.databases[0].Database;
                window.databaseTables = ConnectorWindow.DemoTables;
            };
            // Each entry sets the fields its page reads before showing it, so a page can be drawn
            // without walking through the pages before it.
            return new Dictionary<string, Action<ConnectorWindow>>
            {
                { "db-0-connect", delegate(ConnectorWindow w) { sample(w); w.ShowConnect(); } },
                { "db-1-connect", delegate(ConnectorWindow w) { sample(w); w.typedKind = JoinDatabase; w.askKind = true; w.connectNotice = "This Brirador server cannot say what the code is for. Choose below, then Next."; w.ShowConnect(); } },
                { "db-2-sql-account", delegate(ConnectorWindow w) { sample(w); w.typedKind = JoinSqlAccount; w.sqlAccountCompanies = DemoSqlAccountCompanies(); w.ShowSqlAccountCompanies(); } },
                { "db-2b-sql-account-sign-in", delegate(ConnectorWindow w) { sample(w); w.typedKind = JoinSqlAccount; w.chosenDatabase = DemoSqlAccountCompanies()[0].Database; w.chosenDatabase.User = "SYSDBA"; w.ShowFirebirdSignIn(); } },
                { "db-3-database", delegate(ConnectorWindow w) { sample(w); w.typedKind = JoinDatabase; w.ShowDatabases(); } },
                { "db-4-sign-in", delegate(ConnectorWindow w) { sample(w); w.typedKind = JoinDatabase; w.ShowDatabaseSignIn(); } },
                { "db-5-tables", delegate(ConnectorWindow w) { sample(w); w.typedKind = JoinDatabase; w.ShowTables(); } },
                { "db-6-tables-sql-account", delegate(ConnectorWindow w) { sample(w); w.chosenDatabase = new DatabaseRef { Engine = "firebird", Product = JoinSqlAccount, Host = "localhost", File = @"C:\eStream\SQLAccounting\DB\ACC-0001.FDB", Company = "ABC Trading Sdn Bhd" }; w.databaseTables = DemoSqlAccountTables; w.ShowTables(); } },
                { "db-7-waiting", delegate(ConnectorWindow w) { sample(w); w.typedKind = JoinDatabase; w.ShowWaiting(); } },
                { "db-8-status", delegate(ConnectorWindow w) { sample(w); w.demoStatus = DemoDatabaseStatus(); w.ShowStatus(); } },
            };
        }

        /// <summary>The database windows, as pictures (see Snapshot above).</summary>
        public static void SnapshotDatabases(string directory)
        {
            // Makes sure the target directory exists before any PNG is written.
            Directory.CreateDirectory(directory);
            foreach (var page in DatabasePages())
            {
                // A fresh window for each page keeps one page's fields from leaking into the next.
                using (var window = new ConnectorWindow(demo: true))
                {
                    window.StartPosition = FormStartPosition.Manual;
                    window.Location = new Point(-4000, -4000);
                    window.ShowInTaskbar = false;
                    window.Show();
                    // The entry prepares the window's fields and shows its page.
                    page.Value(window);
                    window.PerformLayout();
                    Application.DoEvents();
                    using (var picture = new Bitmap(window.Width, window.Height))
                    {
                        DrawWithChildren(window, picture, new Rectangle(0, 0, window.Width, window.Height));
                        picture.Save(Path.Combine(directory, page.Key + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            }
            // What a workspace joined to databases shows about what it may read, once it has been asked into tables it was never given.
            var databaseAccess = new List<DatabaseRef> { new DatabaseRef { Engine = "sqlserver", Server = "ACCOUNTS-PC\\SQLEXPRESS", Database = "AdventureWorks2022", ReadTables = DemoTables.Where(t => !t.StartsWith("HumanResources.", StringComparison.Ordinal)).ToList() } };
            // The access dialog is drawn with the whole demo table list found, while the workspace
            // reads all but the HumanResources tables, so some boxes show unticked. It gets no
            // save function.
            using (var dialog = DatabaseAccessDialog("ABC Analytics", databaseAccess, new Dictionary<string, List<string>> { { databaseAccess[0].Key, DemoTables } }, null))
            {
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.Location = new Point(-4000, -4000);
                dialog.Show();
                dialog.PerformLayout();
                Application.DoEvents();
                using (var picture = new Bitmap(dialog.Width, dialog.Height))
                {
                    DrawWithChildren(dialog, picture, new Rectangle(0, 0, dialog.Width, dialog.Height));
                    picture.Save(Path.Combine(directory, "db-9-access.png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

        // The tree the windows show, drawn the size they show it.
        static TreeView TablesTree(int width, int height)
        {
            // The same size and look serve the tables page and the access dialog.
            return new TreeView
            {
                Width = width, Height = height, CheckBoxes = true, Font = Ui.Small, BorderStyle = BorderStyle.FixedSingle, ShowLines = true, HideSelection = true,
                Margin = new Padding(0, 0, 0, 6)
            };
        }

        static void FillTablesTree(TreeView tree, DatabaseRef database, List<DatabaseTables.Section> sections, ICollection<string> shared, Action changed)
        {
            // Shared table names are made canonical once so each group can be checked against
            // them.
            var normalized = SharedTables.Canonical(shared);
            // Ticking a section ticks its tables, each of which fires AfterCheck again: updating keeps those from echoing back.
            var updating = false;
            // BeginUpdate keeps the tree from repainting while all nodes are replaced.
            tree.BeginUpdate();
            tree.Nodes.Clear();
            foreach (var section in sections)
            {
                var heading = new TreeNode(section.Heading);
                // Section headings carry no Tag and choices carry their TableGroup; the handler
                // below and ChoiceNodes tell them apart by that.
                foreach (var group in section.Choices)
                    heading.Nodes.Add(new TreeNode(DatabaseTables.ChoiceText(database, group)) { Tag = group, Checked = DatabaseTables.IsTicked(group, normalized) });
                // A heading is ticked only when all of its choices are; a heading with no choices
                // counts as ticked.
                heading.Checked = heading.Nodes.Cast<TreeNode>().All(x => x.Checked);
                // Headings are expanded when there are three sections or fewer, or 60 choices or
                // fewer in all. With 5 sections and 40 choices they are expanded; with 5 sections
                // and 80 choices they stay closed.
                if (sections.Count <= 3 || sections.Sum(x => x.Choices.Count) <= 60) heading.Expand();
                tree.Nodes.Add(heading);
            }
            tree.EndUpdate();
            // A refill replaces the handler of the fill before it rather than adding another.
            if (tree.Tag is TreeViewEventHandler) tree.AfterCheck -= (TreeViewEventHandler)tree.Tag;
            // Ticking a heading ticks all its choices, and ticking a choice sets its heading to
            // whether all its siblings are ticked. changed then runs once.
            TreeViewEventHandler handler = delegate(object sender, TreeViewEventArgs args)
            {
                // A tick set from inside the handler fires AfterCheck again; the flag makes those
                // echoes return at once.
                if (updating) return;
                updating = true;
                try
                {
                    // A node without a Tag is a heading.
                    if (args.Node.Tag == null) foreach (TreeNode child in args.Node.Nodes) child.Checked = args.Node.Checked;
                    else if (args.Node.Parent != null) args.Node.Parent.Checked = args.Node.Parent.Nodes.Cast<TreeNode>().All(x => x.Checked);
                }
                finally { updating = false; }
                // Runs after the flag is cleared, once for each tick the person makes.
                if (changed != null) changed();
            };
            // The handler is kept in the tree's Tag so the next fill can detach it.
            tree.Tag = handler;
            tree.AfterCheck += handler;
        }

        // The choice nodes, in the order the sections were drawn in.
        static List<TreeNode> ChoiceNodes(TreeView tree)
        {
            // Only nodes whose Tag is a TableGroup are returned, in tree order, which matches the
            // order DatabaseTables.Sections produced them in.
            return tree.Nodes.Cast<TreeNode>().SelectMany(section => section.Nodes.Cast<TreeNode>()).Where(x => x.Tag is TableGroup).ToList();
        }

        static List<string> ChosenTables(TreeView tree, List<DatabaseTables.Section> sections)
        {
            // Null when the tables were never read and no sections exist.
            if (sections == null) return null;
            // Passes one tick state for each choice, in section order, for DatabaseTables.Chosen
            // to match against the sections.
            return DatabaseTables.Chosen(sections, ChoiceNodes(tree).Select(x => x.Checked).ToList());
        }

        static string TickedSummary(TreeView tree)
        {
            // Counts tables, not choices. Two groups of 3 and 2 tables with only the first ticked
            // give "3 of 5 tables ticked."
            var nodes = ChoiceNodes(tree);
            var all = nodes.Sum(x => ((TableGroup)x.Tag).Tables.Count);
            var ticked = nodes.Where(x => x.Checked).Sum(x => ((TableGroup)x.Tag).Tables.Count);
            return ticked.ToString(CultureInfo.InvariantCulture) + " of " + all.ToString(CultureInfo.InvariantCulture) + " tables ticked.";
        }

        // MARK: a database: which one, and its sign-in

        void ShowDatabases()
        {
            // Lists the SQL Server databases found so the person picks one for the workspace to
            // read; it works like the book page.
            var page = Page("Which database may this workspace use?");
            page.Controls.Add(Ui.Label("The workspace sees only the database you pick, and of it only the tables you leave ticked.", null, Ui.Muted, 540));
            var searchPanel = new Panel { Width = 560, Height = 92, Margin = new Padding(0, 0, 0, 6) };
            searchPanel.Controls.Add(new System.Windows.Forms.Label { Text = "SQL Server", Font = Ui.Bold, AutoSize = true, Location = new Point(0, 4), ForeColor = Ui.Text });
            var serverBox = new TextBox { Location = new Point(110, 1), Width = 330, Text = databaseSearchServer ?? string.Empty };
            Ui.Cue(serverBox, "This PC's instances, or e.g. 192.168.1.8\\A2009");
            var find = Ui.Button("Search", false);
            find.Location = new Point(452, -3);
            find.Margin = Padding.Empty;
            // The SQL login tick starts on when an earlier database search used a login.
            var useLogin = new CheckBox { Text = "SQL login", AutoSize = true, Location = new Point(0, 36), Font = Ui.Body, Checked = databaseSearchUser != null };
            var userBox = new TextBox { Location = new Point(110, 34), Width = 160, Text = databaseSearchUser ?? string.Empty, Enabled = useLogin.Checked };
            Ui.Cue(userBox, "Login");
            var passwordBox = new TextBox { Location = new Point(280, 34), Width = 160, UseSystemPasswordChar = true, Text = databaseSearchPassword ?? string.Empty, Enabled = useLogin.Checked };
            Ui.Cue(passwordBox, "Password");
            useLogin.CheckedChanged += delegate { userBox.Enabled = passwordBox.Enabled = useLogin.Checked; };
            searchPanel.Controls.Add(new System.Windows.Forms.Label { Text = "Leave empty for this PC. Use a SQL login when the server does not take your Windows sign-in.", Font = Ui.Small, ForeColor = Ui.Muted, AutoSize = true, Location = new Point(0, 68) });
            searchPanel.Controls.Add(serverBox);
            searchPanel.Controls.Add(find);
            searchPanel.Controls.Add(useLogin);
            searchPanel.Controls.Add(userBox);
            searchPanel.Controls.Add(passwordBox);
            page.Controls.Add(searchPanel);
            var list = new FlowLayoutPanel { Width = 560, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            page.Controls.Add(list);
            var error = Ui.Label(string.Empty, Ui.Small, Ui.Error, 540);
            page.Controls.Add(error);

            var next = Ui.Button("Next", true);
            var back = Ui.Button("Back", false);
            back.Click += delegate { ShowConnect(); };
            footer.Controls.Add(next);
            footer.Controls.Add(back);
            // Next stays off until a row is ticked, as on the book page.
            next.Enabled = false;

            // Each radio is paired with its database so Next can find the chosen one.
            var radios = new List<Tuple<RadioButton, DatabaseRef>>();
            // Rebuilds the database rows from the databases field.
            Action fill = delegate
            {
                list.Controls.Clear();
                radios.Clear();
                var config = Config();
                // A null list and an empty list both show a note. The first problem from the
                // search explains an empty result when there is one.
                if (databases == null || databases.Count == 0)
                {
                    var where = databaseSearchServer == null ? "this PC's SQL Server instances" : databaseSearchServer;
                    list.Controls.Add(Ui.Label(databaseProblems.Count > 0 ? "No database was found. " + databaseProblems.First() : "No database you can open was found on " + where + ".", null, Ui.Muted, 540));
                }
                foreach (var choice in databases ?? new List<DatabaseChoice>())
                {
                    var database = choice.Database;
                    // A database is greyed when a workspace already serves it, either as a
                    // database or as an AutoCount book on the same server and database.
                    var joined = config == null ? null : config.WorkspaceWithDatabase(database) ?? config.WorkspaceWithBook(database.Server, database.Database);
                    var row = new Panel { Width = 556, Height = 54, BackColor = Color.White, Margin = new Padding(0, 0, 0, 2), BorderStyle = BorderStyle.FixedSingle };
                    var radio = new RadioButton { Text = database.Database, Font = Ui.Bold, AutoSize = true, Location = new Point(10, 6), Enabled = joined == null, ForeColor = joined == null ? Ui.Text : Ui.Muted };
                    row.Controls.Add(radio);
                    // The row names the server, with the company added when the database is also
                    // an AutoCount book.
                    row.Controls.Add(new System.Windows.Forms.Label { Text = database.Server + (choice.AutoCountBook != null && choice.AutoCountBook.Company != null ? " · " + choice.AutoCountBook.Company : ""), Font = Ui.Small, AutoSize = true, Location = new Point(28, 30), ForeColor = Ui.Muted });
                    // A database that is an AutoCount book gets a badge but stays usable; its
                    // tooltip points back to the AutoCount kind.
                    if (joined != null || choice.AutoCountBook != null)
                    {
                        var badge = Ui.Badge(joined != null ? "Given to " + joined.Label : "AutoCount book", false);
                        badge.Location = new Point(400, 16);
                        row.Controls.Add(badge);
                        if (joined == null) tips.SetToolTip(badge, "This is an AutoCount account book. To read it with Brirador's AutoCount modules, go back and choose \"An AutoCount account book\".");
                    }
                    radio.CheckedChanged += delegate
                    {
                        KeepOneChecked(radio, radios.Select(x => x.Item1));
                        row.BackColor = radio.Checked ? Color.FromArgb(241, 249, 252) : Color.White;
                        next.Enabled = radios.Any(x => x.Item1.Checked);
                    };
                    radios.Add(Tuple.Create(radio, database));
                    list.Controls.Add(row);
                }
                var usable = radios.Where(x => x.Item1.Enabled).ToList();
                // A single usable database is ticked at once, which also turns Next on through its
                // handler.
                if (usable.Count == 1) usable[0].Item1.Checked = true;
            };

            // Stores the search fields, clears the list and searches on a pool thread; it works
            // like the book search.
            Action search = delegate
            {
                if (useLogin.Checked && userBox.Text.Trim().Length == 0) { error.Text = "Type the SQL login, or untick it to use your Windows sign-in."; return; }
                error.Text = string.Empty;
                databaseSearchServer = serverBox.Text.Trim().Length == 0 ? null : serverBox.Text.Trim();
                databaseSearchUser = useLogin.Checked ? userBox.Text.Trim() : null;
                databaseSearchPassword = useLogin.Checked ? passwordBox.Text : null;
                // Clearing databases makes a rebuild of this page during the search search again.
                // In demo mode the rows fill at once from whatever databases holds.
                databases = null;
                if (demo) { fill(); return; }
                list.Controls.Clear();
                list.Controls.Add(Ui.Label("Looking for databases" + (databaseSearchServer == null ? "" : " on " + databaseSearchServer) + "…", null, Ui.Muted, 540));
                next.Enabled = find.Enabled = false;
                var server = databaseSearchServer;
                var user = databaseSearchUser;
                var password = databaseSearchPassword;
                string[] one = server == null ? null : new[] { server };
                // A faulted search continues with empty lists, which fill shows as nothing found.
                Task.Run(delegate { List<string> problem; var found = DatabaseFinder.FindDatabases(one, user, password, out problem); return Tuple.Create(found, problem); })
                    .ContinueWith(delegate(Task<Tuple<List<DatabaseChoice>, List<string>>> task)
                    {
                        databases = task.Status == TaskStatus.RanToCompletion ? task.Result.Item1 : new List<DatabaseChoice>();
                        databaseProblems = task.Status == TaskStatus.RanToCompletion ? task.Result.Item2 : new List<string>();
                        find.Enabled = true;
                        fill();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            find.Click += delegate { search(); };
            AcceptButton = find;

            // The first visit searches at once; a return visit redraws the databases found before.
            if (databases == null && !demo) search();
            else fill();

            next.Click += delegate
            {
                var chosen = radios.FirstOrDefault(x => x.Item1.Checked);
                if (chosen == null) return;
                // The chosen DatabaseRef is the listed object itself, and later pages set its
                // User, Password and ReadTables.
                chosenDatabase = chosen.Item2;
                // Cleared so the tables page reads the tables of the new choice.
                databaseTables = null;
                ShowDatabaseSignIn();
            };
        }

        void ShowDatabaseSignIn()
        {
            // Read once, so this page works on the database chosen when it opened.
            var database = chosenDatabase;
            var page = Page("How does the connector sign in to the database?");
            page.Controls.Add(Ui.Label(database.Where + ". Logins are kept on this PC, protected, and never sent to Brirador. Brirador only reads: every read runs in a transaction that is rolled back.", null, Ui.Muted, 540));
            string why = null;
            // GranteeFor names the Windows account the connector would use on this server, or
            // returns null with a reason, which disables the Windows option.
            var grantee = demo ? "NT SERVICE\\VelriRix" : BookFinder.GranteeFor(database.Server, out why);
            page.Controls.Add(Ui.Label("SQL Server", Ui.Bold, null, 540));
            var sql = new Panel { Width = 560, Height = 96, Margin = new Padding(0, 0, 0, 6) };
            var useWindows = new RadioButton { Text = grantee != null ? "The connector's Windows sign-in (" + grantee + ")" : "The connector's Windows sign-in (not possible for this server)", AutoSize = true, Location = new Point(0, 0), Enabled = grantee != null, Font = Ui.Body };
            var useLogin = new RadioButton { Text = "SQL login", AutoSize = true, Location = new Point(0, 32), Font = Ui.Body };
            // The boxes start with the database's own login, then the one used to search.
            var sqlUser = new TextBox { Location = new Point(110, 30), Width = 200, Text = database.User ?? databaseSearchUser ?? string.Empty };
            Ui.Cue(sqlUser, "Login");
            var sqlPassword = new TextBox { Location = new Point(320, 30), Width = 236, UseSystemPasswordChar = true, Text = database.Password ?? databaseSearchPassword ?? string.Empty };
            Ui.Cue(sqlPassword, "Password");
            sql.Controls.Add(useWindows);
            sql.Controls.Add(useLogin);
            sql.Controls.Add(sqlUser);
            sql.Controls.Add(sqlPassword);
            sql.Controls.Add(new System.Windows.Forms.Label { Text = grantee != null ? "Windows: joining gives " + grantee + " read-only access (db_datareader) to the database, with your SQL Server rights." : why, Font = Ui.Small, ForeColor = Ui.Muted, Location = new Point(0, 62), Size = new Size(556, 34) });
            page.Controls.Add(sql);
            useLogin.CheckedChanged += delegate { sqlUser.Enabled = sqlPassword.Enabled = useLogin.Checked; };
            // The SQL login starts ticked when no grantee exists, or when any login is already
            // known.
            useLogin.Checked = grantee == null || database.User != null || databaseSearchUser != null;
            useWindows.Checked = !useLogin.Checked;
            sqlUser.Enabled = sqlPassword.Enabled = useLogin.Checked;
            var result = Ui.Label(string.Empty, Ui.Small, Ui.Error, 540);
            page.Controls.Add(result);

            var next = Ui.Button("Next", true);
            var test = Ui.Button("Test", false);
            var back = Ui.Button("Back", false);
            back.Click += delegate { ShowDatabases(); };
            footer.Controls.Add(next);
            footer.Controls.Add(test);
            footer.Controls.Add(back);
            AcceptButton = next;

            Action<string, bool> say = delegate(string text, bool ok) { result.ForeColor = ok ? Ui.OkText : Ui.Error; result.Text = text; };
            // Refuses a blank SQL login. Otherwise it writes the choice into the database
            // reference and databaseGrantee, which clear each other: a SQL login leaves no
            // grantee, and the Windows sign-in leaves no user or password.
            Func<bool> collect = delegate
            {
                if (useLogin.Checked && sqlUser.Text.Trim().Length == 0) { say("Type the SQL login, or choose the Windows sign-in.", false); return false; }
                database.User = useLogin.Checked ? sqlUser.Text.Trim() : null;
                database.Password = useLogin.Checked ? sqlPassword.Text : null;
                databaseGrantee = useLogin.Checked ? null : grantee;
                return true;
            };
            test.Click += async delegate
            {
                if (!collect()) return;
                next.Enabled = test.Enabled = back.Enabled = false;
                say("Testing…", true);
                // Copied before the await so the background check reads the values collected for
                // this click.
                var user = database.User;
                var password = database.Password;
                // Demo mode uses a fixed successful check with a version and a UTC offset.
                var check = demo ? new DatabaseCheck { Version = "16.0.1000.6", UtcOffset = "+08:00" } : await Task.Run(delegate { return DatabaseFinder.Check(database, user, password); });
                next.Enabled = test.Enabled = back.Enabled = true;
                // With the Windows sign-in the check runs as the person using this window, so a
                // success is labelled as theirs.
                say((database.UsesWindowsSignIn && check.Ok ? "With your Windows sign-in: " : "") + DatabaseFinder.Describe(check, database), check.Ok);
            };
            // Next does not test; the tables page reads the tables with this sign-in and reports a
            // failure there.
            next.Click += delegate
            {
                if (!collect()) return;
                databaseTables = null;
                ShowTables();
            };
        }

        // MARK: Which tables

        void ShowTables()
        {
            // Read once, so the join uses the database chosen on the pages before.
            var database = chosenDatabase;
            var page = Page("What may Brirador read?");
            // The text tells the person every table starts ticked; FillTablesTree receives the
            // database's ReadTables as the ticked list.
            page.Controls.Add(Ui.Label("Every table of " + database.DisplayName + " is ticked. Untick what Brirador may not read; you can change it later in this window. With everything ticked, tables added to the database later are read too.", null, Ui.Muted, 540));
            var tree = TablesTree(500, 236);
            page.Controls.Add(tree);
            var summary = Ui.Label(string.Empty, Ui.Small, Ui.Muted, 540);
            page.Controls.Add(summary);
            var result = Ui.Label(string.Empty, Ui.Small, Ui.Error, 540);
            page.Controls.Add(result);
            var join = Ui.Button("Join", true);
            var back = Ui.Button("Back", false);
            // Back returns to the sign-in page matching the database's kind.
            back.Click += delegate { if (database.IsFirebird) ShowFirebirdSignIn(); else ShowDatabaseSignIn(); };
            footer.Controls.Add(join);
            footer.Controls.Add(back);
            AcceptButton = join;
            // Join stays off until the tables have been read and at least one section exists.
            join.Enabled = false;

            // What can be read only exists once the database has been asked for it: until then the summary says so rather than showing an empty list.
            List<DatabaseTables.Section> sections = null;
            // Builds the sections from the tables read, fills the tree with the database's
            // ReadTables ticked, and updates the summary on every tick.
            Action fill = delegate
            {
                // A null table list is treated as empty, which gives no sections.
                sections = DatabaseTables.Sections(database, databaseTables ?? new List<string>());
                FillTablesTree(tree, database, sections, database.ReadTables, delegate { summary.Text = TickedSummary(tree); });
                summary.Text = TickedSummary(tree);
                // With no section, Join stays off and the page says nothing can be read with this
                // sign-in.
                join.Enabled = sections.Count > 0;
                if (sections.Count == 0) result.Text = "No table or view of " + database.DisplayName + " can be read with this sign-in.";
            };
            // Tables read before, or demo mode, fill the tree at once; otherwise they are read
            // first.
            if (databaseTables != null || demo) fill();
            else
            {
                // Until the tables come back the summary says they are being read, rather than the
                // tree looking empty.
                summary.Text = "Reading the tables of " + database.DisplayName + "…";
                var user = database.User;
                var password = database.Password;
                // User and password are copied into locals before the background read, which runs
                // on a pool thread.
                Task.Run(delegate { string problem; var found = DatabaseFinder.Tables(database, user, password, out problem); return Tuple.Create(found, problem); })
                    .ContinueWith(delegate(Task<Tuple<List<string>, string>> task)
                    {
                        // A read counts as found only when it finished and returned a list;
                        // otherwise the page fills with no tables.
                        var found = task.Status == TaskStatus.RanToCompletion && task.Result.Item1 != null;
                        databaseTables = found ? task.Result.Item1 : new List<string>();
                        fill();
                        // The reader's own problem text is shown when it gave one, and a general
                        // one when the task failed. It replaces the no-table text fill may have
                        // just set.
                        if (!found) result.Text = task.Status == TaskStatus.RanToCompletion ? task.Result.Item2 : "The tables could not be read.";
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }

            // Saves the ticked tables into the database reference and joins on a pool thread, with
            // the same one-time administrator retry as the book join.
            join.Click += async delegate
            {
                // Null only when no sections exist; Join is disabled then, so a click normally has
                // a list.
                var readTables = ChosenTables(tree, sections);
                // An empty list is refused, since a workspace with nothing to read is of no use.
                if (readTables != null && readTables.Count == 0) { result.Text = "Tick at least one table: with none, the workspace has nothing to read."; return; }
                // Set before the join because JoinWithDatabase pairs and saves the database with
                // these tables.
                database.ReadTables = readTables;
                join.Enabled = back.Enabled = false;
                result.ForeColor = Ui.OkText;
                result.Text = "Joining…";
                // Demo mode skips the join and goes on as if it succeeded.
                var problem = demo ? null : await Task.Run(delegate { return JoinWithDatabase(database, databaseGrantee, null, null); });
                // The text "grant_refused" means the Windows account could not be given access.
                // The person may sign in as an administrator once, or get the GRANT script to pass
                // on.
                if (problem == "grant_refused")
                {
                    result.Text = string.Empty;
                    string user, password;
                    if (AskSqlAdmin(out user, out password))
                        problem = await Task.Run(delegate { return JoinWithDatabase(database, databaseGrantee, user, password); });
                    else
                        problem = "Your Windows sign-in may not give access to " + database.Database + ". Ask whoever manages SQL Server to run:\r\n" + BookFinder.GrantScript(database.Database, databaseGrantee);
                }
                if (problem != null)
                {
                    result.ForeColor = Ui.Error;
                    result.Text = problem == "grant_refused" ? "The SQL Server login could not give access either." : problem;
                    join.Enabled = back.Enabled = true;
                    return;
                }
                // After a successful join the waiting page polls for the new workspace.
                ShowWaiting();
            };
        }

        // The whole join of a database (check, grant, pair, save), run a second time with an administrator's login when the grant is refused.
        string JoinWithDatabase(DatabaseRef database, string grantee, string sqlUser, string sqlPassword)
        {
            // Checks the connection with the database's own login, or with the Windows sign-in of
            // this process when there is none.
            var check = DatabaseFinder.Check(database, database.User, database.Password);
            // A failed check stops only a join that uses a SQL login; with the Windows sign-in the
            // join goes on to the grant.
            if (!database.UsesWindowsSignIn && !check.Ok) return check.Problem;
            // A Firebird check returns the company's own name, which replaces the one listed or
            // typed.
            if (database.IsFirebird && check.Company != null) database.Company = check.Company;
            // The grant is needed only for the Windows sign-in. Null sqlUser and sqlPassword make
            // it run with this process's sign-in, and an administrator's values do so on the
            // retry.
            if (database.UsesWindowsSignIn)
            {
                if (grantee == null) return "The connector's Windows sign-in cannot be used for this server: choose a SQL login.";
                if (!BookFinder.GrantReadAccess(database.Server, database.Database, grantee, sqlUser, sqlPassword).Ok) return "grant_refused";
            }
            // As in JoinWith: a missing setup file gives a fresh config, and the typed address
            // wins over the saved one.
            var config = Config() ?? new BriradorAgentConfig();
            var baseUrl = typedBaseUrl ?? config.BaseUrl ?? BriradorAgentConfig.DefaultBaseUrl;
            try
            {
                bool created;
                using (var key = AgentKey.LoadOrCreate(AgentKey.DefaultPath, out created))
                {
                    var agentId = string.IsNullOrWhiteSpace(config.AgentId) ? Environment.MachineName : config.AgentId;
                    // Called synchronously, since this method already runs on a pool thread.
                    var result = PairingClient.PairDatabaseAsync(baseUrl, config.Proxy, typedCode, key, agentId, database, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    if (!result.Ok) return result.ErrorMessage;
                    // DatabaseJoin.Save writes the new workspace with its database; a returned
                    // text is a failure shown to the person.
                    var failure = DatabaseJoin.Save(BriradorAgentConfig.DefaultSetupPath, baseUrl, config, result, database);
                    if (failure != null) return failure;
                    // joined is set only after saving, so the waiting page polls for a workspace
                    // that is on disk.
                    joined = result;
                    return null;
                }
            }
            catch (Exception error)
            {
                return "The join did not finish (" + error.GetType().Name + ").";
            }
        }

        // MARK: Waiting and status

        void ShowWaiting()
        {
            var page = Page("Waiting for approval");
            // Without a joined result, as in demo runs, fixed names fill the text.
            var workspace = joined == null ? "ABC Trading" : joined.WorkspaceName ?? "the workspace";
            var bookName = chosenBook != null ? chosenBook.DisplayName : "ABC Trading Sdn Bhd";
            // Database and company joins name the chosen database; book joins name the book.
            if ((typedKind == JoinDatabase || typedKind == JoinSqlAccount) && chosenDatabase != null)
                page.Controls.Add(Ui.Label("Ask your Brirador admin to approve " + Environment.MachineName + " in " + workspace + ", with the database " + chosenDatabase.DisplayName + ". They will see this fingerprint:", null, Ui.Muted, 540));
            else
                page.Controls.Add(Ui.Label("Ask your Brirador admin to approve " + Environment.MachineName + " in " + workspace + ", with the book " + bookName + ". They will see this fingerprint:", null, Ui.Muted, 540));
            var groups = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 6, 0, 16) };
            // The fingerprint the server returned is preferred, then this PC's own, then an empty
            // string.
            var fingerprint = joined == null || joined.Fingerprint == null ? Fingerprint() ?? "" : joined.Fingerprint;
            // The fingerprint is split on spaces and each group is shown in its own box.
            foreach (var group in fingerprint.Split(' '))
                groups.Controls.Add(new System.Windows.Forms.Label { Text = group, Font = Ui.Mono, AutoSize = true, UseCompatibleTextRendering = true, BackColor = Ui.Soft, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 0, 10, 0) });
            page.Controls.Add(groups);
            var status = Ui.Label("Checking every few seconds. This window moves on by itself.", Ui.Small, Ui.Muted, 540);
            page.Controls.Add(status);
            var close = Ui.Button("Close", false);
            close.Click += delegate { Close(); };
            var different = Ui.Button("Use a different code", false);
            different.Click += delegate { ShowConnect(); };
            footer.Controls.Add(close);
            footer.Controls.Add(different);
            // Without a joined workspace there is nothing to poll, so the page stays as drawn.
            if (demo || joined == null) return;
            // Each tick asks the service for status and updates the one line of text. When the
            // workspace turns online the status page replaces this one.
            onRefresh = delegate
            {
                AskStatus(delegate(JObject answer)
                {
                    if (answer == null) { status.Text = "The VelriRix service is not running. Start it in Windows Services (\"VelriRix\")."; return; }
                    // The workspace is found by the id the pairing returned; a missing or
                    // malformed list counts as empty.
                    var mine = (answer["workspaces"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(w => (string)w["workspaceId"] == joined.WorkspaceId);
                    if (mine == null) { status.Text = "The service is picking up the new workspace…"; return; }
                    // ShowStatus calls Page, which stops the timer and clears onRefresh before the
                    // status page starts its own polling.
                    if ((string)mine["state"] == "online") { ShowStatus(); return; }
                    if ((string)mine["state"] == "failing") { status.Text = "Brirador cannot be reached: " + (string)mine["problem"]; return; }
                    status.Text = "Checking every few seconds. This window moves on by itself.";
                });
            };
            // Started after onRefresh is set, so the first tick already has something to run.
            refresh.Start();
        }

        void ShowStatus()
        {
            var page = Page("VelriRix");
            var summary = Ui.Label(string.Empty, null, Ui.Muted, 540);
            page.Controls.Add(summary);
            var rows = new FlowLayoutPanel { Width = 560, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
            page.Controls.Add(rows);
            page.Controls.Add(Ui.Label("Recent activity", Ui.Bold, null, 540));
            // Six fixed-width columns show when, which workspace, what, asked by whom, the detail
            // and how many milliseconds it took.
            var activity = new ListView { View = View.Details, Width = 560, Height = 130, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = Ui.Small, BorderStyle = BorderStyle.FixedSingle, ShowItemToolTips = true, Margin = Padding.Empty };
            activity.Columns.Add("Time", 60);
            activity.Columns.Add("Workspace", 92);
            activity.Columns.Add("What", 92);
            activity.Columns.Add("By", 146);
            activity.Columns.Add("Detail", 100);
            activity.Columns.Add("Took", 52, HorizontalAlignment.Right);
            page.Controls.Add(activity);
            var another = Ui.Button("Join another workspace", true);
            // Clears the join fields so the connect page starts fresh for a new code. The search
            // fields and their logins are kept for the next search.
            another.Click += delegate
            {
                typedCode = null;
                books = null;
                typedKind = null;
                databases = null;
                chosenDatabase = null;
                askKind = false;
                connectNotice = null;
                ShowConnect();
            };
            var close = Ui.Button("Close", false);
            close.Click += delegate { Close(); };
            footer.Controls.Add(another);
            footer.Controls.Add(close);
            // Later fills go through AskStatus on each tick.
            onRefresh = delegate { AskStatus(delegate(JObject answer) { FillStatus(summary, rows, activity, answer); }); };
            // The first fill is drawn at once from StatusNow, so the page is not empty for the
            // three seconds before the first tick.
            FillStatus(summary, rows, activity, StatusNow());
            // Demo mode draws once and does not poll.
            if (!demo) refresh.Start();
        }

        void FillStatus(System.Windows.Forms.Label summary, FlowLayoutPanel rows, ListView activity, JObject answer)
        {
            // Read on every fill, since the service answer may not carry what the setup file
            // knows.
            var config = Config();
            // Pauses are read from the local pause file as a map from workspace id to the pause
            // end; demo mode reads them from the answer instead.
            var pauses = demo ? null : new WorkspacePause(WorkspacePause.DefaultPath).PausedUntilUtc(DateTime.UtcNow);
            // key collects a text for each row's shown values, and build holds the functions that
            // make the rows. Replace then rebuilds only when the joined key differs from the last
            // one.
            var key = new StringBuilder();
            var build = new List<Func<Control>>();
            var items = new List<ListViewItem>();
            // With no answer the service is taken as stopped, and the rows come from the setup
            // file with the state stopped and no activity.
            if (answer == null)
            {
                summary.Text = "The VelriRix service is not running. Start it in Windows Services (\"VelriRix\").";
                foreach (var each in config == null ? new List<BriradorWorkspaceConfig>() : config.Workspaces)
                {
                    var workspace = each;
                    var own = OwnPause(pauses, workspace.WorkspaceId);
                    // Writes is an empty list when the workspace is read-only on this PC or reads
                    // databases, which shows the lock and "read only". Otherwise it is null, and
                    // the row shows only whether writes are allowed.
                    var access = new Access { Writes = config.IsReadOnlyHere(workspace) || workspace.IsDatabaseKind ? new List<string>() : null, AllowWrites = workspace.AllowWrites, ReadTables = workspace.ReadTableNames };
                    // Database workspaces list their saved databases, an empty list when none are
                    // saved; book workspaces pass null.
                    var databases = !workspace.IsDatabaseKind ? null : workspace.Databases ?? new List<DatabaseRef>();
                    // Each value that changes the row goes into the key, lists as JSON, so a
                    // change in the setup file rebuilds the rows.
                    key.Append(Key("stopped", workspace.WorkspaceId, workspace.Label, workspace.Book == null ? null : workspace.Book.ToJson(), own, access.Writes, access.AllowWrites, access.ReadTables, databases == null ? null : new JArray(databases.Select(d => (object)d.ToStatusJson()).ToArray())));
                    // The row is built later, only if Replace decides to rebuild.
                    build.Add(() => WorkspaceRow(workspace.WorkspaceId, workspace.Label, workspace.Book, "stopped", null, own, access, databases, config.BaseUrlOf(workspace)));
                }
                // The activity list is cleared, since a stopped service reports none.
                Replace(rows, key.ToString(), build);
                Replace(activity, items);
                return;
            }
            // A missing or malformed list counts as no workspaces.
            var workspaces = (answer["workspaces"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            // Set when every workspace is paused at once; it changes how a reported paused state
            // and the summary are shown.
            var allPausedUntil = (string)answer["pausedUntilUtc"];
            var pausedCount = 0;
            foreach (var workspace in workspaces)
            {
                var book = BookRef.FromJson(workspace["book"] as JObject);
                var id = (string)workspace["workspaceId"];
                var label = (string)workspace["workspaceName"] ?? "workspace " + id;
                var state = (string)workspace["state"];
                // In demo mode each workspace's own pause comes from the answer, elsewhere from
                // the local pause file.
                var own = demo ? ParseUtc((string)workspace["pausedUntilUtc"]) : OwnPause(pauses, id);
                // A local pause shows the workspace as paused and is counted. A reported pause
                // with neither a local pause nor a pause of all is shown as connecting.
                if (own.HasValue)
                {
                    state = "paused";
                    pausedCount++;
                }
                else if (state == "paused" && allPausedUntil == null) state = "connecting";
                // A copy without the last contact, connections and activity makes the key change
                // only when something the row shows changes. Activity goes to its own list.
                var shown = (JObject)workspace.DeepClone();
                shown.Remove("lastContactUtc");
                shown.Remove("connections");
                shown.Remove("activity");
                key.Append(Key(shown, state, own));
                var problem = (string)workspace["problem"];
                var access = Access.From(workspace);
                // Only workspaces of the database kind list databases; the others show their book.
                var databases = (string)workspace["kind"] == JoinDatabase ? DatabasesOf(workspace) : null;
                // The workspace's own server address is preferred over the one for the whole
                // answer.
                var baseUrl = (string)workspace["baseUrl"] ?? (string)answer["baseUrl"];
                // The row's values are captured now and the row is built only if the key changed.
                build.Add(() => WorkspaceRow(id, label, book, state, problem, own, access, databases, baseUrl));
                foreach (var entry in (workspace["activity"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // Times arrive in round-trip UTC form and are shown in local time as hours,
                    // minutes and seconds.
                    var time = DateTime.Parse((string)entry["timeUtc"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
                    var item = new ListViewItem(new[] { time.ToString("HH:mm:ss"), label, (string)entry["what"], (string)entry["by"] ?? string.Empty, (string)entry["detail"], ((long)entry["milliseconds"]).ToString(CultureInfo.InvariantCulture) + " ms" });
                    // The tooltip is set only when by is a JSON string, not a JSON null.
                    if (entry["by"] != null && entry["by"].Type == JTokenType.String) item.ToolTipText = "Asked for by " + (string)entry["by"] + " in Brirador";
                    // Refused requests are shown in the warning colour.
                    if ((bool)entry["refused"]) item.ForeColor = Ui.WarnText;
                    // The parsed time is kept in the item's Tag for sorting across workspaces.
                    item.Tag = time;
                    items.Add(item);
                }
            }
            Replace(rows, key.ToString(), build);
            // Activity from all workspaces is merged, newest first, and cut to 30 entries.
            Replace(activity, items.OrderByDescending(x => (DateTime)x.Tag).Take(30).ToList());
            // With a pause of all, the summary shows its end and no counts; an unreadable end time
            // falls back to now.
            summary.Text = allPausedUntil == null
                ? "Connected to " + workspaces.Count.ToString(CultureInfo.InvariantCulture) + " workspace" + (workspaces.Count == 1 ? "" : "s") + (pausedCount == 0 ? "" : ", " + pausedCount.ToString(CultureInfo.InvariantCulture) + " of them paused") + ". Fingerprint " + ((string)answer["fingerprint"] ?? "-") + "."
                : "Every workspace is paused until " + WorkspacePause.When(ParseUtc(allPausedUntil) ?? DateTime.UtcNow) + ".";
        }

        // The rows are rebuilt only when what they show has changed, so a refresh does not flicker or close a tooltip.
        static void Replace(FlowLayoutPanel rows, string key, List<Func<Control>> build)
        {
            // The key is the text built by FillStatus from what the rows show; an equal key leaves
            // the existing rows and their open tooltips untouched.
            if (rows.Tag is string && (string)rows.Tag == key) return;
            rows.SuspendLayout();
            // The old rows are disposed, not only removed, since the panel would otherwise keep
            // their handles alive.
            foreach (var old in rows.Controls.Cast<Control>().ToList()) old.Dispose();
            foreach (var make in build) rows.Controls.Add(make());
            // The new key is kept in the panel's Tag for the next comparison.
            rows.Tag = key;
            rows.ResumeLayout();
        }

        // The same for the activity list, keeping its selection and scroll position.
        static void Replace(ListView activity, List<ListViewItem> items)
        {
            // An item's identity is its cell texts and colour joined with a control-character
            // separator, so a refused entry differs from a normal one with the same texts.
            Func<ListViewItem, string> text = item => string.Join("\u001F", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text)) + "\u001F" + item.ForeColor.ToArgb().ToString(CultureInfo.InvariantCulture);
            // The list key joins every item's identity with a second control character.
            var key = string.Join("\u001E", items.Select(text));
            if (activity.Tag is string && (string)activity.Tag == key) return;
            // The first visible row is remembered, so the list scrolls back to the same place
            // after the refill.
            var top = activity.TopItem == null ? 0 : activity.TopItem.Index;
            // Selected rows are remembered by identity, since the refill puts in new ListViewItem
            // objects.
            var selected = new HashSet<string>(activity.SelectedItems.Cast<ListViewItem>().Select(text), StringComparer.Ordinal);
            activity.BeginUpdate();
            activity.Items.Clear();
            activity.Items.AddRange(items.ToArray());
            // An entry still present after the refill is selected again; a selection whose entry
            // dropped out is lost.
            foreach (var item in items) item.Selected = selected.Contains(text(item));
            // The remembered top row is restored only when the refilled list is long enough to
            // have it.
            if (top > 0 && top < activity.Items.Count) activity.TopItem = activity.Items[top];
            activity.Tag = key;
            activity.EndUpdate();
        }

        static string Key(params object[] values)
        {
            // Joins the values with a control-character separator and ends with a newline, so keys
            // appended one after another for several rows stay apart.
            return string.Join("\u001F", values.Select(value =>
            {
                // A null value is written as ~, so it differs from an empty string.
                if (value == null) return "~";
                var token = value as JToken;
                // JSON is written without indentation, so equal JSON gives equal text.
                if (token != null) return token.ToString(Newtonsoft.Json.Formatting.None);
                // Dates use the round-trip format, so a change of even a fraction of a second
                // changes the key.
                if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
                var list = value as IEnumerable<string>;
                // A list of strings is written in brackets with commas. For ["a","b"] this gives
                // [a,b], and null lists are caught earlier as ~.
                if (list != null && !(value is string)) return "[" + string.Join(",", list) + "]";
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            })) + "\n";
        }

        static DateTime? OwnPause(Dictionary<string, DateTime> pauses, string workspaceId)
        {
            DateTime until;
            // Null when pauses are not read (demo mode), when the workspace has no id, or when it
            // has no local pause.
            if (pauses == null || workspaceId == null || !pauses.TryGetValue(workspaceId, out until)) return null;
            return until;
        }

        static DateTime? ParseUtc(string text)
        {
            DateTime parsed;
            // Round-trip parsing keeps the offset or Z in the text, and the result is turned into
            // UTC. Null and unreadable text give null.
            if (text == null || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) return null;
            return parsed.ToUniversalTime();
        }

        static List<DatabaseRef> DatabasesOf(JObject workspace)
        {
            var list = new List<DatabaseRef>();
            foreach (var item in (workspace["databases"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string problem;
                // An entry that FromJson cannot read comes back null and is left out of the list.
                var database = DatabaseRef.FromJson(item, null, out problem);
                if (database != null) list.Add(database);
            }
            return list;
        }

        /// <summary>
        /// Recorded with each pause and resume as the Windows domain and user that made the change.
        /// </summary>
        static string ByWhom { get { return Environment.UserDomainName + "\\" + Environment.UserName; } }

        Control WorkspaceRow(string workspaceId, string label, BookRef book, string state, string problem, DateTime? pausedUntilUtc, Access access, List<DatabaseRef> databases = null, string baseUrl = null)
        {
            // A paused row gets the soft background and an orange strip down its left edge.
            var paused = pausedUntilUtc.HasValue;
            var row = new Panel { Width = 556, Height = 56, BorderStyle = BorderStyle.FixedSingle, BackColor = paused ? Ui.Soft : Color.White, Margin = new Padding(0, 0, 0, 4) };
            if (paused) row.Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 4, 54), BackColor = Color.FromArgb(224, 155, 45) });
            var name = new System.Windows.Forms.Label { Text = label, Font = Ui.Bold, AutoSize = true, ForeColor = Ui.Text };
            // The name is measured at its natural width, capped at 220 pixels and cut with an
            // ellipsis, and the state badge is placed just after it.
            var nameWidth = Math.Min(name.PreferredWidth, 220);
            name.AutoSize = false;
            name.AutoEllipsis = true;
            name.Size = new Size(nameWidth, name.PreferredHeight);
            name.Location = new Point(12, 7);
            row.Controls.Add(name);
            // The tooltip on the name names the Brirador address when one is known.
            if (baseUrl != null) tips.SetToolTip(name, label + " on Brirador at " + baseUrl);
            var source = new System.Windows.Forms.Label
            {
                Text = databases != null ? (databases.Count == 1 ? databases[0].Label : databases.Count.ToString(CultureInfo.InvariantCulture) + " databases") : book == null ? "Set up by hand" : book.DisplayName + " · " + book.Database,
                Font = Ui.Small, AutoSize = true, ForeColor = Ui.Muted
            };
            // Database workspaces only say whether any database has tables unticked; book
            // workspaces get a summary of shared against requested tables.
            var tables = databases != null ? (databases.Any(d => d.ReadTables != null) ? "some tables unticked" : null) : SharedTables.Summary(access.ReadTables, access.RequestedTables);
            // The source text may take 270 pixels, or 180 when a tables summary must also fit on
            // the line after it.
            var sourceWidth = Math.Min(source.PreferredWidth, tables == null ? 270 : 180);
            source.AutoSize = false;
            source.AutoEllipsis = true;
            source.Size = new Size(sourceWidth, source.PreferredHeight);
            source.Location = new Point(12, 31);
            row.Controls.Add(source);
            var writes = access.Writes;
            // Writes decides the icon and wording: null shows neither, an empty list shows the
            // lock and read only, and a non-empty list shows the pencil and reads and writes.
            var readOnly = writes != null && writes.Count == 0;
            var left = 12 + sourceWidth + 8;
            if (writes != null)
            {
                row.Controls.Add(new PictureBox { Image = readOnly ? LockImage : PencilImage, Size = new Size(14, 14), Location = new Point(left, 32) });
                left += 17;
            }
            // The link opens the database access dialog or the book access dialog; in demo mode it
            // does nothing.
            var link = Ui.Link((readOnly ? "read only" : writes != null ? "reads and writes" : access.AllowWrites ? "writes allowed" : "access") + (tables == null ? "" : " · " + tables), delegate
            {
                if (demo) return;
                if (databases != null) { ShowDatabaseAccess(workspaceId, label, databases); return; }
                ShowAccess(workspaceId, label, book, access);
            });
            link.Margin = Padding.Empty;
            link.Location = new Point(left, 31);
            // The link is green for read only, in the warning colour for writes, and the accent
            // colour otherwise.
            link.LinkColor = readOnly ? Ui.OkText : writes != null ? Ui.WarnText : Ui.Accent;
            tips.SetToolTip(link, (databases != null
                    ? "Brirador can only read " + (databases.Count == 1 ? databases[0].DisplayName : "these databases") + ": it never changes them."
                    : readOnly ? "Brirador can only read this book: it cannot create, change or cancel anything in AutoCount."
                    : writes != null ? "Brirador reads this book and may also write to it through AutoCount:\r\n" + string.Join("\r\n", writes)
                    : "See what Brirador may do with this book.")
                + (tables == null ? "" : "\r\nIt may read only the tables you ticked (" + tables + ").") + "\r\nClick to see more or change it.");
            row.Controls.Add(link);
            // Unknown states show Connecting; only online gets the good-style badge.
            var badge = Ui.Badge(state == "online" ? "OK"
                : state == "pending" ? "Waiting for approval"
                : state == "paused" ? (paused ? "Paused until " + WorkspacePause.When(pausedUntilUtc.Value) : "Paused")
                : state == "off" ? "Turned off remotely"
                : state == "failing" ? "Problem"
                : state == "stopped" ? "Service stopped"
                : "Connecting", state == "online");
            badge.Location = new Point(12 + nameWidth + 6, 8);
            // A reported problem is the badge's tooltip; failing that, a paused row says until
            // when nothing is read.
            if (problem != null) tips.SetToolTip(badge, problem);
            else if (paused) tips.SetToolTip(badge, "Brirador cannot read " + (databases != null ? "its databases" : book == null ? "this workspace's data" : book.Database) + " or send it work until then.");
            row.Controls.Add(badge);
            var pause = new PauseButton(paused) { Location = new Point(462, 8), AccessibleName = (paused ? "Resume " : "Pause ") + label };
            tips.SetToolTip(pause, paused ? "Resume " + label + ": serve it again now." : "Pause " + label + " for a while: Brirador cannot read its book until the pause ends. The other workspaces carry on.");
            // Demo rows draw the pause button but give it no action.
            if (!demo)
            {
                pause.Click += delegate
                {
                    // A paused row resumes at once on click, while a running row opens the menu of
                    // pause lengths.
                    if (paused) { ResumeWorkspace(workspaceId, label); return; }
                    ShowPauseMenu(pause, workspaceId, label);
                };
            }
            row.Controls.Add(pause);
            if (!demo)
            {
                // Leave is added only outside demo mode. It removes the workspace from the setup
                // file and then clears any local pause for it, ignoring a pause file that cannot
                // be written.
                var leave = Ui.Link("Leave", delegate
                {
                    if (MessageBox.Show(this, "Stop serving " + label + "? Its admin can also disconnect this PC in Brirador.", "VelriRix", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    BriradorAgentConfig.RemoveWorkspace(BriradorAgentConfig.DefaultSetupPath, workspaceId);
                    try { new WorkspacePause(WorkspacePause.DefaultPath).Resume(workspaceId, DateTime.UtcNow, ByWhom); }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
                    // Asks for status again at once, so the row disappears without waiting for the
                    // next tick.
                    OnRefresh();
                });
                leave.Location = new Point(510, 19);
                row.Controls.Add(leave);
            }
            return row;
        }

        ContextMenuStrip PauseMenu(string workspaceId, string label)
        {
            // The first item is a disabled bold heading; a separator follows, then one item for
            // each pause length WorkspacePause offers.
            var menu = new ContextMenuStrip { Font = Ui.Body, ShowImageMargin = false };
            menu.Items.Add(new ToolStripMenuItem("Pause " + label + " for") { Enabled = false, Font = Ui.Bold });
            menu.Items.Add(new ToolStripSeparator());
            foreach (var choice in WorkspacePause.Choices)
            {
                // Each item's handler captures its own length in minutes for PauseWorkspace.
                var length = choice;
                menu.Items.Add(new ToolStripMenuItem(WorkspacePause.Length(length), null, new EventHandler(delegate { PauseWorkspace(workspaceId, label, length); })));
            }
            return menu;
        }

        void ShowPauseMenu(Control under, string workspaceId, string label)
        {
            // The timer is stopped while the menu is open. A rebuild of the rows would dispose the
            // button the menu hangs from.
            var menu = PauseMenu(workspaceId, label);
            refresh.Stop();
            // Closing restarts polling. Disposal is posted with BeginInvoke so the menu is not
            // disposed from inside its own Closed event.
            menu.Closed += delegate
            {
                refresh.Start();
                BeginInvoke(new Action(menu.Dispose));
            };
            // Shown below and to the left of the button's bottom-right corner, so its right edge
            // lines up with the button's.
            menu.Show(under, new Point(under.Width, under.Height), ToolStripDropDownDirection.BelowLeft);
        }

        // What a workspace's databases say about what it may read: each one's own tables, under its own heading, each ticked or not like the tables of an AutoCount book.

        void ShowDatabaseAccess(string workspaceId, string label, List<DatabaseRef> databases)
        {
            // Polling stops while the dialog is open and starts again when it closes.
            refresh.Stop();
            var tables = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // The saved databases hold the logins; null when the setup file or the workspace is
            // missing.
            var saved = Config()?.FindWorkspace(workspaceId)?.Databases;
            foreach (var database in databases)
            {
                string problem;
                // The status answer carries no login: the tables are read with the one setup.json keeps for this database.
                var login = saved?.FirstOrDefault(d => d.Matches(database)) ?? database;
                // Tables are read on the UI thread, one database after another. Reading with the
                // Windows sign-in passes no user. A failed read gives an empty list, which the
                // dialog reports for that database.
                tables[database.Key] = DatabaseFinder.Tables(login, login.UsesWindowsSignIn ? null : login.User, login.Password, out problem) ?? new List<string>();
            }
            // The save function writes one database's ticked tables to the setup file. It reports
            // a workspace or database no longer joined, and turns file and JSON errors into a
            // message.
            using (var dialog = DatabaseAccessDialog(label, databases, tables, delegate(DatabaseRef database, List<string> readTables)
            {
                try { return BriradorAgentConfig.SetDatabaseReadTables(BriradorAgentConfig.DefaultSetupPath, workspaceId, database.Key, readTables) ? null : "This connector is no longer joined to " + label + " with " + database.DisplayName + "."; }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException) { return "The setting could not be saved (" + error.GetType().Name + "). Open the connector's window as administrator."; }
            }))
            {
                // Modal, owned by this window.
                dialog.ShowDialog(this);
            }
            // A status request is sent as soon as the dialog closes, so saved changes show at
            // once.
            refresh.Start();
            OnRefresh();
        }

        // The dialog is its own, rather than AccessDialog's: a workspace can read several databases, each of its own kind, and each is shown under its own heading with its own tables ticked.
        static Form DatabaseAccessDialog(string label, List<DatabaseRef> databases, Dictionary<string, List<string>> tables, Func<DatabaseRef, List<string>, string> save)
        {
            // The dialog is built but not shown; the caller shows and disposes it.
            var dialog = new Form
            {
                Text = "What " + label + " can do", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = Ui.Body, BackColor = Color.White,
                ClientSize = new Size(500, 580), Icon = Ui.ExeIcon(32)
            };
            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22, 16, 22, 0) };
            Func<Image, string, Control> sign = delegate(Image image, string text)
            {
                return new FlowLayoutPanel
                {
                    AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 4),
                    Controls = { new PictureBox { Image = image, Size = new Size(14, 14), Margin = new Padding(0, 4, 8, 0) }, new System.Windows.Forms.Label { Text = text, Font = Ui.Bold, AutoSize = true, ForeColor = Ui.Text, Margin = Padding.Empty } }
                };
            };
            page.Controls.Add(sign(LockImage, "Reading only"));
            page.Controls.Add(Ui.Label("Brirador reads these databases and never changes them: it sends no SQL, only what to read, which this PC turns into SELECT statements that run in a transaction that is always rolled back.", Ui.Small, Ui.Muted, 456));

            // One list of tables is drawn at a time, and the database it belongs to is chosen above it.
            ComboBox picker = null;
            // With more than one database a drop-down picks the one whose tables are shown; with
            // one, its name is a plain label; with none, neither.
            if (databases.Count > 1)
            {
                picker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 456, Font = Ui.Small, Margin = new Padding(0, 0, 0, 6) };
                foreach (var database in databases) picker.Items.Add(database.Label + "  (" + database.Where + ")");
                page.Controls.Add(picker);
            }
            else if (databases.Count == 1) page.Controls.Add(Ui.Label(databases[0].Label + "  (" + databases[0].Where + ")", Ui.Bold, Ui.Text, 456));
            page.Controls.Add(Ui.Label("Tick what " + label + " may read. What you untick stays on this PC: Brirador's modules that read it show nothing. With everything ticked, tables added later are read too.", Ui.Small, Ui.Muted, 456));
            var tree = TablesTree(456, 236);
            page.Controls.Add(tree);
            var summary = Ui.Label(string.Empty, Ui.Small, Ui.Muted, 456);
            page.Controls.Add(summary);
            var error = Ui.Label(string.Empty, Ui.Small, Ui.Error, 456);
            page.Controls.Add(error);
            List<DatabaseTables.Section> sections = null;
            DatabaseRef shown = null;
            // Edits are kept per database key until Save. A one-item Tuple lets an edited null
            // list be told apart from no edit, which matters because ChosenTables may return null.
            var pending = new Dictionary<string, Tuple<List<string>>>(StringComparer.Ordinal);
            // An edited list wins over the database's saved ReadTables.
            Func<DatabaseRef, List<string>> ticksOf = delegate(DatabaseRef database)
            {
                Tuple<List<string>> edited;
                return pending.TryGetValue(database.Key, out edited) ? edited.Item1 : database.ReadTables;
            };
            // Switching keeps the ticks of the database being left before drawing the next one.
            Action<int> show = delegate(int index)
            {
                if (shown != null && sections != null) pending[shown.Key] = Tuple.Create(ChosenTables(tree, sections));
                shown = databases[index];
                List<string> found;
                if (!tables.TryGetValue(shown.Key, out found)) found = new List<string>();
                // Saved tables that were not found are added to the tables found, so the tree
                // still shows them.
                var more = found.Concat(shown.ReadTables ?? new List<string>()).ToList();
                sections = DatabaseTables.Sections(shown, more);
                FillTablesTree(tree, shown, sections, ticksOf(shown), delegate { summary.Text = TickedSummary(tree); });
                // With no tables read, the summary says so instead of showing a count.
                summary.Text = found.Count == 0 ? "The tables of " + shown.DisplayName + " could not be read from this PC just now." : TickedSummary(tree);
            };
            // The first database is drawn before the picker's handler is attached, so selecting
            // index 0 does not draw it twice.
            if (databases.Count > 0) show(0);
            if (picker != null)
            {
                picker.SelectedIndex = 0;
                picker.SelectedIndexChanged += delegate { show(picker.SelectedIndex); };
            }
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 10, 16, 10) };
            var ok = Ui.Button("Save", true);
            var cancel = Ui.Button("Cancel", false);
            cancel.DialogResult = DialogResult.Cancel;
            // Saves the current tree first, checks every database, and only then saves.
            ok.Click += delegate
            {
                // The database on screen may have been edited without switching away, so its ticks
                // are captured here.
                if (shown != null && sections != null) pending[shown.Key] = Tuple.Create(ChosenTables(tree, sections));
                // Every database must keep at least one table before any is saved; a null list
                // passes.
                foreach (var database in databases)
                {
                    var readTables = ticksOf(database);
                    if (readTables != null && readTables.Count == 0) { error.Text = "Tick at least one table of " + database.DisplayName + ", or leave the workspace to stop it reading the database."; return; }
                }
                // Only databases whose tables changed are saved. Saving stops at the first
                // problem, and databases saved before it stay saved.
                foreach (var database in databases)
                {
                    var readTables = ticksOf(database);
                    // Without a save function, as in the snapshot, nothing is written and the
                    // dialog closes.
                    var problem = save == null || SharedTables.Same(readTables, database.ReadTables) ? null : save(database, readTables);
                    if (problem != null) { error.Text = problem; return; }
                    // The in-memory reference is updated after each save so the next comparison
                    // sees the saved ticks.
                    database.ReadTables = readTables;
                }
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            };
            footer.Controls.Add(ok);
            footer.Controls.Add(cancel);
            dialog.Controls.Add(page);
            dialog.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.Line });
            dialog.Controls.Add(footer);
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            return dialog;
        }

        void ShowAccess(string workspaceId, string label, BookRef book, Access access)
        {
            // Polling stops while the dialog is open, so the rows behind it are not rebuilt.
            refresh.Stop();
            // The setup file is read only for a book workspace, since only those can change their
            // sign-in here.
            var config = book == null ? null : Config();
            var workspace = config == null ? null : config.FindWorkspace(workspaceId);
            // Legacy workspaces, and workspaces not in the setup file, have no sign-in section in
            // the dialog.
            var joinedBookRef = workspace == null || workspace.Legacy ? null : workspace.Book;
            // The save function writes the writes setting and the ticked tables only when each
            // changed.
            using (var dialog = AccessDialog(label, book, access, delegate(bool allow, List<string> readTables)
                {
                    try
                    {
                        var setup = BriradorAgentConfig.DefaultSetupPath;
                        var saved = true;
                        // The tables are saved only after the writes setting was saved, or did not
                        // need to be.
                        if (allow != access.AllowWrites) saved = BriradorAgentConfig.SetAllowWrites(setup, workspaceId, allow);
                        if (saved && !SharedTables.Same(readTables, access.ReadTables)) saved = BriradorAgentConfig.SetReadTables(setup, workspaceId, readTables);
                        // A false from either setter means the workspace is no longer in the setup
                        // file.
                        return saved ? null : "This connector is no longer joined to " + label + ".";
                    }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException)
                    {
                        return "The setting could not be saved (" + error.GetType().Name + "). Open the connector's window as administrator.";
                    }
                }, joinedBookRef == null ? null : BookLogin.Summary(workspace.BookLogin),
                joinedBookRef == null ? (Func<IWin32Window, string>)null : delegate(IWin32Window owner) { return ChangeSignIn(owner, workspaceId, joinedBookRef); }))
            {
                // Modal, owned by this window; the dialog is disposed when it returns.
                dialog.ShowDialog(this);
            }
            // Polling restarts and a status request is sent, so saved changes show at once.
            refresh.Start();
            OnRefresh();
        }

        /// <summary>Changes a joined workspace's own sign-in, through the same kind of dialog it was joined with, opened from the workspace's access window.</summary>
        string ChangeSignIn(IWin32Window owner, string workspaceId, BookRef book)
        {
            // The current login is read from the setup file; it is null when nothing is saved or
            // the workspace is gone.
            var current = Config()?.FindWorkspace(workspaceId)?.BookLogin;
            string why;
            // The grantee and the reason it is missing are passed to the dialog, which disables
            // the Windows option without a grantee.
            var grantee = BookFinder.GranteeFor(book.Server, out why);
            BookLogin saved = null;
            // Testing runs on a pool thread inside the dialog. Saving is async, so the dialog
            // stays responsive while the login is tested, granted and saved.
            using (var dialog = SignInDialog(book, current, grantee, why,
                delegate(BookLogin login) { return login.Test(book); },
                async delegate(Form form, BookLogin login)
                {
                    // Runs off the UI thread because it tests the login and may grant access.
                    var problem = await Task.Run(delegate { return SaveSignIn(workspaceId, book, current, login, grantee, null, null); });
                    if (problem == "grant_refused")
                    {
                        string user, password;
                        // The administrator prompt is owned by the sign-in dialog so it appears
                        // above it. Cancelling leaves the GRANT script message.
                        problem = AskSqlAdmin(form, out user, out password)
                            ? await Task.Run(delegate { return SaveSignIn(workspaceId, book, current, login, grantee, user, password); })
                            : "Your Windows sign-in may not give access to " + book.Database + ". Ask whoever manages SQL Server to run:\r\n" + BookFinder.GrantScript(book.Database, grantee);
                        // A second refusal gets its own message.
                        if (problem == "grant_refused") problem = "The SQL Server login could not give access either.";
                    }
                    // The saved login is remembered so the summary shown afterwards matches what
                    // was written.
                    if (problem == null) saved = login;
                    return problem;
                }))
            {
                // Returns the new summary only when the dialog closed with Save. An empty login is
                // summarized as none, and null leaves the access dialog's text as it was.
                return dialog.ShowDialog(owner) == DialogResult.OK && saved != null ? BookLogin.Summary(saved.IsEmpty ? null : saved) : null;
            }
        }

        static string SaveSignIn(string workspaceId, BookRef book, BookLogin current, BookLogin login, string grantee, string sqlUser, string sqlPassword)
        {
            // The login is tested before anything is changed, so a login that cannot open the book
            // is not saved.
            var problem = login.Test(book);
            if (problem != null) return problem;
            // Going back from a SQL login to the Windows sign-in first gives the connector's Windows account read access to the book.
            if (!login.HasSql && current != null && current.HasSql && !BookFinder.GrantReadAccess(book.Server, book.Database, grantee, sqlUser, sqlPassword).Ok) return "grant_refused";
            try
            {
                // A false from the setter means the workspace is no longer in the setup file.
                return BriradorAgentConfig.SetBookLogin(BriradorAgentConfig.DefaultSetupPath, workspaceId, login) ? null : "This connector is no longer joined to this workspace.";
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException)
            {
                return "The sign-in could not be saved (" + error.GetType().Name + "). Open the connector's window as administrator.";
            }
        }

        /// <summary>A password the window held but the person never retyped (so the boxes come back empty), is kept for that same username. Anything else, including a different username or a fresh type, is what gets saved.</summary>
        static string Kept(string typed, string user, string keptUser, string keptPassword)
        {
            // Keeps the saved password only when the box is empty, both saved values exist, and
            // the username matches after trimming, ignoring case. Saved user "reader " with
            // password p and typed user READER keep p; typed user other gives an empty password.
            return typed.Length == 0 && keptPassword != null && keptUser != null && string.Equals(keptUser.Trim(), user, StringComparison.OrdinalIgnoreCase) ? keptPassword : typed;
        }

        // The SQL and AutoCount sign-in of a joined workspace, as one decision (which login, and where it comes from). Saving tests the login against the book first, so a login that cannot open the book is not saved.
        static Form SignInDialog(BookRef book, BookLogin current, string grantee, string why, Func<BookLogin, string> test, Func<Form, BookLogin, Task<string>> save)
        {
            // The dialog is built but not shown; the caller shows and disposes it.
            var dialog = new Form
            {
                Text = "How the connector signs in to " + book.DisplayName, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = Ui.Body, BackColor = Color.White,
                ClientSize = new Size(560, 384), Icon = Ui.ExeIcon(32)
            };
            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22, 16, 22, 0) };
            page.Controls.Add(Ui.Label(book.DisplayName + " · " + book.Database + " on " + book.Server + ". Logins are kept on this PC, protected, and never sent to Brirador.", Ui.Small, Ui.Muted, 516));
            // The boxes start with the saved usernames, while the password boxes stay empty and
            // say that empty keeps the saved one.
            var hasSql = current != null && current.HasSql;
            var hasAutoCount = current != null && current.HasAutoCount;
            page.Controls.Add(Ui.Label("SQL Server", Ui.Bold, null, 540));
            var sql = new Panel { Width = 516, Height = 96, Margin = new Padding(0, 0, 0, 6) };
            var useWindows = new RadioButton { Text = grantee != null ? "The connector's Windows sign-in (" + grantee + ")" : "The connector's Windows sign-in (not possible for this server)", AutoSize = true, Location = new Point(0, 0), Enabled = grantee != null, Font = Ui.Body };
            var useLogin = new RadioButton { Text = "SQL login", AutoSize = true, Location = new Point(0, 32), Font = Ui.Body };
            var sqlUser = new TextBox { Location = new Point(110, 30), Width = 190, Text = hasSql ? current.SqlUser.Trim() : string.Empty };
            Ui.Cue(sqlUser, "Login");
            var sqlPassword = new TextBox { Location = new Point(310, 30), Width = 206, UseSystemPasswordChar = true };
            Ui.Cue(sqlPassword, hasSql ? "Password (empty keeps it)" : "Password");
            sql.Controls.Add(useWindows);
            sql.Controls.Add(useLogin);
            sql.Controls.Add(sqlUser);
            sql.Controls.Add(sqlPassword);
            sql.Controls.Add(new System.Windows.Forms.Label { Text = grantee != null ? "Windows: going back to it gives " + grantee + " read-only access to the book, with your SQL Server rights." : why, Font = Ui.Small, ForeColor = Ui.Muted, Location = new Point(0, 62), Size = new Size(516, 34) });
            page.Controls.Add(sql);
            useLogin.CheckedChanged += delegate { sqlUser.Enabled = sqlPassword.Enabled = useLogin.Checked; };
            // The SQL login starts ticked when no grantee exists or a SQL login is saved; the
            // Enabled line after it covers a tick that did not change.
            useLogin.Checked = grantee == null || hasSql;
            useWindows.Checked = !useLogin.Checked;
            sqlUser.Enabled = sqlPassword.Enabled = useLogin.Checked;
            page.Controls.Add(Ui.Label("AutoCount login (to create documents)", Ui.Bold, null, 540));
            var ac = new Panel { Width = 516, Height = 52, Margin = new Padding(0, 0, 0, 4) };
            var acUser = new TextBox { Location = new Point(0, 0), Width = 200, Text = hasAutoCount ? current.AutoCountUser.Trim() : string.Empty };
            Ui.Cue(acUser, "AutoCount user, e.g. ADMIN");
            var acPassword = new TextBox { Location = new Point(210, 0), Width = 200, UseSystemPasswordChar = true };
            Ui.Cue(acPassword, hasAutoCount ? "Password (empty keeps it)" : "Password");
            ac.Controls.Add(acUser);
            ac.Controls.Add(acPassword);
            ac.Controls.Add(new System.Windows.Forms.Label { Text = "Empty uses the one set in Brirador. It needs the SQL login above.", Font = Ui.Small, ForeColor = Ui.Muted, AutoSize = true, Location = new Point(0, 30) });
            page.Controls.Add(ac);
            var result = Ui.Label(string.Empty, Ui.Small, Ui.Error, 516);
            page.Controls.Add(result);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 10, 16, 10) };
            var ok = Ui.Button("Save", true);
            var check = Ui.Button("Test", false);
            var cancel = Ui.Button("Cancel", false);
            cancel.DialogResult = DialogResult.Cancel;
            // Without a save function the dialog has no Save button, and Enter presses Test.
            if (save != null) footer.Controls.Add(ok);
            footer.Controls.Add(check);
            footer.Controls.Add(cancel);
            dialog.Controls.Add(page);
            dialog.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.Line });
            dialog.Controls.Add(footer);
            dialog.AcceptButton = save != null ? ok : check;
            dialog.CancelButton = cancel;

            Func<BookLogin> collect = delegate
            {
                var login = new BookLogin();
                if (useLogin.Checked)
                {
                    login.SqlUser = sqlUser.Text.Trim();
                    // Only the username still being the one already on this PC brings its password back, so a new username is not saved under someone else's password by mistake.
                    login.SqlPassword = ConnectorWindow.Kept(sqlPassword.Text, login.SqlUser, hasSql ? current.SqlUser : null, hasSql ? current.SqlPassword : null);
                }
                if (acUser.Text.Trim().Length > 0)
                {
                    login.AutoCountUser = acUser.Text.Trim();
                    login.AutoCountPassword = ConnectorWindow.Kept(acPassword.Text, login.AutoCountUser, hasAutoCount ? current.AutoCountUser : null, hasAutoCount ? current.AutoCountPassword : null);
                }
                return login;
            };
            Action<string, bool> say = delegate(string text, bool good) { result.ForeColor = good ? Ui.OkText : Ui.Error; result.Text = text; };
            // Save, Test and Cancel are all disabled while a test or save runs, so the dialog
            // cannot close mid-save.
            Action<bool> enable = delegate(bool on) { ok.Enabled = check.Enabled = cancel.Enabled = on; };
            check.Click += async delegate
            {
                var login = collect();
                var banned = SignInProblem(login, useLogin.Checked);
                if (banned != null) { say(banned, false); return; }
                // An empty login means the Windows sign-in of the service, which this dialog does
                // not try.
                if (login.IsEmpty) { say("The Windows sign-in is the service's own, so it is tried when the service reads the book, not here.", true); return; }
                enable(false);
                say("Testing…", true);
                // Without a test function the test counts as passed.
                var problem = test == null ? null : await Task.Run(delegate { return test(login); });
                enable(true);
                say(problem ?? Tested(book, login), problem == null);
            };
            ok.Click += async delegate
            {
                var login = collect();
                var banned = SignInProblem(login, useLogin.Checked);
                if (banned != null) { say(banned, false); return; }
                enable(false);
                say("Testing, then saving…", true);
                // Saving is passed the dialog so an administrator prompt can be owned by it; the
                // dialog closes with OK only when saving returned no problem.
                var problem = await save(dialog, login);
                enable(true);
                if (problem != null) { say(problem, false); return; }
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            };
            return dialog;
        }

        /// <summary>
        /// What a status answer or the setup file says a workspace may do, passed to the row and
        /// the access dialog.
        /// </summary>
        sealed class Access
        {
            /// <summary>
            /// Null means not known; an empty list means read-only.
            /// </summary>
            public List<string> Writes;
            public bool AllowWrites;
            public List<string> Requested;
            public List<string> ReadTables;
            public List<string> RequestedTables;

            /// <summary>
            /// Reads the five fields from a workspace in the status answer; missing or non-array
            /// fields become null lists.
            /// </summary>
            public static Access From(JObject workspace)
            {
                Func<string, List<string>> names = delegate(string name)
                {
                    var array = workspace[name] as JArray;
                    return array == null ? null : array.Select(delegate(JToken x) { return (string)x; }).ToList();
                };
                // allowWrites counts only when it is a JSON boolean that is true.
                var allow = workspace["allowWrites"];
                return new Access { Writes = names("writes"), AllowWrites = allow != null && allow.Type == JTokenType.Boolean && (bool)allow, Requested = names("requestedWrites"), ReadTables = names("readTables"), RequestedTables = names("requestedTables") };
            }
        }

        /// <summary>
        /// One line of the access dialog's list; the list box shows it through ToString.
        /// </summary>
        sealed class TableChoice
        {
            public TableGroup Group;
            public bool Used;

            public override string ToString()
            {
                // Groups not among the tables Brirador asked for get a note that they are not read
                // yet.
                return Group + (Used ? "" : "   · not read by Brirador yet");
            }
        }

        static Form AccessDialog(string label, BookRef book, Access access, Func<bool, List<string>, string> save, string signIn = null, Func<IWin32Window, string> changeSignIn = null)
        {
            // The text names the book, or the workspace's data when no book is known.
            var what = book == null ? "this workspace's data" : book.DisplayName + " (" + book.Database + ")";
            var dialog = new Form
            {
                Text = "What " + label + " can do", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = Ui.Body, BackColor = Color.White,
                ClientSize = new Size(500, 352), Icon = Ui.ExeIcon(32)
            };
            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22, 16, 22, 0) };
            Func<Image, string, Control> sign = delegate(Image image, string text)
            {
                return new FlowLayoutPanel
                {
                    AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 4),
                    Controls = { new PictureBox { Image = image, Size = new Size(14, 14), Margin = new Padding(0, 4, 8, 0) }, new System.Windows.Forms.Label { Text = text, Font = Ui.Bold, AutoSize = true, ForeColor = Ui.Text, Margin = Padding.Empty } }
                };
            };
            page.Controls.Add(sign(LockImage, "Reading"));
            page.Controls.Add(Ui.Label("Brirador reads " + what + " through SQL. Reading never changes the book: only SELECT statements are let through, and each one runs in a transaction that is always rolled back.", Ui.Small, Ui.Muted, 456));
            // Table choices are offered from the requested tables; the second argument tells
            // whether a book is known.
            var choices = SharedTables.Choices(access.RequestedTables, book != null);
            // With no requested tables known, used is null and every group counts as used.
            var used = SharedTables.Canonical(access.RequestedTables);
            var shared = SharedTables.Canonical(access.ReadTables);
            // Stays null when there are no choices, and then Save keeps the read tables as they
            // were.
            CheckedListBox tables = null;
            if (choices.Count > 0)
            {
                page.Controls.Add(Ui.Label("Tick what " + label + " may read. What you untick stays on this PC: Brirador's modules that read it show nothing. With everything ticked, tables Brirador adds later are read too.", Ui.Small, Ui.Muted, 456));
                tables = new CheckedListBox { Width = 456, Height = 176, CheckOnClick = true, IntegralHeight = false, Font = Ui.Small, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 6) };
                foreach (var group in choices)
                {
                    var item = tables.Items.Add(new TableChoice { Group = group, Used = used == null || group.Canonical.Any(used.Contains) });
                    var ticked = SharedTables.IsShared(group, shared);
                    // A group that is not fully shared but has any table shared shows as partly
                    // ticked.
                    var partly = !ticked && group.Canonical.Any(shared.Contains);
                    tables.SetItemCheckState(item, ticked ? CheckState.Checked : partly ? CheckState.Indeterminate : CheckState.Unchecked);
                }
                page.Controls.Add(tables);
            }
            page.Controls.Add(sign(PencilImage, "Writing"));
            page.Controls.Add(Ui.Label("Creating, changing or cancelling documents goes only through AutoCount itself, with an AutoCount login, never through SQL, and only when you allow it here for this book.", Ui.Small, Ui.Muted, 456));
            var allow = new CheckBox { Text = "Let " + label + " write to this book through AutoCount", Checked = access.AllowWrites, AutoSize = true, Font = Ui.Bold, ForeColor = Ui.Text, Margin = new Padding(0, 2, 0, 6) };
            page.Controls.Add(allow);
            if (access.Requested != null)
                page.Controls.Add(Ui.Label(access.Requested.Count == 0 ? "Brirador has not set up anything to write to this book." : "Brirador is set up to: " + string.Join("; ", access.Requested) + ".", Ui.Small, Ui.Muted, 456));
            if (signIn != null)
            {
                page.Controls.Add(new System.Windows.Forms.Label { Text = "Sign-in", Font = Ui.Bold, AutoSize = true, ForeColor = Ui.Text, Margin = new Padding(0, 6, 0, 4) });
                var signInText = Ui.Label(signIn, Ui.Small, Ui.Muted, 456);
                signInText.Margin = new Padding(0, 0, 0, 2);
                page.Controls.Add(signInText);
                // The link opens the sign-in dialog owned by this one and puts the new summary in
                // place when a change was saved.
                if (changeSignIn != null) page.Controls.Add(Ui.Link("Change or test the sign-in", delegate { var outcome = changeSignIn(dialog); if (outcome != null) signInText.Text = outcome; }));
            }
            var error = Ui.Label(string.Empty, Ui.Small, Ui.Error, 456);
            page.Controls.Add(error);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 10, 16, 10) };
            var ok = Ui.Button("Save", true);
            var cancel = Ui.Button("Cancel", false);
            cancel.DialogResult = DialogResult.Cancel;
            ok.Click += delegate
            {
                // Without a table list the saved tables are passed on unchanged.
                var readTables = access.ReadTables;
                if (tables != null)
                {
                    var ticks = Enumerable.Range(0, tables.Items.Count).Select(delegate(int i)
                    {
                        var state = tables.GetItemCheckState(i);
                        // A partly ticked group is passed as null, so SharedTables.Chosen can tell
                        // it apart from a ticked or unticked group.
                        return state == CheckState.Indeterminate ? (bool?)null : state == CheckState.Checked;
                    }).ToList();
                    // The shared tables are passed in as well as the ticks.
                    readTables = SharedTables.Chosen(choices, ticks, shared);
                }
                var problem = save == null ? null : save(allow.Checked, readTables);
                if (problem != null) { error.Text = problem; return; }
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            };
            footer.Controls.Add(ok);
            footer.Controls.Add(cancel);
            dialog.Controls.Add(page);
            dialog.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.Line });
            dialog.Controls.Add(footer);
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            // The dialog is as tall as its content, but never taller than the screen: what does not fit scrolls.
            var needed = page.GetPreferredSize(new Size(dialog.ClientSize.Width, 0)).Height + 24 + 1 + footer.Height;
            // The height available is the working area of the screen under the cursor, minus the
            // window frame and a 24-pixel margin. With a 1040-pixel working area and a 39-pixel
            // frame that is 977.
            var available = Screen.FromPoint(Cursor.Position).WorkingArea.Height - (dialog.Height - dialog.ClientSize.Height) - 24;
            if (needed > available)
            {
                page.AutoScroll = true;
                // When the page scrolls, the right padding gives up the scroll bar's width, so the
                // content keeps its width beside the bar.
                page.Padding = new Padding(22, 16, 22 - SystemInformation.VerticalScrollBarWidth, 0);
            }
            dialog.ClientSize = new Size(dialog.ClientSize.Width, Math.Min(needed, available));
            return dialog;
        }

        // MARK: Pausing

        void PauseWorkspace(string workspaceId, string label, int minutes)
        {
            // The pause is written to the local pause file with who made it. A file that cannot be
            // written shows a message and skips the refresh.
            try { new WorkspacePause(WorkspacePause.DefaultPath).Pause(workspaceId, minutes, DateTime.UtcNow, ByWhom); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { MessageBox.Show(this, label + " could not be paused (" + error.GetType().Name + "). Open the connector's window as administrator.", "VelriRix", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            OnRefresh();
        }

        void ResumeWorkspace(string workspaceId, string label)
        {
            // Clears the pause in the local pause file; a file that cannot be written shows a
            // message and skips the refresh.
            try { new WorkspacePause(WorkspacePause.DefaultPath).Resume(workspaceId, DateTime.UtcNow, ByWhom); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { MessageBox.Show(this, label + " could not be resumed (" + error.GetType().Name + "). Open the connector's window as administrator.", "VelriRix", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            OnRefresh();
        }

        /// <summary>
        /// Every AutoCount table except the Cash book group, given to the demo as requested tables.
        /// </summary>
        static List<string> DemoRequested { get { return SharedTables.AutoCount.Where(g => g.Name != "Cash book").SelectMany(g => g.Tables).ToList(); } }

        /// <summary>
        /// Three fixed workspaces for the demo: one with writes allowed and set up, one read-only
        /// with only some tables shared, and one paused for 45 minutes.
        /// </summary>
        static JObject DemoStatus()
        {
            // Every demo activity time is counted back from one moment, so the rows keep their
            // order.
            var now = DateTime.UtcNow;
            Func<int, string, string, long, bool, string, JObject> call = delegate(int seconds, string what, string detail, long ms, bool refused, string by)
            {
                return new JObject { ["timeUtc"] = now.AddSeconds(-seconds).ToString("o"), ["what"] = what, ["detail"] = detail, ["milliseconds"] = ms, ["refused"] = refused, ["by"] = by };
            };
            return new JObject
            {
                ["fingerprint"] = "7F3A 91C2 0B4E 55D1",
                ["workspaces"] = new JArray(
                    new JObject
                    {
                        ["workspaceId"] = "134", ["workspaceName"] = "ABC Trading", ["state"] = "online", ["writes"] = new JArray("ARDebtor: create", "ARInvoice: create, update"), ["allowWrites"] = true, ["requestedWrites"] = new JArray("ARDebtor: create", "ARInvoice: create, update"),
                        ["book"] = new JObject { ["server"] = "ACCOUNTS-PC\\A2006", ["database"] = "AED_ABC", ["company"] = "ABC Trading Sdn Bhd" },
                        ["activity"] = new JArray(call(12, "Read", "autocount", 84, false, "clerk@trading.example"), call(40, "Read", "autocount", 31, false, "ops (via Zapier)"), call(95, "Checked the book", "autocount", 168, false, "clerk@trading.example"))
                    },
                    new JObject
                    {
                        ["workspaceId"] = "135", ["workspaceName"] = "ABC Holdings", ["state"] = "online", ["writes"] = new JArray(), ["allowWrites"] = false, ["requestedWrites"] = new JArray("ARInvoice: create"),
                        ["readTables"] = new JArray(DemoShared.Cast<object>().ToArray()), ["requestedTables"] = new JArray(DemoRequested.Cast<object>().ToArray()),
                        ["book"] = new JObject { ["server"] = "ACCOUNTS-PC\\A2006", ["database"] = "AED_ABCHOLD", ["company"] = "ABC Holdings Sdn Bhd" },
                        ["activity"] = new JArray(call(25, "Read", "autocount", 52, false, "accounts@holdings.example"), call(70, "Refused", "AED_ABC is not given to ABC Holdings", 0, true, null))
                    },
                    new JObject
                    {
                        ["workspaceId"] = "136", ["workspaceName"] = "ABC Logistics", ["state"] = "paused", ["pausedUntilUtc"] = now.AddMinutes(45).ToString("o"),
                        ["writes"] = new JArray(), ["allowWrites"] = false,
                        ["book"] = new JObject { ["server"] = "ACCOUNTS-PC\\A2006", ["database"] = "AED_ABCLOG", ["company"] = "ABC Logistics Sdn Bhd" },
                        ["activity"] = new JArray()
                    }
                )
            };
        }
    }
}
