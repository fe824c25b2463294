/*
 * Checks a read plan before it runs and throws PlanRefusedException, tagged "validation", "policy"
 * or "notShared", at the first problem found. CheckObjects asks a caller-supplied function how
 * each object the plan reads is set up. Check first builds a PlanScope from the catalogue, because
 * every later step resolves column names through it. It then checks parameters, the rules of the
 * plan's kind, selected and ordered columns, EXISTS joins, the filter tree, paging and any
 * summary. PlanScope keeps column maps for the plan's row, for each EXISTS table by index and for
 * a nested read's child table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// The shape of a plan, checked: every object it reads set up and shared, every column
    /// a known column of it, every value typed the way its column is.
    /// </summary>
    public static class PlanCheck
    {
        private static readonly Regex parameterName = new Regex("^@[pj][0-9]{1,5}$");
        private static readonly Regex alias = new Regex("^h[0-9]{0,3}$");

        /// <summary>How many objects a described list names at most.</summary>
        public const int MaxDescribedObjects = 64;

        /// <summary>How deep a filter may be nested.</summary>
        public const int MaxPredicateDepth = 64;

        /// <summary>The most rows one page may take.</summary>
        public const int MaxPageSize = 5000;

        /// <summary>Every object a plan reads, refused when one is not set up or not shared.</summary>
        public static void CheckObjects(ReadPlan plan, Func<ObjectName, ObjectAccess> access)
        {
            // A null plan is refused before any object is looked up or the access function is
            // called.
            if (plan == null)
            {
                throw new PlanRefusedException("validation", "A plan is required.");
            }
            var objects = plan.Objects();
            if (objects.Count == 0)
            {
                throw new PlanRefusedException("validation", "The plan reads no object.");
            }
            // Not-shared objects are noted rather than thrown at once, so the loop still checks
            // every name and set-up state. A not-set-up object later in the list therefore wins
            // over an earlier not-shared one.
            bool any = false;
            foreach (var name in objects)
            {
                // Names are checked as identifiers before the access function sees them, so the
                // callback only ever gets valid schema and object names.
                if (!SourceDefinition.IsIdentifier(name.Schema) || !SourceDefinition.IsIdentifier(name.Name))
                {
                    throw new PlanRefusedException("validation", "The plan names an object that is not a valid name.");
                }
                var declared = access(name);
                if (declared == ObjectAccess.NotSetUp)
                {
                    throw new PlanRefusedException("policy", "The plan reads " + name + ", which is not set up for this connection.");
                }
                if (declared == ObjectAccess.NotShared)
                {
                    any = true;
                }
            }
            if (any)
            {
                // Uses its own "notShared" category, which is separate from "policy" for objects
                // that are not set up.
                throw new PlanRefusedException("notShared", "This data is not shared from the PC: the Brirador Connector's owner has not ticked a table it reads.");
            }
        }

        /// <summary>
        /// The plan, checked against the connector's catalogue: every object and column
        /// it names known, every column read, compared or summarised of a type that can
        /// be, and every parameter typed the way the column it meets is.
        /// </summary>
        /// <returns>The shape of the plan.</returns>
        public static PlanScope Check(ReadPlan plan, SourceCatalog catalog)
        {
            // Throws here if the plan's table, a header table or an EXISTS table has no readable
            // columns, or if a header or computed column is malformed.
            var scope = PlanScope.Of(plan, catalog);
            // Runs before the loop below, which relies on every parameter having a unique valid
            // name and a non-null Value.
            checkParameters(plan);
            foreach (var parameter in plan.Parameters)
            {
                SourceColumn met;
                // The scope string picks the column map. "row" and "children" are literal, and
                // "table:N" is parsed with NumberStyles.None. So "table:2" gives index 2, while
                // "table:-1" or "table: 2" fail to parse and reach the refusal. An out-of-range N
                // is refused by RequireTable, and a null Column becomes "", which is reported as a
                // missing column.
                if (parameter.Scope == "row") { met = scope.RequireRow(parameter.Column ?? ""); }
                else if (parameter.Scope == "children") { met = scope.RequireChildren(parameter.Column ?? ""); }
                else if (parameter.Scope != null && parameter.Scope.StartsWith("table:", StringComparison.Ordinal) && int.TryParse(parameter.Scope.Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out int index)) { met = scope.RequireTable(index, parameter.Column ?? ""); }
                else { throw invalid("Parameter " + parameter.Name + " names no scope."); }
                // Every parameter is typed against the column it declares, whether or not a filter
                // uses it. Filters recheck it against the column they actually meet.
                checkValue(parameter, met, false);
            }
            switch (plan.Kind)
            {
                // Describe and Children plans return from inside the switch, so none of the row,
                // paging or summary checks below apply to them.
                case PlanKind.Describe:
                    if (plan.Describe.Count == 0 || plan.Describe.Count > MaxDescribedObjects) { throw invalid("A described list holds 1 to " + MaxDescribedObjects + " objects."); }
                    if (plan.Parameters.Count > 0) { throw invalid("A described list takes no parameters."); }
                    return scope;
                case PlanKind.Children: checkChildren(plan, scope); return scope;
                case PlanKind.Rows:
                case PlanKind.One:
                case PlanKind.Summary:
                    break;
                default: throw invalid("Unknown plan kind.");
            }
            // Selected names resolve against the row map, which includes header columns and
            // computed columns added by PlanScope.Of.
            foreach (var selected in plan.Select)
            {
                scope.RequireRow(selected);
            }
            // Only a summary may select nothing, and checkSummary later insists that it does.
            if (plan.Kind != PlanKind.Summary && plan.Select.Count == 0)
            {
                throw invalid("The plan selects no column.");
            }
            foreach (var order in plan.OrderBy)
            {
                // Each order column must be readable and not legacy large text.
                notLargeText(scope.RequireRow(order.Column), "sort");
            }
            // Index t matches the order in which PlanScope.Of added the table maps. Each join pair
            // maps a column of table t (Key) to a row column (Value).
            for (var t = 0; t < plan.Tables.Count; t++)
            {
                if (plan.Tables[t].Join.Count == 0)
                {
                    throw invalid("An EXISTS table needs its join.");
                }
                foreach (var on in plan.Tables[t].Join)
                {
                    scope.RequireTable(t, on.Key);
                    scope.RequireRow(on.Value);
                }
            }
            // A missing filter counts as always true; table -1 means the row scope, and depth
            // starts at 0.
            checkPredicate(plan.Where ?? ConstPredicate.True, plan, scope, -1, 0);
            if (plan.Kind == PlanKind.Rows)
            {
                // Applies only to Rows plans. Take 5000 with offset 0 passes, while Take 0, Take
                // 5001 or offset -1 is refused.
                if (plan.Take < 1 || plan.Take > MaxPageSize || plan.Offset < 0)
                {
                    throw invalid("A page takes 1 to " + MaxPageSize + " rows from an offset of 0 or more.");
                }
                if (plan.OrderBy.Count == 0) { throw invalid("A page needs an order."); }
            }
            // One and Rows plans must carry neither a Summary nor a Children part.
            if (plan.Kind == PlanKind.Summary)
            {
                checkSummary(plan, scope);
            }
            else if (plan.Summary != null || plan.Children != null)
            {
                throw invalid("A row read carries no summary or nested read.");
            }
            return scope;
        }

        /// <summary>
        /// Caps the count at ReadPlan.MaxParameters, then requires each name to match the pattern
        /// and be unique under ordinal comparison, with a non-null Value.
        /// </summary>
        static void checkParameters(ReadPlan plan)
        {
            if (plan.Parameters.Count > ReadPlan.MaxParameters) { throw invalid("Too many parameters."); }
            var named = new HashSet<string>(StringComparer.Ordinal);
            foreach (var param in plan.Parameters)
            {
                // HashSet.Add returns false on a repeat, so "@p1" given twice is refused here.
                if (param.Name == null || !parameterName.IsMatch(param.Name)
                    || !named.Add(param.Name)) { throw invalid("A parameter is named @p0, @j0, … once each."); }
                if (param.Value == null) { throw invalid("Parameter " + param.Name + " has no value."); }
            }
        }

        /// <summary>
        /// Validates a Summary plan's aggregate, groups and value column. Select and OrderBy must
        /// both be empty.
        /// </summary>
        static void checkSummary(ReadPlan plan, PlanScope scope)
        {
            var summary = plan.Summary;
            if (summary == null || !PlanSummary.Aggregates.Contains(summary.Aggregate))
            {
                throw invalid("A summary's aggregate is count, sum, ave, min or max.");
            }
            if (plan.Select.Count > 0 || plan.OrderBy.Count > 0)
            {
                throw invalid("A summary selects and orders by its groups only.");
            }
            if (summary.Breakdown != null && summary.Group == null)
            {
                throw invalid("A breakdown needs a group.");
            }
            // Group and Breakdown get the same checks, and nulls are skipped. A bucket is allowed
            // only from PlanSummary.Buckets and only on a naive date-time column.
            foreach (var group in new[] { summary.Group, summary.Breakdown }.Where(x => x != null))
            {
                notLargeText(scope.RequireRow(group.Column), "group");
                if (group.Bucket != null && (!PlanSummary.Buckets.Contains(group.Bucket) || !scope.RequireRow(group.Column).IsNaiveDateTime))
                {
                    throw invalid("A time group is day, week or month of a date column.");
                }
            }
            // The group count bound applies only when grouped: Take 1 to 5001 passes, and the Take
            // of an ungrouped summary is not checked.
            if (summary.Group != null && (summary.Take < 1 || summary.Take > 5001))
            {
                throw invalid("A summary returns 1 to " + 5001 + " groups.");
            }
            // A count has no value column and needs no further type check.
            if (summary.Aggregate == "count")
            {
                if (summary.Value != null) { throw invalid("A count names no value column."); }
                return;
            }
            var value = scope.RequireRow(summary.Value ?? "");
            // The || binds before ?:, so sum and ave need a numeric column, while min and max also
            // accept a naive date-time. For example, max of a date column passes, but sum of it is
            // refused.
            if (summary.Aggregate == "sum" || summary.Aggregate == "ave" ? !value.IsNumeric : !value.IsNumeric && !value.IsNaiveDateTime)
            {
                throw invalid("A summary's value column is not of a type it can " + summary.Aggregate + ".");
            }
        }

        /// <summary>
        /// Validates a Children plan, which carries no Where, Summary or Select of its own;
        /// everything lives in plan.Children.
        /// </summary>
        static void checkChildren(ReadPlan plan, PlanScope scope)
        {
            var children = plan.Children;
            if (children == null || plan.Where != null || plan.Summary != null || plan.Select.Count > 0) { throw invalid("A nested read carries only its own part."); }
            if (children.Join.Count == 0 || children.Parents.Count == 0 || children.Select.Count == 0 || children.OrderBy.Count == 0) { throw invalid("A nested read needs its join, its parents, its columns and its order."); }
            if (children.Single && children.Parents.Count != 1) { throw invalid("A nested read for one entry has one parent."); }
            // MaxRowsPerParent must be 1 to 5000 and BatchRows 1 to 6000; for example, BatchRows
            // 6001 is refused.
            if (children.MaxRowsPerParent < 1 || children.MaxRowsPerParent > 5000 || children.BatchRows < 1 || children.BatchRows > 6000) { throw invalid("A nested read's caps are out of range."); }
            notLargeText(scope.RequireChildren(children.Key), "key");
            foreach (var column in children.Join) { notLargeText(scope.RequireChildren(column), "join"); }
            foreach (var column in children.Select) { scope.RequireChildren(column); }
            foreach (var order in children.OrderBy) { notLargeText(scope.RequireChildren(order.Column), "sort"); }
            // The set spans all parents, so a parameter name may fill only one slot across the
            // whole nested read.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var values in children.Parents)
            {
                // Each parent lists parameter names by position. With Join [A, B], a parent [@j0,
                // @j1] needs @j0 scoped "children" on column A and @j1 on column B, with names
                // compared ignoring case.
                if (values.Count != children.Join.Count) { throw invalid("Each parent gives one value per join column."); }
                for (var i = 0; i < values.Count; i++)
                {
                    var parameter = plan.Parameter(values[i]);
                    if (parameter == null || !seen.Add(parameter.Name)) { throw invalid("A parent's value is a parameter of the plan, used once."); }
                    if (parameter.Scope != "children" || !string.Equals(parameter.Column, children.Join[i], StringComparison.OrdinalIgnoreCase))
                    {
                        throw invalid("A parent's value is typed like the join column it meets.");
                    }
                    checkValue(parameter, scope.RequireChildren(parameter.Column), false);
                }
            }
        }

        /// <summary>
        /// Walks the filter tree recursively. table -1 resolves names against the row, and 0 or
        /// more resolves them against that EXISTS table. Depth rises by one per AND, OR, NOT, guard
        /// or EXISTS level, and a depth above 64 is refused.
        /// </summary>
        static void checkPredicate(Predicate predicate, ReadPlan plan, PlanScope scope, int table, int depth)
        {
            if (depth > MaxPredicateDepth) { throw invalid("The filter is nested too deeply."); }
            Func<string, SourceColumn> column = name => table < 0 ? scope.RequireRow(name) : scope.RequireTable(table, name);
            // A parameter used in a condition must exist and be declared in the current scope,
            // meaning "row" or whatever PlanParameter.ScopeTable gives for the table. It must also
            // be declared on the same column the condition compares, and its value must fit that
            // column.
            Action<string, SourceColumn, bool> check = (name, meets, asPattern) =>
            {
                var parameter = plan.Parameter(name);
                if (parameter == null)
                {
                    throw invalid("The filter names a parameter the plan does not carry.");
                }
                // Resolving the parameter's declared column in the current scope throws if that
                // column is absent or unreadable, before the scope string is compared.
                var on = table < 0 ? scope.RequireRow(parameter.Column ?? "") : scope.RequireTable(table, parameter.Column ?? "");
                if (parameter.Scope != (table < 0 ? "row" : PlanParameter.ScopeTable(table)))
                {
                    throw invalid("Parameter " + name + " is typed in another scope.");
                }
                if (!string.Equals(on.Name, meets.Name, StringComparison.OrdinalIgnoreCase))
                {
                    throw invalid("Parameter " + name + " is typed like another column than the one it meets.");
                }
                checkValue(parameter, meets, asPattern);
            };
            switch (predicate)
            {
                // A constant or absent condition needs no check.
                case ConstPredicate _: return;
                case null: return;
                case AndPredicate all:
                    // An AND or OR with fewer than two items is refused, and each item is checked
                    // one level deeper.
                    if (all.Items.Count < 2) { throw invalid("An AND holds two conditions or more."); }
                    foreach (var item in all.Items)
                    {
                        checkPredicate(item, plan, scope, table, depth + 1);
                    }
                    return;
                case OrPredicate any:
                    if (any.Items.Count < 2) { throw invalid("An OR holds two conditions or more."); }
                    foreach (var item in any.Items)
                    {
                        checkPredicate(item, plan, scope, table, depth + 1);
                    }
                    return;
                // A NOT wraps exactly one condition, checked one level deeper.
                case NotPredicate not: checkPredicate(not.Item, plan, scope, table, depth + 1); return;
                // A guard's column must exist and be readable, but its type is not restricted.
                case GuardPredicate guard:
                    column(guard.Column);
                    checkPredicate(guard.Item, plan, scope, table, depth + 1);
                    return;
                case ComparePredicate compare:
                {
                    var met = notLargeText(column(compare.Column), "compare");
                    // The operator must be one of ComparePredicate.Operators.
                    if (!ComparePredicate.Operators.Contains(compare.Operator))
                    {
                        throw invalid("Unknown comparison.");
                    }
                    check(compare.Parameter, met, false);
                    return;
                }
                case InPredicate membership:
                {
                    var met = notLargeText(column(membership.Column), "compare");
                    if (membership.Parameters.Count == 0) { throw invalid("An IN needs values."); }
                    foreach (var other in membership.Parameters)
                    {
                        check(other, met, false);
                    }
                    return;
                }
                // A null test accepts any readable column, legacy large text included, since
                // notLargeText is not applied.
                case NullPredicate nulls: column(nulls.Column); return;
                case NullOrNotInPredicate nullOr:
                    {
                        var met = notLargeText(column(nullOr.Column), "compare");
                        // With zero parameters this passes, whereas an IN with no values is
                        // refused above.
                        foreach (var other in nullOr.Parameters)
                        {
                            check(other, met, false);
                        }
                        return;
                    }
                case LikePredicate like:
                    {
                        var met = column(like.Column);
                        // The column must be text, and the pattern is checked with asPattern true,
                        // so only a Text string value passes.
                        if (!met.IsText)
                        {
                            throw invalid("LIKE is for text columns.");
                        }
                        check(like.Parameter, met, true);
                        return;
                    }
                case ExistsPredicate exists:
                    // An EXISTS inside another EXISTS's filter is refused. Its Row filter is
                    // checked in the scope of the table it names, and a null Row passes.
                    if (table >= 0)
                    {
                        throw invalid("An EXISTS reads the row's tables, not another EXISTS's.");
                    }
                    if (exists.Table < 0 || exists.Table >= plan.Tables.Count)
                    {
                        throw invalid("An EXISTS names no table of the plan.");
                    }
                    if (exists.Row != null)
                    {
                        checkPredicate(exists.Row, plan, scope, exists.Table, depth + 1);
                    }
                    return;
                default: throw invalid("Unknown predicate.");
            }
        }

        /// <summary>A legacy large text column cannot be compared, ordered or grouped.</summary>
        static SourceColumn notLargeText(SourceColumn column, string use)
        {
            // Returns the column unchanged so callers can chain the check into a lookup; the use
            // word only shapes the message.
            if (column.IsLegacyLargeText)
            {
                throw invalid("Column " + column.Name + " is " + column.NativeType + ", which cannot " + use + ".");
            }
            return column;
        }

        /// <summary>
        /// Checks that a parameter's value type fits the column it meets; with like set, only Text
        /// strings on text columns pass.
        /// </summary>
        static void checkValue(PlanParameter parameter, SourceColumn column, bool like)
        {
            var value = parameter.Value;
            if (value.Value == null) { throw invalid("Parameter " + parameter.Name + " holds no value."); }
            bool ok;
            switch (value.Type)
            {
                // A Text value must be a string and meet a text column, or, outside LIKE, a Json
                // or Enum column.
                case CanonicalType.Text: ok = value.Value is string && (column.IsText || !like && (column.Type == CanonicalType.Json || column.Type == CanonicalType.Enum)); break;
                case CanonicalType.Int:
                case CanonicalType.BigInt:
                // Int, BigInt and Decimal first need an exact numeric column, while Float needs an
                // approximate one.
                case CanonicalType.Decimal: ok = !like && column.IsNumeric && !column.IsApproximateNumeric; break;
                case CanonicalType.Float: ok = !like && column.IsApproximateNumeric; break;
                case CanonicalType.Bool: ok = !like && column.IsBool; break;
                case CanonicalType.Date:
                // Date and DateTime values both meet naive date-time columns, and DateTimeOffset
                // needs an offset column.
                case CanonicalType.DateTime: ok = !like && column.IsNaiveDateTime; break;
                case CanonicalType.DateTimeOffset: ok = !like && column.IsDateTimeOffset; break;
                case CanonicalType.Guid: ok = !like && column.IsGuid; break;
                case CanonicalType.Time: ok = !like && column.IsTime; break;
                // Any other value type is refused.
                default: ok = false; break;
            }
            // Outside LIKE, an Int, BigInt or Decimal value is let through on any numeric column,
            // approximate ones included. The net effect is that exact values meet every numeric
            // column, while Float meets only approximate ones.
            if (!ok && !like && column.IsNumeric && (value.Type == CanonicalType.BigInt || value.Type == CanonicalType.Decimal || value.Type == CanonicalType.Int))
            {
                ok = true;
            }
            if (!ok)
            {
                throw invalid("Parameter " + parameter.Name + " is not a value of column " + column.Name + "'s type.");
            }
        }

        /// <summary>
        /// Builds, but does not throw, a "validation" refusal, so callers write "throw
        /// invalid(...)".
        /// </summary>
        static PlanRefusedException invalid(string message)
        {
            return new PlanRefusedException("validation", message);
        }
    }

    /// <summary>
    /// The shape of a plan: every column the plan's own row, its EXISTS tables and its
    /// nested read can name.
    /// </summary>
    public sealed class PlanScope : IPlanColumns
    {
        /// <summary>
        /// The row map compares names ignoring case and holds the table's columns plus header and
        /// computed columns.
        /// </summary>
        private readonly Dictionary<string, SourceColumn> row = new Dictionary<string, SourceColumn>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One map per EXISTS table, in plan.Tables order, so a list index matches the plan's table
        /// index.
        /// </summary>
        private readonly List<Dictionary<string, SourceColumn>> tables = new List<Dictionary<string, SourceColumn>>();
        /// <summary>
        /// Not readonly, because Of replaces it with the child table's map for Children plans.
        /// </summary>
        private Dictionary<string, SourceColumn> children = new Dictionary<string, SourceColumn>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts "h" followed by up to three digits, so "h", "h2" and "h999" pass, while "h1000"
        /// or "H2" fail.
        /// </summary>
        static readonly Regex aliasPattern = new Regex("^h[0-9]{0,3}$");

        /// <summary>Builds the scope of a plan, combining its table, its header columns, its computed columns and its EXISTS tables.</summary>
        public static PlanScope Of(ReadPlan plan, SourceCatalog catalog)
        {
            var scope = new PlanScope();
            // The catalogue returns an empty map both for an unknown object and for one the
            // sign-in cannot read, and either case is refused.
            Func<ObjectName, Dictionary<string, SourceColumn>> of = name =>
            {
                var columns = catalog.ColumnsOf(name);
                if (columns.Count == 0)
                {
                    throw new PlanRefusedException("validation", (name == null ? null : name.ToString()) + " was not found, or the sign-in cannot read it.");
                }
                return columns;
            };
            // A Describe plan gets an empty scope, so any column lookup against it fails.
            if (plan.Kind == PlanKind.Describe)
            {
                return scope;
            }
            // A Children plan fills only the child map; the row and table maps stay empty.
            if (plan.Kind == PlanKind.Children)
            {
                if (plan.Children == null || plan.Children.Object == null) { throw new PlanRefusedException("validation", "A nested read names its table."); }
                scope.children = of(plan.Children.Object);
                return scope;
            }
            if (plan.Object == null)
            {
                throw new PlanRefusedException("validation", "The plan names no table.");
            }
            // The main table's columns are copied into the scope's own map, so header and computed
            // additions below land there.
            var fields = of(plan.Object);
            foreach (var column in fields)
            {
                scope.row[column.Key] = column.Value;
            }
            var aliases = new HashSet<string>(StringComparer.Ordinal);
            foreach (var header in plan.Headers)
            {
                // Aliases must match the pattern and be unique under ordinal comparison.
                if (header.Alias == null || !aliasPattern.IsMatch(header.Alias) || !aliases.Add(header.Alias)) { throw new PlanRefusedException("validation", "A header alias is h, h2, h3, …, once each."); }
                if (header.Join.Count == 0 || header.Columns.Count == 0) { throw new PlanRefusedException("validation", "A header needs its join and its columns."); }
                var other = of(header.Object);
                foreach (var on in header.Join)
                {
                    // In a header join, each Key must be a readable column of the main table and
                    // each Value a readable column of the header table.
                    require(fields, on.Key, plan.Object.Name);
                    require(other, on.Value, header.Object.Name);
                }
                foreach (var column in header.NotNull)
                {
                    require(other, column, header.Object.Name);
                }
                foreach (var read in header.Columns)
                {
                    var column = require(other, read.Value, header.Object.Name);
                    // A header column's output name must be an identifier and must not clash with
                    // any existing row column, including earlier headers and the table's own
                    // columns.
                    if (!SourceDefinition.IsIdentifier(read.Key) || scope.row.ContainsKey(read.Key)) { throw new PlanRefusedException("validation", "A header column's name is new to the row."); }
                    // The renamed column is nullable when its source column is, or when the header
                    // is optional.
                    scope.row[read.Key] = column.Renamed(read.Key, column.Nullable || header.Optional);
                }
            }
            foreach (var computed in plan.Computed)
            {
                if (!SourceDefinition.IsIdentifier(computed.Name) || scope.row.ContainsKey(computed.Name)) { throw new PlanRefusedException("validation", "A computed column's name is new to the row."); }
                // A NonZero column takes exactly one operand and no EmptyWhenZero names; any other
                // computed column needs at least two operands.
                if (computed.NonZero ? computed.Operands.Count != 1 || computed.EmptyWhenZero.Count > 0 : computed.Operands.Count < 2) { throw new PlanRefusedException("validation", "A computed column names its columns."); }
                foreach (var name in computed.Operands.Concat(computed.EmptyWhenZero))
                {
                    // Operands resolve against the main table's columns only, so header and
                    // computed columns cannot be operands.
                    if (!require(fields, name, plan.Object.Name).IsNumeric) { throw new PlanRefusedException("validation", "A computed column reads number columns only."); }
                }
                // A NonZero column is added as a non-nullable bit, and any other computed column
                // as a nullable decimal.
                scope.row[computed.Name] = computed.NonZero ? new SourceColumn(computed.Name, "bit", CanonicalType.Bool, null, false, null, null) : new SourceColumn(computed.Name, "decimal", CanonicalType.Decimal, null, true, null, null);
            }
            // Tables are added in plan order, which keeps each EXISTS index aligned with
            // plan.Tables.
            foreach (var table in plan.Tables)
            {
                scope.tables.Add(of(table.Object));
            }
            return scope;
        }

        /// <summary>
        /// A null or absent name gives a "has no column" refusal; a column that is present but not
        /// readable gives a type refusal.
        /// </summary>
        static SourceColumn require(Dictionary<string, SourceColumn> columns, string name, string where)
        {
            if (name == null || !columns.TryGetValue(name, out var column))
            {
                throw new PlanRefusedException("validation", where + " has no column " + (name ?? "(none)") + ".");
            }
            if (!column.IsReadable)
            {
                throw new PlanRefusedException("validation", where + "." + column.Name + " is of a type that cannot be read.");
            }
            return column;
        }

        /// <summary>The named column of the plan's own table, checked to be readable.</summary>
        public SourceColumn RequireRow(string name) => require(row, name, "The row");

        /// <summary>The named column of one of the plan's EXISTS tables.</summary>
        public SourceColumn RequireTable(int index, string name)
        {
            // An index outside the EXISTS tables is refused before any name lookup.
            if (index < 0 || index >= tables.Count) { throw new PlanRefusedException("validation", "The plan names no such table."); }
            return require(tables[index], name, "Table " + index.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The named column of a nested read's child table.</summary>
        public SourceColumn RequireChildren(string name) { return require(children, name, "The nested table"); }

        /// <summary>The named column of the plan's own table, where it names one.</summary>
        public SourceColumn Row(string name)
        {
            // Unlike RequireRow, this returns null for a null or unknown name and does not check
            // readability.
            return name != null && row.TryGetValue(name, out var column) ? column : null;
        }

        /// <summary>The named column of one of the plan's EXISTS tables, where it names one.</summary>
        public SourceColumn Table(int index, string name)
        {
            // Returns null for a bad index, a null name or an unknown column, instead of throwing.
            return index >= 0 && index < tables.Count && name != null && tables[index].TryGetValue(name, out var column) ? column : null;
        }

        /// <summary>The named column of a nested read's child table, where it names one.</summary>
        public SourceColumn Children(string name) { return name != null && children.TryGetValue(name, out var column) ? column : null; }

    }
}
