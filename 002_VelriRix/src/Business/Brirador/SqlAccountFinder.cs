/*
 * Finds accounting companies by reading the XML group files in a set of share folders, then checks
 * each company's Firebird database over a connection. FindCompanies scans folders for group files
 * and hands each to ReadGroupFile, which opens it and passes the stream to ParseGroupFile; that
 * turns the root's server, folder and user settings plus each Database entry into a
 * SqlAccountCompany. TryParseServer splits the group's Server text into host and port for every
 * company in the file. Check and Tables build a connection string and then run CheckWith or
 * TablesWith, which read inside a read-only transaction and turn Firebird errors into readable
 * problems through Describe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;

namespace VelriRix.Business.Brirador
{
    // Finds the SQL Accounts a SQL Account install serves: the group files SQL Account writes in its share folder.
    public static class SqlAccountFinder
    {
        public const string EmbeddedEngine = "dbx.firebird.embed";
        public const string DefaultUser = "SYSDBA";
        // A SQL Account group file is a few kilobytes; this only keeps a mistaken folder cheap to look in.
        public const long MaxGroupFileBytes = 16L * 1024 * 1024;
        /// <summary>
        /// Default folders, used only when FindCompanies is given null; both are searched in the
        /// order listed here.
        /// </summary>
        public static readonly IReadOnlyList<string> GroupFolders = new[]
        {
            @"C:\ProgramData\eStream\SQLAccounting\Share",
            @"C:\eStream\SQLAccounting\Share",
        };

        // Searches in the list's own order. A folder that cannot be read is a problem of its own, the rest are still
        // looked at, and a company is listed once even when two group files name it.
        public static List<SqlAccountCompany> FindCompanies(IEnumerable<string> folders, out List<string> problems)
        {
            // Problems collect per folder or per file, so one bad file never hides the companies
            // found in the others.
            problems = new List<string>();
            var found = new List<SqlAccountCompany>();
            // Distinct ignores case, so the same folder written in two casings is scanned once.
            foreach (var folder in (folders ?? GroupFolders).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string[] files;
                try
                {
                    // A folder that does not exist is skipped silently rather than reported as a
                    // problem.
                    if (!System.IO.Directory.Exists(folder)) continue;
                    files = System.IO.Directory.GetFiles(folder, "*.DCF", System.IO.SearchOption.TopDirectoryOnly);
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    problems.Add(folder + ": " + ex.Message);
                    continue;
                }
                // Files are taken in case-insensitive name order, so when two files name the same
                // database, the one that sorts first is the one kept.
                foreach (var file in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    string problem;
                    var companies = ReadGroupFile(file, out problem);
                    // A null list means the file was rejected; an empty list means it was valid
                    // but named no usable company, and that adds no problem.
                    if (companies == null) { problems.Add(System.IO.Path.GetFileName(file) + ": " + problem); continue; }
                    // A company whose database Matches one already found from an earlier file or
                    // folder is left out, so the first occurrence wins.
                    found.AddRange(companies.Where(c => !found.Any(f => f.Database.Matches(c.Database))));
                }
            }
            // The result is re-sorted by display name, so the search order decides only which
            // duplicate survives, not the listing order.
            return found.OrderBy(x => x.Database.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<SqlAccountCompany> ReadGroupFile(string path, out string problem)
        {
            try
            {
                // FileInfo.Length throws FileNotFoundException, an IOException, for a missing
                // file, so that case ends in the catch below. The message size comes from shifting
                // the limit right by 20 bits: 16 MB gives 16.
                if (new System.IO.FileInfo(path).Length > MaxGroupFileBytes)
                { problem = "the group file is larger than " + (MaxGroupFileBytes >> 20).ToString(CultureInfo.InvariantCulture) + " MB"; return null; }
                // Read it shared with SQL Account, which may keep the file open.
                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                                                              System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                    return ParseGroupFile(stream, path, out problem);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            { problem = ex.Message; return null; }
        }

        // The group file's shape: a DatabaseGroup with its DBEngine, Server, Folder and DBUsername as attributes, and a
        // Database per company. An engine that mentions "embed" marks the group as Standalone.
        public static List<SqlAccountCompany> ParseGroupFile(System.IO.Stream stream, string path, out string problem)
        {
            problem = null;
            XDocument document;
            try
            {
                // DTDs are refused and no resolver is set, so the document cannot pull in external
                // entities or expand declared ones; a file that has a DTD fails as an
                // XmlException.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
                using (var reader = XmlReader.Create(stream, settings)) document = XDocument.Load(reader);
            }
            catch (XmlException ex) { problem = "not a SQL Account group file (" + ex.Message + ")"; return null; }
            var root = document.Root;
            // Only the local name is compared, ignoring case, so a namespace or a different casing
            // on the root still passes.
            if (root == null || !string.Equals(root.Name.LocalName, "DatabaseGroup", StringComparison.OrdinalIgnoreCase))
            { problem = "not a SQL Account group file (no DatabaseGroup)"; return null; }
            // Attribute lookup ignores case and namespace; a missing, empty or whitespace-only
            // value becomes null, so every caller below can treat "absent" and "blank" alike.
            Func<XElement, string, string> attribute = (element, name) =>
            {
                var match = element.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
                var value = match == null ? null : match.Value.Trim();
                return string.IsNullOrEmpty(value) ? null : value;
            };
            var engine = attribute(root, "DBEngine");
            var standalone = engine != null && engine.IndexOf("embed", StringComparison.OrdinalIgnoreCase) >= 0;
            string host; int? port;
            // A bad Server rejects the whole file, because every company in it shares this host
            // and port.
            if (!TryParseServer(attribute(root, "Server"), out host, out port))
            { problem = "its Server \"" + attribute(root, "Server") + "\" is not a host, or a host and a port"; return null; }
            string folder = attribute(root, "Folder");
            string user = attribute(root, "DBUsername");
            var companies = new List<SqlAccountCompany>();
            // Only direct children of the root count as companies; Database elements nested deeper
            // are ignored.
            foreach (var database in root.Elements().Where(e => string.Equals(e.Name.LocalName, "Database", StringComparison.OrdinalIgnoreCase)))
            {
                var raw = attribute(database, "Database");
                if (raw == null) continue;
                string file;
                // A relative database path is joined to the group's Folder; an absolute one, or
                // any path when there is no Folder, is used as written. Path.Combine throws on
                // characters it rejects, and that entry alone is dropped.
                try { file = folder == null || IsRooted(raw) ? raw : System.IO.Path.Combine(folder, raw); }
                catch (ArgumentException) { continue; }   // a path that is not one
                companies.Add(new SqlAccountCompany
                {
                    GroupFile = path, Standalone = standalone,
                    User = attribute(database, "DBUsername") ?? user,
                    Database = new DatabaseRef { Engine = "firebird", Product = "sqlaccount", Host = host, Port = port,
                                                 File = file, Company = attribute(database, "CompanyName") },
                });
            }
            return companies;
        }

        /// <summary>
        /// Rootedness is judged from the text alone, not by Path.IsPathRooted: "D:\Data\A.FDB"
        /// (drive colon), "\\srv\share\A.FDB" (UNC) and "/opt/db/A.FDB" all count. A one-character
        /// string never counts.
        /// </summary>
        private static bool IsRooted(string file)
        {
            return file.Length >= 2 && (file[1] == ':' || file.StartsWith(@"\\", StringComparison.Ordinal) || file[0] == '/');
        }

        // A host, or a host and a port (3050, Firebird's default port, is left out).
        public static bool TryParseServer(string server, out string host, out int? port)
        {
            // Empty or null input succeeds with host "localhost" and the default port.
            host = "localhost"; port = null;
            var value = (server ?? string.Empty).Trim();
            if (value.Length == 0) return true;
            // A slash separator is preferred. A colon counts only when it is the only colon and
            // not at the start, so an IPv6 text like "fe80::1" is kept whole as the host.
            var colon = value.LastIndexOf('/');
            if (colon < 0) { var lastColon = value.LastIndexOf(':'); if (lastColon > 0 && value.IndexOf(':') == lastColon) colon = lastColon; }
            if (colon >= 0)
            {
                int number;
                // NumberStyles.None allows digits only, with no sign or spaces; "db/3051" gives
                // host "db" and port 3051, and "db:3050" gives port null.
                if (!int.TryParse(value.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > 65535) return false;
                port = number == 3050 ? (int?)null : number;
                value = value.Substring(0, colon).Trim();
            }
            // A host left empty, or containing whitespace, a slash, a backslash, a quote or a
            // semicolon, is rejected, so "C:\data" fails here.
            if (value.Length == 0 || value.Any(c => char.IsWhiteSpace(c) || c == '\\' || c == '/' || c == '"' || c == ';')) return false;
            host = value;
            return true;
        }

        // The message for a group file that runs its Firebird inside SQL Account.
        public static string StandaloneMessage(SqlAccountCompany company)
        {
            return (company == null || company.Database == null ? "This company" : company.Database.DisplayName) +
                   " uses SQL Account's Standalone setting: its Firebird runs inside SQL Account and keeps the company's file to itself, so the connector cannot read it without locking SQL Account out. Switch SQL Account to its network setting (a Firebird server; your SQL Account dealer can help), then join again. Nothing was changed on this PC.";
        }

        // The server's version and time of day, whether the user may write, and - for a SQL Account company - the
        // company name in its SY_PROFILE.
        public static DatabaseCheck Check(DatabaseRef database)
        {
            string reason;
            // The reason ConnectionString reports is not used; any failure, including a null
            // database, gets the same message about the missing user and password.
            var connectionString = database == null ? null : database.ConnectionString(out reason);
            if (connectionString == null) return new DatabaseCheck { Problem = "The Firebird user and its password are needed." };
            return CheckWith(connectionString, database);
        }

        public static DatabaseCheck CheckWith(string connectionString, DatabaseRef database)
        {
            try
            {
                using (var connection = new FbConnection(connectionString))
                {
                    connection.Open();
                    // Every read runs inside one read-only transaction that is rolled back at the
                    // end, so the check writes nothing to the company's database.
                    using (var transaction = connection.BeginTransaction(FirebirdReadExecutor.ReadOnlyOptions()))
                    {
                        var result = new DatabaseCheck();
                        // The account may write when it is SYSDBA or RDB$ADMIN, owns a table of its own, or holds an
                        // insert, update or delete privilege on a table, itself or through PUBLIC.
                        using (var command = new FbCommand(
                            "SELECT rdb$get_context('SYSTEM', 'ENGINE_VERSION'), CAST(CURRENT_TIMESTAMP AS TIMESTAMP), CURRENT_USER, " +
                            "CASE WHEN CURRENT_USER = 'SYSDBA' OR CURRENT_ROLE = 'RDB$ADMIN' OR EXISTS (SELECT 1 FROM RDB$RELATIONS r WHERE r.RDB$OWNER_NAME = CURRENT_USER AND COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0) " +
                            "OR EXISTS (SELECT 1 FROM RDB$USER_PRIVILEGES p WHERE p.RDB$USER IN (CURRENT_USER, 'PUBLIC') AND p.RDB$PRIVILEGE IN ('I', 'U', 'D') AND p.RDB$OBJECT_TYPE = 0) " +
                            "THEN 1 ELSE 0 END FROM RDB$DATABASE", connection, transaction))
                        using (var reader = command.ExecuteReader())
                        {
                            // RDB$DATABASE holds a single row, so one Read is enough. Column 2,
                            // CURRENT_USER, is selected but not read here.
                            reader.Read();
                            result.Version = reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
                            // The server's local time is compared with this machine's current UTC
                            // clock, so the offset assumes both clocks are accurate.
                            if (!reader.IsDBNull(1)) result.UtcOffset = DatabaseFinder.Offset(OffsetMinutes(reader.GetDateTime(1), DateTime.UtcNow));
                            result.CanWrite = !reader.IsDBNull(3) && Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture) == 1;
                        }
                        // Only sqlaccount databases are asked for SY_PROFILE; any other product
                        // keeps Company null.
                        if (database != null && database.Product == "sqlaccount")
                        {
                            try
                            {
                                using (var command = new FbCommand("SELECT FIRST 1 TRIM(COMPANYNAME) FROM SY_PROFILE", connection, transaction))
                                {
                                    var name = command.ExecuteScalar();
                                    result.Company = name == null || name is DBNull ? null : Convert.ToString(name, CultureInfo.InvariantCulture);
                                }
                            }
                            catch (FbException)
                            {
                                // A failing profile query discards the version, offset and write
                                // result gathered above and returns only the problem.
                                return new DatabaseCheck { Problem = database.Where + " opened, but it is not a SQL Account company (it has no SY_PROFILE)." };
                            }
                        }
                        transaction.Rollback();
                        return result;
                    }
                }
            }
            catch (FbException ex) { return new DatabaseCheck { Problem = (database == null ? "The company" : database.Where) + ": " + Describe(ex) }; }
            catch (InvalidOperationException ex) { return new DatabaseCheck { Problem = (database == null ? "The company" : database.Where) + ": " + ex.Message }; }
        }

        // The UTC offset of the server's clock, to the quarter hour: the difference between the server's local time
        // and the time here.
        public static int OffsetMinutes(DateTime serverLocal, DateTime utcNow)
        {
            // Rounds the gap to the nearest 15 minutes, with halves rounded away from zero. A
            // server reading 14:01 against 06:00 UTC is 481 minutes, and 481 / 15 = 32.07 rounds
            // to 32, giving 480, that is UTC+8.
            return (int)Math.Round((serverLocal - utcNow).TotalMinutes / 15, MidpointRounding.AwayFromZero) * 15;
        }

        // A Firebird error as something to say, for the three that mean the company is out of reach.
        public static string Describe(FbException ex)
        {
            // These three codes get guidance on credentials, the file path and reachability; any
            // other error passes through with Firebird's own message.
            switch (ex.ErrorCode)
            {
                case 335544472: return "the Firebird user or its password is wrong.";
                case 335544344: return "the Firebird server cannot open that file. The file is the path on the server's own disk, as SQL Account's group file shows it.";
                case 335544721: return "no Firebird server answered. Check the host and port, that SQL Account's Firebird server runs, and that the firewall lets port " + 3050.ToString(CultureInfo.InvariantCulture) + " through.";
                default: return ex.Message;
            }
        }

        // The company's tables and views, by name - the system objects left out.
        public static List<string> Tables(DatabaseRef database, out string problem)
        {
            string reason;
            var connectionString = database == null ? null : database.ConnectionString(out reason);
            if (connectionString == null) { problem = "The Firebird user and its password are needed."; return null; }
            return TablesWith(connectionString, database, out problem);
        }

        // The same read, from a connection string already assembled.
        public static List<string> TablesWith(string connectionString, DatabaseRef database, out string problem)
        {
            // On success problem stays null and the list may be empty; on a Firebird error the
            // list is null and problem is set.
            problem = null;
            try
            {
                var tables = new List<string>();
                using (var connection = new FbConnection(connectionString))
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction(FirebirdReadExecutor.ReadOnlyOptions()))
                    using (var command = new FbCommand(
                        "SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 ORDER BY RDB$RELATION_NAME",
                        connection, transaction))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var name = reader.GetString(0);
                            // Each name is quoted as a dbo-qualified identifier and passed through
                            // the guard; a name it returns null for, or that it marks as a system
                            // object, is left out of the list.
                            var safe = SqlGuard.NormalizeTableName(global::Brirador.ModuleSources.Databases.SqlServerRenderer.Quote(new global::Brirador.ModuleSources.Databases.ObjectName("dbo", name)));
                            if (safe == null || DatabaseConnections.IsSystemObject(safe)) continue;
                            // Firebird has no schemas: every relation is named under dbo.
                            tables.Add("dbo." + name);
                        }
                    }
                }
                return tables;
            }
            catch (FbException ex) { problem = (database == null ? "The company" : database.Where) + ": " + Describe(ex); return null; }
        }
    }
}
