/*
 * Describes a database read as plain mutable data. A ReadPlan names its main object, joined
 * headers, computed values, a Predicate filter, projection, ordering, paging, a count flag, extra
 * tables, child rows, a summary and named parameters. The classes hold no behaviour beyond small
 * lookups, so the code that builds or consumes a plan must keep its parts consistent.
 * PlanValue.FromClr turns CLR values into the canonical type and value pair that parameters carry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brirador.ModuleSources.Databases
{
    public sealed class ReadPlan
    {
        public const int CurrentVersion = 1;
        /// <summary>
        /// Upper bound on the number of parameters in a plan.
        /// </summary>
        public const int MaxParameters = 2000;
        public PlanKind Kind { get; set; }
        public ObjectName Object { get; set; }
        public List<PlanHeader> Headers { get; } = new List<PlanHeader>();
        public List<PlanComputed> Computed { get; } = new List<PlanComputed>();
        public Predicate Where { get; set; }
        public List<string> Select { get; } = new List<string>();
        public List<PlanOrder> OrderBy { get; } = new List<PlanOrder>();
        public int Offset { get; set; }
        public int Take { get; set; }
        public bool Count { get; set; }
        public List<PlanTable> Tables { get; } = new List<PlanTable>();
        public List<ObjectName> Describe { get; } = new List<ObjectName>();
        public List<PlanParameter> Parameters { get; } = new List<PlanParameter>();
        public PlanSummary Summary { get; set; }
        public PlanChildren Children { get; set; }

        /// <summary>
        /// Gathers every object the plan touches in a fixed order: the main Object, header objects,
        /// table objects, the child object, then the Describe entries. Distinct keeps the first
        /// occurrence and relies on ObjectName's own equality, so an object named twice appears
        /// once.
        /// </summary>
        public List<ObjectName> Objects()
        {
            var objects = new List<ObjectName>();
            // Object and Children may be unset, so each is added only when non-null; header and
            // table entries are added as they are.
            if (Object != null) objects.Add(Object);
            objects.AddRange(Headers.Select(x => x.Object));
            objects.AddRange(Tables.Select(x => x.Object));
            if (Children != null) objects.Add(Children.Object);
            objects.AddRange(Describe);
            return objects.Distinct().ToList();
        }

        /// <summary>
        /// Returns the first parameter whose name matches exactly, using ordinal and case-sensitive
        /// comparison, or null when none does. Any later duplicates of a name are never returned.
        /// </summary>
        public PlanParameter Parameter(string name) => Parameters.FirstOrDefault(x => x.Name == name);
    }

    public sealed class PlanHeader
    {
        public ObjectName Object { get; set; }
        public string Alias { get; set; }
        public bool Optional { get; set; }
        /// <summary>
        /// Join conditions stored as ordered pairs of column names.
        /// </summary>
        public List<KeyValuePair<string, string>> Join { get; } = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Ordered canonical-name to internal-column projection selected for this
        /// joined record.
        /// </summary>
        public List<KeyValuePair<string, string>> Columns { get; } = new List<KeyValuePair<string, string>>();
        public List<string> NotNull { get; } = new List<string>();
    }

    public sealed class PlanComputed
    {
        public string Name { get; set; }
        public List<string> Operands { get; } = new List<string>();
        public bool NonZero { get; set; }
        public List<string> EmptyWhenZero { get; } = new List<string>();
    }

    public sealed class PlanTable
    {
        public ObjectName Object { get; set; }
        public List<KeyValuePair<string, string>> Join { get; } = new List<KeyValuePair<string, string>>();
    }

    public sealed class PlanOrder
    {
        /// <summary>
        /// Column and direction are set only through the constructor and cannot change afterwards.
        /// </summary>
        public PlanOrder(string column, bool descending) { Column = column; Descending = descending; }
        public string Column { get; }
        public bool Descending { get; }
    }

    public sealed class PlanSummary
    {
        /// <summary>
        /// The listed aggregate and bucket names are shared by every instance through these static
        /// arrays.
        /// </summary>
        public static readonly string[] Aggregates = new[] { "count", "sum", "ave", "min", "max" };
        public static readonly string[] Buckets = new[] { "day", "week", "month" };
        public PlanGroup Group { get; set; }
        public PlanGroup Breakdown { get; set; }
        public string Aggregate { get; set; }
        public string Value { get; set; }
        public int Take { get; set; }
    }

    public sealed class PlanGroup
    {
        /// <summary>
        /// The bucket is stored as given; this class does not check it against PlanSummary.Buckets.
        /// </summary>
        public PlanGroup(string column, string bucket) { Column = column; Bucket = bucket; }
        public string Column { get; }
        public string Bucket { get; }
    }

    public sealed class PlanChildren
    {
        public ObjectName Object { get; set; }
        public string Key { get; set; }
        public int MaxRowsPerParent { get; set; }
        public int BatchRows { get; set; }
        public bool Single { get; set; }
        public List<string> Join { get; } = new List<string>();
        public List<string> Select { get; } = new List<string>();
        public List<PlanOrder> OrderBy { get; } = new List<PlanOrder>();
        public List<List<string>> Parents { get; } = new List<List<string>>();
    }

    public sealed class PlanParameter
    {
        public const string ScopeRow = "row";
        public const string ScopeChildren = "children";
        /// <summary>
        /// Builds a table scope string from an index and formats it with the invariant culture, so
        /// ScopeTable(2) is "table:2" whatever the thread culture.
        /// </summary>
        public static string ScopeTable(int index) => "table:" + index.ToString(CultureInfo.InvariantCulture);

        public string Name { get; set; }
        public PlanValue Value { get; set; }
        public string Scope { get; set; }
        public string Column { get; set; }
    }

    public sealed class PlanValue
    {
        public PlanValue(CanonicalType type, object value) { Type = type; Value = value; }
        public CanonicalType Type { get; }
        public object Value { get; }

        /// <summary>
        /// Normalizes a CLR value into a canonical type and value; every emitter
        /// renders its own placeholder and parameter from it.
        /// </summary>
        public static PlanValue FromClr(object value)
        {
            // A null or DBNull becomes a Text value holding null, so even a missing value carries
            // a type.
            if (value == null || value is DBNull) return new PlanValue(CanonicalType.Text, null);
            if (value is string text) return new PlanValue(CanonicalType.Text, text);
            if (value is bool flag) return new PlanValue(CanonicalType.Bool, flag);
            // Narrow signed integers all widen to Int32, so a byte 7 becomes Int 7.
            if (value is byte || value is short || value is int)
                return new PlanValue(CanonicalType.Int, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            // A long stays 64-bit as BigInt; unsigned types and sbyte are not matched by any case
            // here and fall through to text.
            if (value is long big) return new PlanValue(CanonicalType.BigInt, big);
            if (value is decimal number) return new PlanValue(CanonicalType.Decimal, number);
            if (value is double real) return new PlanValue(CanonicalType.Float, real);
            // A float widens to double, so both floating types share the single Float
            // representation.
            if (value is float single) return new PlanValue(CanonicalType.Float, (double)single);
            if (value is DateTime date)
                return new PlanValue(CanonicalType.DateTime, DateTime.SpecifyKind(date, DateTimeKind.Unspecified));
            if (value is DateTimeOffset offset) return new PlanValue(CanonicalType.DateTimeOffset, offset);
            if (value is Guid guid) return new PlanValue(CanonicalType.Guid, guid);
            if (value is TimeSpan time) return new PlanValue(CanonicalType.Time, time);
            // Any other type becomes invariant-culture text, so a uint 7 becomes Text "7".
            return new PlanValue(CanonicalType.Text, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
