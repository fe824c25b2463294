/*
 * Saves a database this PC joined into the workspace's config, and lets the setup wizard look over
 * SQL Server databases before a join. FindDatabases opens master on each instance, lists the
 * databases the sign-in can enter and asks BookFinder whether each holds an AutoCount book. Tables
 * and Check open one chosen database to list its tables or read its version, clock offset and
 * write rights; both hand Firebird databases to SqlAccountFinder. Every SQL Server probe goes
 * through Open, which uses Windows sign-in when no SQL user is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Brirador.ModuleSources.Databases;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// Saves a database this PC joined with Brirador into the workspace's config.
    /// </summary>
    public static class DatabaseJoin
    {
        /// <summary>
        /// Returns a sentence for the user when the pairing result cannot be saved, and otherwise
        /// whatever BriradorAgentConfig.SaveWorkspace returns.
        /// </summary>
        public static string Save(string setupPath, string baseUrl, BriradorAgentConfig config, PairingResult result, DatabaseRef database)
        {
            if (result == null || !result.Ok) return "The join did not finish.";

            if (result.Kind != "database")
                return "Brirador made this code for " + (result.Kind == "autocount" ? "an AutoCount account book" : "something other than a database") + ". Go back and choose that, or ask for a code on Brirador's Settings › Data sources page.";

            BriradorWorkspaceConfig existing = config == null ? null : config.FindWorkspace(result.WorkspaceId);
            // A workspace already saved for another kind of source blocks the join, because one
            // workspace reads one kind of source per PC.
            if (existing != null && !existing.IsDatabaseKind)
                return "This PC already serves " + existing.Label + " for " + (existing.Book != null ? "the AutoCount book " + existing.Book.DisplayName : "another source") + ". One workspace reads one kind of source per PC: leave it first, or join the database from another PC.";

            string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            List<DatabaseRef> databases = existing == null || existing.Databases == null
                ? new List<DatabaseRef>()
                : existing.Databases.Where(d => !d.Matches(database)).ToList();
            // Stamps the passed object itself, so the caller's DatabaseRef carries the new join
            // time as well.
            database.JoinedUtc = now;
            databases.Add(database);

            // The workspace keeps its first JoinedUtc, while the token and name are taken from the
            // new pairing result.
            return BriradorAgentConfig.SaveWorkspace(setupPath, baseUrl, new BriradorWorkspaceConfig
            {
                WorkspaceId = result.WorkspaceId,
                WorkspaceName = result.WorkspaceName,
                Token = result.Token,
                Kind = "database",
                JoinedUtc = existing != null && existing.JoinedUtc != null ? existing.JoinedUtc : now,
                Databases = databases
            });
        }
    }

    /// <summary>
    /// One database the setup wizard found on this PC, and the AutoCount account book it holds, if any.
    /// </summary>
    public sealed class DatabaseChoice
    {
        public DatabaseRef Database { get; set; }

        /// <summary>Set when the database holds an AutoCount account book; null otherwise</summary>
        public BookRef AutoCountBook { get; set; }
    }

    /// <summary>What opening a database told: its version, clock and whether the sign-in could write</summary>
    public sealed class DatabaseCheck
    {
        public string Problem { get; set; }

        public string Version { get; set; }

        public string Company { get; set; }

        public string UtcOffset { get; set; }

        public bool CanWrite { get; set; }

        public bool Ok { get { return Problem == null; } }
    }

    /// <summary>
    /// Looks the database servers on this PC over: which databases their instances hold, with the
    /// sign-in given (Windows sign-in when no SQL login is given). A server this machine cannot
    /// reach, or an account that may not look, is named in the problems and leaves the rest untouched.
    /// </summary>
    public static class DatabaseFinder
    {
        /// <summary>Every database (not the system four) on the given SQL Server instances, each read for an AutoCount account book if it holds one</summary>
        public static List<DatabaseChoice> FindDatabases(IEnumerable<string> servers, string sqlUser, string sqlPassword, out List<string> problems)
        {
            problems = new List<string>();
            List<DatabaseChoice> found = new List<DatabaseChoice>();

            // A null list probes the local instances. Distinct ignoring case probes
            // "PC\SQLEXPRESS" and "pc\sqlexpress" once.
            foreach (string server in (servers ?? BookFinder.LocalInstances()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                List<string> names;

                // Only a SqlException is recorded as a problem, and that server is skipped. Any
                // other exception leaves the method.
                try
                {
                    names = new List<string>();
                    // database_id > 4 skips the four system databases, state = 0 keeps only online
                    // ones, and HAS_DBACCESS drops those this sign-in cannot enter.
                    using (SqlConnection connection = Open(server, "master", sqlUser, sqlPassword))
                    using (SqlCommand command = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name;", connection))
                    using (SqlDataReader row = command.ExecuteReader())
                        while (row.Read()) names.Add(row.GetString(0));
                }
                catch (SqlException reason) { problems.Add(server + ": " + reason.Message); continue; }

                foreach (string name in names)
                {
                    string unused;
                    // The reason Describe gives is not kept. The book is stored as returned, and
                    // DatabaseChoice documents null as meaning no AutoCount book.
                    BookRef book = BookFinder.Describe(server, name, null, sqlUser, sqlPassword, out unused);
                    found.Add(new DatabaseChoice { Database = new DatabaseRef { Engine = "sqlserver", Server = server, Database = name }, AutoCountBook = book });
                }
            }

            return found;
        }

        /// <summary>The tables and views a database holds, as schema.name — for joining one by hand; a name SqlServerRenderer.Quote and SqlGuard cannot make canonical is left out</summary>
        public static List<string> Tables(DatabaseRef database, string sqlUser, string sqlPassword, out string problem)
        {
            problem = null;

            // Firebird is handed off before the null check, so a null database falls through to
            // the problem branch below.
            if (database != null && database.IsFirebird) return SqlAccountFinder.Tables(database, out problem);

            if (database == null || !database.IsSqlServer)
            {
                // When NotAvailableReason gives no reason, the generic sentence stands in.
                problem = DatabaseEngines.NotAvailableReason(database == null ? null : database.Engine, database == null ? null : database.Product) ?? "Only SQL Server and Firebird databases can be listed by this version.";
                return null;
            }

            try
            {
                List<string> found = new List<string>();
                using (SqlConnection connection = Open(database.Server, database.Database, sqlUser, sqlPassword))
                using (SqlCommand command = new SqlCommand("SELECT s.name, o.name FROM sys.objects AS o JOIN sys.schemas AS s ON s.schema_id = o.schema_id WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0 AND s.name NOT IN (N'sys', N'INFORMATION_SCHEMA') ORDER BY s.name, o.name;", connection))
                using (SqlDataReader row = command.ExecuteReader())
                {
                    while (row.Read())
                    {
                        string qualified = row.GetString(0) + "." + row.GetString(1);
                        // The name is listed as plain schema.name, but only when quoting and
                        // normalizing it yields a canonical form. That keeps the list to tables
                        // that Access and SqlGuard can later recognise.
                        if (SqlGuard.NormalizeTableName(SqlServerRenderer.Quote(new ObjectName(row.GetString(0), row.GetString(1)))) != null) found.Add(qualified);
                    }
                }
                return found;
            }
            catch (SqlException reason) { problem = database.Database + " on " + database.Server + ": " + reason.Message; return null; }
        }

        /// <summary>Opens it, reads what it is and what this sign-in may do with it</summary>
        public static DatabaseCheck Check(DatabaseRef database, string sqlUser, string sqlPassword)
        {
            // Same routing as Tables: Firebird goes to SqlAccountFinder, and anything else that is
            // not SQL Server gets a problem.
            if (database != null && database.IsFirebird) return SqlAccountFinder.Check(database);

            if (database == null || !database.IsSqlServer)
                return new DatabaseCheck { Problem = DatabaseEngines.NotAvailableReason(database == null ? null : database.Engine, database == null ? null : database.Product) ?? "Only SQL Server and Firebird databases can be checked by this version." };

            try
            {
                using (SqlConnection connection = Open(database.Server, database.Database, sqlUser, sqlPassword))
                using (SqlCommand command = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64)), DATEPART(TZOFFSET, SYSDATETIMEOFFSET()), CASE WHEN ISNULL(IS_SRVROLEMEMBER(N'sysadmin'), 0) = 1 OR ISNULL(IS_ROLEMEMBER(N'db_owner'), 0) = 1 OR ISNULL(IS_ROLEMEMBER(N'db_datawriter'), 0) = 1 OR ISNULL(HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'INSERT'), 0) = 1 THEN 1 ELSE 0 END;", connection))
                using (SqlDataReader row = command.ExecuteReader())
                {
                    // A SELECT without FROM returns exactly one row, so the result of Read is not
                    // checked.
                    row.Read();
                    // TZOFFSET is minutes east of UTC. For example, 480 becomes "+08:00", and a
                    // NULL counts as 0.
                    int offset = row.IsDBNull(1) ? 0 : Convert.ToInt32(row.GetValue(1), CultureInfo.InvariantCulture);
                    return new DatabaseCheck
                    {
                        Version = row.IsDBNull(0) ? null : row.GetString(0),
                        UtcOffset = Offset(offset),
                        CanWrite = !row.IsDBNull(2) && Convert.ToInt32(row.GetValue(2), CultureInfo.InvariantCulture) == 1
                    };
                }
            }
            catch (SqlException reason) { return new DatabaseCheck { Problem = database.Database + " on " + database.Server + ": " + reason.Message }; }
        }

        /// <summary>A signed clock adjustment for people: "+08:00"</summary>
        public static string Offset(int minutes)
        {
            // Zero takes the "+" sign, so 0 gives "+00:00".
            string sign = minutes < 0 ? "-" : "+";
            minutes = Math.Abs(minutes);
            // Hours and minutes come from the absolute value. For -330: 330 / 60 = 5 and 330 % 60
            // = 30, giving "-05:30".
            return sign + (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>The check's result as a sentence for the form, or its problem</summary>
        public static string Describe(DatabaseCheck check, DatabaseRef database)
        {
            // A null check yields null, and a failed check yields its problem. Past this point the
            // database must not be null.
            if (check == null) return null;
            if (!check.Ok) return check.Problem;
            // Check never sets Company for SQL Server, so only the Firebird sentence can use it;
            // otherwise the display name stands in.
            if (database.IsFirebird) return "Opened " + (check.Company ?? database.DisplayName) + ": Firebird " + (check.Version ?? "?") + ", its clock at UTC" + check.UtcOffset + "." + (check.CanWrite ? " This Firebird user could also change the company; Brirador only reads, in read-only transactions Firebird itself enforces." : " This Firebird user can only read.");
            return "Opened " + database.Database + ": SQL Server " + (check.Version ?? "?") + ", its clock at UTC" + check.UtcOffset + "." + (check.CanWrite ? " This sign-in could also change the database; Brirador only reads, in transactions it always rolls back." : " This sign-in can only read.");
        }

        /// <summary>
        /// The caller owns the open connection and disposes it. A failed open throws SqlException,
        /// which each caller catches.
        /// </summary>
        private static SqlConnection Open(string server, string database, string sqlUser, string sqlPassword)
        {
            // An 8-second connect timeout makes an unreachable instance fail quickly, so the other
            // servers are still probed.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = database,
                ConnectTimeout = 8,
                ApplicationName = "VelriRix setup",
                Encrypt = false
            };

            // An empty or null user means Windows sign-in. A null password is sent as an empty
            // one.
            if (string.IsNullOrEmpty(sqlUser)) builder.IntegratedSecurity = true;
            else { builder.UserID = sqlUser; builder.Password = sqlPassword ?? string.Empty; }

            SqlConnection connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
