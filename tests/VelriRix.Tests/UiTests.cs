using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelriRix.Business.Brirador;
using Xunit;

namespace VelriRix.Tests
{
    // The setup window, the tray and the snapshots (JOBS C16-C18). WinForms needs a display: run under xvfb-run.
    [Collection("VelriRix.exe folder")] // the tray test serves the status pipe "VelriRix", which the CLI tests also reach
    public class UiTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static void OnUi(Action run)
        {
            Exception failure = null;
            var thread = new Thread(delegate () { try { run(); } catch (Exception error) { failure = error; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception("On the UI thread: " + failure.Message, failure);
        }

        static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
        static string Texts(Control parent) { return string.Join("\n", All(parent).Where(c => c is Label || c is ButtonBase).Select(c => c.Text)); }
        static Button Find(Control parent, string text) { return All(parent).OfType<Button>().First(b => b.Text == text); }
        static object Call(Type type, object target, string name, params object[] args) { return type.GetMethod(name, Any).Invoke(target, args); }
        static bool Has(Bitmap picture, Func<Color, bool> test) { return Enumerable.Range(0, picture.Width * picture.Height).Any(i => test(picture.GetPixel(i % picture.Width, i / picture.Width))); }

        static ConnectorWindow Open()
        {
            var window = new ConnectorWindow(demo: true) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
            window.Show();
            return window;
        }

        [Theory] // C18: each page of a join, built from the demo state it is given.
        [InlineData("db-0-connect", "Pairing code")]
        [InlineData("db-2-sql-account", "Which SQL Account company may this workspace use?\nThe workspace sees only the company")]
        [InlineData("db-2b-sql-account-sign-in", "How does the connector sign in to the company?")]
        [InlineData("db-5-tables", "of 10 tables ticked.")]
        [InlineData("db-7-waiting", "with the database AdventureWorks2022.")]
        [InlineData("db-8-status", "ABC Analytics")]
        public void JoinPagesShowTheirState(string page, string expected)
        {
            OnUi(delegate
            {
                using (var window = Open())
                {
                    ConnectorWindow.DatabasePages()[page](window);
                    Assert.Contains(expected, Texts(window));
                }
            });
        }

        [Fact] // C18 Connect: a malformed code is refused on the page; a good one moves on to the book.
        public void ConnectRefusesAMalformedCode()
        {
            OnUi(delegate
            {
                using (var window = Open())
                {
                    window.ShowConnect();
                    var code = All(window).OfType<TextBox>().First(t => t.MaxLength == 11);
                    code.Text = "4K7-QM";
                    Find(window, "Next").PerformClick();
                    Assert.Contains("A code has 9 letters and digits", Texts(window));
                    code.Text = "4K7QM2XP9";
                    Assert.Equal("4K7-QM2-XP9", code.Text);
                    Find(window, "Next").PerformClick();
                    Assert.Contains("Which account book may this workspace use?", Texts(window));
                }
            });
        }

        [Fact] // The Waiting page after a SQL Account join names the company's database, not a book.
        public void WaitingAfterSqlAccountNamesTheCompany()
        {
            OnUi(delegate
            {
                using (var window = Open())
                {
                    ConnectorWindow.DatabasePages()["db-2b-sql-account-sign-in"](window);
                    Call(typeof(ConnectorWindow), window, "ShowWaiting");
                    var texts = Texts(window);
                    Assert.Contains("with the database ABC Trading Sdn Bhd.", texts);
                    Assert.DoesNotContain("with the book", texts);
                }
            });
        }

        [Fact] // The Waiting page draws each fingerprint group in its box (Mono sizes a bordered auto-size label too short and draws no text).
        public void WaitingDrawsTheFingerprintGroups()
        {
            OnUi(delegate
            {
                using (var window = Open())
                {
                    Call(typeof(ConnectorWindow), window, "ShowWaiting");
                    var groups = All(window).OfType<Label>().Where(l => l.BorderStyle == BorderStyle.FixedSingle).ToList();
                    Assert.Equal(new[] { "7F3A", "91C2", "0B4E", "55D1" }, groups.Select(l => l.Text));
                    foreach (var label in groups)
                        using (var picture = new Bitmap(label.Width, label.Height))
                        {
                            label.DrawToBitmap(picture, new Rectangle(Point.Empty, label.Size));
                            Assert.True(Has(picture, c => c.GetBrightness() < 0.5f), label.Text + " is not drawn");
                        }
                }
            });
        }

        [Fact] // C18 Status: one pause button per workspace, resuming the paused one; its pause menu lists the lengths.
        public void StatusShowsPausesAndThePauseMenu()
        {
            OnUi(delegate
            {
                using (var window = Open())
                {
                    Call(typeof(ConnectorWindow), window, "ShowStatus");
                    Assert.Equal(new[] { false, false, true }, All(window).OfType<PauseButton>().Select(b => b.Resume).ToArray());
                    Assert.Contains("Paused until", Texts(window));
                    using (var menu = (ContextMenuStrip)Call(typeof(ConnectorWindow), window, "PauseMenu", "134", "ABC Trading"))
                    {
                        Assert.Equal("Pause ABC Trading for", menu.Items[0].Text);
                        Assert.Equal(WorkspacePause.Choices.Length, menu.Items.OfType<ToolStripMenuItem>().Count(i => i.Enabled));
                    }
                }
            });
        }

        [Fact] // C18 access dialog: unticking one table leaves its neighbours, also after switching databases (one AfterCheck handler).
        public void TicksStayRightAfterSwitchingDatabases()
        {
            OnUi(delegate
            {
                var a = new DatabaseRef { Engine = "sqlserver", Server = "PC", Database = "A" };
                var b = new DatabaseRef { Engine = "sqlserver", Server = "PC", Database = "B" };
                var tables = new Dictionary<string, List<string>> { { a.Key, new List<string> { "Sales.Customer", "Sales.Invoice", "Sales.Order" } }, { b.Key, new List<string> { "Sales.Item" } } };
                using (var dialog = (Form)Call(typeof(ConnectorWindow), null, "DatabaseAccessDialog", "ABC", new List<DatabaseRef> { a, b }, tables, null))
                {
                    dialog.Location = new Point(-4000, -4000);
                    dialog.Show();
                    var picker = All(dialog).OfType<ComboBox>().Single();
                    picker.SelectedIndex = 1;
                    picker.SelectedIndex = 0;
                    var sales = All(dialog).OfType<TreeView>().Single().Nodes[0];
                    sales.Nodes[1].Checked = false;
                    Assert.Equal(new[] { true, false, true }, sales.Nodes.Cast<TreeNode>().Select(n => n.Checked).ToArray());
                    Assert.False(sales.Checked);
                    sales.Checked = true;
                    Assert.True(sales.Nodes.Cast<TreeNode>().All(n => n.Checked));
                    Assert.Contains("3 of 3 tables ticked.", Texts(dialog));
                }
            });
        }

        [Fact] // C18 access dialog while the service runs: a Firebird company's tables are read with setup.json's login (the status has none), all listed, and a tick is saved.
        public void DatabaseAccessListsEveryTableWithTheSavedLogin()
        {
            var password = AgentTests.FirebirdPassword();
            var file = Path.Combine(Path.GetTempPath(), "vx-ui-" + Guid.NewGuid().ToString("N") + ".fdb");
            var admin = AgentTests.Company(file, "CREATE TABLE AR_CUSTOMER (CODE VARCHAR(10))", "CREATE TABLE ST_ITEM (CODE VARCHAR(10))", "CREATE TABLE SL_IV (CODE VARCHAR(10))");
            var beside = BriradorAgentConfig.DefaultSetupPath;
            var kept = File.Exists(beside) ? File.ReadAllText(beside) : null;
            var database = new JObject { ["engine"] = "firebird", ["product"] = "sqlaccount", ["host"] = "127.0.0.1", ["file"] = file, ["readTables"] = new JArray("dbo.AR_CUSTOMER") };
            File.WriteAllText(beside, new JObject { ["brirador"] = new JObject { ["baseUrl"] = "http://127.0.0.1:9", ["workspaces"] = new JArray(new JObject { ["workspaceId"] = "ws-db", ["workspaceName"] = "Shop", ["token"] = "t", ["kind"] = "database",
                ["databases"] = new JArray(new JObject(database) { ["login"] = new JObject { ["user"] = "SYSDBA", ["password"] = password } }) }) } }.ToString());
            var listed = 0;
            try
            {
                OnUi(delegate
                {
                    using (var window = new ConnectorWindow { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false })
                    using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        window.Show();
                        timer.Tick += delegate
                        {
                            var dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "What Shop can do");
                            if (dialog == null) return;
                            timer.Stop();
                            var tables = All(dialog).OfType<TreeView>().Single().Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).ToList();
                            listed = tables.Count;
                            foreach (var table in tables.Where(n => n.Text.Contains("ST_ITEM"))) table.Checked = true;
                            Find(dialog, "Save").PerformClick();
                        };
                        timer.Start();
                        Call(typeof(ConnectorWindow), window, "ShowDatabaseAccess", "ws-db", "Shop", Call(typeof(ConnectorWindow), null, "DatabasesOf", new JObject { ["databases"] = new JArray(database) }));
                    }
                });
                Assert.Equal(3, listed);
                Assert.Contains("dbo.ST_ITEM", JObject.Parse(File.ReadAllText(beside))["brirador"]["workspaces"][0]["databases"][0]["readTables"].Select(t => (string)t));
            }
            finally
            {
                if (kept == null) File.Delete(beside); else File.WriteAllText(beside, kept);
                FbConnection.ClearAllPools();
                FbConnection.DropDatabase(admin);
            }
        }

