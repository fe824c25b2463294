/*
 * Starts the connector's Windows Forms windows and its command-line pause and resume, running each
 * window on its own STA thread through OnUiThread, where an unhandled error becomes exit code 1.
 * The tray keeps one instance per session with a named mutex, polls the running service through
 * StatusPipeClient every ten seconds and updates its menu text and balloon tips from the reply.
 * The tray does no privileged work itself: its menu actions start the app again elevated with
 * command-line arguments. PauseOrResume talks to the service directly and reports the outcome on
 * the console.
 */
using System;
using AutoCount.Authentication;
using AutoCount.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Security.Policy;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador {
    // Entry points for the connector's native windows: the tray icon, the status window,
    // pausing from the command line and snapshots of the window.
    public static class ConnectorApp {
        // One tray icon only.
        public static int RunTray() {
            bool first;
            // The mutex is held for the tray's whole life; a second start finds it owned and
            // returns 0 without an icon. The Local\ prefix scopes it to the current sign-in
            // session.
            using (new System.Threading.Mutex(true, @"Local\VelriRixTray", out first)) {
                if (!first) return 0;

                return OnUiThread(delegate { Application.Run(new TrayApp()); });
            }
        }

        // The window needs administrator rights; without them it starts itself again elevated.
        public static int RunWindow(string[] args) {
            // Unless --no-elevate is given, a non-administrator starts an elevated copy with
            // --setup, keeping --join, and returns 0 when consent was given or 1 when it was
            // refused.
            if (!IsAdministrator() && !args.Any(a => string.Equals(a, "--no-elevate", StringComparison.OrdinalIgnoreCase))) {
                return Elevated(args.Any(a => string.Equals(a, "--join", StringComparison.OrdinalIgnoreCase)) ? "--setup --join" : "--setup") ? 0 : 1;
            }

            return OnUiThread(delegate {
                var window = new ConnectorWindow(false);
                // --join opens the connect page instead of the start page.
                if (args.Any(a => string.Equals(a, "--join", StringComparison.OrdinalIgnoreCase))) window.ShowConnect();
                else window.ShowStart();
                Application.Run(window);
            });
        }

        // Pauses or resumes every workspace through the running service.
        public static int PauseOrResume(bool pause, int minutes) {
            // The service has 1.5 seconds to answer; no reply is read as the service not running.
            var reply = StatusPipeClient.Ask(pause
                ? new JObject { ["op"] = "pause", ["minutes"] = minutes }
                : new JObject { ["op"] = "resume" }, 1500);
            if (reply == null) {
                Console.Error.WriteLine("The VelriRix service is not running.");
                return 1;
            }
            // An error reply prints its message field and exits 1.
            if (reply["error"] != null) { Console.Error.WriteLine((string)reply["message"]); return 1; }
            Console.Out.WriteLine(pause ? "Paused for " + minutes + " minutes." : "Resumed.");
            return 0;
        }

        // Pictures of the window's pages, saved to a directory.
        public static int Snapshot(string directory) {
            // All three snapshots share one STA thread, so a failure in one skips the rest and
            // exits 1.
            return OnUiThread(delegate {
                ConnectorWindow.Snapshot(directory);
                ConnectorWindow.SnapshotSignIn(directory);
                ConnectorWindow.SnapshotDatabases(directory);
            });
        }

        public static bool IsAdministrator() {
            using (var identity = WindowsIdentity.GetCurrent()) {
                // Under UAC a non-elevated administrator's filtered token is not in this role, so
                // RunWindow still asks for elevation.
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        // Starts the app elevated with the given arguments; false when consent is refused.
        public static bool Elevated(string arguments) {
            // Prefers VelriRixApp.exe beside the running executable and otherwise restarts the
            // running executable. The runas verb needs shell execute to show the consent prompt,
            // and true means only that the process was started.
            var app = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "VelriRixApp.exe");
            try {
                Process.Start(new ProcessStartInfo(File.Exists(app) ? app : Application.ExecutablePath, arguments) { Verb = "runas", UseShellExecute = true });
                return true;
            } catch (Win32Exception) {
                return false;   // the user chose No
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment, so the action runs on a new STA thread
        /// and this call blocks until it ends. exit is written on that thread and read only after
        /// Join, which orders the two.
        /// </summary>
        private static int OnUiThread(Action run) {
            var exit = 0;
            var thread = new System.Threading.Thread(delegate () {
                try {
                    // Visual styles and text rendering must be set before this thread creates any
                    // control.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    run();
                } catch (Exception ex) {
                    Console.Error.WriteLine("The VelriRix window failed (" + ex.GetType().Name + ": " + ex.Message + ").");
                    exit = 1;
                }
            });
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            thread.Join();
            return exit;
        }
    }

    // Lives in the system tray and shows the service's state. Every decision belongs to the
    // service and to the window.
    internal sealed class TrayApp : ApplicationContext {
        private readonly NotifyIcon icon;
        private readonly ToolStripMenuItem header;
        private readonly ToolStripMenuItem pauseOne;
        private readonly ToolStripMenuItem pause;
        private readonly ToolStripMenuItem pushPause;
        /// <summary>
        /// A Windows Forms timer, so Refresh runs on the tray's own thread and can change menu
        /// items directly.
        /// </summary>
        private readonly Timer poll = new Timer { Interval = 10000 };
        /// <summary>
        /// Last seen state and problem per workspace id, joined as state|problem, so each balloon
        /// is shown once per change.
        /// </summary>
        private readonly Dictionary<string, string> lastStates = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Builds the menu and shows the icon, then runs one Refresh at once so the menu is filled
        /// before the first tick.
        /// </summary>
        public TrayApp() {
            var menu = new ContextMenuStrip { Font = Ui.Body, ShowImageMargin = false };
            header = new ToolStripMenuItem("VelriRix") { Enabled = false, Font = Ui.Bold };
            pauseOne = new ToolStripMenuItem("Pause one workspace") { Enabled = false };
            pauseOne.DropDown.Font = Ui.Body;
            pause = new ToolStripMenuItem("Pause every workspace for an hour", null, delegate { TogglePause(); });
            pushPause = new ToolStripMenuItem("Pause pushing data for an hour", null, delegate { TogglePushPause(); });
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Open status", null, delegate { ConnectorApp.Elevated("--setup"); }));
            menu.Items.Add(new ToolStripMenuItem("Join another workspace…", null, delegate { ConnectorApp.Elevated("--setup --join"); }));
            menu.Items.Add(pauseOne);
            menu.Items.Add(pause);
            menu.Items.Add(pushPause);
            menu.Items.Add(new ToolStripSeparator());
            // Ends only this tray's message loop through ExitThreadCore; the service is not
            // touched.
            menu.Items.Add(new ToolStripMenuItem("Hide the tray icon (the service keeps running)", null, delegate { ExitThread(); }));

            icon = new NotifyIcon { Icon = Ui.ExeIcon(16), Text = "VelriRix", ContextMenuStrip = menu, Visible = true };
            icon.DoubleClick += delegate { ConnectorApp.Elevated("--setup"); };
            poll.Tick += delegate { Refresh(); };
            poll.Start();
            Refresh();
        }

        /// <summary>
        /// paused holds what the last Refresh read, so the item asks an elevated copy to resume or
        /// to pause for 60 minutes.
        /// </summary>
        private void TogglePause() { ConnectorApp.Elevated(paused ? "--resume" : "--pause 60"); }

        private bool paused;
        private bool pushPaused;
        /// <summary>
        /// Polls in a row without a reply; any answer resets it to 0.
        /// </summary>
        private int missed;

        private void TogglePushPause() { ConnectorApp.Elevated(pushPaused ? "--resume-push" : "--pause-push 60"); }

        private void Refresh() {
            // Push pause is read from PushPause before the service is asked, so this item is
            // updated even when the service does not answer.
            var resume = new PushPause(PushPause.DefaultPath).PausedUntilUtc(DateTime.UtcNow);
            pushPaused = resume.HasValue;
            pushPause.Text = pushPaused ? "Resume pushing data (paused until " + resume.Value.ToLocalTime().ToString("t") + ")" : "Pause pushing data for an hour";

            var reply = StatusPipeClient.Ask(new JObject { ["op"] = "status" }, 1000);
            if (reply == null) {
                // Said once, after a minute without an answer.
                if (++missed == 6) {
                    icon.ShowBalloonTip(8000, "VelriRix", "The VelriRix service is not running, so Brirador cannot read AutoCount. Start it in Windows Services.", ToolTipIcon.Warning);
                }
                header.Text = "VelriRix · service not running";
                icon.Text = "VelriRix: service not running";
                return;
            }
            missed = 0;

            var workspaces = (reply["workspaces"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            // Any string value for the service-wide pausedUntilUtc counts as paused; a missing or
            // null one does not.
            paused = reply["pausedUntilUtc"] != null && reply["pausedUntilUtc"].Type == JTokenType.String;
            pause.Text = paused ? "Resume every workspace now" : "Pause every workspace for an hour";

            var online = workspaces.Count(w => (string)w["state"] == "online");
            var pausedWorkspaces = workspaces.Count(w => PausedUntil(w) != null);
            // For example 3 online and 1 paused gives "VelriRix · connected to 3 workspaces, 1
            // paused".
            header.Text = paused ? "VelriRix · paused"
                : "VelriRix · connected to " + online + " workspace" + (online == 1 ? "" : "s")
                  + (pausedWorkspaces == 0 ? "" : ", " + pausedWorkspaces + " paused");
            // NotifyIcon text is limited to 63 characters and setting longer text throws, so the
            // header is cut.
            icon.Text = header.Text.Length > 63 ? header.Text.Substring(0, 63) : header.Text;

            FillPauseOne(workspaces);
            foreach (var workspace in workspaces) {
                // Said once per change of state, and only for the states that need a person.
                var id = (string)workspace["workspaceId"];
                var name = (string)workspace["workspaceName"] ?? "workspace " + id;
                var state = (string)workspace["state"];
                var problem = (string)workspace["problem"] ?? string.Empty;
                string previous;
                // previous stays null for a new id, so a workspace's first reported state always
                // counts as a change.
                lastStates.TryGetValue(id, out previous);
                lastStates[id] = state + "|" + problem;
                // State and problem are compared together, so a new problem within the same state
                // also counts as a change.
                if (previous == state + "|" + problem) continue;

                // Only pending, off and the two failing problems raise a balloon; other states
                // only update the stored value.
                if (state == "pending") icon.ShowBalloonTip(8000, "Waiting for approval", "Ask " + name + "'s Brirador admin to approve this PC. Fingerprint " + (string)reply["fingerprint"] + ".", ToolTipIcon.Info);
                else if (state == "off") icon.ShowBalloonTip(10000, "Turned off remotely", name + ": " + problem, ToolTipIcon.Warning);
                else if (state == "failing" && problem.Contains("agent_key_changed"))
                    icon.ShowBalloonTip(10000, "Action needed", name + " knows this PC by an older key. Ask that workspace's admin to review " + Environment.MachineName + " in Settings › AutoCount.", ToolTipIcon.Warning);
                else if (state == "failing" && problem.Contains("401"))
                    icon.ShowBalloonTip(10000, "Action needed", name + " no longer accepts this connector (it was disconnected, or its admin left). Join again with a new code from Settings › AutoCount.", ToolTipIcon.Warning);
            }
        }

        // The workspace's pause end in UTC, or null when it has none.
        private static DateTime? PausedUntil(JObject workspace) {
            // A missing, non-string or unparsable value gives null. RoundtripKind keeps an
            // explicit Z or offset, and a value without a zone is taken as local time by
            // ToUniversalTime.
            var raw = workspace["pausedUntilUtc"] != null && workspace["pausedUntilUtc"].Type == JTokenType.String
                ? (string)workspace["pausedUntilUtc"] : null;
            DateTime when;
            return raw != null && DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.RoundtripKind, out when) ? when.ToUniversalTime() : (DateTime?)null;
        }

        // One submenu entry per workspace, rebuilt only when something in it changed.
        private string pauseOneShape;

        private void FillPauseOne(List<JObject> workspaces) {
            // Ids that are empty, longer than 64 characters or hold anything but letters, digits,
            // - and _ are left out, which keeps each id a single token in the command line built
            // below.
            var entries = workspaces.Select(w => new { Id = (string)w["workspaceId"], Name = (string)w["workspaceName"] ?? "workspace " + (string)w["workspaceId"], Until = PausedUntil(w) }).Where(w => !string.IsNullOrEmpty(w.Id) && w.Id.Length <= 64 && w.Id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_')).ToList();
            // The shape joins id, name and pause end for every entry, e.g. a:Sales:|b:Ops:<when>;
            // an identical string skips the rebuild and the icon drawing.
            var shape = string.Join("|", entries.Select(l => l.Id + ":" + l.Name + ":" + (l.Until.HasValue ? WorkspacePause.When(l.Until.Value) : "")));
            if (shape == pauseOneShape) return;
            pauseOneShape = shape;
            // The icons are drawn on demand and kept by no one, so they are released when the menu is torn down.
            foreach (ToolStripItem old in pauseOne.DropDownItems.Cast<ToolStripItem>().ToList()) { if (old.Image != null) old.Image.Dispose(); old.Dispose(); }
            pauseOne.DropDownItems.Clear();
            foreach (var entry in entries) {
                // Locals captured by the click handler, so each entry starts its own workspace's
                // pause or resume.
                var id = entry.Id;
                bool resume = entry.Until.HasValue;
                pauseOne.DropDownItems.Add(new ToolStripMenuItem(
                    resume ? "Resume " + entry.Name + " (paused until " + WorkspacePause.When(entry.Until.Value) + ")" : "Pause " + entry.Name + " for an hour",
                    Ui.PauseSign(16, resume, resume ? Ui.Accent : Ui.Text),
                    delegate { ConnectorApp.Elevated(resume ? "--resume-workspace " + id : "--pause-workspace " + id + " " + WorkspacePause.DefaultMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)); }));
            }
            // With no valid entries the submenu item stays disabled.
            pauseOne.Enabled = entries.Count > 0;
        }

        protected override void ExitThreadCore() {
            // The timer stops first so no Refresh touches a disposed icon, and hiding the icon
            // takes it out of the tray at once.
            poll.Stop();
            icon.Visible = false;
            icon.Dispose();
            base.ExitThreadCore();
        }
    }
}
