/*
 * Discovers SQL Server instances registered on this PC, lists the databases each one lets the
 * caller open, and keeps those holding the book tables as BookRef values, with connection failures
 * gathered as text. It also works out which Windows login a given server can recognise for the
 * connector service, from the service's registry entry and the PC's domain membership. It then
 * adds that login to a database's db_datareader role over a connection made with the caller's own
 * credentials. Every database call goes through Open, which uses Windows authentication when no
 * SQL user is given, so callers pass the same sqlUser and sqlPassword pair to each step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using AutoCount.Authentication;
using AutoCount.Data;
using Microsoft.Win32;

namespace VelriRix.Business.Brirador {
    // Finds the AutoCount account books on SQL Server, and gives the connector service the
    // reading access it needs to open one.
    public static class BookFinder {
        public const string ServiceName = "VelriRix";
        /// <summary>
        /// ServiceAccount returns this virtual account when no service key yields an ObjectName,
        /// and GranteeFor treats any NT SERVICE\ name as known only to this PC.
        /// </summary>
        public const string DefaultServiceAccount = @"NT SERVICE\VelriRix";

        /// <summary>
        /// Service keys tried in order by ServiceAccount; the first one with a non-blank ObjectName
        /// wins.
        /// </summary>
        private static readonly string[] ServiceNames = new[] { "VelriRix", "Brirador Connectors" };

        // Tables every AutoCount account book holds.
        private static readonly string[] BookTables = new[] { "dbo.Debtor", "dbo.Item", "dbo.IV" };

        private const int NetSetupDomainName = 3;

        // NETSETUP_JOIN_STATUS: the PC is joined to a domain only when the status is NetSetupDomainName (3).
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);

        /// <summary>
        /// Frees the buffer that NetGetJoinInformation allocated; JoinedDomain calls it in a
        /// finally block whenever a buffer came back.
        /// </summary>
        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        // SQL Server instances installed on this PC, as registered in the registry.
        public static List<string> LocalInstances() {
            var instances = new List<string>();
            // Both registry views are read because a process sees only its own view by default and
            // a PC can hold instances of either bitness; duplicates found in both are added once.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                try {
                    using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var names = hive.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL")) {
                        // No SQL Server registered under this view, so the next view is tried.
                        if (names == null) continue;
                        foreach (var name in names.GetValueNames()) {
                            // The default instance MSSQLSERVER is reached by the bare machine
                            // name, and a named instance becomes machine\name, e.g. SQLEXPRESS on
                            // PC01 gives PC01\SQLEXPRESS.
                            var instance = string.Equals(name, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                                ? Environment.MachineName : Environment.MachineName + @"\" + name;
                            if (!instances.Contains(instance, StringComparer.OrdinalIgnoreCase)) instances.Add(instance);
                        }
                    }
                } catch (Exception) {
                    // A 32-bit process reading 64-bit SQL, or the other way round, finds one of the two.
                }
            }
            return instances;
        }

        /// <summary>
        /// Shorthand that connects with Windows authentication, because Open treats a null SQL user
        /// that way.
        /// </summary>
        public static List<BookRef> FindBooks(IEnumerable<string> servers, string autocountVersion, out List<string> problems) {
            return FindBooks(servers, autocountVersion, null, null, out problems);
        }

        /// <summary>
        /// Walks each server, lists its databases and keeps those that Describe recognises as
        /// books. A server that cannot be reached or listed adds one line to problems and is
        /// skipped, so the other servers are still searched. When nothing is found the result is an
        /// empty list, not null.
        /// </summary>
        public static List<BookRef> FindBooks(IEnumerable<string> servers, string autocountVersion,
                                              string sqlUser, string sqlPassword, out List<string> problems) {
            problems = new List<string>();
            var books = new List<BookRef>();
            // Null servers means scan the local instances; names differing only in case are
            // visited once.
            foreach (var server in (servers ?? LocalInstances()).Distinct(StringComparer.OrdinalIgnoreCase)) {
                List<string> names;
                // Only a SqlException is turned into a problem line; any other exception leaves
                // this method.
                try { names = Databases(server, sqlUser, sqlPassword); }
                catch (SqlException ex) { problems.Add(server + ": " + ex.Message); continue; }

                foreach (var database in names) {
                    string problem;
                    // Describe opens its own connection for each database, so a book that fails to
                    // open drops only that database.
                    var book = Describe(server, database, autocountVersion, sqlUser, sqlPassword, out problem);
                    if (book != null) books.Add(book);
                }
            }
            return books;
        }

        // A database is an AutoCount account book only if it holds the three tables
        // (Debtor, Item and the IV sales-invoice table).
        public static BookRef Describe(string server, string database, string autocountVersion, out string problem) {
            return Describe(server, database, autocountVersion, null, null, out problem);
        }

        /// <summary>
        /// Checks every table in BookTables and stops at the first missing one, then reads an
        /// optional company name. A SqlException at any step becomes the problem text, so null is
        /// returned only with a problem set; other exceptions propagate.
        /// </summary>
        public static BookRef Describe(string server, string database, string autocountVersion,
                                       string sqlUser, string sqlPassword, out string problem) {
            problem = null;
            try {
                using (var connection = Open(server, database, sqlUser, sqlPassword)) {
                    foreach (var table in BookTables) {
                        // OBJECT_ID returns NULL, read back as DBNull, when the name does not
                        // resolve in this database.
                        using (var exists = new SqlCommand("SELECT OBJECT_ID(@t);", connection)) {
                            exists.Parameters.Add(new SqlParameter("@t", SqlDbType.NVarChar, 260) { Value = table });
                            if (exists.ExecuteScalar() == DBNull.Value) {
                                problem = database + " has no " + table + ": it is not an AutoCount account book.";
                                return null;
                            }
                        }
                    }
                    string company = null;
                    // The select runs through EXEC only when dbo.Profile and its CompanyName
                    // column exist, so a book without them still runs the batch without a compile
                    // error and ExecuteScalar yields null.
                    using (var name = new SqlCommand(
                        "IF OBJECT_ID(N'dbo.Profile') IS NOT NULL AND COL_LENGTH(N'dbo.Profile', N'CompanyName') IS NOT NULL " +
                        "EXEC(N'SELECT TOP 1 CAST(CompanyName AS nvarchar(200)) FROM dbo.Profile');", connection)) {
                        var value = name.ExecuteScalar();
                        // A NULL or blank company name ends up as a null Company.
                        if (value != null && value != DBNull.Value) company = Convert.ToString(value).Trim();
                    }
                    return new BookRef {
                        Server = server, Database = database,
                        Company = string.IsNullOrWhiteSpace(company) ? null : company,
                        AutoCountVersion = autocountVersion
                    };
                }
            } catch (SqlException ex) {
                problem = server + " " + database + ": " + ex.Message;
                return null;
            }
        }

        // The connector service account, read from the service's registry key.
        public static string ServiceAccount() {
            foreach (var name in ServiceNames) {
                try {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name)) {
                        var account = key == null ? null : key.GetValue("ObjectName") as string;
                        // A missing key or a blank value moves on to the next service name.
                        if (string.IsNullOrWhiteSpace(account)) continue;
                        if (string.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase)) return @"NT AUTHORITY\SYSTEM";
                        if (account.StartsWith(@".\", StringComparison.Ordinal)) return Environment.MachineName + account.Substring(1);
                        return account;
                    }
                } catch (Exception) {
                    // HKLM is not readable from every process: fall through to the standard account.
                }
            }
            return DefaultServiceAccount;
        }

        // Whether a server lives on this very PC: "(this pc)", a loopback address or one of this PC's addresses.
        public static bool IsOnThisPc(string server) {
            var host = BookRef.NormalizeServer(server);
            if (host.StartsWith("(this pc)", StringComparison.Ordinal)) return true;

            IPAddress ip;
            var address = host.Split('\\')[0].Split(',')[0];
            if (!IPAddress.TryParse(address, out ip)) return false;
            if (IPAddress.IsLoopback(ip)) return true;
            try {
                // Compares with every address the local host name resolves to; a DNS failure
                // counts as not this PC.
                return Dns.GetHostAddresses(Dns.GetHostName()).Any(a => a.Equals(ip));
            } catch (Exception) {
                return false;
            }
        }

        // The login a SQL Server can actually recognise for the service, or null with the reason in `why`.
        // On another PC `NT SERVICE\...` is THIS PC's account and means nothing there.
        public static string GranteeFor(string server, out string why) {
            why = null;
            var service = ServiceAccount();
            // On this PC the service account itself is a valid login.
            if (IsOnThisPc(server)) return service;

            // Virtual and built-in accounts reach other machines as the computer account, so on a
            // domain the grantee is DOMAIN\PC01$; without a domain there is no name a remote
            // server could know.
            if (service.StartsWith(@"NT SERVICE\", StringComparison.OrdinalIgnoreCase)
                || string.Equals(service, @"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase)
                || string.Equals(service, @"NT AUTHORITY\NETWORK SERVICE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(service, @"NT AUTHORITY\NetworkService", StringComparison.OrdinalIgnoreCase)) {
                var domain = JoinedDomain();
                if (domain != null) return domain + @"\" + Environment.MachineName + "$";
                why = Environment.MachineName + " is not on a domain, so " + server
                      + " cannot know the connector by its Windows sign-in. Use a SQL login.";
                return null;
            }
            // Any other account works remotely only if its prefix names a domain: no backslash, an
            // NT prefix or this PC's own name marks a local account, so PC01\svc is refused while
            // CORP\svc is returned unchanged.
            var cut = service.IndexOf('\\');
            var domainPart = cut < 0 ? string.Empty : service.Substring(0, cut);
            if (cut < 0 || domainPart.StartsWith("NT ", StringComparison.OrdinalIgnoreCase)
                || string.Equals(domainPart, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) {
                why = @"The connector service runs as " + service + ", which only exists on this PC, so "
                      + server + " cannot know it. Use a SQL login.";
                return null;
            }
            return service;
        }

        // The domain this PC is joined to, or null when it is in a workgroup.
        public static string JoinedDomain() {
            var buffer = IntPtr.Zero;
            try {
                int status;
                // A nonzero return means the call failed, and any status other than domain-joined
                // returns null; the name is copied into a managed string before the finally block
                // frees the buffer.
                if (NetGetJoinInformation(null, out buffer, out status) != 0 || status != NetSetupDomainName) return null;
                return Marshal.PtrToStringUni(buffer);
            } catch (Exception) {
                // Any exception, including one from loading netapi32, is treated as having no
                // domain.
                return null;
            } finally {
                if (buffer != IntPtr.Zero) NetApiBufferFree(buffer);
            }
        }

        // Whether AutoCount accepts the given user and password for the book; null when it does.
        public static string TestAutoCountLogin(string server, string database, string sqlUser, string sqlPassword,
                                                string user, string password) {
            try {
                // The same server, database and SQL credentials are handed to AutoCount with the
                // SQL2000 server type; a false Login gives a rejection message, and any exception
                // while opening or signing in becomes a message naming its type.
                var session = new UserSession(new DBSetting(DBServerType.SQL2000, server, sqlUser, sqlPassword, database, false));
                return session.Login(user, password) ? null : "AutoCount did not accept the user " + user + " and its password.";
            } catch (Exception ex) {
                return "AutoCount could not open " + database + " (" + ex.GetType().Name + ": " + ex.Message + ").";
            }
        }

        // Gives the grantee read access and changes nothing else. Rights beyond reading are
        // reported as a warning.
        public static GrantResult GrantReadAccess(string server, string database, string grantee, string sqlUser, string sqlPassword) {
            try {
                using (var connection = Open(server, database, sqlUser, sqlPassword)) {
                    // When the grantee already has a login, a database user and db_datareader
                    // membership, no change is made and AlreadyHad reports it.
                    var alreadyReader = Scalar(connection,
                        "SELECT CASE WHEN SUSER_ID(@g) IS NOT NULL AND USER_ID(@g) IS NOT NULL " +
                        "AND IS_ROLEMEMBER(N'db_datareader', @g) = 1 THEN 1 ELSE 0 END;", grantee) == 1;

                    if (!alreadyReader) {
                        // The three steps must run in this order, since a user needs its login and
                        // role membership needs the user. Each is guarded, so a rerun after a
                        // partly finished earlier run adds only what is missing. CREATE LOGIN and
                        // CREATE USER take no variables, so the name goes through QUOTENAME into
                        // dynamic SQL.
                        Execute(connection,
                            "IF SUSER_ID(@g) IS NULL BEGIN DECLARE @c nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@g) + N' FROM WINDOWS'; EXEC(@c); END;", grantee);
                        Execute(connection,
                            "IF USER_ID(@g) IS NULL BEGIN DECLARE @c nvarchar(max) = N'CREATE USER ' + QUOTENAME(@g) + N' FOR LOGIN ' + QUOTENAME(@g); EXEC(@c); END;", grantee);
                        Execute(connection,
                            "IF IS_ROLEMEMBER(N'db_datareader', @g) = 0 EXEC sp_addrolemember N'db_datareader', @g;", grantee);
                    }

                    // Rights are checked whether or not anything was added; sysadmin is a server
                    // role and the others are database roles, and ISNULL turns an unknown role or
                    // principal into 0. Broader rights still give Ok with a warning listing them.
                    var broader = new List<string>();
                    if (Scalar(connection, "SELECT ISNULL(IS_SRVROLEMEMBER(N'sysadmin', @g), 0);", grantee) == 1) broader.Add("sysadmin on the server");
                    foreach (var role in new[] { "db_owner", "db_datawriter", "db_ddladmin" }) {
                        if (Scalar(connection, "SELECT ISNULL(IS_ROLEMEMBER(N'" + role + "', @g), 0);", grantee) == 1) broader.Add(role);
                    }
                    return new GrantResult {
                        Ok = true, AlreadyHad = alreadyReader,
                        Warning = broader.Count == 0 ? null
                            : grantee + " can do more than read (" + string.Join(", ", broader) + "). "
                              + "Brirador only sets up AutoCount for a sign-in that can only read: remove those rights first."
                    };
                }
            } catch (SqlException ex) {
                // Steps run before the failure are not undone, because no transaction wraps them.
                return new GrantResult { Error = ex.Message };
            }
        }

        // The same change as Transact-SQL, for an administrator who prefers to run it.
        public static string GrantScript(string database, string grantee) {
            // Identifiers are bracket-quoted with ] doubled, and string literals double each
            // single quote, so O'Brien]x becomes [O'Brien]]x] as a name and N'O''Brien]x' as a
            // literal.
            var quoted = "[" + grantee.Replace("]", "]]") + "]";
            return "USE [" + database.Replace("]", "]]") + "];\r\n" +
                   "IF SUSER_ID(N'" + grantee.Replace("'", "''") + "') IS NULL CREATE LOGIN " + quoted + " FROM WINDOWS;\r\n" +
                   "IF USER_ID(N'" + grantee.Replace("'", "''") + "') IS NULL CREATE USER " + quoted + " FOR LOGIN " + quoted + ";\r\n" +
                   "EXEC sp_addrolemember N'db_datareader', N'" + grantee.Replace("'", "''") + "';";
        }

        /// <summary>
        /// Reads through master, skipping the four system databases (ids 1 to 4), any database not
        /// online (state 0) and any the caller cannot access, sorted by name.
        /// </summary>
        private static List<string> Databases(string server, string sqlUser, string sqlPassword) {
            var names = new List<string>();
            using (var connection = Open(server, "master", sqlUser, sqlPassword))
            using (var select = new SqlCommand(
                "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name;", connection))
            using (var reader = select.ExecuteReader()) {
                while (reader.Read()) names.Add(reader.GetString(0));
            }
            return names;
        }

        /// <summary>
        /// Returns an already opened connection that the caller owns and disposes. Each attempt to
        /// connect is bounded by eight seconds; a blank SQL user selects Windows authentication as
        /// the current process, and a null password is sent as empty.
        /// </summary>
        private static SqlConnection Open(string server, string database, string sqlUser, string sqlPassword) {
            var builder = new SqlConnectionStringBuilder {
                DataSource = server, InitialCatalog = database,
                ConnectTimeout = 8, ApplicationName = "VelriRix setup", Encrypt = false
            };
            if (string.IsNullOrEmpty(sqlUser)) builder.IntegratedSecurity = true;
            else { builder.UserID = sqlUser; builder.Password = sqlPassword ?? string.Empty; }
            var connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }

        private static int Scalar(SqlConnection connection, string sql, string grantee) {
            using (var command = new SqlCommand(sql, connection)) {
                command.Parameters.Add(new SqlParameter("@g", SqlDbType.NVarChar, 256) { Value = grantee });
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            }
        }

        /// <summary>
        /// Same binding as Scalar, for statements whose result is not read.
        /// </summary>
        private static void Execute(SqlConnection connection, string sql, string grantee) {
            using (var command = new SqlCommand(sql, connection)) {
                command.Parameters.Add(new SqlParameter("@g", SqlDbType.NVarChar, 256) { Value = grantee });
                command.ExecuteNonQuery();
            }
        }
    }
}
