/*
 * Runs the single-shot modes of VelriRix.exe: joining a workspace with an AutoCount book or
 * another database, listing books, reporting status, checking the setup, leaving, and changing one
 * workspace's entry in setup.json (writes, shared tables, book sign-in, pause). TryRun matches the
 * first argument without regard to case and returns the mode's exit code. Most modes then read the
 * remaining arguments through ParseOptions into named and positional values. Join and JoinDatabase
 * work in a fixed order: they settle the book or database, the sign-in and any read grant first,
 * and only then load the agent key, send the pairing code and save the workspace. Status and Check
 * first ask the running service over its status pipe, waiting 1500 ms, and fall back to
 * setup.json. Join's exit codes are 1 for a key that does not open, 2 for usage, 3 for nothing
 * found or already taken, 4 for a refused sign-in or grant, and 5 for a code Brirador refused or a
 * save that failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using VelriRix.Business;
using VelriRix.Business.ERP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace VelriRix.Business.Brirador
{
    /// <summary>Command-line modes of VelriRix.exe. They work beside the running service too:
    /// a mode reads the connector files and only writes the ones it owns.</summary>
    public static class AgentCli
    {
        /// <summary>Runs one mode and returns true; with no arguments (or unknown ones) returns false and
        /// leaves the process in console mode.</summary>
        public static bool TryRun(string[] args, out int exitCode)
        {
            // The out value is set before the early return. A false result therefore always comes
            // with exit code 0, and the caller stays in console mode.
            exitCode = 0;
            // Both a null and an empty argument array mean no mode, so the process is not handled
            // here.
            if (args == null || args.Length == 0)
            {
                return false;
            }
            // Only the first argument selects the mode, and the rest is left to the chosen method.
            // Each comparison is ordinal and ignores case, so "JOIN" and "--Join" both reach Join.
            // Join, books, status, check and leave accept both the bare word and the dashed form.
            var command = args[0];
            if (string.Equals(command, "--protect", StringComparison.OrdinalIgnoreCase))
            {
                // Protect gets the whole array and takes the value to protect from args[1] when it
                // is present.
                exitCode = Protect(args);
                return true;
            }
            if (string.Equals(command, "--selftest", StringComparison.OrdinalIgnoreCase))
            {
                // The self-test writes its report to standard output, and its own return value
                // becomes the exit code.
                exitCode = AgentSelfTest.Run(Console.Out);
                return true;
            }
            if (string.Equals(command, "--fingerprint", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = Fingerprint();
                return true;
            }
            if (string.Equals(command, "join", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--join", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = Join(args);
                return true;
            }
            if (string.Equals(command, "books", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--books", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = Books(args);
                return true;
            }
            if (string.Equals(command, "status", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--status", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = Status();
                return true;
            }
            if (string.Equals(command, "check", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--check", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = Check(args);
                return true;
            }
            if (string.Equals(command, "leave", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--leave", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = Leave(args);
                return true;
            }
            if (string.Equals(command, "--app", StringComparison.OrdinalIgnoreCase))
            {
                // The tray application and the setup window both belong to ConnectorApp. --setup
                // also passes the full argument array on.
                exitCode = ConnectorApp.RunTray();
                return true;
            }
            if (string.Equals(command, "--setup", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = ConnectorApp.RunWindow(args);
                return true;
            }
            if (string.Equals(command, "--pause", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--resume", StringComparison.OrdinalIgnoreCase))
            {
                int minutes;
                // A missing or non-numeric minutes argument falls back to 60. For example,
                // "--pause 15" passes true and 15, and "--pause soon" passes true and 60. --resume
                // also sends a minutes value, which is 60 unless a number follows, and the first
                // argument tells ConnectorApp which of the two was asked.
                if (args.Length < 2 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes))
                {
                    minutes = 60;
                }
                exitCode = ConnectorApp.PauseOrResume(string.Equals(command, "--pause", StringComparison.OrdinalIgnoreCase), minutes);
                return true;
            }
            if (string.Equals(command, "--allow-writes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--read-only", StringComparison.OrdinalIgnoreCase))
            {
                // The setters take the setup path as a parameter instead of reading
                // DefaultSetupPath themselves, so each one writes to whatever file it is handed.
                // This call hands them the default.
                exitCode = SetWrites(args,
                    string.Equals(command, "--allow-writes", StringComparison.OrdinalIgnoreCase),
                    BriradorAgentConfig.DefaultSetupPath);
                return true;
            }
            if (string.Equals(command, "--read-tables", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = SetReadTables(args, BriradorAgentConfig.DefaultSetupPath);
                return true;
            }
            if (string.Equals(command, "--book-login", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = SetBookLogin(args, BriradorAgentConfig.DefaultSetupPath);
                return true;
            }
            if (string.Equals(command, "--pause-workspace", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--resume-workspace", StringComparison.OrdinalIgnoreCase))
            {
                // The pause file is separate from setup.json: the pause path is passed alongside
                // the setup path.
                exitCode = PauseWorkspace(
                    args,
                    string.Equals(command, "--pause-workspace", StringComparison.OrdinalIgnoreCase),
                    BriradorAgentConfig.DefaultSetupPath,
                    WorkspacePause.DefaultPath);
                return true;
            }
            if (string.Equals(command, "--try-report", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = TryReportCli.Run(args);
                return true;
            }
            // --snapshot needs a second argument. Without one, no branch matches and TryRun
            // returns false, so the process stays in console mode.
            if (string.Equals(command, "--snapshot", StringComparison.OrdinalIgnoreCase) && args.Length >= 2)
            {
                exitCode = ConnectorApp.Snapshot(args[1]);
                return true;
            }
            // An unrecognised first argument also returns false with exit code 0.
            return false;
        }

        /// <summary>Creates or opens this PC's key (brirador-agent.key) and shows its fingerprint and key id.</summary>
        private static int Fingerprint()
        {
            // Both a key that fails to open and a key that fails to be created end in the same
            // catch with exit 1.
            try
            {
                bool created;
                // LoadOrCreate writes a new key file when none exists. Running --fingerprint on a
                // fresh PC therefore creates the key, and the created flag selects the "Created"
                // wording.
                using (var key = AgentKey.LoadOrCreate(AgentKey.DefaultPath, out created))
                {
                    Console.Out.WriteLine((created ? "Created " : "Agent key ") + AgentKey.DefaultPath);
                    Console.Out.WriteLine("Fingerprint: " + key.Fingerprint);
                    Console.Out.WriteLine("Key id:      " + key.KeyId);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // The message names only the exception type. It gives no detail that would come
                // from inside the key file.
                Console.Error.WriteLine("The agent key brirador-agent.key does not open on this PC (" + ex.GetType().Name + "). If it was copied from another PC, move it away to create a new key.");
                return 1;
            }
        }

        /// <summary>join &lt;code&gt; [--book &lt;database&gt;] [--server &lt;instance&gt;] [--book-user &lt;login&gt;] [--autocount-user &lt;user&gt;] [--base-url &lt;url&gt;].
        /// join &lt;code&gt; --engine sqlserver|sqlaccount ... joins another kind of database.</summary>
        private static int Join(string[] args)
        {
            // Parsing starts at index 1, so the word "join" is skipped. The code is the first
            // positional value, whether it comes before or after the options.
            var options = ParseOptions(args, 1);
            string raw;
            // When no positional value was given, raw stays null. The check below treats a null
            // normalized code as unusable and prints the usage.
            options.Positional.TryGetValue(0, out raw);
            // The normalized form is used only as a test. It is raw, the code as typed, that goes
            // to PairAsync and JoinDatabase.
            if (AgentKey.NormalizePairingCode(raw) == null)
            {
                Console.Error.WriteLine("Usage: VelriRix.exe join <code> [--book <database>] [--server <instance>] [--book-user <login>] [--autocount-user <user>]");
                Console.Error.WriteLine("       VelriRix.exe join <code> --engine sqlserver [--server <instance>] [--database <name>] [--db-user <login>] [--untick <table>,...]");
                Console.Error.WriteLine("       VelriRix.exe join <code> --engine sqlaccount [--company <name>] [--host <server> --file <path>] [--fb-user <user>] [--untick <table>,...]");
                Console.Error.WriteLine("The code (like 4K7-QM2-XP9) is on Brirador's Settings > AutoCount page (Settings > Data sources for a database).");
                return 2;
            }
            // When --engine is the last argument it has no value, so Get returns null and an empty
            // string is passed on. JoinDatabase rejects that with exit 2.
            if (options.Has("engine"))
            {
                return JoinDatabase(options, raw, options.Get("engine") ?? string.Empty);
            }

            var setupPath = BriradorAgentConfig.DefaultSetupPath;
            // When setup.json is absent, a blank config stands in for it. The AgentId, Proxy and
            // BaseUrl lookups below then see empty values instead of failing.
            var existing = BriradorAgentConfig.LoadFromSetupFile(setupPath, LogManager.GetCurrentClassLogger()) ?? new BriradorAgentConfig();
            string baseUrl;
            // UsableBaseUrl prints its own reason, so only the exit code 2 is left to return here.
            if (!UsableBaseUrl(options, existing, out baseUrl))
            {
                return 2;
            }

            // The account book is the database to read: found on this PC's SQL Server instances, or
            // named with --server and --book. --book-user names the SQL login to sign in to it with.
            var bookLogin = ReadBookLogin(options);
            // The AutoCount version is detected once and handed to ChooseBook, so describing a
            // named book and searching for books both use the same version.
            var autocountVersion = MailboxClient.DetectAutoCountVersion();
            // ChooseBook prints why it found no book, so a null result only needs to become exit 3
            // here.
            var book = ChooseBook(options, autocountVersion, bookLogin);
            if (book == null)
            {
                return 3;
            }

            // One book belongs to one workspace, whether it was joined as a book or as a database.
            var holder = existing.WorkspaceWithBook(book.Server, book.Database)
                ?? existing.WorkspaceWithDatabase(new DatabaseRef { Engine = "sqlserver", Server = book.Server, Database = book.Database });
            // This ownership test runs before any key is loaded or any code is sent. A book that
            // is already taken therefore costs no pairing attempt.
            if (holder != null)
            {
                Console.Error.WriteLine(book.Database + " is given to " + holder.Label + " already. One account book belongs to one workspace; leave that workspace first (VelriRix.exe leave " + holder.WorkspaceId + ").");
                return 3;
            }

            // The key is declared outside the try so that the using block below can own it and
            // dispose it.
            AgentKey key;

            // Try the AutoCount sign-in before reporting anything to Brirador: a wrong login should
            // not leave a pending PC for an admin to approve.
            if (bookLogin != null && bookLogin.HasAutoCount)
            {
                // An AutoCount user given without a SQL login stops the join with exit 2, before
                // any connection is made.
                if (!bookLogin.HasSql)
                {
                    Console.Error.WriteLine("--autocount-user needs --book-user too: the AutoCount SDK signs in to SQL Server with a SQL login.");
                    return 2;
                }
                // TestAutoCount returns null when the sign-in is accepted, and a message when it
                // is not. A refusal ends the join with exit 4.
                var refused = bookLogin.TestAutoCount(book);
                if (refused != null)
                {
                    Console.Error.WriteLine(refused);
                    return 4;
                }
                Console.Out.WriteLine("AutoCount accepted " + bookLogin.AutoCountUser + ".");
            }

            // With a SQL login of its own no grant is needed; otherwise the connector's account is
            // given read access to the book.
            if (bookLogin != null && bookLogin.HasSql)
            {
                Console.Out.WriteLine("The connector signs in to " + book.Database + " as " + bookLogin.SqlUser + ".");
            }
            else
            {
                // GrantRead turns "join again" into its advice; for example, "Join again with
                // --book-user <login>." Any non-zero result, 4 in every shown case, is returned
                // unchanged and stops the join.
                var granted = GrantRead(options, book, "join again");
                if (granted != 0)
                {
                    return granted;
                }
            }

            // The key is loaded or created only once the book, the sign-in and the grant have all
            // passed.
            try
            {
                bool created;
                key = AgentKey.LoadOrCreate(AgentKey.DefaultPath, out created);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The agent key brirador-agent.key does not open on this PC (" + ex.GetType().Name + ").");
                return 1;
            }

            // The using block disposes the key on every path out, including the early returns with
            // exit 5.
            using (key)
            {
                // A saved AgentId is kept, so a re-join reports the same id. The machine name is
                // used only when setup.json names none.
                var agentId = string.IsNullOrWhiteSpace(existing.AgentId) ? Environment.MachineName : existing.AgentId;
                // The asynchronous pairing call is waited on here. CancellationToken.None means
                // this code sets no timeout of its own.
                var result = PairingClient.PairAsync(baseUrl, existing.Proxy, raw, key, agentId, book, CancellationToken.None)
                    .GetAwaiter().GetResult();
                if (!result.Ok)
                {
                    Console.Error.WriteLine("Brirador did not accept the code: " + result.ErrorMessage);
                    return 5;
                }

                // SaveWorkspace returns null on success, and otherwise a message that is printed
                // with exit 5. The code has already been accepted by Brirador at this point.
                var written = BriradorAgentConfig.SaveWorkspace(
                    setupPath,
                    baseUrl,
                    new BriradorWorkspaceConfig
                    {
                        WorkspaceId = result.WorkspaceId,
                        WorkspaceName = result.WorkspaceName,
                        Token = result.Token,
                        Kind = result.Kind,
                        Book = book,
                        BookLogin = bookLogin,
                        JoinedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                        AllowWrites = options.Has("allow-writes")
                    });
                if (written != null)
                {
                    Console.Error.WriteLine(written);
                    return 5;
                }

                Console.Out.WriteLine();
                // When Brirador returns no workspace name, the message says "workspace <id>"
                // instead.
                Console.Out.WriteLine("Joined " + (result.WorkspaceName ?? "workspace " + result.WorkspaceId)
                    + " with the book " + book.DisplayName
                    + ", " + (options.Has("allow-writes")
                        ? "which it may also write to through AutoCount."
                        : "which it may only read (--allow-writes " + result.WorkspaceId + " to let it write)."));
                // OwnAddress reads setup.json again after the save, so the address it reports is
                // the one actually stored for this workspace.
                var routing = OwnAddress(setupPath, result.WorkspaceId);
                if (routing != null)
                {
                    Console.Out.WriteLine(routing);
                }
                Console.Out.WriteLine("Ask the workspace's Brirador admin to approve " + agentId + ". They will see this fingerprint:");
                Console.Out.WriteLine();
                // The fingerprint Brirador reports back is shown when there is one, and the local
                // key's fingerprint otherwise.
                Console.Out.WriteLine("    " + (result.Fingerprint ?? key.Fingerprint));
                Console.Out.WriteLine();
                Console.Out.WriteLine("The VelriRix service picks this up by itself; nothing to restart.");
                return 0;
            }
        }

        /// <summary>Joins with a database rather than an AutoCount book: its connection is configured at
        /// join time, never taken from Brirador. --untick names the tables the workspace may not read,
        /// --read-tables the ones it may. --engine sqlaccount finds a SQL Account company on this PC,
        /// asks which one when the command line does not settle it, and connects to its Firebird file.</summary>
        private static int JoinDatabase(Options options, string code, string engine)
        {
            // Only "sqlserver" and "sqlaccount" are accepted, in any case; any other value,
            // including an empty one, ends with exit 2.
            bool sqlAccount = string.Equals(engine, "sqlaccount", StringComparison.OrdinalIgnoreCase);
            if (!sqlAccount && !string.Equals(engine, "sqlserver", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("--engine is sqlserver (another database) or sqlaccount (a SQL Account company). Without --engine, join takes an AutoCount account book.");
                return 2;
            }

            var setupPath = BriradorAgentConfig.DefaultSetupPath;
            var existing = BriradorAgentConfig.LoadFromSetupFile(setupPath, LogManager.GetCurrentClassLogger()) ?? new BriradorAgentConfig();
            string baseUrl;
            if (!UsableBaseUrl(options, existing, out baseUrl))
            {
                return 2;
            }

            // The login and the connection details are settled before anything is sent to Brirador:
            // a wrong database, or a sign-in that does not open it, must not leave a pending PC.
            DatabaseRef entered;
            string user;
            string password;
            string connectingAs;
            if (sqlAccount)
            {
                int refusal;
                // On failure, the chooser reports its own exit code: 2 for bad --host or --file
                // values, 3 for nothing found or chosen, and 4 for a standalone company.
                entered = ChooseSqlAccountCompany(options, out refusal);
                if (entered == null)
                {
                    return refusal;
                }
                // The Firebird user is taken from --fb-user first, then from the user the finder
                // found for the company, and finally SYSDBA. A password is always prompted for in
                // this branch.
                user = options.Get("fb-user") ?? entered.User ?? "SYSDBA";
                password = AskPassword("Password for Firebird user " + user + " (kept on this PC, protected): ");
            }
            else
            {
                // Without --db-user, SQL Server uses the Windows sign-in. User and password both
                // stay null, and no password is asked for.
                user = options.Get("db-user");
                password = user == null ? null : AskPassword("Password for SQL login " + user + " (kept on this PC, protected): ");
                // ChooseDatabase receives the same login, so its search signs in the way the
                // connector later will.
                entered = ChooseDatabase(options, user, password);
                if (entered == null)
                {
                    return 3;
                }
            }
            // The credentials are put onto the reference after it is chosen. The check, the table
            // list and DatabaseJoin.Save then all see the same login.
            entered.User = user;
            entered.Password = password;
            // The label used in messages is the display name for a Firebird file and the database
            // name for SQL Server.
            connectingAs = entered.IsFirebird ? entered.DisplayName : entered.Database;

            // One database belongs to one workspace; a SQL Server database joined as an AutoCount
            // book counts too.
            var holder = existing.WorkspaceWithDatabase(entered)
                ?? (entered.IsSqlServer ? existing.WorkspaceWithBook(entered.Server, entered.Database) : null);
            // A database that is already taken stops the join with exit 3, before any sign-in
            // test.
            if (holder != null)
            {
                Console.Error.WriteLine(connectingAs + " is given to " + holder.Label + " already. One database belongs to one workspace; leave that workspace first (VelriRix.exe leave " + holder.WorkspaceId + ").");
                return 3;
            }

            // A named login that does not open the database stops the join here.
            var check = DatabaseFinder.Check(entered, user, password);
            if (!check.Ok && user != null)
            {
                Console.Error.WriteLine(check.Problem);
                return 4;
            }
            // The "With your Windows sign-in: " prefix appears only when no login was named, which
            // is the case only on SQL Server.
            if (check.Ok)
            {
                // A Firebird file names its company once opened.
                if (entered.IsFirebird && check.Company != null)
                {
                    entered.Company = check.Company;
                    connectingAs = entered.DisplayName;
                }
                Console.Out.WriteLine((user == null ? "With your Windows sign-in: " : "") + DatabaseFinder.Describe(check, entered));
            }

            // Which tables the workspace may read: every one (the default), every one but those named
            // with --untick, or exactly those named with --read-tables. Named tables are checked
            // against the database's own list.
            var untick = Names(options.Get("untick"));
            var read = Names(options.Get("read-tables"));
            // Giving both --untick and --read-tables is refused with exit 2, before the database
            // is asked for its tables.
            if (untick != null && read != null)
            {
                Console.Error.WriteLine("Use --untick or --read-tables, not both.");
                return 2;
            }
            if (untick != null || read != null)
            {
                string problem;
                // The table list is read with the same login. A null list means it could not be
                // read, and the join ends with exit 4 and the problem text.
                var tables = DatabaseFinder.Tables(entered, user, password, out problem);
                if (tables == null)
                {
                    Console.Error.WriteLine("The tables of " + connectingAs + " could not be read: " + problem);
                    return 4;
                }
                // Each named table is normalized and looked up in the database's own canonical
                // list. The first name that does not normalize, or that is not in the list, is
                // reported with exit 2.
                var known = SharedTables.Canonical(tables);
                var stranger = (untick ?? read).FirstOrDefault(t => SqlGuard.NormalizeTableName(t) == null
                    || !known.Contains(SqlGuard.NormalizeTableName(t)));
                if (stranger != null)
                {
                    Console.Error.WriteLine("'" + stranger + "' is not a table of " + connectingAs + (entered.IsFirebird ? " (its name, e.g. SL_IV)." : " (schema.name, e.g. Sales.SalesOrderHeader)."));
                    return 2;
                }
                // With --read-tables, the names are kept as typed. With --untick, the result is
                // the database's own names minus the unticked ones, compared after normalization.
                // For example, tables dbo.A, dbo.B and dbo.C with --untick dbo.B leave dbo.A and
                // dbo.C.
                var ticked = read ?? tables.Where(t => !SharedTables.Canonical(untick).Contains(SqlGuard.NormalizeTableName(t))).ToList();
                // Unticking every table, or giving --read-tables a value such as "," that holds no
                // names, leaves nothing to read and ends with exit 2.
                if (ticked.Count == 0)
                {
                    Console.Error.WriteLine("Leave at least one table ticked: with none, the workspace has nothing to read.");
                    return 2;
                }
                // The ticked names go through SharedTables.Read and are then sorted, ordinal and
                // ignoring case. Without either option, ReadTables is not touched here, and the
                // final message then reports every table when it is null.
                entered.ReadTables = SharedTables.Read(new JArray(ticked.Cast<object>().ToArray()), null)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            }

            // With a Windows sign-in on SQL Server, the connector's account is given read access
            // to the database unless --no-grant says it has it already.
            if (entered.IsSqlServer && user == null && !options.Has("no-grant"))
            {
                // --grant names the account to give access to. Without it, BookFinder.GranteeFor
                // picks the account. When it cannot, its reason is printed with the advice to use
                // --db-user, and the join ends with exit 4.
                var account = options.Get("grant");
                if (account == null)
                {
                    string reason;
                    account = BookFinder.GranteeFor(entered.Server, out reason);
                    if (account == null)
                    {
                        Console.Error.WriteLine(reason + " Join again with --db-user <login>.");
                        return 4;
                    }
                }
                // --sql-user signs in for the grant alone. Its password is prompted for and passed
                // only to GrantReadAccess.
                var grantUser = options.Get("sql-user");
                string grantPassword = null;
                if (grantUser != null)
                {
                    grantPassword = AskPassword("Password for SQL login " + grantUser + " (used once, not kept): ");
                }
                // On failure, the error and the grant script are printed for an administrator to
                // run, and the join ends with exit 4. AlreadyHad selects the wording of the
                // success line.
                var granted = BookFinder.GrantReadAccess(entered.Server, entered.Database, account, grantUser, grantPassword);
                if (!granted.Ok)
                {
                    Console.Error.WriteLine("Could not give " + account + " read access to " + entered.Database + ": " + granted.Error);
                    Console.Error.WriteLine("Run this as a SQL Server administrator (or use --sql-user), then join again with --no-grant:");
                    Console.Error.WriteLine(BookFinder.GrantScript(entered.Database, account));
                    return 4;
                }
                Console.Out.WriteLine(granted.AlreadyHad
                    ? account + " can already read " + entered.Database + "."
                    : "Gave " + account + " read-only access (db_datareader) to " + entered.Database + ".");
                // Any warning from the grant leads to a fixed note; the warning's own text is not
                // printed here.
                if (granted.Warning != null)
                {
                    Console.Out.WriteLine("Note: " + account + " can do more than read; Brirador only reads, in transactions it always rolls back.");
                }
            }

            // Only after the checks above: a failed login or a used code must not make a key.
            AgentKey key;
            try
            {
                bool created;
                key = AgentKey.LoadOrCreate(AgentKey.DefaultPath, out created);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The agent key brirador-agent.key does not open on this PC (" + ex.GetType().Name + ").");
                return 1;
            }

            // The key is disposed once pairing and saving are done, whether the join succeeds or
            // returns 5.
            using (key)
            {
                var agentId = string.IsNullOrWhiteSpace(existing.AgentId) ? Environment.MachineName : existing.AgentId;
                var result = PairingClient.PairDatabaseAsync(baseUrl, existing.Proxy, code, key, agentId, entered, CancellationToken.None)
                    .GetAwaiter().GetResult();
                if (!result.Ok)
                {
                    Console.Error.WriteLine("Brirador did not accept the code: " + result.ErrorMessage);
                    return 5;
                }

                // DatabaseJoin.Save receives the loaded config, the pairing result and the entered
                // reference. It returns null on success and a message otherwise, which ends the
                // join with exit 5.
                var configured = DatabaseJoin.Save(setupPath, baseUrl, existing, result, entered);
                if (configured != null)
                {
                    Console.Error.WriteLine(configured);
                    return 5;
                }

                Console.Out.WriteLine();
                // A SQL Account company is named with its location, and any other database by its
                // location. The tail reads "(every table)" when ReadTables is null, and "(3
                // tables)" when three were ticked.
                Console.Out.WriteLine("Joined " + (result.WorkspaceName ?? "workspace " + result.WorkspaceId)
                    + " with " + (entered.IsFirebird
                        ? "the SQL Account company " + entered.DisplayName + " (" + entered.Where + ")"
                        : "the database " + entered.Where)
                    + ", which it may only read" + (entered.ReadTables == null
                        ? " (every table)."
                        : " (" + entered.ReadTables.Count.ToString(CultureInfo.InvariantCulture) + " tables)."));
                var routing = OwnAddress(setupPath, result.WorkspaceId);
                if (routing != null)
                {
                    Console.Out.WriteLine(routing);
                }
                Console.Out.WriteLine("Ask the workspace's Brirador admin to approve " + agentId + ". They will see this fingerprint:");
                Console.Out.WriteLine();
                Console.Out.WriteLine("    " + (result.Fingerprint ?? key.Fingerprint));
                Console.Out.WriteLine();
                Console.Out.WriteLine("The VelriRix service picks this up by itself; nothing to restart.");
                return 0;
            }
        }

        /// <summary>--untick / --read-tables value: comma, semicolon or space separated table names.</summary>
        private static List<string> Names(string text)
        {
            // A null value means the option was absent and stays null. Any other value becomes a
            // list, possibly empty. For example, "dbo.A, dbo.B;dbo.C" gives three names, and ","
            // gives an empty list, which --untick treats as unticking nothing.
            return text == null ? null : text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        }

        /// <summary>The SQL Account company join connects to: --host and --file name it directly (the
        /// Firebird server, and the company's file on its disk); otherwise the companies SQL Account
        /// lists on this PC are asked — one is taken, several are told apart by --company (name or
        /// file), and a standalone company is refused with what to do to share it.</summary>
        private static DatabaseRef ChooseSqlAccountCompany(Options options, out int exitCode)
        {
            // The default failure code is 3, for no company found or chosen. Bad --host or --file
            // values change it to 2, and a standalone company changes it to 4.
            exitCode = 3;
            var host = options.Get("host");
            var file = options.Get("file");
            // Either --host or --file alone selects the direct path, but the two must come
            // together; one without the other ends with exit 2.
            if (host != null || file != null)
            {
                int? port;
                string hostname;
                if (host == null || file == null)
                {
                    Console.Error.WriteLine("--host and --file go together: the Firebird server, and the company's file on its disk.");
                    exitCode = 2;
                    return null;
                }
                // A port is appended as "host/port" only when --port is given. For example, --host
                // fbsrv --port 3051 is parsed as "fbsrv/3051".
                if (!SqlAccountFinder.TryParseServer(host + (options.Get("port") == null ? "" : "/" + options.Get("port")), out hostname, out port))
                {
                    Console.Error.WriteLine("--host is the Firebird server's name or address, --port its port (3050 unless said).");
                    exitCode = 2;
                    return null;
                }
                // A reference built directly has no company and no user. The caller then falls
                // back to --fb-user or SYSDBA, and the company may be filled in after the check
                // opens the file.
                return new DatabaseRef
                {
                    Engine = "firebird",
                    Product = "sqlaccount",
                    Host = hostname,
                    Port = port,
                    File = file
                };
            }

            var problems = new List<string>();
            // --group-folder limits the search to that one folder. Each problem the finder reports
            // is printed as "Skipped ..." and the search goes on.
            var found = SqlAccountFinder.FindCompanies(options.Get("group-folder") == null ? null : new[] { options.Get("group-folder") }, out problems);
            foreach (var problem in problems)
            {
                Console.Error.WriteLine("Skipped " + problem);
            }
            var named = options.Get("company");
            if (named != null)
            {
                // --company matches the company name, the file stem or the file name, ignoring
                // case. One value can therefore select by any of the three.
                found = found.Where(c => string.Equals(c.Database.Company, named, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.Database.FileStem, named, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileName(c.Database.File ?? string.Empty), named, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            // The message depends on whether a name was given: with no name it suggests --host and
            // --file, with a name it says only that this company is not listed.
            if (found.Count == 0)
            {
                Console.Error.WriteLine(named == null
                    ? "SQL Account lists no company on this PC. Name it with --host and --file (the Firebird server, and the company's file on its disk)."
                    : "SQL Account lists no company " + named + " on this PC.");
                return null;
            }
            SqlAccountCompany chosen;
            if (found.Count == 1)
            {
                chosen = found[0];
            }
            else
            {
                // Several companies: the person decides which one this workspace gets.
                Console.Out.WriteLine("Which SQL Account company may this workspace use? It will see only that one.");
                // Choices are numbered from 1. A standalone company is shown by its file name
                // marked "Standalone", and a shared one by its location.
                for (var i = 0; i < found.Count; i++)
                {
                    Console.Out.WriteLine("  " + (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + found[i].Database.DisplayName
                        + "  (" + (found[i].Standalone
                            ? Path.GetFileName(found[i].Database.File ?? string.Empty) + ", Standalone"
                            : found[i].Database.Where) + ")");
                }
                // Redirected input cannot answer the prompt. The list is still printed, and the
                // code is 3 with advice to use --company.
                if (Console.IsInputRedirected)
                {
                    Console.Error.WriteLine("Several companies: name one with --company <name>.");
                    return null;
                }
                Console.Out.Write("Number: ");
                int number;
                // With three companies, "2" selects found[1], while "0", "4" or any non-number
                // ends with "No company chosen." and exit 3.
                if (!int.TryParse(Console.ReadLine(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 1 || number > found.Count)
                {
                    Console.Error.WriteLine("No company chosen.");
                    return null;
                }
                chosen = found[number - 1];
            }
            // The standalone test comes after the choice, so a single company that is standalone
            // is refused too, with the finder's message and exit 4.
            if (chosen.Standalone)
            {
                Console.Error.WriteLine(SqlAccountFinder.StandaloneMessage(chosen));
                exitCode = 4;
                return null;
            }
            // The reference carries the username the finder found for the company.
            var database = chosen.Database;
            // A new reference is built from the chosen one, with the user the finder found added.
            // Password and ReadTables are left for the caller to set.
            return new DatabaseRef
            {
                Engine = database.Engine,
                Product = database.Product,
                Host = database.Host,
                Port = database.Port,
                File = database.File,
                Company = database.Company,
                User = chosen.User
            };
        }

        /// <summary>The database to connect to: --server and --database name it directly; otherwise
        /// this PC's SQL Server instances are asked (DatabaseFinder), several being told apart by
        /// --database.</summary>
        private static DatabaseRef ChooseDatabase(Options options, string user, string password)
        {
            var server = options.Get("server");
            var named = options.Get("database");
            // When both --server and --database are named, the reference is built without
            // contacting the server. The caller's check then finds out whether it opens.
            if (server != null && named != null)
            {
                return new DatabaseRef { Engine = "sqlserver", Server = server, Database = named };
            }

            var problems = new List<string>();
            // --server alone narrows the search to that instance. The login is passed so the
            // search signs in the same way the connector will.
            var found = DatabaseFinder.FindDatabases(server == null ? null : new[] { server }, user, password, out problems);
            foreach (var problem in problems)
            {
                Console.Error.WriteLine("Skipped " + problem);
            }
            if (named != null)
            {
                // --database filters the found databases by name, ignoring case. A name with no
                // match ends in the "not found" message below.
                found = found.Where(d => string.Equals(d.Database.Database, named, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (found.Count == 0)
            {
                Console.Error.WriteLine(named == null
                    ? "No database you can open was found on this PC's SQL Server instances. Name it with --server and --database."
                    : "No database " + named + " was found. Name its instance with --server.");
                return null;
            }
            if (found.Count == 1)
            {
                return found[0].Database;
            }

            Console.Out.WriteLine("Which database may this workspace use? It will see only that one.");
            for (var i = 0; i < found.Count; i++)
            {
                // Databases that are also AutoCount books are marked with a hint to join them
                // without --engine, but they can still be picked.
                Console.Out.WriteLine("  " + (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + found[i].Database.Database
                    + "  (" + found[i].Database.Server + ")"
                    + (found[i].AutoCountBook != null ? "  AutoCount book: join it without --engine" : ""));
            }
            // Redirected input cannot answer the prompt, so several matches end with advice to use
            // --database and a null result.
            if (Console.IsInputRedirected)
            {
                Console.Error.WriteLine("Several databases: name one with --database <name>.");
                return null;
            }
            Console.Out.Write("Number: ");
            int number;
            // A number outside 1 to found.Count, or text that is not a number, selects nothing and
            // returns null.
            if (!int.TryParse(Console.ReadLine(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 1 || number > found.Count)
            {
                Console.Error.WriteLine("No database chosen.");
                return null;
            }
            return found[number - 1].Database;
        }

        /// <summary>--read-tables for a database workspace: --database names which of its databases the
        /// share is for; it is optional when the workspace has exactly one.</summary>
        private static int SetDatabaseReadTables(string[] args, string setupPath, BriradorWorkspaceConfig workspace)
        {
            // args[0] is the mode and args[1] the workspace id. What remains holds the value and
            // an optional --database pair.
            var rest = args.Skip(2).ToList();
            string named = null;
            // The --database pair is removed before the remaining words are joined into the value.
            // For example, [--read-tables, w1, dbo.A, --database, Sales, dbo.B] gives named =
            // Sales and value "dbo.A,dbo.B". Math.Min covers --database given as the last word.
            var namedAt = rest.FindIndex(a => string.Equals(a, "--database", StringComparison.OrdinalIgnoreCase));
            if (namedAt >= 0)
            {
                named = namedAt + 1 < rest.Count ? rest[namedAt + 1] : null;
                rest.RemoveRange(namedAt, Math.Min(2, rest.Count - namedAt));
            }
            var value = string.Join(",", rest).Trim();
            var copies = workspace.Databases ?? new List<DatabaseRef>();
            // Without --database, a workspace with exactly one database uses that one. Otherwise
            // the name must match a database's name or file stem, and no match leaves copy null.
            var copy = named == null && copies.Count == 1
                ? copies[0]
                : copies.FirstOrDefault(d => named != null
                    && (string.Equals(d.Database, named, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(d.FileStem, named, StringComparison.OrdinalIgnoreCase)));
            // An unknown database or an empty value prints the usage with exit 2. When the
            // workspace reads several databases, the usage lists them.
            if (copy == null || value.Length == 0)
            {
                Console.Error.WriteLine("Usage: VelriRix.exe --read-tables " + workspace.WorkspaceId
                    + " [--database <name>] all | none | <table>[,<table>...]"
                    + (copies.Count > 1 ? "   (" + workspace.Label + " reads " + string.Join(", ", copies.Select(d => d.DisplayName)) + ")" : ""));
                return 2;
            }
            // "none" becomes an empty list, which shares nothing. "all" leaves null, which shares
            // every table, later ones included. Any other value is split by Names.
            List<string> tables = null;
            if (string.Equals(value, "none", StringComparison.OrdinalIgnoreCase))
            {
                tables = new List<string>();
            }
            else if (!string.Equals(value, "all", StringComparison.OrdinalIgnoreCase))
            {
                tables = Names(value);
            }
            try
            {
                // The database's Key picks the entry to change. A false result means this
                // workspace has no such database in setup.json, and the command ends with exit 3.
                if (!BriradorAgentConfig.SetDatabaseReadTables(setupPath, workspace.WorkspaceId, copy.Key, tables))
                {
                    Console.Error.WriteLine("This connector has not joined workspace " + workspace.WorkspaceId + " with " + copy.DisplayName + ".");
                    return 3;
                }
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException from the setter carries its own reason, which is printed
                // with exit 2.
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied to setup.json ends with exit 1 and advice to use an administrator
                // prompt.
                Console.Error.WriteLine("Run this from an administrator command prompt: setup.json is beside the connector's program files.");
                return 1;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                Console.Error.WriteLine("setup.json could not be changed (" + ex.GetType().Name + ").");
                return 1;
            }
            // The message has three cases: null means every table, later ones too; an empty list
            // means none until some are shared; otherwise the chosen tables are listed through
            // SharedTables.Display.
            Console.Out.WriteLine(tables == null
                ? workspace.Label + " may read every table of " + copy.DisplayName + ", later ones too."
                : tables.Count == 0
                    ? workspace.Label + " may read no table of " + copy.DisplayName + " until you share some."
                    : workspace.Label + " may read only " + string.Join(", ", tables.Select(SharedTables.Display)) + " in " + copy.DisplayName + ".");
            return 0;
        }

        /// <summary>After a join: a line naming the Brirador address the workspace uses, when it has
        /// one of its own.</summary>
        private static string OwnAddress(string setupPath, string workspaceId)
        {
            // The null logger keeps this extra read of setup.json out of the log.
            var saved = BriradorAgentConfig.LoadFromSetupFile(setupPath, LogManager.CreateNullLogger());
            var config = saved == null ? null : saved.FindWorkspace(workspaceId);
            // A workspace's BaseUrl is filled in only when it has an address of its own. Otherwise
            // nothing is printed.
            if (config != null && config.BaseUrl != null)
            {
                return "It uses Brirador at " + config.BaseUrl + "; this PC's other workspaces keep theirs.";
            }
            return null;
        }

        /// <summary>Gives the connector's account (or --grant's) read access to the book, signing in
        /// to SQL Server with --sql-user when given; --no-grant skips it. When the grant fails, the
        /// script to run as an administrator is shown.</summary>
        private static int GrantRead(Options options, BookRef book, string again)
        {
            // --no-grant returns 0 without contacting SQL Server at all.
            if (options.Has("no-grant"))
            {
                return 0;
            }
            var grantee = options.Get("grant");
            if (grantee == null)
            {
                string reason;
                grantee = BookFinder.GranteeFor(book.Server, out reason);
                if (grantee == null)
                {
                    // The first letter of the advice is capitalised. For example, "join again"
                    // becomes "Join again with --book-user <login>." The advice must not be empty,
                    // since its first character is read.
                    Console.Error.WriteLine(reason + " " + char.ToUpperInvariant(again[0]) + again.Substring(1) + " with --book-user <login>.");
                    return 4;
                }
            }
            var user = options.Get("sql-user");
            string password = null;
            if (user != null)
            {
                // The prompt is written to standard error, like AskPassword's, so standard output
                // carries only results.
                Console.Error.Write("Password for SQL login " + user + " (used once, not kept): ");
                password = Console.IsInputRedirected ? Console.In.ReadLine() : ReadMasked();
                Console.Error.WriteLine();
            }
            // The grant is made on the book's server and database, signing in with --sql-user when
            // one was given.
            var result = BookFinder.GrantReadAccess(book.Server, book.Database, grantee, user, password);
            if (!result.Ok)
            {
                Console.Error.WriteLine("Could not give " + grantee + " read access to " + book.Database + ": " + result.Error);
                Console.Error.WriteLine("Run this as a SQL Server administrator (or use --sql-user), then " + again + " with --no-grant:");
                // The script is printed so that an administrator can make the grant by hand and
                // then rerun with --no-grant.
                Console.Error.WriteLine(BookFinder.GrantScript(book.Database, grantee));
                return 4;
            }
            Console.Out.WriteLine(result.AlreadyHad
                ? grantee + " can already read " + book.Database + "."
                : "Gave " + grantee + " read-only access to " + book.Database + ".");
            if (result.Warning != null)
            {
                // Unlike in JoinDatabase, the grant's own warning text is shown here.
                Console.Out.WriteLine("Note: " + result.Warning);
            }
            return 0;
        }

        /// <summary>--book-login: replaces the book's sign-in after trying it against the server and
        /// the AutoCount login, stating what signed in. Nothing changes when the login fails. Going back
        /// to the Windows sign-in grants the connector's account read access first (--no-grant skips it).</summary>
        public static int SetBookLogin(string[] args, string setupPath, Func<BookRef, BookLogin, string> test = null, Func<string, string> askPassword = null)
        {
            // The password reader and the test can be replaced. By default they are AskPassword
            // and BookLogin.Test, so supplying them lets the method run without a console or a
            // server.
            askPassword = askPassword ?? AskPassword;
            var options = ParseOptions(args, 1);
            string workspaceId;
            // The workspace id is the first positional value after the mode.
            options.Positional.TryGetValue(0, out workspaceId);
            var dropSql = options.Has("windows-sign-in");
            var dropAutoCount = options.Has("no-autocount-user");
            var newUser = options.Get("book-user");
            var newAutoCountUser = options.Get("autocount-user");
            // A missing id, or a pair of opposite options such as --windows-sign-in with
            // --book-user, prints the usage with exit 2.
            if (string.IsNullOrWhiteSpace(workspaceId) || (dropSql && newUser != null) || (dropAutoCount && newAutoCountUser != null))
            {
                Console.Error.WriteLine("Usage: VelriRix.exe --book-login <workspaceId> [--book-user <login> | --windows-sign-in] [--autocount-user <user> | --no-autocount-user]   (VelriRix.exe status lists the workspaces)");
                return 2;
            }
            var saved = BriradorAgentConfig.LoadFromSetupFile(setupPath, LogManager.CreateNullLogger());
            var workspace = saved == null ? null : saved.FindWorkspace(workspaceId);
            // Only a workspace that has a book and is not Legacy can take a book login. Any other
            // ends with exit 3. Trim is safe because a blank id was already rejected.
            if (workspace == null || workspace.Book == null || workspace.Legacy)
            {
                Console.Error.WriteLine("This connector has not joined workspace " + workspaceId.Trim() + " with an AutoCount book. VelriRix.exe status lists them.");
                return 3;
            }
            var book = workspace.Book;
            var current = workspace.BookLogin;
            // With no change option, the current sign-in is shown and 0 is returned; setup.json is
            // not written.
            if (!dropSql && !dropAutoCount && newUser == null && newAutoCountUser == null)
            {
                Console.Out.WriteLine(workspace.Label + " (" + book.DisplayName + ", " + book.Database + " on " + book.Server + "): " + BookLogin.Summary(current));
                Console.Out.WriteLine("Change it with --book-user <login> or --windows-sign-in, and --autocount-user <user> or --no-autocount-user.");
                return 0;
            }
            // The new login starts as a copy of the current one. Each half is then dropped,
            // replaced or kept independently, so changing only the AutoCount user keeps the SQL
            // login.
            var login = new BookLogin
            {
                SqlUser = current == null ? null : current.SqlUser,
                SqlPassword = current == null ? null : current.SqlPassword,
                AutoCountUser = current == null ? null : current.AutoCountUser,
                AutoCountPassword = current == null ? null : current.AutoCountPassword
            };
            if (dropSql)
            {
                login.SqlUser = null;
                login.SqlPassword = null;
            }
            else if (newUser != null)
            {
                login.SqlUser = newUser;
                // A new SQL user always comes with a newly prompted password. The old password is
                // never carried over to a different user.
                login.SqlPassword = askPassword("Password for SQL login " + newUser + " (kept on this PC, protected): ");
            }
            if (dropAutoCount)
            {
                login.AutoCountUser = null;
                login.AutoCountPassword = null;
            }
            else if (newAutoCountUser != null)
            {
                login.AutoCountUser = newAutoCountUser;
                login.AutoCountPassword = askPassword("Password for AutoCount user " + newAutoCountUser + " (kept on this PC, protected): ");
            }
            // An AutoCount login without a SQL login is refused with exit 2. When
            // --windows-sign-in caused this, the advice adds --no-autocount-user.
            if (login.HasAutoCount && !login.HasSql)
            {
                Console.Error.WriteLine("The AutoCount login needs a SQL login (--book-user): the AutoCount SDK signs in to SQL Server with it." + (dropSql ? " Add --no-autocount-user to use the one set in Brirador." : ""));
                return 2;
            }

            // The new login is tried before anything is saved. A refusal prints its message and
            // "Nothing was changed." and ends with exit 4.
            var testLogin = test ?? ((b, l) => l.Test(b));
            var refused = testLogin(book, login);
            if (refused != null)
            {
                Console.Error.WriteLine(refused);
                Console.Error.WriteLine("Nothing was changed.");
                return 4;
            }
            if (login.HasSql)
            {
                Console.Out.WriteLine("The SQL login " + login.SqlUser + " opens " + book.Database + ".");
            }
            if (login.HasAutoCount)
            {
                Console.Out.WriteLine("AutoCount accepted " + login.AutoCountUser + ".");
            }
            // The grant runs only when the change moves from a SQL login to the Windows sign-in. A
            // workspace already on the Windows sign-in gets no grant. A failed grant returns 4
            // before saving, with advice such as "Run --book-login w1 again with --book-user
            // <login>."
            if (!login.HasSql && current != null && current.HasSql)
            {
                var granted = GrantRead(options, book, "run --book-login " + workspace.WorkspaceId + " again");
                if (granted != 0)
                {
                    return granted;
                }
            }

            try
            {
                // A false result means the workspace or its book was not found in setup.json when
                // saving, and the command ends with exit 3.
                if (!BriradorAgentConfig.SetBookLogin(setupPath, workspace.WorkspaceId, login))
                {
                    Console.Error.WriteLine("This connector has not joined workspace " + workspace.WorkspaceId + " with an AutoCount book.");
                    return 3;
                }
            }
            catch (UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Run this from an administrator command prompt: setup.json is beside the connector's program files.");
                return 1;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                Console.Error.WriteLine("setup.json could not be changed (" + ex.GetType().Name + ").");
                return 1;
            }
            // An empty login is shown as no sign-in at all, the same summary as for a workspace
            // that never had one.
            Console.Out.WriteLine("Saved. " + workspace.Label + " signs in to " + book.Database + " with: " + BookLogin.Summary(login.IsEmpty ? null : login));
            Console.Out.WriteLine("The VelriRix service picks this up by itself. VelriRix.exe check " + workspace.WorkspaceId + " tries it from the service.");
            return 0;
        }

        /// <summary>--book-user and --autocount-user at join: the passwords are prompted for, never
        /// named on the command line.</summary>
        private static BookLogin ReadBookLogin(Options options)
        {
            var user = options.Get("book-user");
            var autocountUser = options.Get("autocount-user");
            // Neither user given returns null. Join then leaves SQL on the Windows sign-in and
            // grants read access.
            if (user == null && autocountUser == null)
            {
                return null;
            }
            // A password is prompted for only for each user that was named.
            var login = new BookLogin { SqlUser = user, AutoCountUser = autocountUser };
            if (user != null)
            {
                login.SqlPassword = AskPassword("Password for SQL login " + user + " (kept on this PC, protected): ");
            }
            if (autocountUser != null)
            {
                login.AutoCountPassword = AskPassword("Password for AutoCount user " + autocountUser + " (kept on this PC, protected): ");
            }
            return login;
        }

        /// <summary>Reads a password without echoing it (stdin when redirected).</summary>
        private static string AskPassword(string prompt)
        {
            // The prompt goes to standard error, so standard output carries only results.
            Console.Error.Write(prompt);
            // With redirected input the password is read from standard input as one line. With a
            // terminal, ReadMasked reads it without echo.
            var value = Console.IsInputRedirected ? Console.In.ReadLine() : ReadMasked();
            Console.Error.WriteLine();
            // When input ends, ReadLine returns null, which becomes an empty string.
            return value ?? string.Empty;
        }

        /// <summary>The account book Join reads: --server and --book name it directly; otherwise this
        /// PC's SQL Server instances are asked, and several books are told apart by --book. The book's
        /// SQL login, when given, is used to ask.</summary>
        private static BookRef ChooseBook(Options options, string autocountVersion, BookLogin login)
        {
            var server = options.Get("server");
            var named = options.Get("book");
            // Only the SQL half of the login is used to look for books; the AutoCount half plays
            // no part here.
            var sqlUser = login != null && login.HasSql ? login.SqlUser : null;
            var sqlPassword = sqlUser == null ? null : login.SqlPassword;
            if (server != null && named != null)
            {
                string reason;
                // Describe returns null with a reason when the named database cannot be used as a
                // book.
                var book = BookFinder.Describe(server, named, autocountVersion, sqlUser, sqlPassword, out reason);
                // --not-autocount takes a database that does not read as an AutoCount book.
                if (book == null && options.Has("not-autocount"))
                {
                    // --not-autocount accepts a database that does not read as a book, building a
                    // bare reference that still carries the detected version.
                    book = new BookRef { Server = server, Database = named, AutoCountVersion = autocountVersion };
                }
                if (book == null)
                {
                    Console.Error.WriteLine(reason);
                }
                return book;
            }

            var problems = new List<string>();
            // --server alone limits the search to that instance. Each problem found is printed as
            // "Skipped ..." and the search goes on.
            var found = BookFinder.FindBooks(server == null ? null : new[] { server }, autocountVersion, sqlUser, sqlPassword, out problems);
            foreach (var problem in problems)
            {
                Console.Error.WriteLine("Skipped " + problem);
            }
            if (named != null)
            {
                // --book filters the found books by database name, ignoring case.
                found = found.Where(b => string.Equals(b.Database, named, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (found.Count == 0)
            {
                Console.Error.WriteLine(named == null
                    ? "No AutoCount account book was found on this PC's SQL Server instances. Name it with --server and --book."
                    : "No AutoCount account book " + named + " was found. Name its instance with --server.");
                return null;
            }
            if (found.Count == 1)
            {
                return found[0];
            }

            Console.Out.WriteLine("Which account book may this workspace use? It will see only that one.");
            for (var i = 0; i < found.Count; i++)
            {
                // Each choice shows the book's display name, its database and its server. The
                // person can then tell apart books that show the same display name.
                Console.Out.WriteLine("  " + (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + found[i].DisplayName + "  (" + found[i].Database + " on " + found[i].Server + ")");
            }
            // Redirected input cannot answer the prompt, so several books end with advice to use
            // --book and a null result.
            if (Console.IsInputRedirected)
            {
                Console.Error.WriteLine("Several books: name one with --book <database>.");
                return null;
            }
            Console.Out.Write("Number: ");
            int number;
            // A number outside 1 to found.Count, or text that is not a number, selects no book,
            // and Join returns exit 3.
            if (!int.TryParse(Console.ReadLine(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 1 || number > found.Count)
            {
                Console.Error.WriteLine("No book chosen.");
                return null;
            }
            return found[number - 1];
        }

        /// <summary>--books: lists the account books found on this PC, like join will see them.</summary>
        private static int Books(string[] args)
        {
            var options = ParseOptions(args, 1);
            // setup.json is read only to mark which books are already given to a workspace. When
            // it is absent, a blank config marks none.
            var setup = BriradorAgentConfig.LoadFromSetupFile(BriradorAgentConfig.DefaultSetupPath, LogManager.GetCurrentClassLogger()) ?? new BriradorAgentConfig();
            var problems = new List<string>();
            var server = options.Get("server");
            var bookUser = options.Get("book-user");
            // A password is prompted for only when --book-user is given, and it is used for this
            // search only.
            var bookPassword = bookUser == null ? null : AskPassword("Password for SQL login " + bookUser + " (used once, not kept): ");
            var found = BookFinder.FindBooks(
                server == null ? null : new[] { server }, MailboxClient.DetectAutoCountVersion(), bookUser, bookPassword, out problems);
            foreach (var problem in problems)
            {
                Console.Error.WriteLine("Skipped " + problem);
            }
            // Finding no book is not an error: the command still returns 0.
            if (found.Count == 0)
            {
                Console.Out.WriteLine("No AutoCount account book found.");
            }
            foreach (var book in found)
            {
                // A book held by a workspace is marked "given to" that workspace, as join would
                // see it.
                var holder = setup.WorkspaceWithBook(book.Server, book.Database);
                Console.Out.WriteLine(book.DisplayName + "  (" + book.Database + " on " + book.Server + ")"
                    + (holder == null ? "" : "  given to " + holder.Label));
            }
            return 0;
        }

        /// <summary>status: asks the running service over its pipe; failing that, says what setup.json
        /// holds.</summary>
        private static int Status()
        {
            // The service has 1500 ms to answer. A null reply means it did not answer, and the
            // report falls back to setup.json.
            var reply = StatusPipeClient.Ask(new JObject { ["op"] = "status" }, 1500);
            if (reply != null)
            {
                var paused = (string)reply["pausedUntilUtc"];
                Console.Out.WriteLine("Service running" + (paused != null ? ", paused until " + paused : "") + ". Brirador: " + (string)reply["baseUrl"] + ". Fingerprint: " + (string)reply["fingerprint"]);
                // A reply without a workspaces array is treated as an empty list rather than
                // failing.
                foreach (var w in (reply["workspaces"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var book = BookRef.FromJson(w["book"] as JObject);
                    var until = (string)w["pausedUntilUtc"];
                    var writes = w["writes"] as JArray;
                    var read = w["readTables"] as JArray;
                    // Each line shows the name, or "workspace <id>" when there is none, then the
                    // address when it differs, the state, and a pause end parsed as round-trip
                    // UTC. Then come the book, the databases, the write rights (an empty list
                    // means read only, a missing one is left out), the shared tables, any problem
                    // and the connections.
                    Console.Out.WriteLine("  " + ((string)w["workspaceName"] ?? "workspace " + (string)w["workspaceId"]) + " (id " + (string)w["workspaceId"] + OnAddress((string)w["baseUrl"], (string)reply["baseUrl"])
                        + "): " + (string)w["state"] + (until == null ? "" : " until " + WorkspacePause.When(DateTime.Parse(until, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime()))
                        + (book == null ? "" : ", " + book.Database + " on " + book.Server)
                        + string.Concat((w["databases"] as JArray ?? new JArray())
                            .OfType<JObject>().Select(d => ", " + DatabaseLine(d)))
                        + (writes == null ? "" : writes.Count == 0 ? ", read only" : ", may write " + string.Join("; ", writes.Select(x => (string)x)))
                        + (read == null ? "" : ", shares only " + (read.Count == 0 ? "no tables" : string.Join(", ", read.Select(t => (string)t))))
                        + ((string)w["problem"] == null ? "" : " — " + (string)w["problem"])
                        + ", connections: " + string.Join(", ", (w["connections"] ?? new JArray()).Select(c => (string)c)));
                }
                return 0;
            }

            var config = BriradorAgentConfig.LoadFromSetupFile(BriradorAgentConfig.DefaultSetupPath, LogManager.GetCurrentClassLogger());
            // With no setup.json or no workspaces, the command prints the join advice and still
            // returns 0.
            if (config == null || config.Workspaces.Count == 0)
            {
                Console.Out.WriteLine("This connector has not joined a workspace yet. Run: VelriRix.exe join <code>");
                return 0;
            }
            Console.Out.WriteLine("The VelriRix service is not running (or not answering). From setup.json:");
            Console.Out.WriteLine("Brirador: " + config.BaseUrl);
            // Local pauses are read from the pause file as of now, giving each paused workspace
            // its end time.
            var localPauses = new WorkspacePause(WorkspacePause.DefaultPath).PausedUntilUtc(DateTime.UtcNow);
            foreach (var workspace in config.Workspaces)
            {
                Console.Out.WriteLine("  " + workspace.Label + " (id " + workspace.WorkspaceId + OnAddress(config.BaseUrlOf(workspace), config.BaseUrl) + ")"
                    + (workspace.Book == null ? "" : ": " + workspace.Book.DisplayName + ", " + workspace.Book.Database + " on " + workspace.Book.Server)
                    + (workspace.Databases == null ? "" : ": " + string.Join("; ", workspace.Databases.Select(d => d.Label + ", " + d.Where + (d.ReadTables == null
                        ? "" : " [shares only " + (d.ReadTables.Count == 0 ? "no tables" : string.Join(", ", d.ReadTables)) + "]"))))
                    + (string.IsNullOrWhiteSpace(workspace.Token) ? "  [no usable token]" : "")
                    + (workspace.ReadTableNames == null ? "" : "  [shares only " + (workspace.ReadTableNames.Count == 0 ? "no tables" : string.Join(", ", workspace.ReadTableNames)) + "]")
                    + (localPauses.ContainsKey(workspace.WorkspaceId) ? "  [paused until " + WorkspacePause.When(localPauses[workspace.WorkspaceId]) + "]" : ""));
            }
            try
            {
                bool created;
                // LoadOrCreate makes a key when none exists yet, so this fallback can create
                // brirador-agent.key.
                using (var key = AgentKey.LoadOrCreate(AgentKey.DefaultPath, out created))
                {
                    Console.Out.WriteLine("Fingerprint: " + key.Fingerprint);
                }
            }
            catch (Exception ex)
            {
                // A key that does not open is reported on standard error, but the command still
                // returns 0.
                Console.Error.WriteLine("The agent key does not open on this PC (" + ex.GetType().Name + ").");
            }
            return 0;
        }

        /// <summary>The address a workspace's server answers at, for status lines; empty when it is the connector's own.</summary>
        private static string OnAddress(string baseUrl, string connectors)
        {
            return baseUrl != null && !string.Equals(baseUrl, connectors, StringComparison.OrdinalIgnoreCase)
                ? ", on " + baseUrl
                : "";
        }

        /// <summary>check [workspaceId]: checks every workspace, or the named one alone. Exits 0 when
        /// nothing failed, 1 when something did or nothing is joined, 2 for an unknown workspace.</summary>
        private static int Check(string[] args)
        {
            // The first argument after "check" names a workspace unless it begins with "--";
            // "check --x" checks every workspace.
            var only = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1].Trim() : null;
            var config = BriradorAgentConfig.LoadFromSetupFile(BriradorAgentConfig.DefaultSetupPath, LogManager.GetCurrentClassLogger());
            if (config == null || config.Workspaces.Count == 0)
            {
                Console.Out.WriteLine("This connector has not joined a workspace yet. Run: VelriRix.exe join <code>");
                // Having nothing joined returns 1 here, where Status returns 0 for the same case.
                return 1;
            }
            if (only != null && config.FindWorkspace(only) == null)
            {
                Console.Error.WriteLine("This connector has not joined workspace " + only + ". VelriRix.exe status lists them.");
                return 2;
            }
            var lines = new List<string>();
            var failures = 0;
            // Every check leads with ok / FAIL / -- (CheckLine); a row without a verdict is not a failure.
            Action<bool?, string> Report = (ok, text) =>
            {
                lines.Add(AgentCli.CheckLine(ok, text));
                if (ok == false)
                {
                    failures++;
                }
            };
            lines.Add("This PC: " + Environment.MachineName);
            // Each distinct address among the checked workspaces is tried once. For example, three
            // workspaces, two of them sharing an address, lead to two reach checks.
            var addresses = config.Workspaces.Where(w => only == null || w.WorkspaceId == only)
                .Select(config.BaseUrlOf).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (addresses.Count == 0)
            {
                // No usable address at all counts as one failure.
                Report(false, "setup.json has no Brirador address (baseUrl).");
            }
            foreach (var address in addresses)
            {
                string info;
                Report(ReachBrirador(address, config.Proxy, out info), info);
            }
            try
            {
                // The file is tested first so that check never creates a key. A missing key counts
                // as a failure.
                if (!File.Exists(AgentKey.DefaultPath))
                {
                    Report(false, "There is no agent key (brirador-agent.key) next to the connector: joining a workspace makes it.");
                }
                else
                {
                    bool created;
                    using (var key = AgentKey.LoadOrCreate(AgentKey.DefaultPath, out created))
                    {
                        Report(true, "The agent key opens; its fingerprint is " + key.Fingerprint + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                Report(false, "The agent key brirador-agent.key does not open on this PC (" + ex.GetType().Name + "). If it was copied from another PC, move it away and join again.");
            }
            // Whether AutoCount's own files load: needed only to write to a book.
            string sdkVersion;
            var sdkLoads = ErpCheckHandler.SdkLoads(out sdkVersion);
            // The SDK row appears only when some workspace has a book. SDK files that load are ok.
            // When they do not load, the row is a failure only if some book workspace allows
            // writes, and has no verdict otherwise.
            if (config.Workspaces.Any(w => w.Book != null))
            {
                Report(sdkLoads
                    ? (bool?)true
                    : config.Workspaces.Any(w => w.Book != null && w.AllowWrites)
                        ? false
                        : (bool?)null,
                    sdkLoads
                        ? "AutoCount's own files are with the connector (AutoCount " + sdkVersion + "), so it can write through AutoCount."
                        : "AutoCount's own files (AutoCount*.dll) are not with the connector: reading works without them, writing to a book needs them.");
            }
            // What the running service makes of it all: the approval, the polling and the sign-ins.
            Console.Out.WriteLine("Checking with the running connector. AutoCount's first sign-in can take half a minute...");
            var running = StatusPipeClient.Ask(new JObject { ["op"] = "check" }, 1500);
            // A reply with an "error" field means the service refused to check. Its value selects
            // the advice below.
            var refused = running == null ? null : (string)running["error"];
            if (running == null)
            {
                Report(false, "The VelriRix service is not running (or not answering), so its approval, its polling and what Brirador allows were not checked: start it (Start-Service VelriRix) and check again.");
            }
            else if (refused == "administrator_required")
            {
                Report(false, "Only an administrator may check the sign-ins: run this from an administrator prompt.");
            }
            else if (refused == "unknown_op")
            {
                Report(false, "The running connector is older than this check: restart it (Restart-Service VelriRix) once this version is installed.");
            }
            else if (refused != null)
            {
                Report(false, "The running connector did not check: " + ((string)running["message"] ?? refused));
            }
            else
            {
                Report(true, "The connector is running.");
            }
            // Only a reply without an error counts as answered. In every other case no
            // per-workspace results from the service are used.
            var answered = running != null && refused == null;
            var serviceChecks = answered
                ? (running["workspaces"] as JArray ?? new JArray()).OfType<JObject>().ToList()
                : new List<JObject>();
            foreach (var workspace in config.Workspaces.Where(w => only == null || w.WorkspaceId == only))
            {
                lines.Add(string.Empty);
                lines.Add(workspace.Label + " (id " + workspace.WorkspaceId + ")"
                    + (workspace.Book == null ? string.Empty : ": " + workspace.Book.Database + " on " + workspace.Book.Server));
                // A blank token counts as a failure for that workspace.
                Report(!string.IsNullOrWhiteSpace(workspace.Token), string.IsNullOrWhiteSpace(workspace.Token) ? "Its token does not open on this PC: join the workspace again." : "Its token opens on this PC.");
                if (workspace.Book != null)
                {
                    var login = workspace.BookLogin;
                    if (login == null)
                    {
                        // No book login is reported without a verdict, so it is not counted as a
                        // failure.
                        Report(null, "No book sign-in on this PC: SQL signs in as the service's Windows account, AutoCount with the login Brirador sends.");
                    }
                    if (login != null && !string.IsNullOrWhiteSpace(login.SqlUser))
                    {
                        // A named SQL user whose password is null counts as a failure, with advice
                        // to make the password with --protect.
                        Report(login.SqlPassword != null, login.SqlPassword != null
                            ? "Book sign-in for SQL: login " + login.SqlUser + "."
                            : "The password of SQL login " + login.SqlUser + " does not open on this PC: make it here with --protect.");
                    }
                    if (login != null && !string.IsNullOrWhiteSpace(login.AutoCountUser))
                    {
                        Report(login.AutoCountPassword != null, login.AutoCountPassword != null
                            ? "Book sign-in for AutoCount: user " + login.AutoCountUser + "."
                            : "The password of AutoCount user " + login.AutoCountUser + " does not open on this PC: make it here with --protect.");
                    }
                    // Writes on is ok. Writes off has no verdict, because reading still works.
                    Report(workspace.AllowWrites ? (bool?)true : null, workspace.AllowWrites
                        ? "Writing to the book is allowed on this PC."
                        : "Writing to the book is off on this PC (read only): VelriRix.exe --allow-writes " + workspace.WorkspaceId + " turns it on.");
                    // Without the service's answer, this PC tries setup.json's own login itself.
                    if (!answered && login != null && login.HasSql)
                    {
                        string detail;
                        // Describe is called with a null version here. A non-null result is taken
                        // to mean the SQL login opens the book.
                        var sqlOpens = BookFinder.Describe(workspace.Book.Server, workspace.Book.Database, null, login.SqlUser, login.SqlPassword, out detail) != null;
                        Report(sqlOpens, sqlOpens
                            ? "Tried from here: SQL login " + login.SqlUser + " opens " + workspace.Book.Database + "."
                            : "Tried from here: SQL login " + login.SqlUser + " does not open the book: " + detail);
                        // AutoCount is tried from this PC only when the SQL login opened the book,
                        // an AutoCount user is set and the SDK loads. A null refusal is ok.
                        if (sqlOpens && login.HasAutoCount && sdkLoads)
                        {
                            var refusal = new ErpCheckHandler().Refusal(new JObject
                            {
                                ["server"] = workspace.Book.Server,
                                ["database"] = workspace.Book.Database,
                                ["dbUsername"] = login.SqlUser,
                                ["dbPassword"] = login.SqlPassword,
                                ["user"] = login.AutoCountUser,
                                ["password"] = login.AutoCountPassword
                            });
                            Report(refusal == null, "Tried from here: " + (refusal ?? "AutoCount accepted the sign-in of user " + login.AutoCountUser + "."));
                        }
                    }
                }
                // The service's result for a workspace is matched by its id. When the service
                // answered but lists no such workspace, that counts as a failure.
                var served = serviceChecks.FirstOrDefault(w => (string)w["workspaceId"] == workspace.WorkspaceId);
                if (served != null)
                {
                    // LiveCheckLines writes its own lines and returns its own failure count, which
                    // is added to this one.
                    failures += LiveCheckLines(served, lines);
                }
                else if (answered)
                {
                    Report(false, "The running connector does not serve it: its log (logs\\roll.log) says why.");
                }
            }
            lines.Add(string.Empty);
            // For example, one failure prints "1 check failed." and three print "3 checks failed."
            lines.Add(failures == 0 ? "Nothing failed." : failures.ToString(CultureInfo.InvariantCulture) + (failures == 1 ? " check failed." : " checks failed."));
            foreach (var line in lines)
            {
                Console.Out.WriteLine(line);
            }
            // Any failure gives exit 1. Only a run with no failures gives 0.
            return failures == 0 ? 0 : 1;
        }

        /// <summary>One check line: [ok], [FAIL] or [--] (no verdict), then the text.</summary>
        public static string CheckLine(bool? ok, string text)
        {
            // The marks are padded to six characters so the texts line up. For example,
            // CheckLine(false, "x") gives "  [FAIL] x" and CheckLine(null, "x") gives "  [--]
            // x".
            var mark = ok == true ? "[ok]  " : ok == false ? "[FAIL]" : "[--]  ";
            return "  " + mark + " " + text;
        }

        /// <summary>The lines for one workspace as the running service checked it: its state, then
        /// each connection's reading, SQL sign-in and AutoCount writes. Returns the number of failures.</summary>
        public static int LiveCheckLines(JObject workspace, List<string> lines)
        {
            var failures = 0;
            // This local report matches Check's, but it counts failures only for this workspace,
            // so the total can be returned.
            Action<bool?, string> report = (ok, text) =>
            {
                lines.Add(CheckLine(ok, text));
                if (ok == false)
                {
                    failures++;
                }
            };
            var workspaceId = (string)workspace["workspaceId"];
            var problem = (string)workspace["problem"];
            var state = (string)workspace["state"];
            // "online" is ok; "pending", "off" and "failing" are failures; "paused" has no verdict
            // and ends here, with no connection lines. Any other state, including a missing one,
            // reads as still connecting, without a verdict.
            switch (state)
            {
                case "online":
                    report(true, "Brirador answers its polls.");
                    break;
                case "pending":
                    report(false, "Waiting for a workspace admin to approve this PC in Brirador.");
                    break;
                case "off":
                    report(false, "Turned off in Brirador: " + (problem ?? "no reason given"));
                    break;
                case "failing":
                    report(false, "Polling Brirador fails: " + (problem ?? "no reason given"));
                    break;
                case "paused":
                    report(null, "Paused on this PC, so not checked: VelriRix.exe --resume-workspace " + workspaceId + " serves it again.");
                    return failures;
                default:
                    report(null, "Still connecting to Brirador: check again in a minute.");
                    break;
            }
            // Without a "check" array, only the state line is reported for this workspace.
            var checks = workspace["check"] as JArray;
            if (checks == null)
            {
                return failures;
            }
            if (checks.Count == 0 && state == "online")
            {
                report(null, "Brirador has not set up a connection for it yet.");
            }
            foreach (var connection in checks.OfType<JObject>())
            {
                var name = "'" + (string)connection["name"] + "'";
                var database = connection["database"] as JObject;
                if (database != null)
                {
                    // A missing "ok" value counts as not readable.
                    var readable = ((bool?)database["ok"]).GetValueOrDefault();
                    report(readable, readable
                        ? name + " can be read."
                        : name + " cannot be read: " + ((string)database["problem"] ?? "its engine is not available yet."));
                }
                var sql = connection["sql"] as JObject;
                // A SQL error is a failure. A successful sign-in names the database and the login
                // and adds any reasons it can change data, for example " (it can change data: a,
                // b)".
                if (sql != null && sql["error"] != null)
                {
                    report(false, name + ": the SQL sign-in does not open the book: " + (string)sql["error"]);
                }
                else if (sql != null)
                {
                    var writeReasons = (sql["writeReasons"] as JArray ?? new JArray()).Select(x => (string)x).ToList();
                    report(true, name + ": SQL opens " + (string)sql["database"] + " as " + (string)sql["login"]
                        + (writeReasons.Count == 0 ? "" : " (it can change data: " + string.Join(", ", writeReasons) + ")") + ".");
                }
                var autocount = connection["autocount"] as JObject;
                // A connection without AutoCount results gets the "only reads" note only when it
                // has SQL results.
                if (autocount == null)
                {
                    if (sql != null)
                    {
                        report(null, name + " only reads: Brirador has set up no writes on it.");
                    }
                }
                else if (autocount["error"] != null)
                {
                    report(false, name + ": AutoCount could not be checked: " + (string)autocount["error"]);
                }
                else
                {
                    // A missing writesAllowedHere value counts as writing off.
                    var writesHere = ((bool?)autocount["writesAllowedHere"]).GetValueOrDefault();
                    if (!writesHere)
                    {
                        report(null, name + ": writing is off for this book on this PC, so AutoCount was not signed in to.");
                    }
                    var signIn = autocount["signIn"] as JObject;
                    if (signIn != null)
                    {
                        // With writes allowed, the sign-in is reported with its own verdict, so a
                        // missing "ok" gives no verdict. With writes off, only a failed sign-in is
                        // shown, and without a verdict, so it does not count as a failure.
                        var signedIn = (bool?)signIn["ok"];
                        if (writesHere)
                        {
                            report(signedIn, name + ": " + (string)signIn["message"]);
                        }
                        else if (signedIn == false)
                        {
                            report(null, name + ": " + (string)signIn["message"]);
                        }
                    }
                    var documents = (autocount["documents"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                    // Each document type Brirador allows that this connector does not write counts
                    // as its own failure.
                    foreach (var document in documents.Where(d => (bool?)d["supported"] == false))
                    {
                        report(false, name + ": Brirador allows " + (string)document["type"] + ", which this connector does not write: update the VelriRix.");
                    }
                    // Each supported document becomes its type followed by its allowed actions
                    // joined with "/". For example, type T with allowed [create, cancel] gives "T
                    // create/cancel".
                    var allowed = documents.Where(d => (bool?)d["supported"] != false)
                        .Select(d => (string)d["type"] + " " + string.Join("/", (d["allowed"] as JArray ?? new JArray()).Select(x => (string)x)))
                        .ToList();
                    if (allowed.Count > 0)
                    {
                        // The allowed writes count as ok only when writing is allowed on this PC;
                        // otherwise the line has no verdict.
                        report(writesHere ? (bool?)true : null, name + ": Brirador allows " + string.Join(", ", allowed) + ".");
                    }
                    else if (documents.Count == 0)
                    {
                        report(null, name + ": Brirador allows no writes on it: an admin turns them on in Brirador (Settings > AutoCount).");
                    }
                }
            }
            return failures;
        }

        /// <summary>Reaching Brirador from this PC: its connector poll answers unauthorized to an
        /// empty request; any other answer is not Brirador, and a loopback address points at a relay
        /// on this PC.</summary>
        private static bool ReachBrirador(string baseUrl, string proxy, out string text)
        {
            // TLS 1.2 is added to the process-wide protocol set with OR, so protocols already
            // enabled stay on.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try
            {
                // The handler comes from MailboxClient with setup.json's proxy, so this test goes
                // out the way the connector's own polling does.
                using (var client = new HttpClient(MailboxClient.CreateHandler(proxy)))
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    using (var content = new StringContent("{}", new UTF8Encoding(false), "application/json"))
                    {
                        using (var response = client.PostAsync(baseUrl.TrimEnd('/') + "/api/connector/poll", content).GetAwaiter().GetResult())
                        {
                            // A 401 answer to a request without credentials is the only status
                            // taken as Brirador answering.
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                text = "This PC reaches Brirador at " + baseUrl + ".";
                                return true;
                            }
                            Uri parsed;
                            // A loopback address points at a relay on this PC, so the advice also
                            // names that relay.
                            var local = Uri.TryCreate(baseUrl, UriKind.Absolute, out parsed) && parsed.IsLoopback;
                            text = baseUrl + " answered HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)
                                + ", which is not Brirador: check the address" + (local ? " and the relay on this PC that forwards it to Brirador." : ".");
                            return false;
                        }
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // PairingClient turns the network error into a message, taking into account
                // whether this is Windows 10 or later.
                text = baseUrl + ": " + PairingClient.NetworkErrorMessage(ex, PairingClient.IsWindows10OrLater());
                return false;
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout as TaskCanceledException, which here means the 30
                // seconds set above ran out.
                text = "Brirador did not answer at " + baseUrl + " within 30 seconds.";
                return false;
            }
        }

        /// <summary>One line for a database in status: where it is, and — only when the workspace's
        /// share is not the whole database — what it reads in it.</summary>
        private static string DatabaseLine(JObject json)
        {
            string reason;
            // A database that does not parse is shown as "a database". The parse reason is not
            // used.
            var database = DatabaseRef.FromJson(json, null, out reason);
            return database == null
                ? "a database"
                : database.Label + " (" + database.Where + ")"
                    + (database.ReadTables == null ? "" : ", shares only " + (database.ReadTables.Count == 0 ? "no tables" : string.Join(", ", database.ReadTables)));
        }

        /// <summary>leave [workspaceId]: removes that workspace from setup.json, so the book it was given
        /// becomes free. The agent key stays; leaving only forgets the workspace here.</summary>
        private static int Leave(string[] args)
        {
            var options = ParseOptions(args, 1);
            string workspaceId;
            // The workspace id is required; without it the usage is printed with exit 2.
            if (!options.Positional.TryGetValue(0, out workspaceId))
            {
                Console.Error.WriteLine("Usage: VelriRix.exe leave <workspaceId>   (VelriRix.exe status lists them)");
                return 2;
            }
            // A false result means no such workspace was found in setup.json. The command ends
            // with exit 3 and the pause file is not touched.
            if (!BriradorAgentConfig.RemoveWorkspace(BriradorAgentConfig.DefaultSetupPath, workspaceId.Trim()))
            {
                Console.Error.WriteLine("This connector has not joined workspace " + workspaceId + ".");
                return 3;
            }
            try
            {
                // Clear a local pause rather than leave it on a workspace that may be joined again.
                new WorkspacePause(WorkspacePause.DefaultPath).Resume(
                    workspaceId.Trim(), DateTime.UtcNow, Environment.UserDomainName + "\\" + Environment.UserName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
            Console.Out.WriteLine("Left workspace " + workspaceId + ". Its admin can also disconnect this PC on Brirador's AutoCount page.");
            return 0;
        }

        /// <summary>--allow-writes / --read-only &lt;workspaceId&gt;: only this workspace's own entry in
        /// setup.json changes, so other workspaces on this PC keep their setting.</summary>
        public static int SetWrites(string[] args, bool allow, string setupPath)
        {
            // The id is args[1], trimmed. A missing or blank one, or one that starts with "--",
            // prints the usage with exit 2.
            var workspaceId = args.Length > 1 ? args[1].Trim() : null;
            if (string.IsNullOrEmpty(workspaceId) || workspaceId.StartsWith("--", StringComparison.Ordinal))
            {
                Console.Error.WriteLine("Usage: VelriRix.exe " + (allow ? "--allow-writes" : "--read-only") + " <workspaceId>   (VelriRix.exe status lists the workspaces)");
                return 2;
            }
            try
            {
                // A false result means the workspace was not found in setup.json, and the command
                // ends with exit 3.
                if (!BriradorAgentConfig.SetAllowWrites(setupPath, workspaceId, allow))
                {
                    Console.Error.WriteLine("This connector has not joined workspace " + workspaceId + ". VelriRix.exe status lists them.");
                    return 3;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied to setup.json ends with exit 1 and advice to use an administrator
                // prompt.
                Console.Error.WriteLine("Run this from an administrator command prompt: setup.json is beside the connector's program files.");
                return 1;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                Console.Error.WriteLine("setup.json could not be changed (" + ex.GetType().Name + ").");
                return 1;
            }
            Console.Out.WriteLine(allow
                ? "Workspace " + workspaceId + " may now write to its book through AutoCount, as far as Brirador has set up. SQL still only reads."
                : "Workspace " + workspaceId + " is read only on this PC: it cannot create, change or cancel anything in AutoCount.");
            return 0;
        }

        /// <summary>--read-tables &lt;workspaceId&gt; all | none | &lt;table&gt;[,&lt;table&gt;...]: only this
        /// workspace's entry in setup.json changes, so other workspaces keep their own share. Returns
        /// 0 shared, 1 could not be changed, 2 value not usable, 3 no such workspace.</summary>
        public static int SetReadTables(string[] args, string setupPath)
        {
            var workspaceId = args.Length > 1 ? args[1].Trim() : null;
            // Every word after the id is joined with commas. "dbo.A dbo.B" as two arguments
            // therefore means the same as "dbo.A,dbo.B".
            var value = args.Length > 2 ? string.Join(",", args.Skip(2)).Trim() : null;
            if (string.IsNullOrEmpty(workspaceId) || workspaceId.StartsWith("--", StringComparison.Ordinal) || string.IsNullOrEmpty(value))
            {
                Console.Error.WriteLine("Usage: VelriRix.exe --read-tables <workspaceId> all | none | <table>[,<table>...]   e.g. dbo.Debtor,dbo.IV,dbo.IVDTL");
                return 2;
            }
            var saved = BriradorAgentConfig.LoadFromSetupFile(setupPath, LogManager.CreateNullLogger());
            var workspace = saved == null ? null : saved.FindWorkspace(workspaceId);
            // A database workspace is handed to SetDatabaseReadTables, which reads the arguments
            // again to find --database.
            if (workspace != null && workspace.IsDatabaseKind)
            {
                return SetDatabaseReadTables(args, setupPath, workspace);
            }
            // "none" is an empty list, which shares nothing; "all" is null, which shares every
            // table. Anything else is split on commas, semicolons and spaces.
            List<string> tables = null;
            if (string.Equals(value, "none", StringComparison.OrdinalIgnoreCase))
            {
                tables = new List<string>();
            }
            else if (!string.Equals(value, "all", StringComparison.OrdinalIgnoreCase))
            {
                tables = value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();
            }
            try
            {
                // The setter may refuse a table list with an ArgumentException, whose message is
                // printed with exit 2.
                if (!BriradorAgentConfig.SetReadTables(setupPath, workspaceId, tables))
                {
                    Console.Error.WriteLine("This connector has not joined workspace " + workspaceId + ". VelriRix.exe status lists them.");
                    return 3;
                }
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
            catch (UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Run this from an administrator command prompt: setup.json is beside the connector's program files.");
                return 1;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                Console.Error.WriteLine("setup.json could not be changed (" + ex.GetType().Name + ").");
                return 1;
            }
            // The message has three cases, naming the tables through SharedTables.Display when
            // there is a list.
            Console.Out.WriteLine(tables == null
                ? "Workspace " + workspaceId + " may read every table Brirador sets up in its book."
                : tables.Count == 0
                    ? "Workspace " + workspaceId + " may read no table of its book until you share some."
                    : "Workspace " + workspaceId + " may read only " + string.Join(", ", tables.Select(SharedTables.Display)) + " in its book.");
            return 0;
        }

        /// <summary>--pause-workspace/--resume-workspace &lt;workspaceId&gt; [minutes]: stops reading one
        /// workspace's book while the other workspaces keep running. The service picks the pause file
        /// up by itself.</summary>
        public static int PauseWorkspace(string[] args, bool pause, string setupPath, string pausePath)
        {
            var workspaceId = args.Length > 1 ? args[1].Trim() : null;
            // Minutes are parsed only for a pause, and only with NumberStyles.None, so "-5", "+5"
            // and " 5" are rejected. "0" fails the test below 1. A rejected value prints the usage
            // with exit 2.
            var minutes = WorkspacePause.DefaultMinutes;
            if (string.IsNullOrEmpty(workspaceId) || workspaceId.StartsWith("--", StringComparison.Ordinal)
                || (pause && args.Length > 2 && (!int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out minutes) || minutes < 1)))
            {
                Console.Error.WriteLine(pause
                    ? "Usage: VelriRix.exe --pause-workspace <workspaceId> [minutes]   (1 to " + WorkspacePause.MaxMinutes.ToString(CultureInfo.InvariantCulture) + ", default " + WorkspacePause.DefaultMinutes.ToString(CultureInfo.InvariantCulture) + "; VelriRix.exe status lists the workspaces)"
                    : "Usage: VelriRix.exe --resume-workspace <workspaceId>");
                return 2;
            }
            var saved = BriradorAgentConfig.LoadFromSetupFile(setupPath, LogManager.GetCurrentClassLogger());
            var named = saved == null ? null : saved.FindWorkspace(workspaceId);
            // The label comes from setup.json when the workspace is there, and reads "Workspace
            // <id>" otherwise.
            var label = named == null ? "Workspace " + workspaceId : named.Label;
            // Checked against setup.json so a typo is not recorded for a workspace nobody joined.
            if (pause && named == null)
            {
                Console.Error.WriteLine("This connector has not joined workspace " + workspaceId + ". VelriRix.exe status lists them.");
                return 3;
            }
            var who = Environment.UserDomainName + "\\" + Environment.UserName;
            // SavePause runs the change and turns the file errors it catches into exit 1, with the
            // reason on the console.
            return SavePause(() =>
            {
                var control = new WorkspacePause(pausePath);
                if (pause)
                {
                    // Pause returns the end time in UTC, which is shown in local time in the short
                    // "g" format.
                    var until = control.Pause(workspaceId, minutes, DateTime.UtcNow, who);
                    Console.Out.WriteLine(label + " is paused until " + until.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                        + ": Brirador cannot read its book until then; the other workspaces carry on. Resume early with --resume-workspace " + workspaceId + ".");
                }
                else if (control.Resume(workspaceId, DateTime.UtcNow, who))
                {
                    Console.Out.WriteLine(label + " is served again; the service starts it within a few seconds.");
                }
                else
                {
                    Console.Out.WriteLine(label + " was not paused.");
                }
            });
        }

        /// <summary>Saves a change to a pause file: 0 done, 1 not saved (why is told on the console).</summary>
        internal static int SavePause(Action save)
        {
            try
            {
                // Only access and I/O errors are caught. Any other exception from the change is
                // not caught here.
                save();
            }
            catch (UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Run this from an administrator command prompt: the pause is kept beside the connector's program files.");
                return 1;
            }
            catch (IOException ex)
            {
                Console.Error.WriteLine("The pause could not be saved (" + ex.GetType().Name + ").");
                return 1;
            }
            return 0;
        }

        /// <summary>--base-url wins, then the address setup.json already names, then the default, so a
        /// re-join keeps pointing at the address it was set up with. An unusable address is reported.</summary>
        private static bool UsableBaseUrl(Options options, BriradorAgentConfig current, out string baseUrl)
        {
            // An address given with --base-url wins, then setup.json's, then the default.
            // CheckBaseUrl returns null when the address is usable and fills baseUrl; otherwise it
            // returns the message printed below.
            var message = BriradorAgentConfig.CheckBaseUrl(options.Get("base-url") ?? current.BaseUrl ?? BriradorAgentConfig.DefaultBaseUrl, out baseUrl);
            if (message == null)
            {
                return true;
            }
            Console.Error.WriteLine(message);
            return false;
        }

        /// <summary>Named parameters (--name value) and positional ones (before or between options).</summary>
        private sealed class Options
        {
            /// <summary>
            /// Positional values are keyed 0, 1, 2 in the order they appear, skipping the named
            /// options between them.
            /// </summary>
            public readonly Dictionary<int, string> Positional = new Dictionary<int, string>();
            /// <summary>
            /// Names are matched ignoring case. A name given twice keeps the last value.
            /// </summary>
            public readonly Dictionary<string, string> Named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// A missing name, a flag or a blank value all give null, and any other value is
            /// trimmed. Get therefore never tells a flag's presence; Has does that.
            /// </summary>
            public string Get(string name)
            {
                string value;
                return Named.TryGetValue(name, out value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
            }

            /// <summary>
            /// Has is true for any name that appeared, whether flag or valued, even when its value
            /// is blank.
            /// </summary>
            public bool Has(string name)
            {
                return Named.ContainsKey(name);
            }
        }

        /// <summary>
        /// start skips the mode word. For example, Join passes 1 so that "join" is not taken as a
        /// positional value.
        /// </summary>
        private static Options ParseOptions(string[] args, int start)
        {
            var options = new Options();
            // Flags never take the next argument. Any other "--name" always takes it, even one
            // that starts with "--". For example, "join C --book --server X" stores book =
            // "--server" and makes X a second positional value.
            var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "no-grant", "not-autocount", "allow-writes", "windows-sign-in", "no-autocount-user" };
            var next = 0;
            for (var i = start; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg.StartsWith("--", StringComparison.Ordinal))
                {
                    var name = arg.Substring(2);
                    // A valued option given last, with nothing after it, is stored with a null
                    // value, so Has is true and Get is null.
                    if (flags.Contains(name) || i + 1 >= args.Length)
                    {
                        options.Named[name] = null;
                    }
                    else
                    {
                        options.Named[name] = args[++i];
                    }
                }
                else
                {
                    options.Positional[next++] = arg;
                }
            }
            return options;
        }

        /// <summary>--protect: turns a value into the protected text to write in setup.json (Sql.Password,
        /// AutoCount.Password). Taken from the command line, or read without echo when run in a terminal.</summary>
        private static int Protect(string[] args)
        {
            string value;
            if (args.Length >= 2)
            {
                // A value given on the command line is used as typed, with no prompt.
                value = args[1];
            }
            else if (Console.IsInputRedirected)
            {
                // With redirected input, the value is one line read from standard input.
                value = Console.In.ReadLine();
            }
            else
            {
                Console.Error.Write("Value to protect: ");
                value = ReadMasked();
                Console.Error.WriteLine();
            }
            // No value, or an empty one, prints the usage with exit 2.
            if (string.IsNullOrEmpty(value))
            {
                Console.Error.WriteLine("Usage: VelriRix.exe --protect \"<value>\"");
                return 2;
            }
            try
            {
                // Only the protected text goes to standard output, so it can be copied or
                // redirected. Any exception from SecretProtector ends with exit 1, naming only the
                // exception type.
                Console.Out.WriteLine(SecretProtector.Protect(value));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Could not protect the value (" + ex.GetType().Name + ").");
                return 1;
            }
        }

        /// <summary>Reads a console line without echoing it (Backspace edits).</summary>
        private static string ReadMasked()
        {
            var text = new StringBuilder();
            while (true)
            {
                // ReadKey(true) does not echo the key. Typing a, b, Backspace, c and then Enter
                // returns "ac".
                var key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter)
                {
                    return text.ToString();
                }
                // Backspace on an empty buffer does nothing.
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (text.Length > 0)
                    {
                        text.Length--;
                    }
                    continue;
                }
                // Control keys other than Enter and Backspace are skipped, so keys such as Tab or
                // Escape add nothing.
                if (!char.IsControl(key.KeyChar))
                {
                    text.Append(key.KeyChar);
                }
            }
        }
    }
}
