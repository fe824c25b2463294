using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// What a chart asks of a module: one column to group by, one to break down by, and an aggregate
    /// on top. Every name is resolved through the binding before the database is asked.
    /// </summary>
    public sealed class SummaryRequest
    {
        public string Aggregate { get; set; }

        public string Interval { get; set; }

        public SummaryField Group { get; set; }

        public SummaryField Breakdown { get; set; }

        /// <summary>The column a sum/ave/min/max is taken of. Null when the module only counts.</summary>
        public SummaryField Value { get; set; }
    }

    /// <summary>
    /// What a summary resolved one of its names to; a name the module reads is never asked of the
    /// database under its own spelling.
    /// </summary>
    public sealed class SummaryKeyInfo
    {
        public SummaryField Field { get; set; }

        public SourceColumn Column { get; set; }

        /// <summary>The column is a date and the module groups it by day, week or month.</summary>
        public bool IsTime { get; set; }

        public bool IsState { get; set; }
    }

    /// <summary>
    /// Turns a request into a <see cref="ReadPlan"/>. One method per shape of read.
    /// </summary>
    public static class PlanBuilder
    {
        public const int MaxRows = 6000;

        /// <summary>Rows a children read fetches per batch.</summary>
        public const int ChildBatchRows = 6000;

        public const int SummaryMaxGroups = 1000;
        public const int SummaryMaxPairs = 5000;

        public static ReadPlan Rows(SourceBinding binding, JObject filters, JObject baseFilters, int page, int pageSize, ICollection<string> excluded, IEnumerable<SortRequest> sorts, IList<ChildBinding> tables)
        {
            ReadPlan plan = start(binding, PlanKind.Rows);
            plan.Where = new PredicateBuilder(binding, plan).Build(filters, baseFilters);

            List<SourceColumn> columns = binding.SelectColumns(excluded);

            // Another module's table can only be joined against a column that was read, so the
            // binding's join keys read with the row.
            foreach (SourceColumn parent in (tables ?? new List<ChildBinding>()).SelectMany(x => x.Join).Select(x => x.Value))
            {
                // The name check ignores case, so a join key already being read is not selected
                // twice.
                if (!columns.Any(x => string.Equals(x.Name, parent.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    columns.Add(parent);
                }
            }

            plan.Select.AddRange(columns.Select(x => x.Name));
            plan.OrderBy.AddRange(orderBy(binding, sorts));
            // The product is taken in long so a large page times page size cannot wrap. It is then
            // held at int.MaxValue, and a negative page reads as the first. For example, page 3 of
            // 50 gives an offset of 150.
            plan.Offset = (int)Math.Min((long)Math.Max(0, page) * pageSize, int.MaxValue);
            plan.Take = pageSize;
            plan.Count = true;

            return plan;
        }

        public static ReadPlan One(SourceBinding binding, object key)
        {
            // A null or blank key names no record, so there is nothing to plan.
            if (key == null || string.IsNullOrWhiteSpace(key.ToString()))
            {
                return null;
            }

            ReadPlan plan = start(binding, PlanKind.One);
            plan.Where = new PredicateBuilder(binding, plan).Build(new JObject { { "_id", key as JToken ?? JToken.FromObject(key) } });
            // A key the predicate builder turns into the constant false can match no row, so no
            // plan is returned and the database is not asked.
            if (ReferenceEquals(plan.Where, ConstPredicate.False))
            {
                return null;
            }

            // No Take: the children are read separately from this one.
            List<SourceColumn> columns = binding.SelectColumns(null);
            // The children are read by a later plan that needs these join values, so the keys of
            // every child are read even when the select leaves them out.
            foreach (SourceColumn parent in binding.Children.SelectMany(x => x.Join).Select(x => x.Value))
            {
                if (!columns.Any(x => string.Equals(x.Name, parent.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    columns.Add(parent);
                }
            }

            plan.Select.AddRange(columns.Select(x => x.Name));
            return plan;
        }

        public static ReadPlan Summary(SourceBinding binding, JObject filters, JObject baseFilters, SummaryRequest request, out SummaryKeyInfo group, out SummaryKeyInfo breakdown)
        {
            // The aggregate is checked before any field is resolved, so a bad aggregate is
            // reported ahead of a bad column.
            if (!PlanSummary.Aggregates.Contains(request.Aggregate))
            {
                throw new DatabaseSourceConfigurationException("a chart's aggregate is count, sum, ave, min or max, not '" + request.Aggregate + "'.");
            }

            group = summaryKey(binding, request.Group, true, request.Interval, "group");
            // A breakdown is only resolved under a group, so a breakdown sent without a group is
            // dropped rather than checked.
            breakdown = group == null ? null : summaryKey(binding, request.Breakdown, false, null, "break down");

            ReadPlan plan = start(binding, PlanKind.Summary);
            plan.Where = new PredicateBuilder(binding, plan).Build(filters, baseFilters);

            // Take is the cap plus one: 1001 groups, or 5001 pairs when there is a breakdown. The
            // extra row shows that the result ran past the cap that SummaryCap reports. With no
            // group, Take is 0.
            PlanSummary summary = new PlanSummary
            {
                Aggregate = request.Aggregate,
                Group = group == null ? null : new PlanGroup(group.Column.Name, group.IsTime ? bucketOf(request.Interval) : null),
                Breakdown = breakdown == null ? null : new PlanGroup(breakdown.Column.Name, null),
                Take = group == null ? 0 : (breakdown == null ? SummaryMaxGroups : SummaryMaxPairs) + 1
            };

            // A count needs no value column, and any Value sent with it is ignored.
            if (request.Aggregate != "count")
            {
                SummaryField value = request.Value;
                if (value == null)
                {
                    throw new DatabaseSourceConfigurationException("the chart's " + request.Aggregate + " names no field of the module.");
                }

                SourceColumn column = binding.ColumnForPath(value.Path);
                if (column == null)
                {
                    throw new DatabaseSourceConfigurationException(value.Label + " is not read from " + binding.Definition.Table + ", so this module's charts cannot add it up.");
                }

                // Adding two dates is refused, but a chart may take the max or min of a date.
                if (request.Aggregate == "max" || request.Aggregate == "min")
                {
                    // Min and max also accept a naive date-time. The other aggregates need a
                    // number.
                    if (!column.IsNumeric && !column.IsNaiveDateTime)
                    {
                        throw new DatabaseSourceConfigurationException(value.Label + " is not a number or a date, so a chart cannot take its " + request.Aggregate + ".");
                    }
                }
                else if (!column.IsNumeric)
                {
                    throw new DatabaseSourceConfigurationException(value.Label + " is not a number, so a chart cannot add it up.");
                }

                summary.Value = column.Name;
            }

            plan.Summary = summary;
            return plan;
        }

        /// <summary>
        /// This is the limit without the extra row that Take adds.
        /// </summary>
        public static int SummaryCap(SummaryKeyInfo breakdown)
        {
            return breakdown == null ? SummaryMaxGroups : SummaryMaxPairs;
        }

        private static string bucketOf(string interval)
        {
            // Anything but month or week buckets by day, including a null interval.
            return interval == "month" || interval == "week" ? interval : "day";
        }

        // Legacy large text cannot group or break down a chart.
        private static SummaryKeyInfo summaryKey(SourceBinding binding, SummaryField field, bool bucketDates, string interval, string use)
        {
            if (field == null)
            {
                return null;
            }

            SourceColumn column = binding.ColumnForPath(field.Path);
            if (column == null)
            {
                throw new DatabaseSourceConfigurationException(field.Label + " is not read from " + binding.Definition.Table + ", so it cannot " + use + " a chart of this module.");
            }

            if (column.IsLegacyLargeText)
            {
                throw new DatabaseSourceConfigurationException(field.Label + " is a " + column.NativeType + " column, so it cannot " + use + " a chart of this module.");
            }

            // IsState is set when the path is either the state's id or its name.
            SummaryKeyInfo key = new SummaryKeyInfo
            {
                Field = field,
                Column = column,
                IsState = field.Path == "LocusState.StateId" || field.Path == "LocusState.Name"
            };

            // Only the group key asks for dates to be bucketed. A date used as a breakdown is
            // grouped by its exact value.
            if (bucketDates && field.IsDateOrDateTime)
            {
                if (!column.IsNaiveDateTime)
                {
                    throw new DatabaseSourceConfigurationException(field.Label + " is not a date column of " + binding.Definition.Table + ", so it cannot group a chart by time.");
                }

                key.IsTime = true;
            }

            return key;
        }

        /// <summary>
        /// The children of a record the reader already holds, for a screen that opens a record one at
        /// a time. Null when the record cannot be joined, so the child has nothing to be read for.
        /// </summary>
        public static ReadPlan ChildrenOfOne(SourceBinding binding, ChildBinding child, IDictionary<string, object> parentValues)
        {
            ReadPlan plan = startChildren(binding, child, true);

            List<string> join = new List<string>();
            foreach (KeyValuePair<SourceColumn, SourceColumn> pair in child.Join)
            {
                object value;
                // A missing, null or DBNull join value means the record has no key for this table,
                // so the child is not read at all.
                if (!parentValues.TryGetValue(pair.Value.Name, out value) || value == null || value is DBNull)
                {
                    // The record has no key of its own for this table to be asked for.
                    return null;
                }

                join.Add(addJoinParameter(plan, pair.Key, value));
            }

            // Each parent adds one list of parameter names, in the order of the join columns.
            plan.Children.Parents.Add(join);
            return plan;
        }

        /// <summary>The children of every record on a page, for a screen that holds the whole thing.</summary>
        public static ReadPlan ChildrenOfPage(SourceBinding binding, ChildBinding child, IList<object[]> parents)
        {
            ReadPlan plan = startChildren(binding, child, false);

            foreach (object[] parent in parents)
            {
                // Each parent array must hold its join values in the same order as child.Join,
                // because value i is bound to the i-th join column.
                plan.Children.Parents.Add(child.Join.Select((pair, i) => addJoinParameter(plan, pair.Key, parent[i])).ToList());
            }

            return plan;
        }

        public static ReadPlan Describe(IEnumerable<ObjectName> objects)
        {
            ReadPlan plan = new ReadPlan { Kind = PlanKind.Describe };
            // Distinct relies on the equality of ObjectName to drop an object listed twice.
            plan.Describe.AddRange(objects.Distinct());
            return plan;
        }

        private static ReadPlan startChildren(SourceBinding binding, ChildBinding child, bool single)
        {
            ReadPlan plan = new ReadPlan { Kind = PlanKind.Children };
            plan.Children = new PlanChildren
            {
                Object = child.Object,
                Key = child.Key.Name,
                MaxRowsPerParent = child.Definition.MaxRows,
                BatchRows = ChildBatchRows,
                Single = single
            };

            plan.Children.Join.AddRange(child.Join.Select(x => x.Key.Name));
            plan.Children.Select.AddRange(child.SelectColumns().Select(x => x.Name));

            plan.Children.OrderBy.AddRange(child.OrderBy.Select(x => new PlanOrder(x.Key.Name, x.Value)));
            // When the child's own sorts leave out its key, the key is added last and ascending,
            // so rows with equal sort values still come back in a fixed order.
            if (!child.OrderBy.Any(x => string.Equals(x.Key.Name, child.Key.Name, StringComparison.OrdinalIgnoreCase)))
            {
                plan.Children.OrderBy.Add(new PlanOrder(child.Key.Name, false));
            }

            return plan;
        }

        // The parent's value travels with the statement as a parameter, so a joined value is never
        // spliced in.
        private static string addJoinParameter(ReadPlan plan, SourceColumn column, object value)
        {
            // Names follow the number of parameters already held, so they run @j0, @j1 and so on,
            // and no two in one plan are the same.
            string name = "@j" + plan.Parameters.Count.ToString(CultureInfo.InvariantCulture);
            plan.Parameters.Add(new PlanParameter { Name = name, Value = PlanValue.FromClr(value), Scope = "children", Column = column.Name });
            return name;
        }

        private static ReadPlan start(SourceBinding binding, PlanKind kind)
        {
            ReadPlan plan = new ReadPlan { Kind = kind, Object = binding.Object };

            foreach (HeaderBinding header in binding.Headers)
            {
                PlanHeader source = new PlanHeader { Object = header.Object, Alias = header.Alias, Optional = header.Definition.Optional };
                foreach (KeyValuePair<SourceColumn, SourceColumn> pair in header.Join)
                {
                    source.Join.Add(new KeyValuePair<string, string>(pair.Key.Name, pair.Value.Name));
                }

                foreach (KeyValuePair<SourceColumn, SourceColumn> column in header.Columns)
                {
                    source.Columns.Add(new KeyValuePair<string, string>(column.Key.Name, column.Value.Name));
                }

                source.NotNull.AddRange(header.NotNull.Select(x => x.Name));
                plan.Headers.Add(source);
            }

            foreach (ComputedBinding computed in binding.Computed)
            {
                PlanComputed source = new PlanComputed { Name = computed.Column.Name, NonZero = computed.IsNonZero };
                source.Operands.AddRange(computed.Operands.Select(x => x.Name));
                source.EmptyWhenZero.AddRange(computed.EmptyWhenZero.Select(x => x.Name));
                plan.Computed.Add(source);
            }

            return plan;
        }

        /// <summary>The module's sorts first, its default sort where nothing chose; then the table's key, so a page boundary cannot differ between two reads of it.</summary>
        private static List<PlanOrder> orderBy(SourceBinding binding, IEnumerable<SortRequest> sorts)
        {
            List<PlanOrder> order = new List<PlanOrder>();
            // Names are matched without case, so a column sorted twice keeps the direction it was
            // given first.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Action<string, bool> add = (column, descending) =>
            {
                if (column != null && used.Add(column))
                {
                    order.Add(new PlanOrder(column, descending));
                }
            };

            foreach (SortRequest sort in sorts ?? Enumerable.Empty<SortRequest>())
            {
                SourceColumn column = binding.ColumnForPath(sort.Path);
                if (column != null && column.IsLegacyLargeText)
                {
                    throw new DatabaseSourceUnsupportedFilterException(sort.Path, "sort");
                }

                // A path with no column gives null, and add skips it, so an unknown sort is
                // dropped without an error.
                add(column?.Name, sort.Descending);
            }

            foreach (KeyValuePair<string, bool> sort in binding.Definition.DefaultSort)
            {
                SourceColumn column;
                // A default sort named by a key missing from Columns is passed on under its own
                // spelling.
                add(binding.Columns.TryGetValue(sort.Key, out column) ? column.Name : sort.Key, sort.Value);
            }

            foreach (SourceColumn key in binding.KeyColumns)
            {
                add(key.Name, false);
            }

            return order;
        }
    }
}
