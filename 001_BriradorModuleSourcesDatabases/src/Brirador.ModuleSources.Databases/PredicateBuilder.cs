using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// Turns a module's filter - <c>{ path: value | { $op: value } }</c>, <c>$and</c> and <c>$or</c> - into a plan's
    /// <see cref="Predicate"/>. Every path is resolved through the binding and every value becomes a parameter
    /// of the plan, typed the way its column is; rows match as <see cref="MongoScalar"/> would match them, nulls
    /// included. What the source cannot apply throws <see cref="DatabaseSourceUnsupportedFilterException"/>.
    /// </summary>
    public sealed class PredicateBuilder
    {
        private const string StateId = "LocusState.StateId";
        private const string StateName = "LocusState.Name";

        private static readonly Dictionary<string, string> comparisons = new Dictionary<string, string>
        {
            { "$eq", "=" }, { "$gt", ">" }, { "$gte", ">=" }, { "$lt", "<" }, { "$lte", "<=" }
        };

        private readonly SourceBinding binding;
        private readonly ReadPlan plan;
        private readonly Dictionary<ChildBinding, int> tables = new Dictionary<ChildBinding, int>();

        public PredicateBuilder(SourceBinding binding, ReadPlan plan)
        {
            this.binding = binding;
            this.plan = plan;
        }

        /// <summary>The filters and the base filters, both to hold. <see cref="ConstPredicate.False"/> itself when no row can match.</summary>
        public Predicate Build(JObject filters, JObject baseFilters = null)
        {
            int parametersBefore = plan.Parameters.Count;
            int tablesBefore = plan.Tables.Count;
            Predicate where = all(new[] { document(baseFilters), document(filters) });

            // A filter decided without the database asks it nothing.
            if (where is ConstPredicate)
            {
                plan.Parameters.RemoveRange(parametersBefore, plan.Parameters.Count - parametersBefore);
                plan.Tables.RemoveRange(tablesBefore, plan.Tables.Count - tablesBefore);
            }

            return where;
        }

        private Predicate document(JObject filter)
        {
            List<Predicate> items = new List<Predicate>();
            foreach (JProperty entry in filter?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                if (entry.Name == "$and" || entry.Name == "$or")
                {
                    JArray list = entry.Value as JArray;
                    if (list == null || list.Count == 0 || list.Any(x => !(x is JObject)))
                    {
                        throw unsupported(null, entry.Name);
                    }

                    List<Predicate> parts = list.Select(x => document((JObject)x)).ToList();
                    items.Add(entry.Name == "$and" ? all(parts) : any(parts));
                }
                else if (entry.Name.StartsWith("$", StringComparison.Ordinal))
                {
                    throw unsupported(null, entry.Name);
                }
                else
                {
                    items.Add(field(entry.Name, entry.Value));
                }
            }

            return all(items);
        }

        private Predicate field(string path, JToken condition)
        {
            if (path == StateId || path == StateName)
            {
                if (binding.StateColumn != null)
                {
                    return state(path, condition);
                }

                KeyValuePair<string, string>? initial = binding.StateWithoutColumn;
                return constant(path, condition, initial == null ? null : new JValue(path == StateId ? initial.Value.Key : initial.Value.Value));
            }

            if (path == "_id" && binding.KeyColumns.Count > 1)
            {
                return all(operators(path, condition).Select(x => compositeKey(path, x.Key, x.Value)).ToList());
            }

            SourceColumn column = binding.ColumnForPath(path);
            if (column != null)
            {
                return all(operators(path, condition).Select(x => item(path, column, x.Key, x.Value, condition, -1)).ToList());
            }

            foreach (ChildBinding child in binding.Children)
            {
                string prefix = SourceBinding.ExtensionPrefix + child.Definition.FieldName;
                if (path == prefix || path.StartsWith(prefix + ".", StringComparison.Ordinal))
                {
                    string name = path.Length > prefix.Length ? path.Substring(prefix.Length + 1) : null;
                    SourceColumn inner;
                    if (name == "id")
                    {
                        inner = child.Key;
                    }
                    else if (name == null || !child.FieldColumns.TryGetValue(name, out inner))
                    {
                        throw unsupported(path, opOf(condition));
                    }

                    return childCondition(path, child, inner, condition);
                }
            }

            // A path the source does not read is missing from every row.
            return constant(path, condition, null);
        }

        /// <summary>One operator on one column, of the row (table -1) or of an EXISTS table.</summary>
        private Predicate item(string path, SourceColumn column, string op, JToken value, JToken condition, int table)
        {
            switch (op)
            {
                case "$eq":
                case "$gt":
                case "$gte":
                case "$lt":
                case "$lte":
                    if (op == "$eq" && value.Type == JTokenType.Null)
                    {
                        return new NullPredicate(column.Name, true);
                    }

                    notLargeText(path, column, op);
                    if (value.Type == JTokenType.Null)
                    {
                        return op == "$gte" || op == "$lte" ? new NullPredicate(column.Name, true) : (Predicate)ConstPredicate.False;
                    }

                    string name = parameter(column, value, table);
                    return name == null ? (Predicate)ConstPredicate.False : new ComparePredicate(column.Name, comparisons[op], name);
                case "$ne":
                    return negate(column, item(path, column, "$eq", value, condition, table), matchesNull(path, op, new JObject { { "$eq", value } }));
                case "$in":
                {
                    JArray list = value as JArray;
                    if (list == null || list.Any(x => x is JContainer))
                    {
                        throw unsupported(path, op);
                    }

                    notLargeText(path, column, op);
                    List<string> names = list.Where(x => x.Type != JTokenType.Null).Select(x => parameter(column, x, table)).Where(x => x != null).ToList();
                    Predicate found = names.Count == 0 ? ConstPredicate.False
                        : names.Count == 1 ? new ComparePredicate(column.Name, "=", names[0]) : (Predicate)new InPredicate(column.Name, names);
                    return list.Any(x => x.Type == JTokenType.Null) ? any(new[] { new NullPredicate(column.Name, true), found }) : found;
                }
                case "$nin":
                    return negate(column, item(path, column, "$in", value, condition, table), matchesNull(path, op, new JObject { { "$in", value } }));
                case "$regex":
                {
                    string options = (condition as JObject)?["$options"]?.ToString() ?? "";
                    if (options.Any(x => x != 'i'))
                    {
                        throw unsupported(path, "$options");
                    }

                    string pattern = value.Type == JTokenType.String && column.IsText ? like((string)value) : null;
                    if (pattern == null)
                    {
                        throw unsupported(path, op);
                    }

                    return new LikePredicate(column.Name, add(column, pattern, table), options.Contains('i'));
                }
                case "$exists":
                    if (value.Type != JTokenType.Boolean)
                    {
                        throw unsupported(path, op);
                    }

                    return new NullPredicate(column.Name, !(bool)value);
                case "$not":
                    Predicate inner = all(operators(path, value).Select(x => item(path, column, x.Key, x.Value, value, table)).ToList());
                    return negate(column, inner, matchesNull(path, op, value));
                default:
                    throw unsupported(path, op);
            }
        }

        /// <summary>
        /// Not <paramref name="predicate"/>, two-valued: a null column is matched the way the filter matches a
        /// missing value, not left out by the database's unknown.
        /// </summary>
        private static Predicate negate(SourceColumn column, Predicate predicate, bool nullMatches)
        {
            if (predicate is ConstPredicate constant)
            {
                return constant.Value ? ConstPredicate.False : ConstPredicate.True;
            }

            if (predicate is NullPredicate nulls)
            {
                return new NullPredicate(nulls.Column, !nulls.IsNull);
            }

            if (nullMatches)
            {
                return new GuardPredicate(column.Name, new NotPredicate(predicate));
            }

            InPredicate among = predicate as InPredicate;
            return among != null ? new NullOrNotInPredicate(among.Column, among.Parameters) : (Predicate)new NotPredicate(new GuardPredicate(column.Name, predicate));
        }

        /// <summary>A state, by its id or its name, as the raw codes that carry it; a row with no code the
        /// source maps has no state.</summary>
        private Predicate state(string path, JToken condition)
        {
            bool byName = path == StateName;
            Func<JToken, bool> matches = value => MongoScalar.Matches(value, condition) ?? throw unsupported(path, opOf(condition));
            bool none = matches(JValue.CreateNull());

            // Where a row with no state matches, the codes that do not; otherwise the codes that do.
            List<string> names = binding.States
                .Where(x => matches(new JValue(byName ? x.Value.Value : x.Value.Key)) != none)
                .Select(x => parameter(binding.StateColumn, new JValue(x.Key), -1))
                .Where(x => x != null)
                .ToList();

            string column = binding.StateColumn.Name;
            if (none)
            {
                return names.Count == 0 ? ConstPredicate.True : (Predicate)new NullOrNotInPredicate(column, names);
            }

            return names.Count == 0 ? ConstPredicate.False
                : names.Count == 1 ? new ComparePredicate(column, "=", names[0]) : (Predicate)new InPredicate(column, names);
        }

        /// <summary>A condition on a value every row has alike.</summary>
        private static Predicate constant(string path, JToken condition, JToken value)
        {
            bool? matched = MongoScalar.Matches(value, condition);
            if (matched == null)
            {
                throw unsupported(path, opOf(condition));
            }

            return matched.Value ? ConstPredicate.True : ConstPredicate.False;
        }

        /// <summary>The "_id" of a key of several columns: its parts, each to its column.</summary>
        private Predicate compositeKey(string path, string op, JToken value)
        {
            Func<JToken, Predicate> equals = id =>
            {
                string[] parts = SourceKey.Split(id.Type == JTokenType.String ? (string)id : null, binding.KeyColumns.Count);
                return parts == null ? ConstPredicate.False
                    : all(binding.KeyColumns.Select((column, i) => item(path, column, "$eq", new JValue(parts[i]), null, -1)).ToList());
            };
            Func<Predicate, Predicate> not = x => x is ConstPredicate c ? (c.Value ? ConstPredicate.False : ConstPredicate.True) : new NotPredicate(x);

            switch (op)
            {
                case "$eq": return equals(value);
                case "$ne": return not(equals(value));
                case "$in":
                case "$nin":
                    if (!(value is JArray list))
                    {
                        throw unsupported(path, op);
                    }

                    Predicate found = any(list.Select(equals).ToList());
                    return op == "$in" ? found : not(found);
                default:
                    throw unsupported(path, op);
            }
        }

        /// <summary>A condition on a column of a child table: some row of the table matches it.</summary>
        private Predicate childCondition(string path, ChildBinding child, SourceColumn column, JToken condition)
        {
            List<Predicate> items = new List<Predicate>();
            foreach (KeyValuePair<string, JToken> op in operators(path, condition))
            {
                switch (op.Key)
                {
                    case "$ne":
                        items.Add(new NotPredicate(childCondition(path, child, column, new JObject { { "$eq", op.Value } })));
                        continue;
                    case "$nin":
                        items.Add(new NotPredicate(childCondition(path, child, column, new JObject { { "$in", op.Value } })));
                        continue;
                    case "$not":
                        items.Add(new NotPredicate(childCondition(path, child, column, op.Value)));
                        continue;
                }

                // Whether a table with no such row matches a null is not asked of a child table.
                if (op.Key == "$exists" || op.Value.Type == JTokenType.Null || op.Value is JArray list && list.Any(x => x.Type == JTokenType.Null))
                {
                    throw unsupported(path, op.Key);
                }

                int table;
                if (!tables.TryGetValue(child, out table))
                {
                    table = plan.Tables.Count;
                }

                Predicate row = item(path, column, op.Key, op.Value, condition, table);
                if (row == ConstPredicate.False)
                {
                    return row;
                }

                if (!tables.ContainsKey(child))
                {
                    tables[child] = table;
                    PlanTable joined = new PlanTable { Object = child.Object };
                    joined.Join.AddRange(child.Join.Select(x => new KeyValuePair<string, string>(x.Key.Name, x.Value.Name)));
                    plan.Tables.Add(joined);
                }

                items.Add(new ExistsPredicate(table, row is ConstPredicate ? null : row));
            }

            return all(items.Select(x => x is NotPredicate not && not.Item is ConstPredicate c ? (c.Value ? ConstPredicate.False : ConstPredicate.True) : x).ToList());
        }

        /// <summary>A parameter holding the value as the column's type; null when no value of the column can equal it.</summary>
        private string parameter(SourceColumn column, JToken value, int table)
        {
            object typed = valueOf(column, value);
            return typed == null ? null : add(column, typed, table);
        }

        private string add(SourceColumn column, object value, int table)
        {
            string name = "@p" + plan.Parameters.Count.ToString(CultureInfo.InvariantCulture);
            plan.Parameters.Add(new PlanParameter
            {
                Name = name,
                Value = PlanValue.FromClr(value),
                Scope = table < 0 ? PlanParameter.ScopeRow : PlanParameter.ScopeTable(table),
                Column = column.Name
            });
            return name;
        }

        /// <summary>
        /// The filter's value as the column's type. Text is read as the column's type too, since a key travels as
        /// text; a date is a moment, compared in the source's own time.
        /// </summary>
        private object valueOf(SourceColumn column, JToken token)
        {
            string text = token.Type == JTokenType.String ? (string)token : null;
            try
            {
                switch (column.Type)
                {
                    case CanonicalType.Text:
                    case CanonicalType.Json:
                    case CanonicalType.Enum:
                        return text;
                    case CanonicalType.Int:
                    case CanonicalType.BigInt:
                    case CanonicalType.Decimal:
                    case CanonicalType.Float:
                        if (column.IsApproximateNumeric && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer))
                        {
                            return (double)token;
                        }

                        decimal number = text == null ? (decimal)token : decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                        if (column.IsApproximateNumeric)
                        {
                            return (double)number;
                        }

                        if (column.IsInteger && number == decimal.Truncate(number) && number >= long.MinValue && number <= long.MaxValue)
                        {
                            return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : (long)number;
                        }

                        return number;
                    case CanonicalType.Bool:
                        return text == null ? (bool)token : bool.Parse(text);
                    case CanonicalType.Date:
                    case CanonicalType.DateTime:
                        return binding.ToSourceLocal(instant(token, text));
                    case CanonicalType.DateTimeOffset:
                        return new DateTimeOffset(instant(token, text));
                    case CanonicalType.Guid:
                        return Guid.Parse(text);
                    case CanonicalType.Time:
                        return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
            }

            return null;
        }

        private static DateTime instant(JToken token, string text)
        {
            object raw = token.Type == JTokenType.Date
                ? ((JValue)token).Value
                : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            if (raw is DateTimeOffset offset)
            {
                return offset.UtcDateTime;
            }

            DateTime date = (DateTime)raw;
            return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }

        /// <summary>
        /// A regular expression as a LIKE pattern, <c>\</c> the escape: literal characters, <c>.</c>, <c>.*</c> and the
        /// <c>^</c> and <c>$</c> anchors. Null for anything else.
        /// </summary>
        private static string like(string regex)
        {
            StringBuilder pattern = new StringBuilder();
            int i = regex.StartsWith("^", StringComparison.Ordinal) ? 1 : 0;
            bool anchored = false;
            for (; i < regex.Length; i++)
            {
                char c = regex[i];
                if (c == '\\')
                {
                    if (++i == regex.Length || char.IsLetterOrDigit(regex[i]))
                    {
                        return null;
                    }

                    c = regex[i];
                }
                else if (c == '.')
                {
                    bool many = i + 1 < regex.Length && regex[i + 1] == '*';
                    pattern.Append(many ? '%' : '_');
                    i += many ? 1 : 0;
                    continue;
                }
                else if (c == '$' && i == regex.Length - 1)
                {
                    anchored = true;
                    continue;
                }
                else if ("^$*+?()[]{}|".IndexOf(c) >= 0)
                {
                    return null;
                }

                // SQL Server reads [ as a set, and Firebird takes no escape before it.
                if (c == '[')
                {
                    return null;
                }

                if (c == '%' || c == '_' || c == '\\')
                {
                    pattern.Append('\\');
                }

                pattern.Append(c);
            }

            return (regex.StartsWith("^", StringComparison.Ordinal) ? "" : "%") + pattern + (anchored ? "" : "%");
        }

        /// <summary>The operators of a condition: <c>{ $op: value, … }</c>, or a plain value as <c>$eq</c>.</summary>
        private static List<KeyValuePair<string, JToken>> operators(string path, JToken condition)
        {
            JObject operators = condition as JObject;
            if (operators == null && !(condition is JArray))
            {
                return new List<KeyValuePair<string, JToken>> { new KeyValuePair<string, JToken>("$eq", condition) };
            }

            if (operators == null || !operators.Properties().Any() || operators.Properties().Any(x => !x.Name.StartsWith("$", StringComparison.Ordinal)))
            {
                throw unsupported(path, "$eq");
            }

            return operators.Properties().Where(x => x.Name != "$options").Select(x => new KeyValuePair<string, JToken>(x.Name, x.Value)).ToList();
        }

        private static bool matchesNull(string path, string op, JToken condition)
        {
            return MongoScalar.Matches(JValue.CreateNull(), condition) ?? throw unsupported(path, op);
        }

        private static void notLargeText(string path, SourceColumn column, string op)
        {
            if (column.IsLegacyLargeText)
            {
                throw unsupported(path, op);
            }
        }

        private static string opOf(JToken condition)
        {
            JObject operators = condition as JObject;
            return operators != null && operators.Properties().Any() ? operators.Properties().First().Name : "$eq";
        }

        private static Predicate all(IList<Predicate> items)
        {
            if (items.Any(x => x == ConstPredicate.False))
            {
                return ConstPredicate.False;
            }

            List<Predicate> kept = items.Where(x => x != ConstPredicate.True).ToList();
            return kept.Count == 0 ? ConstPredicate.True : kept.Count == 1 ? kept[0] : new AndPredicate(kept);
        }

        private static Predicate any(IList<Predicate> items)
        {
            if (items.Any(x => x == ConstPredicate.True))
            {
                return ConstPredicate.True;
            }

            List<Predicate> kept = items.Where(x => x != ConstPredicate.False).ToList();
            return kept.Count == 0 ? ConstPredicate.False : kept.Count == 1 ? kept[0] : new OrPredicate(kept);
        }

        private static DatabaseSourceUnsupportedFilterException unsupported(string path, string op)
        {
            return new DatabaseSourceUnsupportedFilterException(path, op);
        }
    }
}
