/*
 * Reads the agent's Brirador settings from the "brirador" section of setup.json, builds the
 * connection lists that Brirador sends, and edits that section in place. Loading goes
 * LoadFromSetupFile, then ParseJson, then FromSection, which reads the top-level values, the
 * listed workspaces and the local connections, revealing stored secrets through SecretProtector.
 * FromCloud reads a server-sent configuration instead. It unseals each secret with an AgentKey for
 * a place built from the workspace, the connection and the field, then applies the Book's login
 * and checks the autocount side again. Both paths share ReadConnection, where a reveal delegate
 * decides how secrets are decoded. Most of the static save and set methods first reload the file
 * with a null logger to check their target, then change the raw JSON through Update, which writes
 * through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelriRix.Business.AutoCount;
using NLog;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// What this agent needs to reach Brirador, read from setup.json, in an "brirador" section:
    ///
    ///     "brirador": {
    ///       "baseUrl": "...",
    ///       "token": "...",
    ///       "agentId": "client-laptop",
    ///       "workspaces": [ ... ],
    ///       "connections": [ ... ]
    ///     }
    ///
    /// Secrets in the file are either protected by this machine or typed in plainly.
    /// </summary>
    public sealed class BriradorAgentConfig
    {
        /// <summary>
        /// Key of the section in setup.json. Loading and Update both look it up case-insensitively,
        /// and Update creates it with exactly this spelling when it is missing.
        /// </summary>
        public const string SectionName = "brirador";

        public const string DefaultBaseUrl = "https://api.cloudhub.example";

        /// <summary>
        /// Both lists start empty and their setters are private, so Connections and Workspaces are
        /// never null; FromSection only adds to them or inserts into them.
        /// </summary>
        public BriradorAgentConfig()
        {
            Connections = new List<BriradorConnectionConfig>();
            Workspaces = new List<BriradorWorkspaceConfig>();
        }

        /// <summary>
        /// Where Brirador's API is. Each workspace can name a different Brirador server.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// First workspace's id and token, kept for the single-workspace shape.
        /// </summary>
        public string WorkspaceId { get; set; }
        /// <summary>
        /// Token for WorkspaceId. It comes from the top-level token when the section names a
        /// workspaceId, otherwise from the first listed workspace at the end of FromSection. It
        /// holds the revealed value, not the stored text.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Defaults to Environment.MachineName when the section gives no agentId or a blank one;
        /// otherwise the value is trimmed.
        /// </summary>
        public string AgentId { get; set; }
        /// <summary>
        /// Only the scheme, host and port of the configured proxy. Null when no proxy is given or
        /// when it is not an absolute http(s) URL.
        /// </summary>
        public string Proxy { get; set; }

        /// <summary>
        /// The connections listed in the setup file.
        /// </summary>
        public List<BriradorConnectionConfig> Connections { get; private set; }

        /// <summary>
        /// The Brirador workspaces this agent serves, each with its own token and kind.
        /// </summary>
        public List<BriradorWorkspaceConfig> Workspaces { get; private set; }

        /// <summary>
        /// True when at least one workspace has a token, an id and an Brirador server address.
        /// </summary>
        public bool IsComplete
        {
            // Goes through BaseUrlOf, so a workspace without its own baseUrl still counts when the
            // top-level baseUrl is usable. The top-level WorkspaceId and Token play no part in the
            // check.
            get { return Workspaces.Any(w => !string.IsNullOrWhiteSpace(w.Token)
                && !string.IsNullOrWhiteSpace(w.WorkspaceId)
                && !string.IsNullOrWhiteSpace(BaseUrlOf(w))); }
        }

        /// <summary>
        /// The Brirador server a workspace talks to: its own address when it names one, this
        /// PC's address when it does not. Null when there is no workspace.
        /// </summary>
        public string BaseUrlOf(BriradorWorkspaceConfig workspace)
        {
            // FromSection sets a workspace's BaseUrl only from a usable address, so null here
            // means the workspace inherits the top-level one. The result can still be null when
            // neither level has an address.
            return workspace != null ? workspace.BaseUrl ?? BaseUrl : null;
        }

        public BriradorWorkspaceConfig FindWorkspace(string workspaceId)
        {
            // The comparison is ordinal and case-sensitive, and only the argument is trimmed,
            // because FromSection already trims stored ids. A null argument is treated as empty
            // and matches nothing, since no workspace is kept without an id.
            return Workspaces.FirstOrDefault(w => string.Equals(w.WorkspaceId,
                (workspaceId ?? string.Empty).Trim(), StringComparison.Ordinal));
        }

        /// <summary>
        /// True when writes are not allowed for the workspace; a legacy workspace only while
        /// no connection has an AutoCount side.
        /// </summary>
        public bool IsReadOnlyHere(BriradorWorkspaceConfig workspace)
        {
            // A null workspace, or one with allowWrites true, is writable. A listed, non-legacy
            // workspace without allowWrites is always read-only. The legacy top-level workspace is
            // read-only only while no connection has an autocount side; a single connection with
            // autocount makes it writable even without allowWrites.
            if (workspace == null || workspace.AllowWrites)
            {
                return false;
            }

            return workspace.Legacy
                ? !Connections.Any(c => c.AutoCount != null)
                : true;
        }

        /// <summary>
        /// Returns the first workspace whose Book matches the server and database; BookRef.Matches
        /// decides how they are compared. Workspaces without a Book are skipped.
        /// </summary>
        public BriradorWorkspaceConfig WorkspaceWithBook(string server, string database)
        {
            return Workspaces.FirstOrDefault(w => w.Book != null && w.Book.Matches(server, database));
        }

        /// <summary>
        /// The path is built from the application's base directory, not the current directory, so
        /// it does not depend on where the agent was started.
        /// </summary>
        public static string DefaultSetupPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.json"); }
        }

        /// <summary>
        /// The connection with the given name, or null when there is no such name.
        /// </summary>
        public BriradorConnectionConfig FindConnection(string name)
        {
            // Names are matched case-insensitively, the same rule FromSection and FromCloud use to
            // drop repeated connection names.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            return Connections.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks an Brirador address: an absolute https URL with no embedded credentials
        /// (http only for loopback). Returns an error message, or null when it is usable.
        /// </summary>
        public static string CheckBaseUrl(string text, out string baseUrl)
        {
            // baseUrl is set to the trimmed text without trailing slashes even when the error
            // message is returned. Surrounding spaces and a trailing slash are removed before the
            // check, so an https address typed with both still passes.
            baseUrl = (text ?? string.Empty).Trim().TrimEnd('/');
            return UsableBaseUrl(baseUrl) == null
                ? "The Brirador address must start with https:// (http:// only for this PC), like https://api.cloudhub.example."
                : null;
        }

        /// <summary>
        /// Accepts an absolute URI with no user info whose scheme is https, or http on a loopback
        /// host only. It returns the trimmed text rather than the Uri's normalised form, so casing
        /// and path stay as written. Null or blank text fails Uri.TryCreate and gives null.
        /// </summary>
        private static string UsableBaseUrl(string text)
        {
            var value = (text ?? string.Empty).Trim().TrimEnd('/');
            Uri uri;
            return (Uri.TryCreate(value, UriKind.Absolute, out uri)
                    && string.IsNullOrEmpty(uri.UserInfo)
                    && (uri.Scheme == Uri.UriSchemeHttps
                        || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
                ? value : null;
        }

        /// <summary>
        /// Both sides are compared after trimming spaces and trailing slashes, ignoring case, so
        /// addresses that differ only in those ways count as the same server. Null counts as empty.
        /// </summary>
        private static bool SameBaseUrl(string one, string other)
        {
            return string.Equals((one ?? string.Empty).Trim().TrimEnd('/'),
                (other ?? string.Empty).Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the "brirador" section from the setup file, or returns null when there is none.
        /// A file that cannot be parsed or read is reported and null is returned.
        /// </summary>
        public static BriradorAgentConfig LoadFromSetupFile(string path, Logger logger)
        {
            // A missing file is not an error and logs nothing; the agent then simply has no
            // Brirador configuration.
            if (!File.Exists(path))
            {
                return null;
            }

            JObject document;
            try
            {
                // ParseJson returns null for blank text, and the cast gives null for any root that
                // is not an object, such as a top-level array. Both lead to a null result below,
                // without a log.
                document = ParseJson(File.ReadAllText(path)) as JObject;
            }
            catch (JsonReaderException ex)
            {
                // The line and position come from the reader's exception, so the message points at
                // the broken spot without repeating any file content, which can include tokens.
                logger.Error("Brirador: setup.json could not be parsed (line " + ex.LineNumber.ToString(CultureInfo.InvariantCulture)
                    + ", position " + ex.LinePosition.ToString(CultureInfo.InvariantCulture) + "); the Brirador mailbox is disabled.");
                return null;
            }
            catch (IOException ex)
            {
                logger.Error("Brirador: setup.json could not be read (" + ex.GetType().Name
                    + "); the Brirador mailbox is disabled.");
                return null;
            }

            // The section name is matched case-insensitively; a section that is present but is not
            // a JSON object is treated as absent.
            var section = document == null ? null : document.GetValue(SectionName, StringComparison.OrdinalIgnoreCase) as JObject;
            return section == null ? null : FromSection(section, logger);
        }

        /// <summary>
        /// Parses JSON text without turning strings into dates, skipping comments and line
        /// information. Returns null for blank text.
        /// </summary>
        public static JToken ParseJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // DateParseHandling.None keeps date-like strings such as joinedUtc as plain strings.
            // ReadString therefore still sees JTokenType.String, and the value round-trips
            // unchanged when Update writes the file back.
            using (var stringReader = new StringReader(text))
            using (var reader = new JsonTextReader(stringReader) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
            {
                // CommentHandling.Ignore lets the setup file carry comments;
                // LineInfoHandling.Ignore keeps no position data on the resulting tokens.
                return JToken.ReadFrom(reader, new JsonLoadSettings
                {
                    CommentHandling = CommentHandling.Ignore,
                    LineInfoHandling = LineInfoHandling.Ignore
                });
            }
        }

        /// <summary>
        /// Builds the configuration in a fixed order: top-level values, listed workspaces, local
        /// connections, the legacy workspace, and finally the back-filled WorkspaceId and Token.
        /// Bad values are logged, and the affected piece is either dropped or left null.
        /// </summary>
        public static BriradorAgentConfig FromSection(JObject section, Logger logger)
        {
            var result = new BriradorAgentConfig();

            var baseUrl = ReadString(section, "baseUrl");
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                // An unusable top-level address only leaves BaseUrl null; nothing else is dropped.
                // Workspaces without their own baseUrl then have no server, and IsComplete
                // reflects that.
                result.BaseUrl = UsableBaseUrl(baseUrl);
                if (result.BaseUrl == null)
                {
                    logger.Error("Brirador: 'baseUrl' must be an absolute https URL without credentials (http only for localhost).");
                }
            }

            var workspaceIdToken = section["workspaceId"];
            // Integers are accepted as well as strings: a JSON 42 becomes "42" through the
            // invariant culture. Any other token type leaves WorkspaceId null.
            if (workspaceIdToken != null && (workspaceIdToken.Type == JTokenType.String || workspaceIdToken.Type == JTokenType.Integer))
            {
                var workspaceId = Convert.ToString(((JValue)workspaceIdToken).Value, CultureInfo.InvariantCulture);
                result.WorkspaceId = string.IsNullOrWhiteSpace(workspaceId) ? null : workspaceId.Trim();
            }
            // The top-level token is read even when there is no workspaceId. RevealSecret turns
            // the stored form into plain text, or returns null and logs an error.
            result.Token = RevealSecret(ReadString(section, "token"), "token", logger);

            var agentId = ReadString(section, "agentId");
            result.AgentId = string.IsNullOrWhiteSpace(agentId) ? Environment.MachineName : agentId.Trim();

            var proxy = ReadString(section, "proxy");
            if (!string.IsNullOrWhiteSpace(proxy))
            {
                Uri uri;
                if (Uri.TryCreate(proxy.Trim(), UriKind.Absolute, out uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    // GetLeftPart(UriPartial.Authority) drops any path, query or trailing slash
                    // and keeps the scheme, host and port.
                    result.Proxy = uri.GetLeftPart(UriPartial.Authority);
                }
                else
                {
                    logger.Error("Brirador: 'proxy' must be an http(s) URL like http://proxy:8080; the PC's own proxy settings are used.");
                }
            }

            var workspaces = section["workspaces"] as JArray;
            if (workspaces != null)
            {
                for (var i = 0; i < workspaces.Count; i++)
                {
                    var source = workspaces[i] as JObject;
                    var label = "workspaces[" + i.ToString(CultureInfo.InvariantCulture) + "]";

                    // An entry that is not an object gets a null id and is reported as having no
                    // workspaceId.
                    var idToken = source == null ? null : source["workspaceId"];
                    var workspaceId = idToken != null && (idToken.Type == JTokenType.String || idToken.Type == JTokenType.Integer)
                        ? Convert.ToString(((JValue)idToken).Value, CultureInfo.InvariantCulture).Trim()
                        : null;
                    if (string.IsNullOrEmpty(workspaceId))
                    {
                        logger.Warn("Brirador: " + label + " has no workspaceId and is ignored.");
                    }
                    else if (result.FindWorkspace(workspaceId) != null)
                    {
                        // The first occurrence of an id wins. FindWorkspace sees only the entries
                        // already added, so later repeats are dropped.
                        logger.Warn("Brirador: " + label + " repeats workspace " + workspaceId + " and is ignored.");
                    }
                    else
                    {
                        var workspaceBaseUrl = ReadString(source, "baseUrl");
                        // Unlike the top-level baseUrl, an unusable per-workspace address drops
                        // the whole workspace. Keeping it with a null BaseUrl would make BaseUrlOf
                        // fall back to the top-level server for that workspace's token.
                        if (!string.IsNullOrWhiteSpace(workspaceBaseUrl) && UsableBaseUrl(workspaceBaseUrl) == null)
                        {
                            logger.Error("Brirador: " + label + " baseUrl must be an absolute https URL without credentials (http only for localhost); the workspace is ignored.");
                        }
                        else
                        {
                        // BaseUrl stays null when the entry has no address, which BaseUrlOf reads
                        // as using the top-level address. Every reveal is labelled with the
                        // entry's position, such as "workspaces[1] token", so log messages point
                        // at the right entry.
                        result.Workspaces.Add(new BriradorWorkspaceConfig
                        {
                            WorkspaceId = workspaceId,
                            WorkspaceName = ReadString(source, "workspaceName"),
                            BaseUrl = string.IsNullOrWhiteSpace(workspaceBaseUrl) ? null : UsableBaseUrl(workspaceBaseUrl),
                            Token = RevealSecret(ReadString(source, "token"), label + " token", logger),
                            Kind = ReadString(source, "kind"),
                            Book = BookRef.FromJson(source["book"] as JObject),
                            BookLogin = BookLogin.FromJson(source["bookLogin"] as JObject,
                                (value, field) => RevealSecret(value, label + " " + field, logger)),
                            JoinedUtc = ReadString(source, "joinedUtc"),
                            AllowWrites = IsTrue(source["allowWrites"]),
                            ReadTableNames = SharedTables.Read(source["readTables"], index =>
                                logger.Warn("Brirador: " + label + " readTables[" + index.ToString(CultureInfo.InvariantCulture) + "] is not a schema.name and is ignored.")),
                            Databases = ReadDatabases(source["databases"] as JArray, label, logger)
                        });
                        }
                    }
                }
            }

            // Local connections are revealed with RevealSecret. The field argument is not used
            // here because setup-file secrets are not tied to a place; FromCloud uses it to
            // unseal.
            var connections = section["connections"] as JArray;
            if (connections != null)
            {
                Func<string, string, string, string> reveal = (value, field, label) => RevealSecret(value, label, logger);
                for (var i = 0; i < connections.Count; i++)
                {
                    var connection = ReadConnection(connections[i] as JObject, i, logger, reveal);
                    if (connection == null)
                    {
                        continue;
                    }
                    // Repeated names are found case-insensitively through FindConnection, and the
                    // connection listed first is kept.
                    if (result.FindConnection(connection.Name) != null)
                    {
                        logger.Warn("Brirador: connection #" + i.ToString(CultureInfo.InvariantCulture) + " repeats an earlier connection name and is ignored.");
                        continue;
                    }
                    result.Connections.Add(connection);
                }
            }

            // The top-level workspaceId becomes a Legacy workspace at index 0 only when no listed
            // workspace has the same id. If one does, the listed entry wins, and the top-level
            // allowWrites and readTables are not used for it.
            if (!string.IsNullOrWhiteSpace(result.WorkspaceId) && result.FindWorkspace(result.WorkspaceId) == null)
            {
                result.Workspaces.Insert(0, new BriradorWorkspaceConfig
                {
                    WorkspaceId = result.WorkspaceId,
                    Token = result.Token,
                    Legacy = true,
                    AllowWrites = IsTrue(section["allowWrites"]),
                    ReadTableNames = SharedTables.Read(section["readTables"], i =>
                        logger.Warn("Brirador: readTables[" + i.ToString(CultureInfo.InvariantCulture) + "] is not a schema.name and is ignored."))
                });
            }
            else if (result.Connections.Count > 0 && string.IsNullOrWhiteSpace(result.WorkspaceId))
            {
                // Connections are still kept in Connections even though no top-level workspaceId
                // is there to serve them.
                logger.Warn("Brirador: setup.json lists connections but no top-level workspaceId; they are not served.");
            }

            // Copies the single-workspace fields from the first workspace, which is the legacy one
            // whenever it was inserted. A top-level workspaceId that was already set is left
            // alone, even when it matched a listed workspace.
            if (result.WorkspaceId == null && result.Workspaces.Count > 0)
            {
                result.WorkspaceId = result.Workspaces[0].WorkspaceId;
                result.Token = result.Workspaces[0].Token;
            }

            return result;
        }

        /// <summary>
        /// A missing or non-array list gives null, but an empty array gives an empty list.
        /// SaveWorkspace writes a databases array whenever the list is not null, so an empty array
        /// survives a round trip.
        /// </summary>
        private static List<DatabaseRef> ReadDatabases(JArray list, string label, Logger logger)
        {
            if (list == null)
            {
                return null;
            }

            var result = new List<DatabaseRef>();
            for (var i = 0; i < list.Count; i++)
            {
                var place = label + " databases[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                string why;
                // Secrets are revealed through RevealSecret, labelled with the entry's place and
                // the field name. why receives DatabaseRef's reason when the entry is rejected.
                var database = DatabaseRef.FromJson(list[i] as JObject, (value, field) => RevealSecret(value, place + " " + field, logger), out why);
                if (database == null)
                {
                    logger.Warn("Brirador: " + place + " " + why + " and is ignored.");
                }
                else if (result.Any(d => d.Matches(database)))
                {
                    // Duplicates are judged by DatabaseRef.Matches against the entries already
                    // kept, so the first one listed wins.
                    logger.Warn("Brirador: " + place + " repeats " + database.Where + " and is ignored.");
                }
                else
                {
                    result.Add(database);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first workspace listing a database that Matches the given one. Workspaces
        /// whose Databases is null are skipped, and a null argument gives null.
        /// </summary>
        public BriradorWorkspaceConfig WorkspaceWithDatabase(DatabaseRef database)
        {
            return database == null ? null
                : Workspaces.FirstOrDefault(w => w.Databases != null && w.Databases.Any(d => d.Matches(database)));
        }

        /// <summary>
        /// Adds or replaces one workspace in the setup file. Returns a message instead when
        /// the workspace is already served here on a different Brirador address.
        /// </summary>
        public static string SaveWorkspace(string path, string baseUrl, BriradorWorkspaceConfig workspace)
        {
            // The file is read with a null logger so this check logs nothing. The parsed result is
            // used only to find the existing entry and its effective address.
            var existing = LoadFromSetupFile(path, LogManager.CreateNullLogger());
            var current = existing == null ? null : existing.FindWorkspace(workspace.WorkspaceId);
            var currentUrl = current == null ? null : existing.BaseUrlOf(current);
            // A blank baseUrl keeps the workspace's own saved address, not the inherited top-level
            // one. For a new workspace given no address, baseUrl stays null, the entry is written
            // without one, and it inherits the section's address.
            baseUrl = string.IsNullOrWhiteSpace(baseUrl)
                ? (current == null ? null : current.BaseUrl)
                : baseUrl.Trim().TrimEnd('/');

            // Workspaces are told apart by id alone, so one id cannot be served from two servers.
            // The check compares against the effective address, own or inherited, and nothing is
            // written when the message is returned.
            if (baseUrl != null && currentUrl != null && !SameBaseUrl(currentUrl, baseUrl))
            {
                return "This PC already serves " + current.Label + " (id " + workspace.WorkspaceId
                    + ") on " + currentUrl + ", and it tells its workspaces apart by id. Leave that one"
                    + " first to join workspace " + workspace.WorkspaceId + " on " + baseUrl + ".";
            }

            Update(path, section =>
            {
                var workspaces = section["workspaces"] as JArray;
                if (workspaces == null)
                {
                    section["workspaces"] = workspaces = new JArray();
                }
                // Any earlier entry with this id is removed first, so saving replaces it instead
                // of adding a duplicate. ToList takes a snapshot, because removing tokens from the
                // JArray while enumerating it would break the loop.
                foreach (var stale in workspaces.OfType<JObject>().Where(x => x["workspaceId"] != null && Convert.ToString(((JValue)x["workspaceId"]).Value, CultureInfo.InvariantCulture) == workspace.WorkspaceId).ToList())
                {
                    stale.Remove();
                }

                // The token goes through SecretProtector.Protect, the counterpart of the Reveal
                // used when loading. joinedUtc keeps the value given; otherwise it defaults to the
                // current UTC time in round-trip "o" format.
                var entry = new JObject
                {
                    ["workspaceId"] = workspace.WorkspaceId,
                    ["workspaceName"] = workspace.WorkspaceName,
                    ["token"] = SecretProtector.Protect(workspace.Token),
                    ["kind"] = workspace.Kind,
                    ["joinedUtc"] = workspace.JoinedUtc ?? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };

                if (baseUrl != null)
                {
                    var sectionUrl = ReadString(section, "baseUrl");
                    // firstWorkspace is true when something already relies on the section's
                    // address: a top-level legacy workspaceId, or a remaining listed entry with no
                    // baseUrl of its own. It is worked out after the stale entry is removed and
                    // before the new entry is added.
                    var firstWorkspace = section["workspaceId"] != null || workspaces.OfType<JObject>().Any(x => string.IsNullOrWhiteSpace(ReadString(x, "baseUrl")));
                    // When nothing relies on the section's address, that address is simply
                    // overwritten. Otherwise a different address goes on the entry itself, after
                    // workspaceName, and an equal address writes nothing so the entry inherits.
                    // Example: the section holds A and another entry inherits it; saving with B
                    // adds baseUrl B to this entry only.
                    if (string.IsNullOrWhiteSpace(sectionUrl) || !firstWorkspace)
                    {
                        section["baseUrl"] = baseUrl;
                    }
                    else if (!SameBaseUrl(sectionUrl, baseUrl))
                    {
                        entry.Property("workspaceName").AddAfterSelf(new JProperty("baseUrl", baseUrl));
                    }
                }

                if (workspace.Book != null)
                {
                    entry["book"] = workspace.Book.ToJson();
                }
                if (workspace.BookLogin != null && !workspace.BookLogin.IsEmpty)
                {
                    // Only a non-empty login is written, in the protected form that BookLogin
                    // produces.
                    entry["bookLogin"] = workspace.BookLogin.ToProtectedJson();
                }
                // allowWrites is written only when true. IsTrue reads a missing key as false, so
                // an absent key and false behave the same.
                if (workspace.AllowWrites)
                {
                    entry["allowWrites"] = true;
                }
                if (workspace.ReadTableNames != null)
                {
                    entry["readTables"] = new JArray(workspace.ReadTableNames.Cast<object>().ToArray());
                }
                if (workspace.Databases != null)
                {
                    entry["databases"] = new JArray(workspace.Databases.Select(d => (object)d.ToProtectedJson()).ToArray());
                }
                workspaces.Add(entry);
            });
            return null;
        }

        /// <summary>
        /// Replaces one database's shared tables (null stops sharing them);
        /// false when there is no such database.
        /// </summary>
        public static bool SetDatabaseReadTables(string path, string workspaceId, string databaseKey, IEnumerable<string> tables)
        {
            workspaceId = (workspaceId ?? string.Empty).Trim();
            List<string> names = null;
            if (tables != null)
            {
                var given = tables.ToList();
                // Every name is checked before the file is touched; a single bad name throws, and
                // nothing is written.
                var bad = given.FirstOrDefault(t => SqlGuard.NormalizeTableName(t) == null);
                if (bad != null) { throw new ArgumentException("'" + bad + "' is not a table name like dbo.Orders."); }
                // Names pass through SharedTables.Read to get their stored form and are sorted
                // case-insensitively, so the stored order does not depend on the input order. A
                // null tables argument removes the list instead of storing an empty one.
                names = SharedTables.Read(new JArray(given.Cast<object>().ToArray()), null).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            }

            var existing = LoadFromSetupFile(path, LogManager.CreateNullLogger());
            var target = existing == null ? null : existing.FindWorkspace(workspaceId);
            // The workspace and the database key are checked against the parsed file first, so a
            // false result here leaves the file untouched.
            if (target == null || target.Databases == null || !target.Databases.Any(d => d.Key == databaseKey))
            {
                return false;
            }
            bool found = false;
            Update(path, section =>
            {
                // Workspace ids are compared after trimming, the same way FromSection trims them
                // when loading.
                foreach (var entry in ((section["workspaces"] as JArray) ?? new JArray()).OfType<JObject>()
                    .Where(x => x["workspaceId"] != null && Convert.ToString(((JValue)x["workspaceId"]).Value, CultureInfo.InvariantCulture).Trim() == workspaceId))
                {
                    foreach (var db in ((entry["databases"] as JArray) ?? new JArray()).OfType<JObject>())
                    {
                        string why;
                        // FromJson is called only to work out the entry's Key, so no reveal
                        // function is passed.
                        var database = DatabaseRef.FromJson(db, null, out why);
                        if (database == null || database.Key != databaseKey) continue;
                        // Every matching database in every matching entry is updated, not just the
                        // first one found.
                        if (names != null) { db["readTables"] = new JArray(names.Cast<object>().ToArray()); }
                        else { db.Remove("readTables"); }
                        found = true;
                    }
                }
            });
            return found;
        }

        /// <summary>
        /// Uses the same checks and normalisation as SetDatabaseReadTables, but for the
        /// workspace-wide readTables. A legacy workspace keeps its list on the section itself, so
        /// the top level is tried when no listed entry matches.
        /// </summary>
        public static bool SetReadTables(string path, string workspaceId, IEnumerable<string> tables)
        {
            workspaceId = (workspaceId ?? string.Empty).Trim();
            List<string> names = null;
            if (tables != null)
            {
                var given = tables.ToList();
                var bad = given.FirstOrDefault(t => SqlGuard.NormalizeTableName(t) == null);
                if (bad != null) { throw new ArgumentException("'" + bad + "' is not a table name like dbo.IV."); }
                names = SharedTables.Read(new JArray(given.Cast<object>().ToArray()), null).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            }

            var existing = LoadFromSetupFile(path, LogManager.CreateNullLogger());
            // Returns false without writing when the file or the workspace is missing.
            // FindWorkspace also finds the legacy workspace built from the top-level id.
            if (existing == null || existing.FindWorkspace(workspaceId) == null)
            {
                return false;
            }

            var found = false;
            Update(path, section =>
            {
                Action<JObject> apply = target =>
                {
                    if (names != null) { target["readTables"] = new JArray(names.Cast<object>().ToArray()); }
                    else { target.Remove("readTables"); }
                    found = true;
                };
                foreach (var entry in (section["workspaces"] as JArray ?? new JArray()).OfType<JObject>()
                    .Where(x => x["workspaceId"] != null && Convert.ToString(((JValue)x["workspaceId"]).Value, CultureInfo.InvariantCulture).Trim() == workspaceId))
                {
                    apply(entry);
                }
                // The top-level id is tried only when no listed entry matched. This mirrors
                // FromSection, where a listed entry with the same id takes the place of the legacy
                // one.
                var legacy = section["workspaceId"] as JValue;
                if (!found && legacy != null && Convert.ToString(legacy.Value, CultureInfo.InvariantCulture).Trim() == workspaceId)
                {
                    apply(section);
                }
            });
            return found;
        }

        /// <summary>
        /// Writes allowWrites as true, or removes the key to turn writes off. Entries are looked up
        /// as in SetReadTables: listed entries first, then the top-level legacy workspace.
        /// </summary>
        public static bool SetAllowWrites(string path, string workspaceId, bool allow)
        {
            workspaceId = (workspaceId ?? string.Empty).Trim();
            var existing = LoadFromSetupFile(path, LogManager.CreateNullLogger());
            if (existing == null || existing.FindWorkspace(workspaceId) == null)
            {
                return false;
            }

            var found = false;
            Update(path, section =>
            {
                Action<JObject> apply = target =>
                {
                    if (allow) { target["allowWrites"] = true; }
                    else { target.Remove("allowWrites"); }
                    found = true;
                };
                foreach (var entry in (section["workspaces"] as JArray ?? new JArray()).OfType<JObject>()
                    .Where(x => x["workspaceId"] != null && Convert.ToString(((JValue)x["workspaceId"]).Value, CultureInfo.InvariantCulture).Trim() == workspaceId))
                {
                    apply(entry);
                }
                var legacy = section["workspaceId"] as JValue;
                if (!found && legacy != null && Convert.ToString(legacy.Value, CultureInfo.InvariantCulture).Trim() == workspaceId)
                {
                    apply(section);
                }
            });
            return found;
        }

        /// <summary>
        /// Replaces one workspace's stored login for its Book (null or empty removes it).
        /// A workspace without a Book, or a legacy one, returns false.
        /// </summary>
        public static bool SetBookLogin(string path, string workspaceId, BookLogin login)
        {
            workspaceId = (workspaceId ?? string.Empty).Trim();
            var existing = LoadFromSetupFile(path, LogManager.CreateNullLogger());
            var workspace = existing == null ? null : existing.FindWorkspace(workspaceId);
            // A legacy workspace has no workspaces entry to hold bookLogin, and FromCloud drops a
            // login when there is no Book. Both cases are refused before the file is touched.
            if (workspace == null || workspace.Book == null || workspace.Legacy)
            {
                return false;
            }

            var found = false;
            Update(path, section =>
            {
                var workspaces = section["workspaces"] as JArray ?? new JArray();
                foreach (var entry in workspaces.OfType<JObject>()
                    .Where(x => x["workspaceId"] != null && Convert.ToString(((JValue)x["workspaceId"]).Value, CultureInfo.InvariantCulture).Trim() == workspaceId))
                {
                    // A null or empty login removes the stored key instead of writing an empty
                    // object.
                    if (login != null && !login.IsEmpty)
                    {
                        entry["bookLogin"] = login.ToProtectedJson();
                    }
                    else
                    {
                        entry.Remove("bookLogin");
                    }
                    found = true;
                }
            });
            return found;
        }

        private static bool IsTrue(JToken token)
        {
            // Only a real JSON boolean true counts; a string "true" or the number 1 reads as
            // false.
            return token != null && token.Type == JTokenType.Boolean && (bool)token;
        }

        /// <summary>
        /// Removes one workspace (its token with it) from the setup file.
        /// </summary>
        public static bool RemoveWorkspace(string path, string workspaceId)
        {
            // Only entries in the workspaces array are removed; a top-level legacy workspaceId is
            // left as it is. The file is not reloaded first.
            var removed = false;
            Update(path, section =>
            {
                var workspaces = section["workspaces"] as JArray;
                if (workspaces == null)
                {
                    return;
                }
                // ToList takes a snapshot so entries can be removed from the array while looping
                // over the matches.
                foreach (var entry in workspaces.OfType<JObject>()
                    .Where(x => x["workspaceId"] != null && Convert.ToString(((JValue)x["workspaceId"]).Value, CultureInfo.InvariantCulture).Trim() == workspaceId.Trim()).ToList())
                {
                    entry.Remove();
                    removed = true;
                }
            });
            return removed;
        }

        /// <summary>
        /// Edits the "brirador" section and writes the file back through a temporary file,
        /// so a reader never sees a half-written file.
        /// </summary>
        private static void Update(string path, Action<JObject> change)
        {
            // A missing or blank file starts from an empty object. A file that fails to parse
            // throws JsonReaderException to the caller, because nothing here catches it.
            JObject document = null;
            if (File.Exists(path))
            {
                document = ParseJson(File.ReadAllText(path)) as JObject;
            }
            document = document ?? new JObject();

            // The section is found case-insensitively and edited in place, so its spelling and the
            // rest of the document are kept.
            var section = document.GetValue(SectionName, StringComparison.OrdinalIgnoreCase) as JObject;
            if (section == null)
            {
                document[SectionName] = section = new JObject();
            }
            change(section);

            // The temporary file sits next to the target, so File.Replace and File.Move work
            // within one directory. A new GUID in the name keeps two writers from sharing a
            // temporary file, and the text is written as UTF-8 without a byte order mark.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, document.ToString(Formatting.Indented), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // File.Replace puts the new content over the existing file in one step; passing
                // null as the backup name means no backup copy is kept.
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }

        // The document operations a connection may list.
        private static readonly HashSet<string> KnownOperations = new HashSet<string>(StringComparer.Ordinal) { "create", "update", "cancel" };

        /// <summary>
        /// Builds the connections one workspace serves from the configuration Brirador sent.
        /// Passwords arrive sealed to this agent's key; a secret that cannot be opened is
        /// dropped. The Book's login is applied to connections on the workspace's Book.
        /// </summary>
        public static List<BriradorConnectionConfig> FromCloud(JObject config, string workspaceId, AgentKey key, Logger logger, BookRef book = null, BookLogin login = null)
        {
            // A login is stored against its Book, so without one there is nothing to apply it to.
            if (book == null) { login = null; }
            // An absent or non-array connections list gives an empty list, not null.
            var result = new List<BriradorConnectionConfig>();
            var array = config == null ? null : config["connections"] as JArray;
            if (array == null)
            {
                return result;
            }
            for (var i = 0; i < array.Count; i++)
            {
                var source = array[i] as JObject;
                var name = source == null ? null : ReadString(source, "name");
                // Each connection gets its own reveal, so the place passed to Unseal differs for
                // each workspace id, connection name and field.
                Func<string, string, string, string> reveal =
                    (value, field, label) => UnsealSecret(value, key, AgentKey.PlaceOf(workspaceId, name, field), label, logger);
                // loginsMayBeLocal is true only when a Book login is at hand. Autocount entries
                // may then omit the login fields that ApplyBookLogin fills in.
                var connection = ReadConnection(source, i, logger, reveal, login != null);
                if (connection == null)
                {
                    continue;
                }
                // The Book login is applied before CompleteAutoCount, so locally filled login
                // fields count when it checks that every autocount field is present. A connection
                // that is not on the Book and omitted its login fields loses its autocount side
                // there.
                if (login != null && IsOnBook(connection, book))
                {
                    ApplyBookLogin(connection, login);
                }
                if (!CompleteAutoCount(connection, logger))
                {
                    continue;
                }
                // The first connection with a given name wins; names are compared
                // case-insensitively.
                if (result.Any(c => string.Equals(c.Name, connection.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    logger.Warn("Brirador: connection '" + connection.Name + "' from Brirador is listed twice; the second is ignored.");
                    continue;
                }
                result.Add(connection);
            }
            return result;
        }

        /// <summary>
        /// True when every database a connection uses is the Workspace's Book: its SQL database
        /// and any AutoCount database.
        /// </summary>
        public static bool IsOnBook(BriradorConnectionConfig connection, BookRef book)
        {
            // A connection string that SqlConnectionStringBuilder rejects counts as not on the
            // Book.
            string server;
            string database;
            if (connection.SqlConnectionString != null)
            {
                try
                {
                    var builder = new SqlConnectionStringBuilder(connection.SqlConnectionString);
                    server = builder.DataSource;
                    database = builder.InitialCatalog;
                }
                catch (Exception)
                {
                    return false;
                }
                if (!book.Matches(server, database)) { return false; }
            }
            // The autocount side must match the Book too. A connection with only one side is
            // judged by that side alone.
            if (connection.AutoCount != null
                && !book.Matches((string)connection.AutoCount["server"], (string)connection.AutoCount["database"]))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a Workspace's SQL and AutoCount login into a connection on the Workspace's Book,
        /// rebuilding the SQL connection string with that login.
        /// </summary>
        public static void ApplyBookLogin(BriradorConnectionConfig connection, BookLogin login)
        {
            if (login == null)
            {
                return;
            }
            // The SQL side gets the login only when there is one. IntegratedSecurity is turned off
            // so the stored user and password are used; the user is trimmed and the password is
            // kept exactly as given.
            if (login.HasSql && connection.SqlConnectionString != null)
            {
                var builder = new SqlConnectionStringBuilder(connection.SqlConnectionString)
                {
                    IntegratedSecurity = false,
                    UserID = login.SqlUser.Trim(),
                    Password = login.SqlPassword
                };
                connection.SqlConnectionString = builder.ConnectionString;
            }
            // dbUsername and dbPassword take the SQL login, while user and password take the
            // separate autocount login. Either pair stays as sent when that part of the login is
            // absent.
            if (connection.AutoCount != null)
            {
                if (login.HasSql)
                {
                    connection.AutoCount["dbUsername"] = login.SqlUser.Trim();
                    connection.AutoCount["dbPassword"] = login.SqlPassword;
                }
                if (login.HasAutoCount)
                {
                    connection.AutoCount["user"] = login.AutoCountUser.Trim();
                    connection.AutoCount["password"] = login.AutoCountPassword;
                }
            }
        }

        /// <summary>
        /// Reports an AutoCount side that is missing a field the connector needs and turns
        /// erp.command off for it. False when the connection is left with nothing usable.
        /// </summary>
        private static bool CompleteAutoCount(BriradorConnectionConfig connection, Logger logger)
        {
            if (connection.AutoCount != null)
            {
                // Every autocount field must be a JSON string. For example, a login that supplied
                // only SQL credentials leaves an omitted user missing, so autocount is set to null
                // and the missing names are logged.
                var missing = BriradorConnectionConfig.AutoCountFields
                    .Where(field => connection.AutoCount[field] == null || connection.AutoCount[field].Type != JTokenType.String).ToList();
                if (missing.Count > 0)
                {
                    logger.Error("Brirador: connection '" + connection.Name + "' has no " + string.Join(", ", missing)
                        + " for AutoCount; erp.command is disabled for it. Give the AutoCount login in the connector's window or in Brirador.");
                    connection.AutoCount = null;
                }
            }

            // Once autocount is dropped, a connection that also lacks a usable SQL string is not
            // served at all.
            if (!connection.SupportsSourceQuery && !connection.SupportsErpCommand)
            {
                logger.Warn("Brirador: connection '" + connection.Name + "' has neither a usable 'sql' nor 'autocount' and is ignored.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shared by the local and cloud paths, with reveal deciding how a secret is decoded. Its
        /// arguments are the stored value, a field name that FromCloud uses as the unseal place,
        /// and a label for the log.
        /// </summary>
        private static BriradorConnectionConfig ReadConnection(JObject source, int index, Logger logger,
            Func<string, string, string, string> reveal, bool loginsMayBeLocal = false)
        {
            var context = "connection #" + index.ToString(CultureInfo.InvariantCulture);
            if (source == null)
            {
                logger.Warn("Brirador: " + context + " is not an object and is ignored.");
                return null;
            }

            var name = ReadString(source, "name");
            if (string.IsNullOrWhiteSpace(name))
            {
                logger.Warn("Brirador: " + context + " has no name and is ignored.");
                return null;
            }

            var connection = new BriradorConnectionConfig { Name = name.Trim() };
            context = "connection '" + connection.Name + "'";

            // A "sql" side is either an object with server, database and login, or a whole
            // connection string.
            var sql = source["sql"] as JObject;
            // A plain-string sql side is itself treated as a secret and revealed as a whole, under
            // the field name "sql".
            var sqlConnectionString = sql != null
                ? BuildSqlConnectionString(sql, context, reveal, logger)
                : reveal(ReadString(source, "sql"), "sql", context + " 'sql'");
            if (!string.IsNullOrWhiteSpace(sqlConnectionString))
            {
                try
                {
                    // It has to be a valid SQL Server connection string. Anything else is left
                    // off rather than passed through to SqlClient to fail on later.
                    var builder = new SqlConnectionStringBuilder(sqlConnectionString);
                    // DatabaseName comes from the catalog here, but it is replaced by the
                    // autocount database further down when both sides exist.
                    connection.SqlConnectionString = sqlConnectionString;
                    if (!string.IsNullOrWhiteSpace(builder.InitialCatalog))
                    {
                        connection.DatabaseName = builder.InitialCatalog;
                    }
                }
                catch (Exception)
                {
                    logger.Error("Brirador: " + context + " 'sql' is not a valid SQL Server connection string; source.query is disabled for it.");
                }
            }

            var tables = source["tables"] as JArray;
            if (tables != null)
            {
                for (var i = 0; i < tables.Count; i++)
                {
                    // Tables holds the normalised name. TableNames maps that name to the display
                    // form of the first spelling seen, so a later spelling of the same table does
                    // not change what is shown.
                    var table = tables[i] != null && tables[i].Type == JTokenType.String ? SqlGuard.NormalizeTableName((string)tables[i]) : null;
                    if (table == null)
                    {
                        logger.Warn("Brirador: " + context + " tables[" + i.ToString(CultureInfo.InvariantCulture) + "] is not a schema.name and is ignored.");
                        continue;
                    }
                    connection.Tables.Add(table);
                    if (!connection.TableNames.ContainsKey(table))
                    {
                        connection.TableNames[table] = SharedTables.Display((string)tables[i]);
                    }
                }
            }

            var autocount = source["autocount"] as JObject;
            if (autocount != null)
            {
                // Login fields may be missing when the Book's login is applied locally.
                var missing = BriradorConnectionConfig.AutoCountFields
                    .Where(field => (autocount[field] == null || autocount[field].Type != JTokenType.String)
                        && !(loginsMayBeLocal && BriradorConnectionConfig.AutoCountLoginFields.Contains(field)))
                    .ToList();
                // Fields in AutoCountLoginFields may be absent only when loginsMayBeLocal is set.
                // Any other field that is missing or not a string disables the whole autocount
                // side.
                if (missing.Count > 0)
                {
                    logger.Error("Brirador: " + context + " autocount is missing " + string.Join(", ", missing)
                        + "; erp.command is disabled for it.");
                }
                else
                {
                    var usable = true;
                    var revealed = new JObject();
                    // Only the known fields that are present as strings are copied into a fresh
                    // object, so other keys are dropped. Login fields that were skipped stay
                    // absent for ApplyBookLogin and CompleteAutoCount.
                    foreach (var field in BriradorConnectionConfig.AutoCountFields)
                    {
                        if (autocount[field] == null || autocount[field].Type != JTokenType.String)
                        {
                            continue;
                        }
                        var value = (string)autocount[field];
                        // Both password fields go through reveal. If either cannot be decoded, the
                        // whole autocount side is dropped rather than kept without its password.
                        if (field == "dbPassword" || field == "password")
                        {
                            value = reveal(value, "autocount." + field, context + " autocount." + field);
                            if (value == null)
                            {
                                usable = false;
                            }
                        }
                        revealed[field] = value;
                    }
                    if (usable)
                    {
                        connection.AutoCount = revealed;
                        // The autocount database overrides any catalog taken from the SQL string.
                        connection.DatabaseName = (string)revealed["database"];
                    }
                    else
                    {
                        logger.Error("Brirador: " + context + " erp.command is disabled because a secret could not be decrypted.");
                    }
                }
            }

            var documents = source["documents"] as JObject;
            if (documents != null)
            {
                foreach (var property in documents.Properties())
                {
                    // Each document type gets a fresh set. A value that is not an array still
                    // records the type, with no operations allowed.
                    var allowed = new HashSet<string>(StringComparer.Ordinal);
                    var operations = property.Value as JArray;
                    if (operations != null)
                    {
                        foreach (var operation in operations)
                        {
                            // Operations are trimmed and lowercased before matching, so " Create"
                            // is kept as "create", while "delete" is warned about and skipped.
                            var operationName = operation != null && operation.Type == JTokenType.String ? ((string)operation).Trim().ToLowerInvariant() : null;
                            if (operationName != null && KnownOperations.Contains(operationName))
                            {
                                allowed.Add(operationName);
                            }
                            else
                            {
                                logger.Warn("Brirador: " + context + " documents." + property.Name
                                    + " lists an unknown operation; it is ignored.");
                            }
                        }
                    }
                    connection.Documents[property.Name] = allowed;
                }
            }

            var reportRecipes = source["reportRecipes"] as JObject;
            if (reportRecipes != null)
            {
                foreach (var property in reportRecipes.Properties())
                {
                    string why;
                    // Recipes are parsed before the reports list is read, so FindReport below runs
                    // on a connection whose ReportRecipes are already filled.
                    var definition = ReportDefinition.ParseRecipe(property.Name, property.Value, out why);
                    if (definition != null)
                    {
                        connection.ReportRecipes[property.Name] = definition;
                    }
                    else
                    {
                        logger.Warn("Brirador: " + context + " reportRecipes." + property.Name + " is ignored: " + why + ".");
                    }
                }
            }

            var reports = source["reports"] as JArray;
            if (reports != null)
            {
                foreach (var item in reports)
                {
                    var reportName = item != null && item.Type == JTokenType.String ? ((string)item).Trim() : null;
                    // Only names that FindReport resolves are kept; the warning does not repeat
                    // the name.
                    if (reportName != null && connection.FindReport(reportName) != null)
                    {
                        connection.Reports.Add(reportName);
                    }
                    else
                    {
                        logger.Warn("Brirador: " + context + " reports lists an unknown report; it is ignored.");
                    }
                }
            }

            // This is the final check after every section has been read: with neither a usable SQL
            // string nor an autocount side, the connection is dropped.
            if (!connection.SupportsSourceQuery && !connection.SupportsErpCommand)
            {
                logger.Warn("Brirador: " + context + " has neither a usable 'sql' nor 'autocount' and is ignored.");
                return null;
            }

            return connection;
        }

        /// <summary>
        /// The connection string for a structured "sql" side, with the password decrypted.
        /// Returns null when it cannot be built; integrated security when there is no user.
        /// </summary>
        private static string BuildSqlConnectionString(JObject sql, string label, Func<string, string, string, string> reveal, Logger logger)
        {
            // Both server and database are required; if either is blank, the SQL side is left off.
            var server = ReadString(sql, "server");
            var database = ReadString(sql, "database");
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database))
            {
                logger.Error("Brirador: " + label + " sql needs server and database; source.query is disabled for it.");
                return null;
            }

            // ApplicationName labels the SQL Server connections made with this string.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server.Trim(),
                InitialCatalog = database.Trim(),
                ApplicationName = "VelriRix"
            };

            var user = ReadString(sql, "user");
            // No user means Windows integrated security, and no password is read.
            if (string.IsNullOrWhiteSpace(user))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                // A user whose password is missing also fails here: ReadString gives null, both
                // reveal paths return null for null, and the SQL side is dropped.
                var password = reveal(ReadString(sql, "password"), "sql.password", label + " sql.password");
                if (password == null)
                {
                    logger.Error("Brirador: " + label + " source.query is disabled because its SQL password could not be read.");
                    return null;
                }
                builder.UserID = user.Trim();
                builder.Password = password;
            }

            // Encrypt and TrustServerCertificate change only when given as JSON booleans;
            // otherwise the builder's defaults stay.
            var encrypt = sql["encrypt"];
            if (encrypt != null && encrypt.Type == JTokenType.Boolean)
            {
                builder.Encrypt = (bool)encrypt;
            }
            var trust = sql["trustServerCertificate"];
            if (trust != null && trust.Type == JTokenType.Boolean)
            {
                builder.TrustServerCertificate = (bool)trust;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Any token that is not a string, numbers and JSON null included, reads as null, so values
        /// must be quoted in the file.
        /// </summary>
        private static string ReadString(JObject source, string property)
        {
            var token = source[property];
            if (token == null || token.Type != JTokenType.String)
            {
                return null;
            }
            return (string)token;
        }

        /// <summary>
        /// A secret as Brirador sent it: sealed to this agent's key for the place it is used.
        /// A value that is not sealed, or does not open, is reported and dropped.
        /// </summary>
        private static string UnsealSecret(string value, AgentKey key, string place, string label, Logger logger)
        {
            // A missing value returns null without a log message.
            if (value == null)
            {
                return null;
            }
            // Plain values are refused here, because secrets sent by Brirador must be sealed.
            // Setup-file secrets go through RevealSecret instead.
            if (!AgentKey.IsSealed(value))
            {
                logger.Error("Brirador: " + label + " from Brirador is not sealed to this agent's key; it is ignored.");
                return null;
            }
            try
            {
                // The place is the one FromCloud built from the workspace, connection and field.
                // Only CryptographicException is caught; other exceptions reach the caller.
                return key.Unseal(value, place);
            }
            catch (CryptographicException)
            {
                logger.Error("Brirador: " + label + " does not open with this agent's key (it was sealed to another key or for another connection); enter the password again in Brirador.");
                return null;
            }
        }

        /// <summary>
        /// A secret as the setup file stores it, revealed through SecretProtector; null when
        /// it cannot be decrypted.
        /// </summary>
        private static string RevealSecret(string value, string field, Logger logger)
        {
            if (value == null)
            {
                return null;
            }
            try
            {
                // Every exception is caught, and only its type name is logged with the field
                // label, so the stored value is never written to the log.
                return SecretProtector.Reveal(value);
            }
            catch (Exception ex)
            {
                logger.Error("Brirador: " + field + " could not be decrypted (" + ex.GetType().Name
                    + "); dpapi: values only decrypt on the machine that protected them.");
                return null;
            }
        }
    }
}
