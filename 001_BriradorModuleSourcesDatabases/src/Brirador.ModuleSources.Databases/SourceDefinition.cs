/*
 * Reads a workspace's JSON source block into a read-only description of one database table. It
 * stops with DatabaseSourceConfigurationException at the first setting it cannot accept, and
 * collects lesser problems in Warnings. Parse fills a new SourceDefinition in a fixed order:
 * engine, connection, transport, access, table, key, mapping, fields, sort, time zone, limits,
 * child tables, headers and computed columns. Last, it checks every table and column name it
 * gathered, including those that ChildDefinition and HeaderDefinition report through Identifiers.
 * Text is the shared reader that turns a scalar token into trimmed text or null, and ReadSort
 * serves both the default sort and a child table's orderBy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// The workspace's <c>source</c> block: one table, the identifier that
    /// farms reference, how the module's fields and system properties map
    /// to its columns, the table's lifecycle-state column, its time zone,
    /// and the optional tables whose rows belong to each instance.
    /// </summary>
    public sealed class SourceDefinition
    {
        public const string BlockKey = "source";
        public const string SqlServer = "sqlserver";

        /// <summary>
        /// The length limit IsIdentifier applies: a 129-character column name fails
        /// validateIdentifiers even when every character matches the pattern.
        /// </summary>
        internal const int MaxIdentifierLength = 128;

        /// <summary>The <c>engine</c> key: a SQL Server database, or a Firebird database.</summary>
        public string Engine { get; private set; }

        public string Connection { get; private set; }

        public string Template { get; private set; }

        /// <summary>
        /// Parse overwrites this, and falls back to "agent" when the block has no transport key, so
        /// a parsed source holds exactly "agent" or "direct".
        /// </summary>
        public string Transport { get; private set; } = "agent";
        /// <summary>
        /// The comparison is ordinal and case-sensitive; because Parse rejects every other value,
        /// only "direct" makes this false on a parsed source.
        /// </summary>
        public bool IsAgentTransport
        {
            get { return Transport == "agent"; }
        }

        public string Schema { get; private set; }
        public string Table { get; private set; }

        /// <summary>
        /// Kept in declared order; holds more than one entry only for the array form of "key", and
        /// Parse guarantees at least one.
        /// </summary>
        public List<string> KeyColumns { get; } = new List<string>();
        /// <summary>
        /// The first key column, or null while the list is empty; after Parse it is never null.
        /// </summary>
        public string KeyColumn => KeyColumns.FirstOrDefault();

        /// <summary>
        /// The only mapping targets readMapping stores in SystemColumns; the match is exact and
        /// case-sensitive, so "Title" gets a warning instead.
        /// </summary>
        public static readonly string[] SystemTargets = new[]
        {
            "documentId", "title", "date", "createdDate", "createdBy", "lastChangeDate", "lastChangeBy"
        };

        /// <summary>
        /// System property name to source column; a later mapping entry for the same target
        /// overwrites the earlier one.
        /// </summary>
        public Dictionary<string, string> SystemColumns { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Raw state code to state name, matched ignoring case, so codes "a" and "A" share one
        /// entry and the last one read wins.
        /// </summary>
        public Dictionary<string, string> StateValues { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null when no mapping entry targets "state"; validateIdentifiers checks it only when it
        /// is set.
        /// </summary>
        public string StateColumn { get; private set; }

        /// <summary>
        /// Keyed by the module field's FieldName rather than the JSON key, and holds only simple
        /// fields.
        /// </summary>
        public Dictionary<string, string> FieldColumns { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Each pair is a column name and true when that column sorts descending.
        /// </summary>
        public List<KeyValuePair<string, bool>> DefaultSort { get; } =
            new List<KeyValuePair<string, bool>>();

        /// <summary>
        /// These three defaults change only when the block has a "limits" object, and each new
        /// value is clamped by boundedInt.
        /// </summary>
        public int DefaultPageSize { get; private set; } = 50;
        public int MaxPageSize { get; private set; } = 500;
        public int CommandTimeoutSeconds { get; private set; } = 15;

        /// <summary>
        /// Null when the block names no time zone.
        /// </summary>
        public TimeZoneInfo TimeZone { get; private set; }

        public List<ChildDefinition> Children { get; } = new List<ChildDefinition>();

        /// <summary>
        /// Parent tables, each read once per query.
        /// </summary>
        public List<HeaderDefinition> Headers { get; } =
            new List<HeaderDefinition>();

        /// <summary>
        /// Columns the server computes before the row is sent, each as
        /// <see cref="ComputedDefinition"/>.
        /// </summary>
        public List<ComputedDefinition> Computed { get; } =
            new List<ComputedDefinition>();

        /// <summary>
        /// Filled by readMapping, readFields and readChildren, and handed to ChildDefinition.Parse
        /// so its column warnings land in the same list.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// If any of these keys is present with a non-null value, Parse rejects the block; an
        /// explicit JSON null is allowed.
        /// </summary>
        static readonly string[] writeKeys =
        {
            "writeVia", "insert", "update", "writeConnection", "autocount"
        };

        /// <summary>
        /// Letters, digits, underscore, dot and hyphen only; Parse also caps the name at 64
        /// characters.
        /// </summary>
        static readonly Regex connectionNamePattern = new Regex("^[A-Za-z0-9_.\\-]+$");

        // What a SQL Server identifier may be: a letter or an underscore
        // first, then letters, digits, underscore, space, $, # and @.
        static readonly Regex identifierPattern =
            new Regex(@"^[A-Za-z_][A-Za-z0-9_ $#@]*$");

        /// <param name="resolveTimeZone">
        /// How to turn the workspace's IANA name into a <see cref="TimeZoneInfo"/>.
        /// The default uses the system's own time zone data — right on
        /// Windows, not always reliable on Linux.
        /// </param>
        public static SourceDefinition Parse(JObject block, ModuleShape module, Func<string, TimeZoneInfo> resolveTimeZone = null)
        {
            // Parse accepts no absent block; the module is the only argument given a default.
            if (block == null)
            {
                throw new DatabaseSourceConfigurationException("the module has no source block.");
            }

            // An empty ModuleShape stands in, so the later reads of module.Mapping and module.Find
            // have an object to work on.
            module = module ?? new ModuleShape();
            var source = new SourceDefinition();

            // Text turns a missing, blank, object or array value into null, so "engine": "" fails
            // the same way as no engine at all.
            source.Engine = Text(block["engine"]);
            if (source.Engine == null)
            {
                throw new DatabaseSourceConfigurationException(
                    "\"engine\" is required: \"" + SqlServer + "\".");
            }

            // The two checks give distinct messages: an engine name that is not recognised at all,
            // and one that is recognised but not yet available.
            if (!DatabaseEngines.IsKnown(source.Engine))
            {
                throw new DatabaseSourceConfigurationException(
                    "\"engine\" '" + source.Engine + "' is not supported yet; this version reads \"sqlserver\" and \"firebird\".");
            }

            if (!DatabaseEngines.IsAvailable(source.Engine))
            {
                throw new DatabaseSourceConfigurationException(
                    "\"engine\" '" + source.Engine + "' (" +
                    DatabaseEngines.DisplayName(source.Engine) + ") is not available yet; this version reads \"sqlserver\" and \"firebird\".");
            }

            // Optional and stored as read; nothing else in this file uses it.
            source.Template = Text(block["template"]);

            source.Connection = Text(block["connection"]);
            if (string.IsNullOrEmpty(source.Connection))
            {
                throw new DatabaseSourceConfigurationException(
                    "\"connection\" is required: the name of one of the workspace's connections.");
            }

            // A name that matches the pattern but runs past 64 characters is rejected by the same
            // message.
            if (!connectionNamePattern.IsMatch(source.Connection) ||
                source.Connection.Length > 64)
            {
                throw new DatabaseSourceConfigurationException(
                    "\"connection\" '" + source.Connection + "' is not a valid name.");
            }

            // Compared exactly, so "Agent" or "DIRECT" is rejected.
            source.Transport = Text(block["transport"]) ?? "agent";
            if (source.Transport != "direct" && source.Transport != "agent")
            {
                throw new DatabaseSourceConfigurationException("\"transport\" must be \"agent\" or \"direct\".");
            }

            // Read-only: there is nothing a workspace can ask to write back.
            var access = Text(block["access"]) ?? "read";
            // A write key given as JSON null does not count as a write setting.
            var hasWriteBlock = writeKeys.Any(x => block[x] != null && block[x].Type != JTokenType.Null);
            if (access != "read" || hasWriteBlock)
            {
                throw new DatabaseSourceConfigurationException(
                    "a module that reads a database is read-only: \"access\" must be \"read\", and it takes no write settings.");
            }

            // "object" names the table. A workspace written before that key
            // existed names it at the top of the block, so both are read.
            var objectBlock = block["object"] as JObject;
            // Each value falls back in order. { "object": { "view": "V" }, "table": "T" } gives
            // table "V", because every "object" key is tried before the top-level ones; the schema
            // falls back to "dbo".
            source.Schema = Text(objectBlock?["schema"]) ?? Text(block["schema"]) ?? "dbo";
            source.Table = Text(objectBlock?["table"]) ?? Text(objectBlock?["view"])
                ?? Text(block["table"]) ?? Text(block["view"]);

            if (string.IsNullOrEmpty(source.Table))
            {
                throw new DatabaseSourceConfigurationException(
                    "\"object\" needs \"table\" (or \"view\").");
            }

            // The identifier: the key a farm stores. A column name on its
            // own, or a list of them, for a table that identifies a row by
            // more than one column.
            var keyToken = block["key"];
            // In the array form every entry must be non-blank text, and repeats are compared
            // ignoring case, so ["ID", "id"] is rejected.
            if (keyToken is JArray keyColumns)
            {
                foreach (var column in keyColumns)
                {
                    var name = Text(column);
                    if (string.IsNullOrEmpty(name))
                    {
                        throw new DatabaseSourceConfigurationException("\"key\" must name columns.");
                    }

                    if (source.KeyColumns.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        throw new DatabaseSourceConfigurationException(
                            "\"key\" names '" + name + "' twice.");
                    }

                    source.KeyColumns.Add(name);
                }
            }
            else if (Text(keyToken) != null)
            {
                source.KeyColumns.Add(Text(keyToken));
            }

            // Mapping: prefer block.mapping (the object form or the wizard's
            // list form); fall back to the module's mapping as-is.
            var mappingToken = block["mapping"] ?? module.Mapping;
            if (mappingToken is JObject mapping)
            {
                foreach (var pair in mapping.Properties())
                {
                    // In the object form the property name is the target and its value is the
                    // source; there is no separate values list.
                    source.readMapping(pair.Name, pair.Value, null);
                }
            }
            else if (mappingToken is JArray list)
            {
                foreach (var entry in list.OfType<JObject>())
                {
                    // In the list form any entry that is not an object is skipped.
                    source.readMapping(Text(entry["to"]), entry["from"], entry["values"]);
                }
            }

            // This runs after the mapping, because a mapping entry for "id" or "key" can supply
            // the key when the block declares none.
            if (source.KeyColumns.Count == 0)
            {
                throw new DatabaseSourceConfigurationException(
                    "\"key\" is required: the column that identifies a row.");
            }

            // readFields runs after the key and mapping, and only adds to FieldColumns and
            // Warnings.
            source.readFields(block["fields"] as JObject, module);

            // One column is sorted "desc" or "asc"; several columns are one
            // list, each as its own entry — `"defaultSort": ["a", {
            // "column": "b", "direction": "desc" }]`.
            source.DefaultSort.AddRange(ReadSort(block["defaultSort"]));

            // The time zone the source's own date and time columns are
            // written in.
            var timeZoneName = Text(block["timeZone"]);
            if (!string.IsNullOrEmpty(timeZoneName))
            {
                // Without a resolver, systemZone is used. A null result from either one becomes a
                // configuration error naming the zone.
                source.TimeZone = (resolveTimeZone ?? systemZone)(timeZoneName);
                if (source.TimeZone == null)
                {
                    throw new DatabaseSourceConfigurationException(
                        "\"timeZone\" '" + timeZoneName + "' is not a known time zone.");
                }
            }

            // Only JSON numbers count. pageSize 5000 becomes 1000, 0 becomes 1, and 12.7 becomes
            // 12, while a string such as "50" leaves the default in place.
            if (block["limits"] is JObject limits)
            {
                source.DefaultPageSize = boundedInt(limits["pageSize"], source.DefaultPageSize, 1, 1000);
                source.MaxPageSize = boundedInt(limits["maxPageSize"], source.MaxPageSize, 1, PlanCheck.MaxPageSize);
                source.CommandTimeoutSeconds = boundedInt(limits["commandTimeoutSeconds"], source.CommandTimeoutSeconds, 1, 120);
            }

            // A "tables" value that is not an object is ignored without a warning.
            source.readChildren(block["tables"] as JObject, module);

            // Headers: one table read once per query. A single object for
            // one table, an array for several.
            switch (block["header"])
            {
                case JArray items:
                    foreach (var item in items)
                    {
                        source.Headers.Add(HeaderDefinition.Parse(item as JObject)
                            ?? throw new DatabaseSourceConfigurationException(
                                "each \"header\" is an object: { table, join, columns }."));
                    }
                    break;
                case JObject single:
                    // Parse does not return null for an object, so a single header needs no null
                    // check of its own.
                    source.Headers.Add(HeaderDefinition.Parse(single));
                    break;
            }

            // Names are compared across all headers, ignoring case, and only the first repeat is
            // reported. Repeats inside one header are already rejected by HeaderDefinition's add.
            var repeated = source.Headers
                .SelectMany(header => header.Columns.Select(column => column.Key))
                .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);

            if (repeated != null)
            {
                throw new DatabaseSourceConfigurationException(
                    "\"header\" name '" + repeated.Key + "' is used twice; give each column its own name.");
            }

            // Computed: columns the server calculates from values it
            // already read, before the row is sent.
            source.Computed.AddRange(ComputedDefinition.Parse(block["computed"]));

            // Validation runs last, so that the names from children, headers and computed columns
            // have all been gathered before one combined check.
            source.validateIdentifiers();
            return source;
        }

        /// <summary>
        /// Both lookup failures become null, so that Parse reports an unknown zone as a
        /// configuration error rather than letting the exception escape. Parse never passes an
        /// empty id.
        /// </summary>
        static TimeZoneInfo systemZone(string id)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                return null;
            }
            catch (InvalidTimeZoneException)
            {
                return null;
            }
        }

        /// <summary>
        /// Routes one mapping entry by its target: "state", the identifier ("id" or "key"), a
        /// system property, or else a warning. An empty target is skipped without a warning.
        /// </summary>
        void readMapping(string target, JToken from, JToken values = null)
        {
            if (string.IsNullOrEmpty(target))
            {
                return;
            }

            // List entry { "to": "state", "from": "STATUS", "values": [{ "code": "A", "state":
            // "Active" }] } sets StateColumn to "STATUS" and StateValues["A"] to "Active".
            if (target == "state")
            {
                // Wizard shape: { column, values: [{ code, state }] };
                // two-column shape: { column: "STATUS", values: { code: "state" } }.
                if (from is JObject fromObject)
                {
                    StateColumn = Text(fromObject["column"]);
                    // Values nested in the object form take precedence over the entry's own
                    // values.
                    values = fromObject["values"] ?? values;
                }
                else
                {
                    StateColumn = Text(from);
                }

                switch (values)
                {
                    case JArray list:
                        foreach (var entry in list.OfType<JObject>())
                        {
                            // The code falls back to "value" and the state to "name". An entry
                            // missing either one is skipped, and a repeated code overwrites the
                            // earlier state.
                            var raw = Text(entry["code"] ?? entry["value"]);
                            var state = Text(entry["state"] ?? entry["name"]);
                            if (raw != null && !string.IsNullOrEmpty(state))
                            {
                                StateValues[raw] = state;
                            }
                        }
                        break;
                    case JObject map:
                        foreach (var pair in map.Properties())
                        {
                            // Here the property name is the raw code, stored without trimming, and
                            // a blank state is skipped.
                            var state = Text(pair.Value);
                            if (!string.IsNullOrEmpty(state))
                            {
                                StateValues[pair.Name] = state;
                            }
                        }
                        break;
                }

                return;
            }

            // "id" and "key" both name the identifier column. The column
            // becomes the module's key — the wizard's shape,
            // `{ "to": "id", "from": <column> }` — when none is declared.
            if (target == "id" || target == "key")
            {
                // Parse reads "key" before the mapping, so a declared key always wins. Among
                // several id mappings only the first one is used.
                if (KeyColumns.Count == 0 && Text(from) != null)
                {
                    KeyColumns.Add(Text(from));
                }

                return;
            }

            // A target repeated later in the mapping overwrites the column set earlier.
            if (SystemTargets.Contains(target))
            {
                var column = Text(from);
                if (!string.IsNullOrEmpty(column))
                {
                    SystemColumns[target] = column;
                }

                return;
            }

            Warnings.Add("mapping target '" + target + "' is not a system property and was ignored.");
        }

        /// <summary>
        /// Each property of "fields" names a module field and gives the column that fills it.
        /// </summary>
        void readFields(JObject fields, ModuleShape module)
        {
            if (fields == null)
            {
                return;
            }

            foreach (var pair in fields.Properties())
            {
                var field = module.Find(pair.Name);
                if (field == null)
                {
                    Warnings.Add("field '" + pair.Name + "' is not in the module and was ignored.");
                    continue;
                }

                var column = Text(pair.Value);
                // A field with no FieldName, or a value that is blank or not a scalar, is skipped
                // without a warning.
                if (string.IsNullOrEmpty(field.FieldName) || column == null)
                {
                    continue;
                }

                if (field.Kind != ModuleFieldKind.Simple)
                {
                    Warnings.Add("field '" + field.Label + "' is not a simple field and was ignored.");
                    continue;
                }

                // Two JSON keys that resolve to the same field leave the column from the last one.
                FieldColumns[field.FieldName] = column;
            }
        }

        /// <summary>
        /// Each property of "tables" names a module Table field and holds that child table's
        /// settings object.
        /// </summary>
        void readChildren(JObject tables, ModuleShape module)
        {
            if (tables == null)
            {
                return;
            }

            foreach (var pair in tables.Properties())
            {
                // A value that is not an object gets the same warning as a name the module lacks.
                var child = pair.Value as JObject;
                var field = module.Find(pair.Name);
                if (field == null || child == null)
                {
                    Warnings.Add("table '" + pair.Name + "' is not a field of the module and was ignored.");
                    continue;
                }

                if (field.Kind != ModuleFieldKind.Table)
                {
                    Warnings.Add("field '" + field.Label + "' is not a Table field and was ignored.");
                    continue;
                }

                // ChildDefinition.Parse throws on a child it cannot accept, which stops the whole
                // Parse.
                Children.Add(ChildDefinition.Parse(field, child, Warnings));
            }
        }

        /// <summary>
        /// Accepts null, a single item or an array, where an item is a "column direction" string or
        /// an object; it returns pairs of column and descending flag, and never null.
        /// </summary>
        internal static List<KeyValuePair<string, bool>> ReadSort(JToken sort)
        {
            var result = new List<KeyValuePair<string, bool>>();
            if (sort == null || sort.Type == JTokenType.Null)
            {
                return result;
            }

            // A lone item is wrapped, so "date desc" gives one pair, ("date", true).
            var items = sort as JArray ?? new JArray(sort);
            foreach (var item in items)
            {
                if (item is JObject column)
                {
                    var name = Text(column["column"]);
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Only "desc", in any case, means descending; a missing or different
                        // direction sorts ascending.
                        result.Add(new KeyValuePair<string, bool>(name, string.Equals(Text(column["direction"]), "desc", StringComparison.OrdinalIgnoreCase)));
                    }

                    continue;
                }

                // Numbers, booleans and other non-string items are skipped.
                if (item.Type != JTokenType.String)
                {
                    continue;
                }

                // Splits on spaces: "lastChangeDate DESC" gives ("lastChangeDate", true), and a
                // third word is ignored. "Order Date desc" gives ("Order", false), so a column
                // name that contains a space needs the object form.
                var parts = item.ToString().Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                result.Add(new KeyValuePair<string, bool>(
                    parts[0],
                    parts.Length > 1 && string.Equals(parts[1], "desc", StringComparison.OrdinalIgnoreCase)));
            }

            return result;
        }

        /// <summary>
        /// Gathers every name this definition puts into SQL and throws once, listing all the
        /// invalid names together.
        /// </summary>
        void validateIdentifiers()
        {
            // Everything that is interpolated into SQL is validated here:
            // the module's column bindings arrive from the block and must
            // not be trusted to name SQL Server identifiers.
            var names = new List<string> { Schema, Table };
            names.AddRange(KeyColumns);
            names.AddRange(SystemColumns.Values);
            names.AddRange(FieldColumns.Values);
            names.AddRange(DefaultSort.Select(x => x.Key));
            // Schema and Table are always present, because Schema defaults to "dbo" and Parse has
            // already required a Table. The state column is optional.
            if (!string.IsNullOrEmpty(StateColumn))
            {
                names.Add(StateColumn);
            }

            foreach (var child in Children)
            {
                names.AddRange(child.Identifiers());
            }

            foreach (var header in Headers)
            {
                names.AddRange(header.Identifiers());
            }

            foreach (var computed in Computed)
            {
                names.Add(computed.Name);
                names.AddRange(computed.Operands);
                names.AddRange(computed.EmptyWhenZero);
            }

            // For example, with columns "Order-Date" and "1st", the message lists both: the first
            // for its hyphen, the second for its leading digit.
            var invalid = names.Where(x => !IsIdentifier(x)).ToList();
            if (invalid.Any())
            {
                throw new DatabaseSourceConfigurationException(
                    "not a valid table or column name: " + string.Join(", ", invalid.Select(x => "'" + x + "'")) + ".");
            }
        }

        /// <summary>
        /// Whether <paramref name="name"/> is a name a SQL Server query puts
        /// in its result: a letter or an underscore first, then letters,
        /// digits, underscore, space, $, # and @, at most
        /// <see cref="MaxIdentifierLength"/> characters.
        /// </summary>
        public static bool IsIdentifier(string name)
        {
            // "Order Date" and "_x$1" pass; "dbo.T" fails on the dot, and null or empty fails
            // before the pattern runs.
            return !string.IsNullOrEmpty(name) &&
                   name.Length <= MaxIdentifierLength &&
                   identifierPattern.IsMatch(name);
        }

        /// <summary>
        /// Clamps a JSON number to [min, max] while still a double, then truncates it, so 1e12
        /// becomes max without overflowing and 2.9 becomes 2. A missing or non-number token returns
        /// the fallback.
        /// </summary>
        static int boundedInt(JToken token, int fallback, int min, int max)
        {
            if (token?.Type != JTokenType.Integer && token?.Type != JTokenType.Float)
            {
                return fallback;
            }

            var value = (double)token;
            return (int)Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Numbers and booleans come back as their text. Objects, arrays, JSON null and blank text
        /// all give null, which callers use as "not given".
        /// </summary>
        internal static string Text(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Object || token.Type == JTokenType.Array)
            {
                return null;
            }

            var text = token.ToString().Trim();
            return text.Length == 0 ? null : text;
        }
    }

    /// <summary>
    /// One child table's rows: the join, the order, and which columns a
    /// row carries. Joined back through <see cref="Join"/> rather than
    /// filtered independently, so rows belonging to other instances can
    /// never appear here.
    /// </summary>
    public sealed class ChildDefinition
    {
        public string FieldName { get; private set; }
        public string FieldLabel { get; private set; }
        public string Schema { get; private set; }
        public string Table { get; private set; }
        public string KeyColumn { get; private set; }
        public List<KeyValuePair<string, string>> Join { get; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, bool>> OrderBy { get; } = new List<KeyValuePair<string, bool>>();
        public Dictionary<string, string> FieldColumns { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public int MaxRows { get; private set; } = 500;

        /// <summary>
        /// The field supplies the name and label; schema defaults to "dbo", table falls back to
        /// "view", and "key" is required.
        /// </summary>
        internal static ChildDefinition Parse(ModuleField field, JObject block, List<string> warnings)
        {
            var child = new ChildDefinition
            {
                FieldName = field.FieldName,
                FieldLabel = field.Label,
                Schema = SourceDefinition.Text(block["schema"]) ?? "dbo",
                Table = SourceDefinition.Text(block["table"]) ?? SourceDefinition.Text(block["view"]),
                KeyColumn = SourceDefinition.Text(block["key"])
            };

            if (string.IsNullOrEmpty(child.FieldName) || string.IsNullOrEmpty(child.Table) || string.IsNullOrEmpty(child.KeyColumn))
            {
                throw new DatabaseSourceConfigurationException(
                    "table '" + child.FieldLabel + "' needs \"table\" and \"key\".");
            }

            // Each property maps a child column (the name) to a parent column (the value); pairs
            // with a blank parent column are dropped.
            if (block["join"] is JObject join)
            {
                foreach (var pair in join.Properties())
                {
                    var parentColumn = SourceDefinition.Text(pair.Value);
                    if (!string.IsNullOrEmpty(parentColumn))
                    {
                        child.Join.Add(new KeyValuePair<string, string>(pair.Name, parentColumn));
                    }
                }
            }

            // The join is required, so every child query has at least one join column.
            if (child.Join.Count == 0)
            {
                throw new DatabaseSourceConfigurationException(
                    "table '" + child.FieldLabel + "' needs \"join\": { childColumn: parentColumn }.");
            }

            child.OrderBy.AddRange(SourceDefinition.ReadSort(block["orderBy"]));

            // Sub-field names are looked up among the Table field's SubFields; unknown names and
            // non-simple columns are warned about and skipped, while the rest are still kept.
            if (block["fields"] is JObject subFields)
            {
                foreach (var pair in subFields.Properties())
                {
                    var column = ModuleShape.Find(field.SubFields, pair.Name);
                    var sourceColumn = SourceDefinition.Text(pair.Value);
                    if (column == null || sourceColumn == null)
                    {
                        warnings.Add("column '" + pair.Name + "' is not in table '" + child.FieldLabel + "' and was ignored.");
                        continue;
                    }

                    if (column.Kind != ModuleFieldKind.Simple)
                    {
                        warnings.Add("column '" + column.Label + "' of table '" + child.FieldLabel + "' is not a simple field and was ignored.");
                        continue;
                    }

                    child.FieldColumns[column.FieldName] = sourceColumn;
                }
            }

            // Only a JSON integer counts, clamped to 1..5000, so 10000 becomes 5000; a float or a
            // string leaves 500.
            if (block["maxRows"] is JToken maxRows && maxRows.Type == JTokenType.Integer)
            {
                child.MaxRows = Math.Max(1, Math.Min(5000, (int)maxRows));
            }

            return child;
        }

        /// <summary>
        /// Yields every name validateIdentifiers must check; FieldName and FieldLabel are module
        /// names, not SQL names, so they are left out.
        /// </summary>
        internal IEnumerable<string> Identifiers()
        {
            yield return Schema;
            yield return Table;
            yield return KeyColumn;
            foreach (var pair in Join)
            {
                yield return pair.Key;
                yield return pair.Value;
            }

            foreach (var pair in OrderBy)
            {
                yield return pair.Key;
            }

            foreach (var column in FieldColumns.Values)
            {
                yield return column;
            }
        }
    }

    /// <summary>
    /// One parent table the module's rows need: read once per query, its
    /// columns attached to each row under the names the formulas use.
    /// </summary>
    public sealed class HeaderDefinition
    {
        public string Schema { get; private set; }
        public string Table { get; private set; }

        /// <summary>The columns the join matches on: a row column to a
        /// header column.</summary>
        public List<KeyValuePair<string, string>> Join { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>Which of the header's columns ride each row, named as
        /// the formulas name them.</summary>
        public List<KeyValuePair<string, string>> Columns { get; } =
            new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The header columns a returned row has to carry.
        /// </summary>
        public List<string> NotNull { get; } = new List<string>();

        /// <summary>
        /// A header table a returned row need not join to.
        /// </summary>
        public bool Optional { get; private set; }

        /// <summary>
        /// Returns null for a null block, so the array branch in SourceDefinition.Parse can throw
        /// its own message for an item that is not an object.
        /// </summary>
        internal static HeaderDefinition Parse(JObject block)
        {
            if (block == null)
            {
                return null;
            }

            var header = new HeaderDefinition
            {
                Schema = SourceDefinition.Text(block["schema"]) ?? "dbo",
                Table = SourceDefinition.Text(block["table"]) ?? SourceDefinition.Text(block["view"])
            };

            if (string.IsNullOrEmpty(header.Table))
            {
                throw new DatabaseSourceConfigurationException("\"header\" needs \"table\".");
            }

            // An absent or null value leaves Optional false; only a JSON boolean is accepted, so
            // the string "true" throws.
            if (block["optional"] is JToken optional && optional.Type != JTokenType.Null)
            {
                if (optional.Type != JTokenType.Boolean)
                {
                    throw new DatabaseSourceConfigurationException(
                        "\"header\" \"optional\" must be true or false.");
                }

                header.Optional = (bool)optional;
            }

            // Each name must be a non-empty JSON string and is kept exactly as written, without
            // trimming.
            if (block["notNull"] is JToken given && given.Type != JTokenType.Null)
            {
                if (!(given is JArray names) ||
                    names.Any(name => name.Type != JTokenType.String || string.IsNullOrEmpty((string)name)))
                {
                    throw new DatabaseSourceConfigurationException(
                        "\"header\" \"notNull\" must be a list of the header's columns: [ \"BatchNo\" ].");
                }

                header.NotNull.AddRange(names.Select(name => (string)name));
            }

            // Each property maps a row column (the name) to a header column (the value); pairs
            // with a blank value are dropped, and none left is an error.
            if (block["join"] is JObject join)
            {
                foreach (var pair in join.Properties())
                {
                    var parentColumn = SourceDefinition.Text(pair.Value);
                    if (!string.IsNullOrEmpty(parentColumn))
                    {
                        header.Join.Add(new KeyValuePair<string, string>(pair.Name, parentColumn));
                    }
                }
            }

            if (header.Join.Count == 0)
            {
                throw new DatabaseSourceConfigurationException(
                    "\"header\" needs \"join\": { column: headerColumn }.");
            }

            // A value that is neither an object nor an array adds no columns and ends in the
            // "needs columns" error.
            switch (block["columns"])
            {
                // { "GrossWeight": "GWt", "NetWeight": "Net" }: name to column.
                case JObject map:
                    foreach (var pair in map.Properties())
                    {
                        add(pair.Name, SourceDefinition.Text(pair.Value));
                    }
                    break;
                // [ "GWt", { "name": "Net", "column": "NWt" } ]: columns that
                // already carry the name every formula uses.
                case JArray list:
                    foreach (var item in list)
                    {
                        if (item is JObject inList)
                        {
                            add(SourceDefinition.Text(inList["name"]), SourceDefinition.Text(inList["column"]));
                        }
                        else
                        {
                            // A bare string serves as both the name and the column.
                            add(SourceDefinition.Text(item), SourceDefinition.Text(item));
                        }
                    }
                    break;
            }

            if (header.Columns.Count == 0)
            {
                throw new DatabaseSourceConfigurationException(
                    "\"header\" needs \"columns\": { name: headerColumn }.");
            }

            return header;

            // A pair missing its name or its column is skipped without a warning; a repeated name,
            // compared ignoring case, throws.
            void add(string name, string column)
            {
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(column))
                {
                    return;
                }

                if (header.Columns.Any(x => string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new DatabaseSourceConfigurationException(
                        "\"header\" names '" + name + "' twice.");
                }

                header.Columns.Add(new KeyValuePair<string, string>(name, column));
            }
        }

        /// <summary>
        /// Yields both the column names and their names as formulas use them, since each is checked
        /// as a SQL Server identifier; the NotNull names are checked too.
        /// </summary>
        internal IEnumerable<string> Identifiers()
        {
            yield return Schema;
            yield return Table;
            foreach (var pair in Join)
            {
                yield return pair.Key;
                yield return pair.Value;
            }

            foreach (var pair in Columns)
            {
                yield return pair.Key;
                yield return pair.Value;
            }

            foreach (var column in NotNull)
            {
                yield return column;
            }
        }
    }
}
