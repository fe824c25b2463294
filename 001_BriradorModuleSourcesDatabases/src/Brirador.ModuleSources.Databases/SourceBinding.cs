/*
 * Binds a SourceDefinition to the columns the catalog reports, so the module can read a database
 * table as its rows. SourceBinding.Bind first binds each header table and computed column into one
 * case-insensitive name lookup. It then resolves key, system, field, sort and state columns
 * through that lookup, and binds child tables last, because ChildBinding.Bind reads the parent's
 * finished Columns. Each binder gathers missing and unreadable columns and throws one
 * DatabaseSourceConfigurationException naming them together. Once bound, ColumnForPath,
 * SelectColumns and the date converters serve reads, and SourceKey joins or splits composite "_id"
 * values with backslash escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// A SourceDefinition bound to the database it maps, and the module it presents that
    /// database as: every column it will read, and the converters that turn a Mappings path
    /// into a column.
    /// </summary>
    public sealed class SourceBinding
    {
        /// <summary>
        /// A path with this prefix names a field column by the rest of the path:
        /// "Dynamic.Extension.Amount" looks up FieldColumns["Amount"].
        /// </summary>
        public const string ExtensionPrefix = "Dynamic.Extension.";

        /// <summary>
        /// The definition the binding was made from; Bind may add warnings to it when state names
        /// are not in the module.
        /// </summary>
        public SourceDefinition Definition { get; }
        public int ModuleId { get; }

        /// <summary>
        /// A new ObjectName is built from the definition's Schema and Table on each read.
        /// </summary>
        public ObjectName Object => new ObjectName(Definition.Schema, Definition.Table);
        /// <summary>
        /// Holds key columns in the order definition.KeyColumns lists them; a name that does not
        /// resolve is left out here but still makes Bind throw.
        /// </summary>
        public List<SourceColumn> KeyColumns { get; } = new List<SourceColumn>();
        /// <summary>
        /// Only the first key column, or null when there is none; ColumnForPath returns it for
        /// "_id" even when the key has several parts.
        /// </summary>
        public SourceColumn Key => KeyColumns.FirstOrDefault();
        /// <summary>
        /// Null when the definition names no state column, because the resolving lambda returns
        /// null for a null or empty name.
        /// </summary>
        public SourceColumn StateColumn { get; private set; }
        /// <summary>
        /// Keyed by system target (such as "title" or "createdDate"), compared ordinally; values
        /// are resolved columns.
        /// </summary>
        public Dictionary<string, SourceColumn> SystemColumns { get; } =
            new Dictionary<string, SourceColumn>(StringComparer.Ordinal);
        public Dictionary<string, SourceColumn> FieldColumns { get; } =
            new Dictionary<string, SourceColumn>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a raw value of the state column, compared case-insensitively, to the module state's
        /// Id and Name.
        /// </summary>
        public Dictionary<string, KeyValuePair<string, string>> States { get; } =
            new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only when there is no state column; it then carries the module's initial state for
        /// every row.
        /// </summary>
        public KeyValuePair<string, string>? StateWithoutColumn { get; private set; }
        /// <summary>Every column the module exposes, by name.</summary>
        public Dictionary<string, SourceColumn> Columns { get; private set; }
        /// <summary>
        /// In definition order, aliased "h", "h2", "h3" by position.
        /// </summary>
        public List<HeaderBinding> Headers { get; } = new List<HeaderBinding>();
        public List<ComputedBinding> Computed { get; } = new List<ComputedBinding>();
        /// <summary>
        /// True once any header or computed column is bound.
        /// </summary>
        public bool IsDerived => Headers.Count > 0 || Computed.Count > 0;
        public List<ChildBinding> Children { get; } = new List<ChildBinding>();

        /// <summary>The time zone the source's local dates are in.</summary>
        public TimeZoneInfo TimeZone => Definition.TimeZone;

        /// <summary>
        /// Private, so Bind is the only way to create a binding.
        /// </summary>
        private SourceBinding(SourceDefinition definition, int moduleId)
        {
            Definition = definition;
            ModuleId = moduleId;
        }

        /// <summary>Every database object the definition reads.</summary>
        public static List<ObjectName> ObjectsOf(SourceDefinition definition)
        {
            // Main table first, then header tables, then child tables; Distinct drops any object
            // named more than once, as ObjectName's equality judges it.
            var objects = new List<ObjectName> { new ObjectName(definition.Schema, definition.Table) };
            objects.AddRange(definition.Headers.Select(x => new ObjectName(x.Schema, x.Table)));
            objects.AddRange(definition.Children.Select(x => new ObjectName(x.Schema, x.Table)));
            return objects.Distinct().ToList();
        }

        /// <summary>
        /// A null module or catalog is replaced by an empty one. The order of steps matters:
        /// headers and computed columns enter the lookup before anything resolves through it,
        /// errors are raised before states are matched, and children come last because they join
        /// against Columns.
        /// </summary>
        public static SourceBinding Bind(SourceDefinition definition, ModuleShape module, SourceCatalog catalog)
        {
            module = module ?? new ModuleShape();
            catalog = catalog ?? new SourceCatalog();
            var binding = new SourceBinding(definition, module.ModuleId);

            // An empty column set is reported as a table that is absent or that the sign-in cannot
            // read; the two cases are not told apart.
            var columns = catalog.ColumnsOf(binding.Object);
            if (columns.Count == 0)
                throw new DatabaseSourceConfigurationException(
                    $"{definition.Schema}.{definition.Table} was not found, or the connection's sign-in cannot read it.");

            // One lookup across every column the module reads, header and computed columns included.
            var byName = new Dictionary<string, SourceColumn>(columns, StringComparer.OrdinalIgnoreCase);
            // Alias comes from position: index 0 gives "h", index 1 gives "h2". Header names are
            // checked against the main table's columns only, so byName takes each renamed header
            // column under its module name.
            for (var i = 0; i < definition.Headers.Count; i++)
            {
                var header = HeaderBinding.Bind(definition, definition.Headers[i], i == 0 ? "h" : "h" + (i + 1), columns,
                    catalog.ColumnsOf(new ObjectName(definition.Headers[i].Schema, definition.Headers[i].Table)));
                binding.Headers.Add(header);
                // mapped.Key is the renamed module column, added so key, system and field names
                // can refer to header columns.
                foreach (var mapped in header.Columns)
                    byName[mapped.Key.Name] = mapped.Key;
            }
            // Operands are checked against the main table alone, so a computed column cannot read
            // a header or another computed column. Its name is then checked case-insensitively
            // against everything in byName so far.
            foreach (var computed in definition.Computed)
            {
                var derived = ComputedBinding.Bind(computed, definition.Table, columns);
                if (byName.ContainsKey(computed.Name))
                    throw new DatabaseSourceConfigurationException($"\"computed\" name '{computed.Name}' repeats a column of the module; give it another name.");
                binding.Computed.Add(derived);
                byName[derived.Column.Name] = derived.Column;
            }

            var missing = new List<string>();
            var unreadable = new List<SourceColumn>();
            // Null or empty names yield null without being reported. A found column is returned
            // even when unreadable, so binding goes on and every problem is reported at once; each
            // missing name and unreadable column is recorded once.
            Func<string, SourceColumn> column = name =>
            {
                if (string.IsNullOrEmpty(name))
                    return null;
                if (byName.TryGetValue(name, out var value))
                {
                    if (!value.IsReadable && !unreadable.Contains(value))
                        unreadable.Add(value);
                    return value;
                }
                if (!missing.Contains(name))
                    missing.Add(name);
                return null;
            };

            // Unresolved key names are skipped here; the missing check below throws for them.
            foreach (var name in definition.KeyColumns)
            {
                var value = column(name);
                if (value != null)
                    binding.KeyColumns.Add(value);
            }
            // pair.Key is the system target and pair.Value the column name, so one column may
            // serve several targets.
            foreach (var pair in definition.SystemColumns)
            {
                var value = column(pair.Value);
                if (value != null)
                    binding.SystemColumns[pair.Key] = value;
            }
            foreach (var pair in definition.FieldColumns)
            {
                var value = column(pair.Value);
                if (value != null)
                    binding.FieldColumns[pair.Key] = value;
            }
            // Default sort columns are only validated, not stored. A legacy large-text column
            // throws at once, before missing columns are reported.
            foreach (var sort in definition.DefaultSort)
            {
                var value = column(sort.Key);
                if (value != null && value.IsLegacyLargeText)
                    throw new DatabaseSourceConfigurationException(
                        $"{definition.Table}.{value.Name} is {value.NativeType}, which cannot sort a listing.");
            }
            binding.StateColumn = column(definition.StateColumn);
            // Set before children are bound, since ChildBinding.Bind resolves the parent side of
            // each join through it.
            binding.Columns = byName;

            // All missing names go into one message, for example "dbo.Orders has no column
            // 'Total', 'Qty'."
            if (missing.Any())
            {
                var names = string.Join(", ", missing.Select(x => "'" + x + "'"));
                throw new DatabaseSourceConfigurationException(
                    $"{definition.Schema}.{definition.Table} has no column {names}.");
            }
            // Checked after missing names, so a definition with both problems first reports only
            // the missing ones.
            refuseUnreadable(definition.Table, unreadable);
            // StateColumn is null when none is defined, hence the filter; key and state values
            // cannot come from legacy large text.
            foreach (var value in binding.KeyColumns.Concat(new[] { binding.StateColumn }).Where(x => x != null))
                if (value.IsLegacyLargeText)
                    throw new DatabaseSourceConfigurationException(
                        $"{definition.Table}.{value.Name} is {value.NativeType}: a key or a state cannot be read from it.");

            // pair.Key is the raw column value and pair.Value the module state name, matched
            // case-insensitively. An unknown name only adds a warning, and rows with that value
            // get no state.
            if (binding.StateColumn != null)
            {
                foreach (var pair in definition.StateValues)
                {
                    var state = module.States.FirstOrDefault(x =>
                        string.Equals(x.Name, pair.Value, StringComparison.OrdinalIgnoreCase));
                    if (state == null)
                        definition.Warnings.Add($"state '{pair.Value}' is not in the module; rows with '{pair.Key}' show no state.");
                    else
                        binding.States[pair.Key] = new KeyValuePair<string, string>(state.Id, state.Name);
                }
            }
            else
            {
                // LastOrDefault means that when several states are marked initial, the last one
                // wins; an initial state without an Id leaves StateWithoutColumn null.
                var initial = module.States.LastOrDefault(x => x.Initial);
                if (initial != null && !string.IsNullOrEmpty(initial.Id))
                    binding.StateWithoutColumn = new KeyValuePair<string, string>(initial.Id, initial.Name);
            }

            // Each child table is looked up in the catalog separately, and its join is resolved
            // against this binding's finished Columns.
            foreach (var child in definition.Children)
                binding.Children.Add(ChildBinding.Bind(child, binding, catalog.ColumnsOf(new ObjectName(child.Schema, child.Table))));

            return binding;
        }

        /// <summary>
        /// Joins one clause per column with "; " and appends the closing sentence. Two columns give
        /// "T.a is &lt;type&gt;; T.b is of an unknown type, which Brirador cannot read; map no
        /// field to it.", where an empty NativeType reads as "of an unknown type".
        /// </summary>
        internal static void refuseUnreadable(string table, ICollection<SourceColumn> unreadable)
        {
            if (unreadable.Count == 0)
                return;
            throw new DatabaseSourceConfigurationException(string.Join("; ", unreadable.Select(x =>
                $"{table}.{x.Name} is {(string.IsNullOrEmpty(x.NativeType) ? "of an unknown type" : x.NativeType)}"))
                + ", which Brirador cannot read; map no field to it.");
        }

        /// <summary>
        /// A Mappings path that names the module's own fields, expressed as a system column key.
        /// Returns null for a path that is not one of them.
        /// </summary>
        public static string SystemTargetForPath(string path)
        {
            // Null becomes "" and falls to default. Matching is exact and case-sensitive; "Title"
            // and "Document.Title" both give "title".
            switch (path ?? "")
            {
                case "Document.DocumentId":                     return "documentId";
                case "Title":
                case "Document.Title":                          return "title";
                case "Document.Date":                           return "date";
                case "Audit.CreatedDate":                       return "createdDate";
                case "Audit.CreatedBy":                         return "createdBy";
                case "Audit.UpdatedDate":                       return "lastChangeDate";
                case "Audit.UpdatedBy":                         return "lastChangeBy";
                default:                                        return null;
            }
        }

        /// <summary>The source column a Mappings path reads; null when the path carries nothing of this module.</summary>
        public SourceColumn ColumnForPath(string path)
        {
            // Checked in order: "_id", the two state paths, system paths, then extension fields. A
            // system path whose target is not bound returns null rather than being tried as a
            // field.
            if (string.IsNullOrEmpty(path))
                return null;
            if (path == "_id")
                return Key;
            if (path == "LocusState.StateId" || path == "LocusState.Name")
                return StateColumn;
            var system = SystemTargetForPath(path);
            if (system != null)
                return SystemColumns.TryGetValue(system, out var value) ? value : null;
            // The field name is the text after the prefix, looked up ordinally, so case must match
            // the definition's field key.
            if (path.StartsWith(ExtensionPrefix, StringComparison.Ordinal) && FieldColumns.TryGetValue(path.Substring(ExtensionPrefix.Length), out var field))
                return field;
            return null;
        }

        /// <summary>Every source column the listing reads, each of them once.</summary>
        public List<SourceColumn> SelectColumns(ICollection<string> excludedFieldNames = null)
        {
            // Order is key, system, state, then fields. Exclusion matches module field names, not
            // column names. Grouping by column name case-insensitively keeps the first occurrence,
            // so a column used as both key and field appears once, in key position.
            var columns = new List<SourceColumn>(KeyColumns);
            columns.AddRange(SystemColumns.Values);
            if (StateColumn != null)
                columns.Add(StateColumn);
            columns.AddRange(FieldColumns
                .Where(x => excludedFieldNames == null || !excludedFieldNames.Contains(x.Key))
                .Select(x => x.Value));
            return columns
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .ToList();
        }

        /// <summary>A DateTime in the source's local time, with no zone of its own.</summary>
        public DateTime ToSourceLocal(DateTime value)
        {
            // Local values become UTC. Utc and Unspecified values are both taken to be UTC
            // already. Result Kind is always Unspecified.
            var utc = value.Kind == DateTimeKind.Local
                ? value.ToUniversalTime()
                : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            // A null zone means the source stores UTC; otherwise, for example, 12:00 UTC in a zone
            // at +02:00 gives 14:00.
            return TimeZone == null
                ? DateTime.SpecifyKind(utc, DateTimeKind.Unspecified)
                : DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZone), DateTimeKind.Unspecified);
        }

        /// <summary>A DateTime taken to be in the source's local time, as Universal.</summary>
        public DateTime ToUtc(DateTime sourceLocal)
        {
            // The inverse of ToSourceLocal; with no zone, the wall time is simply stamped Utc.
            if (TimeZone == null)
                return DateTime.SpecifyKind(sourceLocal, DateTimeKind.Utc);
            // Kind is forced to Unspecified because ConvertTimeToUtc throws when a Local or Utc
            // kind does not match the zone. Traced fallback: in a zone with base offset +01:00, a
            // skipped 02:30 gives 01:30 UTC.
            try
            {
                return DateTime.SpecifyKind(
                    TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(sourceLocal, DateTimeKind.Unspecified), TimeZone),
                    DateTimeKind.Utc);
            }
            catch (ArgumentException)
            {
                // A wall time the zone skips (a daylight-saving gap) is read at the zone's standard offset.
                return DateTime.SpecifyKind(sourceLocal - TimeZone.BaseUtcOffset, DateTimeKind.Utc);
            }
        }
    }

    /// <summary>Joins a module's key parts into the one "_id" a client writes back, and breaks one into its parts.</summary>
    public static class SourceKey
    {
        /// <summary>
        /// Backslashes are escaped before pipes, so the pipe's added backslash is not doubled.
        /// ["a|b", "c"] gives "a\|b|c", and a null part becomes an empty part.
        /// </summary>
        public static string Join(IEnumerable<string> values)
        {
            return string.Join("|", values.Select(x => (x ?? "").Replace("\\", "\\\\").Replace("|", "\\|")));
        }

        /// <summary>Null when "_id" is not "count" parts long.</summary>
        public static string[] Split(string id, int count)
        {
            // A backslash takes the next character literally, and an unescaped pipe ends a part.
            // "a\|b|c" with count 2 gives ["a|b", "c"], while "" gives one empty part.
            if (id == null)
                return null;
            var parts = new List<string>();
            var part = new StringBuilder();
            for (var i = 0; i < id.Length; i++)
                if (id[i] == '\\')
                {
                    // A trailing lone backslash escapes nothing, so the id is refused.
                    if (i + 1 == id.Length)
                        return null;
                    part.Append(id[++i]);
                }
                else if (id[i] == '|')
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else part.Append(id[i]);
            parts.Add(part.ToString());
            // A part count other than the key's count returns null instead of a partial key.
            return parts.Count == count ? parts.ToArray() : null;
        }
    }

    /// <summary>
    /// A header table joined to the lines of the source table.
    /// </summary>
    public sealed class HeaderBinding
    {
        public HeaderDefinition Definition { get; private set; }
        public ObjectName Object => new ObjectName(Definition.Schema, Definition.Table);
        /// <summary>Which header this is: "h", then "h2", "h3".</summary>
        public string Alias { get; private set; }
        /// <summary>The line column, the header column.</summary>
        public List<KeyValuePair<SourceColumn, SourceColumn>> Join { get; } = new List<KeyValuePair<SourceColumn, SourceColumn>>();
        /// <summary>The columns of the module this places, and the header column each is read from.</summary>
        public List<KeyValuePair<SourceColumn, SourceColumn>> Columns { get; } = new List<KeyValuePair<SourceColumn, SourceColumn>>();
        /// <summary>
        /// Header columns the definition lists by name under NotNull, resolved in the header table.
        /// </summary>
        public List<SourceColumn> NotNull { get; } = new List<SourceColumn>();

        /// <summary>
        /// lines is the main table's columns and headerColumns the header table's. Missing names
        /// are gathered as "table.column" and, like unreadable ones, reported together before the
        /// binding is returned.
        /// </summary>
        internal static HeaderBinding Bind(SourceDefinition definition, HeaderDefinition header, string alias,
            IDictionary<string, SourceColumn> lines, IDictionary<string, SourceColumn> headerColumns)
        {
            var bound = new HeaderBinding { Definition = header, Alias = alias };
            if (headerColumns == null || headerColumns.Count == 0)
                throw new DatabaseSourceConfigurationException(
                    $"{header.Schema}.{header.Table} (\"header\") was not found, or the connection's sign-in cannot read it.");
            var missing = new List<string>();
            var unreadable = new List<SourceColumn>();
            Func<IDictionary<string, SourceColumn>, string, string, SourceColumn> column = (columns, name, table) =>
            {
                if (columns.TryGetValue(name, out var value))
                {
                    if (!value.IsReadable)
                        unreadable.Add(value);
                    return value;
                }
                missing.Add(table + "." + name);
                return null;
            };
            // Both sides of each join pair are resolved even when one fails, so both can be
            // reported.
            foreach (var pair in header.Join)
            {
                var line = column(lines, pair.Key, definition.Table);
                var mine = column(headerColumns, pair.Value, header.Table);
                if (line != null && mine != null)
                    bound.Join.Add(new KeyValuePair<SourceColumn, SourceColumn>(line, mine));
            }
            foreach (var pair in header.Columns)
            {
                // A module name may not repeat a main-table column, as the lines dictionary
                // compares names.
                if (lines.ContainsKey(pair.Key))
                    throw new DatabaseSourceConfigurationException(
                        $"\"header\" name '{pair.Key}' repeats a column of {definition.Table}; give it another name.");
                var value = column(headerColumns, pair.Value, header.Table);
                if (value != null)
                    bound.Columns.Add(new KeyValuePair<SourceColumn, SourceColumn>(value.Renamed(pair.Key, value.Nullable || header.Optional), value));
            }
            foreach (var name in header.NotNull)
            {
                var value = column(headerColumns, name, header.Table);
                if (value != null)
                    bound.NotNull.Add(value);
            }
            // Missing columns are reported before unreadable ones.
            if (missing.Any())
                throw new DatabaseSourceConfigurationException(
                    "\"header\": no column " + string.Join(", ", missing.Select(x => "'" + x + "'")) + ".");
            SourceBinding.refuseUnreadable(header.Table, unreadable);
            return bound;
        }
    }

    /// <summary>
    /// A column of the source the listing computes from the number columns of one row.
    /// </summary>
    public sealed class ComputedBinding
    {
        public ComputedDefinition Definition { get; private set; }
        public SourceColumn Column { get; private set; }
        /// <summary>The columns of one row the value is computed from.</summary>
        public IReadOnlyList<SourceColumn> Operands { get; private set; }
        /// <summary>
        /// Operand columns resolved by the same checks as Operands.
        /// </summary>
        public IReadOnlyList<SourceColumn> EmptyWhenZero { get; private set; }
        public bool IsNonZero => Definition.IsNonZero;

        /// <summary>
        /// Unlike the other binders, the first missing or non-number column throws at once rather
        /// than being collected. The resulting column is a "bit" of CanonicalType.Bool when
        /// IsNonZero, otherwise a "decimal" of CanonicalType.Decimal.
        /// </summary>
        internal static ComputedBinding Bind(ComputedDefinition computed, string table,
            IDictionary<string, SourceColumn> tableColumns)
        {
            Func<string, SourceColumn> column = name =>
            {
                if (!tableColumns.TryGetValue(name, out var found))
                    throw new DatabaseSourceConfigurationException(
                        $"\"computed\" '{computed.Name}': {table} has no column '{name}'.");
                if (!found.IsNumeric)
                    throw new DatabaseSourceConfigurationException(
                        $"\"computed\" '{computed.Name}': {table}.{name} is not a number column.");
                return found;
            };
            return new ComputedBinding
            {
                Definition = computed,
                Operands = computed.Operands.Select(column).ToList(),
                EmptyWhenZero = computed.EmptyWhenZero.Select(column).ToList(),
                Column = computed.IsNonZero
                    ? new SourceColumn(computed.Name, "bit", CanonicalType.Bool, null, false, null, null)
                    : new SourceColumn(computed.Name, "decimal", CanonicalType.Decimal, null, true, null, null),
            };
        }
    }

    /// <summary>A side table a source table keeps, held beside the row.</summary>
    public sealed class ChildBinding
    {
        public ChildDefinition Definition { get; private set; }
        public ObjectName Object => new ObjectName(Definition.Schema, Definition.Table);
        /// <summary>
        /// The child table's key column, resolved from child.KeyColumn.
        /// </summary>
        public SourceColumn Key { get; private set; }
        /// <summary>The column of this table, the column of its parent that must match.</summary>
        public List<KeyValuePair<SourceColumn, SourceColumn>> Join { get; } = new List<KeyValuePair<SourceColumn, SourceColumn>>();
        public Dictionary<string, SourceColumn> FieldColumns { get; } = new Dictionary<string, SourceColumn>(StringComparer.Ordinal);
        /// <summary>
        /// Each sort column with the boolean the definition gives for it.
        /// </summary>
        public List<KeyValuePair<SourceColumn, bool>> OrderBy { get; } = new List<KeyValuePair<SourceColumn, bool>>();

        /// <summary>
        /// The parent side of each join resolves through parent.Columns, which includes header and
        /// computed columns. A missing parent column is named with the parent's table, and a
        /// missing child column with the child's.
        /// </summary>
        internal static ChildBinding Bind(ChildDefinition child, SourceBinding parent, IDictionary<string, SourceColumn> tableColumns)
        {
            var binding = new ChildBinding { Definition = child };
            if (tableColumns == null || tableColumns.Count == 0)
                throw new DatabaseSourceConfigurationException(
                    $"{child.Schema}.{child.Table} (table '{child.FieldLabel}') was not found, or the sign-in cannot read it.");
            var missing = new List<string>();
            var unreadable = new List<SourceColumn>();
            Func<IDictionary<string, SourceColumn>, string, string, SourceColumn> column = (columns, name, where) =>
            {
                if (columns.TryGetValue(name, out var value))
                {
                    if (!value.IsReadable)
                        unreadable.Add(value);
                    return value;
                }
                missing.Add(where + "." + name);
                return null;
            };
            binding.Key = column(tableColumns, child.KeyColumn, child.Table);
            foreach (var pair in child.Join)
            {
                var mine = column(tableColumns, pair.Key, child.Table);
                var other = column(parent.Columns, pair.Value, parent.Definition.Table);
                if (mine != null && other != null)
                    binding.Join.Add(new KeyValuePair<SourceColumn, SourceColumn>(mine, other));
            }
            foreach (var pair in child.FieldColumns)
            {
                var value = column(tableColumns, pair.Value, child.Table);
                if (value != null)
                    binding.FieldColumns[pair.Key] = value;
            }
            foreach (var sort in child.OrderBy)
            {
                var value = column(tableColumns, sort.Key, child.Table);
                if (value != null)
                    binding.OrderBy.Add(new KeyValuePair<SourceColumn, bool>(value, sort.Value));
            }
            if (missing.Any())
                throw new DatabaseSourceConfigurationException(
                    $"table '{child.FieldLabel}': no column " + string.Join(", ", missing.Select(x => "'" + x + "'")) + ".");
            SourceBinding.refuseUnreadable(child.Table, unreadable);
            // A legacy large-text column may be read as a field but not as the key, a child-side
            // join column or a sort column; the null filter skips an unresolved key.
            var blob = new[] { binding.Key }
                .Concat(binding.Join.Select(x => x.Key))
                .Concat(binding.OrderBy.Select(x => x.Key))
                .FirstOrDefault(x => x != null && x.IsLegacyLargeText);
            if (blob != null)
                throw new DatabaseSourceConfigurationException(
                    $"table '{child.FieldLabel}': {child.Table}.{blob.Name} is {blob.NativeType}, which cannot key, join or sort rows.");
            return binding;
        }

        /// <summary>Every column the child table is read with, the join and key once each.</summary>
        public List<SourceColumn> SelectColumns()
        {
            // Key first, then the child side of each join, then field columns. Grouping by name
            // case-insensitively keeps the first occurrence, so a column used as both key and join
            // appears once.
            var columns = new List<SourceColumn> { Key };
            columns.AddRange(Join.Select(x => x.Key));
            columns.AddRange(FieldColumns.Values);
            return columns
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .ToList();
        }
    }
}