        // Answers the tray's status asks, one line each, as the service's pipe does: dates as strings.
        // Answers the status pipe once per reply; listening is released as each answer's pipe is up.
        static Task Serve(SemaphoreSlim listening, params JObject[] replies)
        {
            var serving = Task.Run(delegate
            {
                foreach (var reply in replies)
                    using (var pipe = new NamedPipeServerStream(StatusPipeServer.PipeName, PipeDirection.InOut, 1))
                    {
                        listening.Release();
                        pipe.WaitForConnection();
                        new StreamReader(pipe).ReadLine();
                        var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None) + "\n");
                        pipe.Write(bytes, 0, bytes.Length);
                        pipe.Flush();
                    }
            });
            listening.Wait(5000);
            return serving;
        }

        [Fact] // C17: the tray's menu from the service's status, counting pauses sent as strings.
        public void TrayCountsPausesSentAsStrings()
        {
            var until = DateTime.UtcNow.AddMinutes(45).ToString("o");
            Func<string, JObject> status = all => new JObject
            {
                ["fingerprint"] = "7F3A 91C2", ["pausedUntilUtc"] = all,
                ["workspaces"] = new JArray(
                    new JObject { ["workspaceId"] = "134", ["workspaceName"] = "ABC Trading", ["state"] = "online", ["pausedUntilUtc"] = null },
                    new JObject { ["workspaceId"] = "136", ["workspaceName"] = "ABC Logistics", ["state"] = "paused", ["pausedUntilUtc"] = until })
            };
            var listening = new SemaphoreSlim(0);
            var serving = Serve(listening, status(null), status(until));
            OnUi(delegate
            {
                var type = typeof(ConnectorApp).Assembly.GetType("VelriRix.Business.Brirador.TrayApp");
                var tray = (ApplicationContext)Activator.CreateInstance(type);
                try
                {
                    var menu = ((NotifyIcon)type.GetField("icon", Any).GetValue(tray)).ContextMenuStrip;
                    var items = menu.Items.OfType<ToolStripMenuItem>().ToList();
                    Assert.Equal("VelriRix · connected to 1 workspace, 1 paused", items[0].Text);
                    var one = items.First(i => i.Text == "Pause one workspace");
                    Assert.Equal("Pause ABC Trading for an hour", one.DropDownItems[0].Text);
                    Assert.StartsWith("Resume ABC Logistics (paused until ", one.DropDownItems[1].Text);
                    Assert.Contains(items, i => i.Text == "Pause every workspace for an hour");
                    Assert.True(listening.Wait(5000));
                    Call(type, tray, "Refresh");
                    Assert.Equal("VelriRix · paused", items[0].Text);
                    Assert.Contains(items, i => i.Text == "Resume every workspace now");
                }
                finally { tray.ExitThread(); }
            });
            Assert.True(serving.Wait(5000));
        }

        [Fact] // C16 under Mono: a snapshot draws the dialog's controls (its blue Save button), not the bare form.
        public void SnapshotDrawsTheControls()
        {
            var directory = Path.Combine(Path.GetTempPath(), "velririx-snapshot-" + Guid.NewGuid().ToString("N"));
            try
            {
                OnUi(() => ConnectorWindow.SnapshotSignIn(directory));
                using (var picture = new Bitmap(Path.Combine(directory, "sign-in-change.png")))
                    Assert.True(Has(picture, c => c.ToArgb() == Ui.Accent.ToArgb()));
            }
            finally { Directory.Delete(directory, true); }
        }

        [Fact] // C16: --snapshot writes the window's 19 pages as PNG.
        public void SnapshotWritesNineteenPages()
        {
            var directory = Path.Combine(Path.GetTempPath(), "velririx-snapshot-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.Equal(0, ConnectorApp.Snapshot(directory));
                Assert.Equal(19, Directory.GetFiles(directory, "*.png").Length);
            }
            finally { Directory.Delete(directory, true); }
        }
    }
}
