using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Brirador.ModuleSources.Databases;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// One relational database (SQL Server or Firebird) Brirador may read: where it is, which
    /// account reads it and which tables may be read. Carried in the agent config and echoed to
    /// Brirador; which of the databases Brirador asks about are served is checked in
    /// <see cref="DatabaseConnections.FromCloud"/>.
    /// </summary>
    public sealed class DatabaseRef
    {
        /// <summary>Firebird needs an explicit charset; it defaults to NONE and silently corrupts accented text</summary>
        public const string DefaultCharset = "UTF8";

        /// <summary>sqlserver or firebird (DatabaseEngines)</summary>
        public string Engine { get; set; }

        /// <summary>which variant, lowercase</summary>
        public string Product { get; set; }

        /// <summary>SQL Server instance, e.g. PC\SQLEXPRESS or (local)</summary>
        public string Server { get; set; }

        /// <summary>initial catalog</summary>
        public string Database { get; set; }

        /// <summary>Firebird server host</summary>
        public string Host { get; set; }

        public int? Port { get; set; }

        /// <summary>Firebird database file or alias, as the server names it</summary>
        public string File { get; set; }

        public string Charset { get; set; }

        /// <summary>the company's name, for display</summary>
        public string Company { get; set; }

        /// <summary>SQL login; absent: Windows sign-in (SQL Server only)</summary>
        public string User { get; set; }

        /// <summary>
        /// The login's password. In memory while the connection is up; on disk it is stored
        /// protected (SecretProtector), never echoed to Brirador, and "" is a real, empty password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Which of its tables Brirador reads; null: all of them.
        /// </summary>
        public List<string> ReadTables { get; set; }

        /// <summary>ISO-8601 UTC: when this PC joined it with Brirador</summary>
        public string JoinedUtc { get; set; }

        public bool IsSqlServer { get { return Engine == "sqlserver"; } }

        public bool IsFirebird { get { return Engine == "firebird"; } }

        public bool UsesWindowsSignIn { get { return IsSqlServer && string.IsNullOrWhiteSpace(User); } }

        public int EffectivePort { get { return Port ?? 3050; } }

        /// <summary>The file's name without its directory or extension</summary>
        public string FileStem
        {
            get
            {
                if (string.IsNullOrWhiteSpace(File)) return null;
                string name = File.Trim().Replace('/', '\\');
                int cut = name.LastIndexOf('\\');
                if (cut >= 0) name = name.Substring(cut + 1);
                cut = name.LastIndexOf('.');
                return cut > 0 ? name.Substring(0, cut) : name;
            }
        }

        /// <summary>The company in this database, for display: its name if it has one, else the catalog (or the file's stem)</summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Company)) return Company.Trim();
                return IsFirebird ? FileStem : Database;
            }
        }

        /// <summary>Where it lives, for people: "ACCOUNTS.FDB on localhost:3050" or "ACCOUNTS on PC\SQLEXPRESS"</summary>
        public string Where
        {
            get { return IsFirebird ? Path.GetFileName((File ?? string.Empty).Replace('/', '\\')) + " on " + (Host ?? "localhost") + ":" + EffectivePort.ToString(CultureInfo.InvariantCulture) : Database + " on " + Server; }
        }

        /// <summary>One-line label of this source for the UI: the engine's display name, then its company</summary>
        public string Label { get { return DatabaseEngines.DisplayName(Engine, Product) + " · " + DisplayName; } }

        /// <summary>
        /// The identity of a connection to this database — equal for two joins of one database.
        /// Host names and file names are compared ignoring case.
        /// </summary>
        public string Key
        {
            get
            {
                return IsFirebird
                    ? Engine + "|" + NormalizeHost(Host) + ":" + EffectivePort.ToString(CultureInfo.InvariantCulture) + "|" + NormalizeFile(File)
                    : Engine + "|" + BookRef.NormalizeServer(Server).ToLowerInvariant() + "|" + (Database ?? string.Empty).Trim().ToLowerInvariant();
            }
        }

        public bool Matches(DatabaseRef other) { return other != null && string.Equals(Key, other.Key, StringComparison.Ordinal); }

        public static string NormalizeHost(string host)
        {
            string name = (host ?? string.Empty).Trim();
            return name.Length == 0 || name == "." || name.Equals("localhost", StringComparison.OrdinalIgnoreCase) || name == "127.0.0.1" || name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                ? "(this pc)" : name.ToLowerInvariant();
        }

        private static string NormalizeFile(string file) { return (file ?? string.Empty).Trim().Replace('/', '\\').ToLowerInvariant(); }

        /// <summary>The source description Brirador keeps for it</summary>
        public JObject ToSourceJson()
        {
            JObject json = new JObject { ["engine"] = Engine };
            if (!string.IsNullOrWhiteSpace(Product)) json["product"] = Product;

            if (IsFirebird)
            {
                json["host"] = Host ?? "localhost";
                json["port"] = EffectivePort;
                json["file"] = File;
            }
            else
            {
                json["server"] = Server;
                json["database"] = Database;
            }

            if (!string.IsNullOrWhiteSpace(Company)) json["company"] = Company.Trim();
            return json;
        }

        /// <summary>The same, plus which tables this PC reads and how it signs in</summary>
        public JObject ToStatusJson()
        {
            JObject json = ToSourceJson();
            if (ReadTables != null) json["readTables"] = new JArray(ReadTables.Cast<object>().ToArray());
            json["signIn"] = UsesWindowsSignIn ? "windows" : "login";
            return json;
        }

        /// <summary>
        /// Everything, including the login with its password protected, for the file the agent
        /// reads; never logged.
        /// </summary>
        public JObject ToProtectedJson()
        {
            JObject json = ToSourceJson();
            if (IsFirebird && !string.IsNullOrWhiteSpace(Charset) && !string.Equals(Charset.Trim(), DatabaseRef.DefaultCharset, StringComparison.OrdinalIgnoreCase)) json["charset"] = Charset.Trim();

            if (!string.IsNullOrWhiteSpace(User))
            {
                JObject login = new JObject { ["user"] = User.Trim() };
                if (Password != null) login["password"] = SecretProtector.Protect(Password);
                json["login"] = login;
            }

            if (ReadTables != null) json["readTables"] = new JArray(ReadTables.Cast<object>().ToArray());
            if (!string.IsNullOrWhiteSpace(JoinedUtc)) json["joinedUtc"] = JoinedUtc;
            return json;
        }

        /// <summary>
        /// One database from its JSON: engine, where it is (server and catalog, or host, port and
        /// file), the login and which of its tables are read. <paramref name="reveal"/> turns the
        /// stored form of the login's password back. Null with a reason in <paramref name="problem"/>
        /// for anything it will not accept.
        /// </summary>
        public static DatabaseRef FromJson(JObject json, Func<string, string, string> reveal, out string problem)
        {
            problem = null;

            if (json == null) { problem = "is not an object"; return null; }

            Func<string, string> text = delegate(string name) { return json[name] == null || json[name].Type != JTokenType.String || ((string)json[name]).Trim().Length == 0 ? null : ((string)json[name]).Trim(); };
            DatabaseRef database = new DatabaseRef { Engine = text("engine"), Product = text("product"), Company = text("company"), JoinedUtc = text("joinedUtc") };
            if (database.Product != null && database.Engine == null) database.Engine = DatabaseEngines.EngineOf(database.Product);

            if (!DatabaseEngines.IsKnown(database.Engine)) { problem = "names no engine Brirador knows (\"" + string.Join("\", \"", DatabaseEngines.Known) + "\")"; return null; }

            if (database.IsFirebird)
            {
                database.Host = text("host") ?? "localhost";
                database.File = text("file");
                database.Charset = text("charset");
                JToken portToken = json["port"];
                if (portToken != null && portToken.Type == JTokenType.Integer)
                {
                    long port = (long)portToken;
                    if (port < 1 || port > 65535) { problem = "has a port that is not 1 to 65535"; return null; }
                    database.Port = (int)port;
                }
                if (database.File == null) { problem = "names no database file or alias"; return null; }
            }
            else
            {
                database.Server = text("server");
                database.Database = text("database");
                if (database.Server == null || database.Database == null) { problem = "needs server and database"; return null; }
            }

            JObject login = json["login"] as JObject;
            if (login != null)
            {
                database.User = login["user"] != null && login["user"].Type == JTokenType.String ? ((string)login["user"]).Trim() : null;
                string sealed_ = login["password"] != null && login["password"].Type == JTokenType.String ? (string)login["password"] : null;
                if (sealed_ != null && reveal != null) database.Password = reveal(sealed_, "login.password");
            }

            database.ReadTables = SharedTables.Read(json["readTables"], null);
            return database;
        }

        /// <summary>
        /// The connection string that opens it; null with a reason in <paramref name="problem"/>
        /// when the login is missing or the engine is not known.
        /// </summary>
        public string ConnectionString(out string problem)
        {
            problem = null;

            if (IsSqlServer)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
                {
                    DataSource = Server,
                    InitialCatalog = Database,
                    ApplicationName = "VelriRix",
                    Encrypt = false
                };

                if (UsesWindowsSignIn) builder.IntegratedSecurity = true;
                else
                {
                    if (Password == null) { problem = "the SQL login's password does not decrypt on this PC; join the database again"; return null; }
                    builder.UserID = User.Trim();
                    builder.Password = Password;
                }
                return builder.ConnectionString;
            }

            if (IsFirebird)
            {
                if (string.IsNullOrWhiteSpace(User) || Password == null) { problem = "the Firebird user and its password are needed; join the company again"; return null; }

                return new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder
                {
                    DataSource = Host ?? "localhost",
                    Port = EffectivePort,
                    Database = File,
                    Charset = string.IsNullOrWhiteSpace(Charset) ? DefaultCharset : Charset.Trim(),
                    UserID = User.Trim(),
                    Password = Password,
                    Dialect = 3,
                    ServerType = FirebirdSql.Data.FirebirdClient.FbServerType.Default
                }.ConnectionString;
            }

            problem = "the engine is not known";
            return null;
        }

        /// <summary>
        /// The read tables in canonical form (SharedTables.Canonical); null when all are read.
        /// </summary>
        public HashSet<string> SharedCanonical { get { return SharedTables.Canonical(ReadTables); } }
    }

    /// <summary>
    /// The connections Brirador asks for, checked against the databases the workspace joined with
    /// on this PC, and which of their tables may be read.
    /// </summary>
    public static class DatabaseConnections
    {
        public const string Kind = "database";

        public static List<BriradorConnectionConfig> FromCloud(JObject config, BriradorWorkspaceConfig workspace, Logger logger, Action<string, string> refused)
        {
            List<BriradorConnectionConfig> connections = new List<BriradorConnectionConfig>();
            JArray list = config == null ? null : config["connections"] as JArray;
            if (list == null) return connections;

            List<DatabaseRef> joined = workspace == null || workspace.Databases == null ? new List<DatabaseRef>() : workspace.Databases;
            string owner = workspace == null ? "this workspace" : workspace.Label;

            for (int index = 0; index < list.Count; index++)
            {
                JObject entry = list[index] as JObject;
                string name = entry != null && entry["name"] != null && entry["name"].Type == JTokenType.String ? ((string)entry["name"]).Trim() : null;
                if (string.IsNullOrEmpty(name))
                {
                    logger.Warn("Brirador: connection #" + index.ToString(CultureInfo.InvariantCulture) + " has no name and is ignored.");
                    continue;
                }

                string problem;
                DatabaseRef named = DatabaseRef.FromJson(entry[Kind] as JObject, null, out problem);
                if (named == null)
                {
                    logger.Warn("Brirador: connection '" + name + "' is refused: " + owner + " reads only the databases it joined with on this PC, and this one " + (entry[Kind] == null ? "is not a database connection" : problem) + ".");
                    if (refused != null) refused(name, name + " is not a database of " + owner);
                    continue;
                }

                DatabaseRef database = joined.FirstOrDefault(d => d.Matches(named));
                if (database == null)
                {
                    logger.Warn("Brirador: connection '" + name + "' (" + named.Where + ") is refused: " + owner + " may only read " + (joined.Count == 0 ? "the databases it joined with" : string.Join(", ", joined.Select(d => d.Where))) + " on this PC.");
                    if (refused != null) refused(name, named.DisplayName + " is not given to " + owner);
                    continue;
                }

                if (connections.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    logger.Warn("Brirador: connection '" + name + "' from Brirador is listed twice; the second is ignored.");
                    continue;
                }

                BriradorConnectionConfig connection = new BriradorConnectionConfig { Name = name, Database = database, DatabaseName = database.IsFirebird ? database.FileStem : database.Database };
                JArray tables = entry["tables"] as JArray;
                if (tables == null) connection.AnyTableSetUp = true;
                else
                {
                    for (int position = 0; position < tables.Count; position++)
                    {
                        string canonical = tables[position] != null && tables[position].Type == JTokenType.String ? SqlGuard.NormalizeTableName((string)tables[position]) : null;
                        if (canonical == null)
                        {
                            logger.Warn("Brirador: connection '" + name + "' tables[" + position.ToString(CultureInfo.InvariantCulture) + "] is not a schema.name and is ignored.");
                            continue;
                        }

                        connection.RequestedTables.Add(canonical);
                        if (!connection.TableNames.ContainsKey(canonical)) connection.TableNames[canonical] = SharedTables.Display((string)tables[position]);
                    }
                }

                string reason = DatabaseEngines.NotAvailableReason(database.Engine, database.Product);
                if (reason == null)
                {
                    connection.DatabaseConnectionString = database.ConnectionString(out reason);
                    if (reason != null) logger.Error("Brirador: connection '" + name + "' (" + database.Where + ") cannot be read: " + reason + ".");
                }
                else logger.Warn("Brirador: connection '" + name + "' (" + database.Where + ") is kept but not served: " + reason + " A later version of the VelriRix reads it.");

                connection.DatabaseProblem = reason;
                connections.Add(connection);
            }

            return connections;
        }

        /// <summary>Whether a table, in canonical form, may be read through this connection</summary>
        public static ObjectAccess Access(BriradorConnectionConfig connection, string canonical)
        {
            if (canonical == null || connection == null || connection.Database == null || IsSystemObject(canonical)) return ObjectAccess.NotSetUp;
            if (!connection.AnyTableSetUp && !connection.RequestedTables.Contains(canonical)) return ObjectAccess.NotSetUp;

            HashSet<string> shared = connection.Database.SharedCanonical;
            if (shared != null && !shared.Contains(canonical)) return ObjectAccess.NotShared;
            return ObjectAccess.Allowed;
        }

        /// <summary>SQL Server's system schemas and Firebird's RDB$, MON$ and SEC$ tables</summary>
        public static bool IsSystemObject(string canonical)
        {
            return canonical.StartsWith("[sys].", StringComparison.Ordinal)
                || canonical.StartsWith("[information_schema].", StringComparison.Ordinal)
                || canonical.StartsWith("[guest].", StringComparison.Ordinal)
                || canonical.IndexOf("].[rdb$", StringComparison.Ordinal) >= 0
                || canonical.IndexOf("].[mon$", StringComparison.Ordinal) >= 0
                || canonical.IndexOf("].[sec$", StringComparison.Ordinal) >= 0;
        }
    }

    internal static class JsonParts
    {
        public static JObject With(this JObject json, JObject extra)
        {
            if (extra != null) foreach (JProperty property in extra.Properties()) json[property.Name] = property.Value;
            return json;
        }
    }
}
