namespace Brirador.ModuleSources.Databases;

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Renders a read plan into SQL Server text, with no connection and no catalogue.
///
/// Every name the text is built with is bracketed, brackets doubled inside it; and every value is a parameter,
/// so no quote can end one, and two renders of the same plan are the same text.
/// </summary>
public static class SqlServerRenderer
{
    /// <summary>A header alias: h, h2, h3, …</summary>
    private static readonly Regex aliasPattern = new Regex("^h[0-9]{0,3}$");

    /// <summary>Renders one plan. Every parameter's native type comes from the given columns, by name.</summary>
    public static RenderedRead Render(ReadPlan plan, IPlanColumns columns)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        var rendered = new RenderedRead();
        var read = new RenderedCommand();
        rendered.Statements.Add(read);

        switch (plan.Kind)
        {
            case PlanKind.Rows:     read.Sql = rows(plan); break;
            case PlanKind.One:      read.Sql = "SELECT TOP (1) " + selectList(plan.Select) + " FROM " + from(plan) + " WHERE " + where(plan) + ";"; break;
            case PlanKind.Summary:  read.Sql = summary(plan, columns); break;
            case PlanKind.Children: read.Sql = children(plan); break;
            // Describe returns early: its parameters are the object names added inside describe,
            // and it has no count statement.
            case PlanKind.Describe: read.Sql = describe(plan, read); return rendered;
            default: throw new PlanRefusedException("validation", "Unknown plan kind.");
        }
        var typed = plan.Parameters.Select(x => Typed(x, columnOf(x, columns))).ToList();
        read.Parameters.AddRange(typed);
        if (plan.Kind == PlanKind.Rows)
        {
            read.Parameters.Add(new RenderedParameter { Name = "@__offset", Type = DbType.Int32, NativeType = "int", Value = plan.Offset });
            read.Parameters.Add(new RenderedParameter { Name = "@__take", Type = DbType.Int32, NativeType = "int", Value = plan.Take });

            // The filtered total, on the same predicate.
            var count = new RenderedCommand { Sql = countOf(plan) };
            // The count gets copies, so changing one statement's parameter never changes the
            // other's. It carries no offset or take because its text has none.
            count.Parameters.AddRange(typed.Select(copy));
            rendered.Statements.Add(count);
        }
        else if (plan.Kind == PlanKind.Summary && plan.Summary.Group != null)
            read.Parameters.Add(new RenderedParameter { Name = "@__take", Type = DbType.Int32, NativeType = "int", Value = plan.Summary.Take });
        return rendered;
    }

    /// <summary>A copy of a parameter: its name, type, size and value.</summary>
    private static RenderedParameter copy(RenderedParameter parameter)
    {
        return new RenderedParameter
        {
            Name = parameter.Name, Type = parameter.Type, NativeType = parameter.NativeType,
            Size = parameter.Size, Value = parameter.Value,
        };
    }

    /// <summary>One identifier in brackets, a <c>]</c> doubled. No name reaches the text unbracketed.</summary>
    public static string Quote(string name)
    {
        // A null name becomes []. For example, a]b becomes [a]]b].
        return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
    }

    /// <summary>Schema-qualified: a bare name resolves by the connection's default schema.</summary>
    public static string Quote(ObjectName name)
    {
        return Quote(name.Schema) + "." + Quote(name.Name);
    }

    /// <summary>A page of rows, in the order the plan gives, from the offset and at most the take.</summary>
    private static string rows(ReadPlan plan)
    {
        // SQL Server accepts OFFSET/FETCH only after ORDER BY, so the order is part of how the
        // page is cut.
        return "SELECT " + selectList(plan.Select) + " FROM " + from(plan) + " WHERE " + where(plan) + " ORDER BY " + order(plan.OrderBy) + " OFFSET @__offset ROWS FETCH NEXT @__take ROWS ONLY;";
    }

    /// <summary>The whole filtered relation's count.</summary>
    private static string countOf(ReadPlan plan)
    {
        // COUNT_BIG is bigint, so a large total does not overflow int. It uses the same from and
        // where as the page, so the total matches what the pages can reach.
        return "SELECT COUNT_BIG(*) FROM " + from(plan) + " WHERE " + where(plan) + ";";
    }

    /// <summary>A count over the filtered relation, and for any other aggregate its value: <c>max</c>/<c>min</c> of the
    /// column, <c>ave</c> as the sum of its values as float beside the count of the non-null ones, and <c>sum</c>
    /// otherwise. With a group, one row per group (and breakdown), the largest counts first, at most the take.</summary>
    private static string summary(ReadPlan plan, IPlanColumns columns)
    {
        var summary = plan.Summary;
        var selects = new List<string>();
        var group   = new List<string>();
        if (summary.Group != null)
        {
            // One bucket column or two, grouped together.
            string key = groupExpression(summary.Group);
            selects.Add(key + " AS [g]"); group.Add(key);
            if (summary.Breakdown != null)
            {
                string second = groupExpression(summary.Breakdown);
                selects.Add(second + " AS [b]"); group.Add(second);
            }
        }
        // Always present, even beside another aggregate: grouped rows are ordered by it.
        selects.Add("COUNT_BIG(*) AS [n]");
        if (summary.Aggregate != "count")
        {
            string value = Quote(summary.Value);
            switch (summary.Aggregate)
            {
                case "max":
                case "min":
                    // One value of the column, whatever its type: comparable wherever the source sorts.
                    selects.Add(summary.Aggregate.ToUpperInvariant() + "(" + value + ") AS [v]");
                    break;
                case "ave":
                    // The sum of the values over the count of the non-null ones, so averages can be combined
                    // from sums and counts.
                    selects.Add("SUM(CAST(" + value + " AS float)) AS [v]");
                    selects.Add("COUNT(" + value + ") AS [vn]");
                    break;
                default:
                    // An integer column is summed as bigint, so the sum does not overflow its type;
                    // any other column is summed as it is.
                    var column = columns == null ? null : columns.Row(summary.Value);
                    // With no columns or no known column, the sum is taken as the engine types it.
                    selects.Add(column != null && column.IsInteger
                        ? "SUM(CAST(" + value + " AS bigint)) AS [v]" : "SUM(" + value + ") AS [v]");
                    break;
            }
        }
        return group.Count == 0
            ? "SELECT " + string.Join(", ", selects) + " FROM " + from(plan) + " WHERE " + where(plan) + ";"
            // The biggest groups first: a chart is the top N of it.
            : "SELECT TOP (@__take) " + string.Join(", ", selects) + " FROM " + from(plan) + " WHERE " + where(plan) + " GROUP BY " + string.Join(", ", group) + " ORDER BY [n] DESC;";
    }

    /// <summary>The column, or its time bucket where the group names one.</summary>
    private static string groupExpression(PlanGroup group)
    {
        return group.Bucket != null ? TimeBucket(Quote(group.Column), group.Bucket) : Quote(group.Column);
    }

    /// <summary>A date to its period - a week or a month or a day. A week starts a Monday, the way ISO and most of Europe count them.</summary>
    public static string TimeBucket(string column, string interval)
    {
        switch (interval)
        {
            // DATEDIFF from day 0 and back cuts a date to midnight on the first of its month; a
            // time of day on the 17th goes to the 1st.
            case "month": return "DATEADD(month, DATEDIFF(month, 0, " + column + "), 0)";
            // Day 0 of SQL Server's date numbering is a Monday, so whole sevens of days from it
            // land on Mondays.
            case "week":  return "DATEADD(day, (DATEDIFF(day, 0, " + column + ") / 7) * 7, 0)";
            // Any interval other than month or week buckets by day.
            default:        return "DATEADD(day, DATEDIFF(day, 0, " + column + "), 0)";
        }
    }

    /// <summary>Child rows attached to parent rows, each parent capped at the plan's bound. One parent is a plain
    /// TOP query; several are one statement, numbering the rows per parent and keeping the first of each.</summary>
    private static string children(ReadPlan plan)
    {
        var children = plan.Children;
        string table    = Quote(children.Object);
        string select   = selectList(children.Select);
        string ordering = order(children.OrderBy);
        // The cap is an int formatted invariantly, so it goes on the text as a bare number rather
        // than as a parameter.
        string cap      = children.MaxRowsPerParent.ToString(CultureInfo.InvariantCulture);
        if (children.Single)
        {
            // One condition per join column.
            var parent = children.Parents[0];
            // Each parent's entries are written as they stand and matched by position to Join, so
            // a parent lists its values in Join's order.
            var filter = children.Join.Select((column, i) => Quote(column) + " = " + parent[i]);
            return "SELECT TOP (" + cap + ") " + select + " FROM " + table + " WHERE " + string.Join(" AND ", filter) + " ORDER BY " + ordering + ";";
        }
        // ONE statement for all of them. IN when the parent is one key, an OR of ANDed tuples otherwise.
        string matched = children.Join.Count == 1
            ? Quote(children.Join[0]) + " IN (" + string.Join(", ", children.Parents.Select(x => x[0])) + ")"
            : string.Join(" OR ", children.Parents.Select(x => "(" + string.Join(" AND ", children.Join.Select((column, i) => Quote(column) + " = " + x[i])) + ")"));
        string keys = string.Join(", ", children.Join.Select(Quote));
        return
            "SELECT TOP (" + children.BatchRows.ToString(CultureInfo.InvariantCulture) + ") " + select + " FROM "
            + "(SELECT " + select + ", ROW_NUMBER() OVER (PARTITION BY " + keys + " ORDER BY " + ordering + ") AS [__row] "
            + "FROM " + table + " WHERE " + matched + ") AS [rows] "
            + "WHERE [__row] <= " + cap + " ORDER BY " + keys + ", [__row];";
    }

    /// <summary>
    /// For each named object, its columns, from <c>INFORMATION_SCHEMA.COLUMNS</c>, in column order. The names
    /// are parameters: an object can be any the connection can see, so the schema is asked, not compiled in.
    /// </summary>
    private static string describe(ReadPlan plan, RenderedCommand command)
    {
        var conditions = new List<string>();
        for (int i = 0; i < plan.Describe.Count; i++)
        {
            string index = i.ToString(CultureInfo.InvariantCulture);
            // Names go as parameters sized to the identifier limit, so no object name is ever
            // written on the text.
            command.Parameters.Add(new RenderedParameter { Name = "@s" + index, Type = DbType.String, NativeType = "nvarchar", Size = SourceDefinition.MaxIdentifierLength, Value = plan.Describe[i].Schema });
            command.Parameters.Add(new RenderedParameter { Name = "@t" + index, Type = DbType.String, NativeType = "nvarchar", Size = SourceDefinition.MaxIdentifierLength, Value = plan.Describe[i].Name });
            conditions.Add("(c.TABLE_SCHEMA = @s" + index + " AND c.TABLE_NAME = @t" + index + ")");
        }
        return "SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, " +
            "c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION, c.NUMERIC_SCALE, c.IS_NULLABLE " +
            "FROM INFORMATION_SCHEMA.COLUMNS AS c WHERE " + string.Join(" OR ", conditions) +
            " ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION;";
    }

    /// <summary>The named columns, each bracketed.</summary>
    private static string selectList(IEnumerable<string> columns)
    {
        return string.Join(", ", columns.Select(Quote));
    }

    /// <summary>The sort keys, each to a direction.</summary>
    private static string order(IEnumerable<PlanOrder> orderBy)
    {
        return string.Join(", ", orderBy.Select(x => Quote(x.Column) + (x.Descending ? " DESC" : " ASC")));
    }

    /// <summary>
    /// The object alone; or, with headers or computed columns, a derived table <c>[src]</c> of the object's rows,
    /// each header joined to it (a left join where optional) and the computed columns added. Headers are named by
    /// plan-owned aliases only - h, h2, h3, …
    /// </summary>
    private static string from(ReadPlan plan)
    {
        var source = Quote(plan.Object);
        if (plan.Headers.Count == 0 && plan.Computed.Count == 0) return source;
        // t.* keeps every base column, so filters and orders on the object's own columns still
        // resolve against [src].
        var columns = new List<string> { "t.*" };
        foreach (var header in plan.Headers)
            columns.AddRange(header.Columns.Select(x => alias(header) + "." + Quote(x.Value) + " AS " + Quote(x.Key)));
        columns.AddRange(plan.Computed.Select(x => computed(x) + " AS " + Quote(x.Name)));
        string joins = string.Concat(plan.Headers.Select(header =>
            " " + (header.Optional ? "LEFT JOIN" : "INNER JOIN") + " " + Quote(header.Object) + " AS " + alias(header) + " ON "
            + string.Join(" AND ",
                header.Join.Select(x => alias(header) + "." + Quote(x.Value) + " = t." + Quote(x.Key))
                .Concat(header.NotNull.Select(x => alias(header) + "." + Quote(x) + " IS NOT NULL"))
            )));
        // The derived table lets WHERE and ORDER BY name header and computed columns. Those
        // clauses cannot name a select-list alias at the same level.
        return "(SELECT " + string.Join(", ", columns) + " FROM " + source + " AS t" + joins + ") AS [src]";
    }

    /// <summary>A plan-owned alias, validated anyway.</summary>
    private static string alias(PlanHeader header)
    {
        // The alias is written unbracketed, so only "h" and up to three digits pass, h through
        // h999.
        if (header.Alias == null || !aliasPattern.IsMatch(header.Alias))
            throw new PlanRefusedException("validation", "A header alias is h, h2, h3, ….");
        return header.Alias;
    }

    /// <summary>A computed column, as an expression over the base row, nulls counted as zero: whether one column is
    /// not zero, or the first column minus the rest. <c>emptyWhenZero</c> gives a null where any of its columns
    /// is zero.</summary>
    private static string computed(PlanComputed computed)
    {
        // Nulls count as zero, so 10 minus null gives 10, not null.
        Func<string, string> value = x => "ISNULL(t." + Quote(x) + ", 0)";
        if (computed.NonZero)
            return "CAST(CASE WHEN " + value(computed.Operands[0]) + " <> 0 THEN 1 ELSE 0 END AS bit)";
        string difference = string.Join(" - ", computed.Operands.Select(value));
        if (computed.EmptyWhenZero.Count == 0) return difference;
        string empty = string.Join(" OR ", computed.EmptyWhenZero.Select(x => value(x) + " = 0"));
        // With operands a, b and emptyWhenZero c: a null or zero c gives NULL; otherwise the
        // result is a - b.
        return "CASE WHEN " + empty + " THEN NULL ELSE " + difference + " END";
    }

    /// <summary>What an outer reference names the row by: the object itself, or <c>[src]</c> where the
    /// object is wrapped with headers or computed columns.</summary>
    private static string qualifier(ReadPlan plan)
    {
        // Must wrap under the same condition as from(), or an outer reference would name a table
        // the text does not have.
        if (plan.Headers.Count == 0 && plan.Computed.Count == 0) return Quote(plan.Object);
        return "[src]";
    }

    /// <summary>The plan's predicate, or true where it has none.</summary>
    private static string where(ReadPlan plan)
    {
        return Predicate(plan.Where ?? ConstPredicate.True, plan);
    }

    /// <summary>
    /// A predicate as SQL: columns bracketed, comparisons checked against the known operators, values passed as
    /// parameters. An EXISTS reads a table of the plan, correlated to the row.
    /// </summary>
    public static string Predicate(Predicate predicate, ReadPlan plan)
    {
        switch (predicate)
        {
            // T-SQL has no boolean literal in a WHERE clause, so truth is written as a comparison.
            case ConstPredicate literal:   return literal.Value ? "1=1" : "1=0";
            case AndPredicate all:         return "(" + string.Join(" AND ", all.Items.Select(x => Predicate(x, plan))) + ")";
            case OrPredicate any:          return "(" + string.Join(" OR ",  any.Items.Select(x => Predicate(x, plan))) + ")";
            case NotPredicate negation:    return "NOT (" + Predicate(negation.Item, plan) + ")";
            case GuardPredicate guard:     return "(" + Quote(guard.Column) + " IS NOT NULL AND " + Predicate(guard.Item, plan) + ")";
            case ComparePredicate compare:
                if (!ComparePredicate.Operators.Contains(compare.Operator))
                    throw new PlanRefusedException("validation", "Unknown comparison.");
                // The operator is written into the text as it stands, which is why it is checked
                // against the known list. The value is only ever a parameter name.
                return Quote(compare.Column) + " " + compare.Operator + " " + compare.Parameter;
            case InPredicate membership:   return Quote(membership.Column) + " IN (" + string.Join(", ", membership.Parameters) + ")";
            case NullPredicate nulls:      return Quote(nulls.Column) + (nulls.IsNull ? " IS NULL" : " IS NOT NULL");
            case NullOrNotInPredicate nullOr:
                string nullable = Quote(nullOr.Column);
                // An empty set has no rows to leave out: every row passes, nulls included.
                return nullOr.Parameters.Count == 0
                    ? "1=1"
                    : "(" + nullable + " IS NULL OR " + nullable + " NOT IN (" + string.Join(", ", nullOr.Parameters) + "))";
            // ESCAPE '\' lets a backslash in the pattern mark % or _ as literal. Applying UPPER to
            // both sides makes the match ignore case whatever the column's collation.
            case LikePredicate like:       return like.CaseInsensitive ? "UPPER(" + Quote(like.Column) + ") LIKE UPPER(" + like.Parameter + ") ESCAPE '\\'" : Quote(like.Column) + " LIKE " + like.Parameter + " ESCAPE '\\'";
            case ExistsPredicate reach:
                // Checked before indexing, so a bad index is refused as validation rather than
                // thrown as out of range.
                if (reach.Table < 0 || reach.Table >= plan.Tables.Count)
                    throw new PlanRefusedException("validation", "An EXISTS names no table of the plan.");
                var table = plan.Tables[reach.Table];
                // The table's own object, correlated to the row by its join.
                string linked = string.Join(" AND ", table.Join.Select(x => "[r]." + Quote(x.Key) + " = " + qualifier(plan) + "." + Quote(x.Value)));
                string within = reach.Row == null ? linked : linked + " AND " + Predicate(reach.Row, plan);
                return "EXISTS (SELECT 1 FROM " + Quote(table.Object) + " AS [r] WHERE " + within + ")";
            default: throw new PlanRefusedException("validation", "Unknown predicate.");
        }
    }

    /// <summary>The column a parameter's value is compared with, from whichever result fixes it;
    /// none for a value the relation does not fix - the type is as it was.</summary>
    private static SourceColumn columnOf(PlanParameter parameter, IPlanColumns columns)
    {
        if (columns == null) return null;
        // Scopes are "row", "children" or "table:N". Any other scope types nothing.
        if (parameter.Scope == "row") return columns.Row(parameter.Column);
        if (parameter.Scope == "children") return columns.Children(parameter.Column);
        int index;
        if (parameter.Scope != null && parameter.Scope.StartsWith("table:", StringComparison.Ordinal)
            && int.TryParse(parameter.Scope.Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out index))
            return columns.Table(index, parameter.Column);
        return null;
    }

    /// <summary>
    /// The parameter typed by the column it is compared with. Text is bound as nvarchar or varchar, sized to the
    /// column, and widened to the type's limit - or to max - where the value is longer; dates, bits, guids and
    /// numbers get their native types. Without a column the value is passed as it is; a null value as DBNull.
    /// </summary>
    public static RenderedParameter Typed(PlanParameter parameter, SourceColumn column)
    {
        object value = parameter.Value == null ? null : parameter.Value.Value;
        // ADO.NET providers treat a parameter with a null Value as not supplied, so a null goes as
        // DBNull.
        var rendered = new RenderedParameter { Name = parameter.Name, Value = value ?? DBNull.Value };
        if (column == null) return rendered;
        if (column.IsText || column.Type == CanonicalType.Json || column.Type == CanonicalType.Enum) {
            // Json is bound as national text whatever its native type.
            bool national = column.NativeType == "nchar" || column.NativeType == "nvarchar" || column.NativeType == "ntext" || column.NativeType == "sysname" || column.Type == CanonicalType.Json;
            rendered.Type = national
                ? System.Data.DbType.String
                : System.Data.DbType.AnsiString;
            rendered.NativeType = national ? "nvarchar" : "varchar";
            int narrow = national ? 4000 : 8000;
            // Only 1..8000 is kept as a size. A max column (-1), an unknown length, or anything
            // larger binds at -1, meaning max.
            int size = column.MaxLength != null && column.MaxLength.Value > 0 && column.MaxLength.Value <= 8000 ? column.MaxLength.Value : -1;
            string text = value as string;
            // A value longer than the column is bound at the type's limit, or at max beyond it.
            if (size > 0 && text != null && text.Length > size)
                size = text.Length <= narrow ? narrow : -1;
            rendered.Size = size;
        } else if (column.IsNaiveDateTime) {
            rendered.Type = System.Data.DbType.DateTime2;
            rendered.NativeType = "datetime2";
        } else if (column.IsDateTimeOffset) {
            rendered.Type = System.Data.DbType.DateTimeOffset;
            rendered.NativeType = "datetimeoffset";
        } else if (column.IsBool) {
            rendered.Type = System.Data.DbType.Boolean;
            rendered.NativeType = "bit";
        } else if (column.IsGuid) {
            rendered.Type = System.Data.DbType.Guid;
            rendered.NativeType = "uniqueidentifier";
        } else if (column.IsApproximateNumeric) {
            rendered.Type = System.Data.DbType.Double;
            rendered.NativeType = "float";
        } else if (column.IsInteger && value is long) {
            rendered.Type = System.Data.DbType.Int64;
            rendered.NativeType = "bigint";
        } else if (column.IsNumeric) {
            rendered.Type = System.Data.DbType.Decimal;
            rendered.NativeType = "decimal";
        } else if (column.IsTime) {
            rendered.Type = System.Data.DbType.Time;
            rendered.NativeType = "time";
        }
        return rendered;
    }
}
