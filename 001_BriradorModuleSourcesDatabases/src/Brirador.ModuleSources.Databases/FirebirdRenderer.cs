/*
 * Turns a read plan into parameterized Firebird SQL: one main statement for rows, a single row, a
 * summary, child rows or a catalog describe, plus a COUNT statement for row pages. Render picks
 * the statement by plan kind. Predicate, From, Order and SelectList build the SQL text, and a
 * Context resolves each parameter the plan names into a typed CAST through Cast. Typed then
 * declares the matching ADO.NET parameters, with the same text length Cast wrote. Every identifier
 * goes through Quote, and every value travels as a parameter rather than as SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// A plan as parameterized Firebird: UPPER(c) LIKE UPPER(@p) ESCAPE '\', FETCH FIRST n ROWS ONLY, Firebird's identifier case,
    /// double-quoted: module-defined names can be reserved words, and they need not be the catalog's own case.
    /// </summary>
    public static class FirebirdRenderer
    {
        /// <summary>The type name the describe gives a BLOB SUB_TYPE TEXT column.</summary>
        public const string TextBlob = "blob sub_type text";

        /// <summary>The longest text value a comparison casts to: 8191 UTF8 characters stay within Firebird's VARCHAR byte limit.</summary>
        public const int MaxVarcharCharacters = 8191;

        /// <summary>
        /// Builds the statements for one plan. A Describe plan returns early with its own
        /// table-name parameters; every other kind falls through to add the plan's typed
        /// parameters. Rows plans also get paging parameters and a second COUNT statement.
        /// </summary>
        public static RenderedRead Render(ReadPlan plan, IPlanColumns columns)
        {
            // columns may be null; ColumnOf and Summary then fall back to plain typing and plain
            // SUM.
            if (plan == null) throw new ArgumentNullException(nameof(plan));

            var result = new RenderedRead();
            var command = new RenderedCommand();
            // The main command is added first, so it is Statements[0]; the COUNT statement of a
            // Rows plan follows it.
            result.Statements.Add(command);

            // One Context per render resolves parameter names against this plan, for every
            // predicate and child filter below.
            var context = new Context(plan);
            string where;
            switch (plan.Kind)
            {
                case PlanKind.Rows:
                    where = Predicate(plan.Where ?? ConstPredicate.True, plan, context);
                    command.Sql = $"SELECT {SelectList(plan.Select)} FROM {From(plan)} "
                        + $"WHERE {where} ORDER BY {Order(plan.OrderBy)} OFFSET @__offset ROWS FETCH NEXT @__take ROWS ONLY";
                    break;

                case PlanKind.One:
                    where = Predicate(plan.Where ?? ConstPredicate.True, plan, context);
                    command.Sql = $"SELECT {SelectList(plan.Select)} FROM {From(plan)} "
                        + $"WHERE {where} FETCH FIRST 1 ROWS ONLY";
                    break;

                case PlanKind.Summary:
                    command.Sql = Summary(plan, columns, context);
                    break;

                case PlanKind.Children:
                    command.Sql = Children(plan, context);
                    break;

                case PlanKind.Describe:
                    // Each column's Firebird type, named from RDB$FIELD_TYPE and its subtype in the words FirebirdTypes maps.
                    string fieldType =
                        "CASE f.RDB$FIELD_TYPE " +
                        "WHEN 7 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 1 OR (f.RDB$FIELD_SCALE < 0 AND COALESCE(f.RDB$FIELD_SUB_TYPE, 0) <> 2) THEN 'numeric' WHEN f.RDB$FIELD_SUB_TYPE = 2 THEN 'decimal' ELSE 'smallint' END " +
                        "WHEN 8 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 1 OR (f.RDB$FIELD_SCALE < 0 AND COALESCE(f.RDB$FIELD_SUB_TYPE, 0) <> 2) THEN 'numeric' WHEN f.RDB$FIELD_SUB_TYPE = 2 THEN 'decimal' ELSE 'integer' END " +
                        "WHEN 16 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 1 OR (f.RDB$FIELD_SCALE < 0 AND COALESCE(f.RDB$FIELD_SUB_TYPE, 0) <> 2) THEN 'numeric' WHEN f.RDB$FIELD_SUB_TYPE = 2 THEN 'decimal' ELSE 'bigint' END " +
                        "WHEN 26 THEN 'int128' WHEN 10 THEN 'float' WHEN 27 THEN 'double precision' WHEN 12 THEN 'date' WHEN 13 THEN 'time' " +
                        "WHEN 35 THEN 'timestamp' WHEN 28 THEN 'time with time zone' WHEN 29 THEN 'timestamp with time zone' WHEN 14 THEN 'char' " +
                        $"WHEN 37 THEN 'varchar' WHEN 23 THEN 'boolean' WHEN 24 THEN 'decfloat(16)' WHEN 25 THEN 'decfloat(34)' " +
                        $"WHEN 261 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 1 THEN '{TextBlob}' ELSE 'blob' END ELSE 'unknown' END";

                    // Firebird has no schemas: only the relations asked for under dbo are read, each by its name.
                    var relations = new List<string>();
                    // The index i counts every describe entry, including skipped ones. If entry 1
                    // is not under dbo, the names are @t0 and @t2.
                    for (var i = 0; i < plan.Describe.Count; i++)
                    {
                        if (!string.Equals(plan.Describe[i].Schema, "dbo", StringComparison.OrdinalIgnoreCase)) continue;
                        var parameter = "@t" + i.ToString(CultureInfo.InvariantCulture);
                        // The name is uppercased to match the case Quote writes identifiers in, so
                        // a module's "orders" finds relation ORDERS. The size 63 matches the
                        // VARCHAR(63) cast beside it.
                        command.Parameters.Add(new RenderedParameter { Name = parameter, Type = DbType.String, Size = 63, Value = plan.Describe[i].Name.ToUpperInvariant() });
                        relations.Add("rf.RDB$RELATION_NAME = CAST(" + parameter + " AS VARCHAR(63) CHARACTER SET UTF8)");
                    }

                    // With no dbo relation asked for, 1=0 returns no columns instead of every
                    // relation's columns.
                    var filter = relations.Count == 0 ? "1=0" : string.Join(" OR ", relations);
                    // Firebird stores a fractional scale as a negative number, so a scale of -2
                    // comes out as NUMERIC_SCALE 2. The nullability checks the column's own flag
                    // before its domain's. Only CHAR and VARCHAR types report a character length.
                    command.Sql =
                        "SELECT CAST('dbo' AS VARCHAR(3)) AS TABLE_SCHEMA, TRIM(rf.RDB$RELATION_NAME) AS TABLE_NAME, " +
                        "TRIM(rf.RDB$FIELD_NAME) AS COLUMN_NAME, " + fieldType + " AS DATA_TYPE, " +
                        "CASE WHEN f.RDB$FIELD_TYPE IN (14, 37) THEN COALESCE(f.RDB$CHARACTER_LENGTH, f.RDB$FIELD_LENGTH) END AS CHARACTER_MAXIMUM_LENGTH, " +
                        "f.RDB$FIELD_PRECISION AS NUMERIC_PRECISION, -f.RDB$FIELD_SCALE AS NUMERIC_SCALE, " +
                        "CASE WHEN COALESCE(rf.RDB$NULL_FLAG, f.RDB$NULL_FLAG, 0) = 1 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE " +
                        "FROM RDB$RELATION_FIELDS rf JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE " +
                        "WHERE " + filter + " ORDER BY rf.RDB$RELATION_NAME, rf.RDB$FIELD_POSITION";
                    // Returning here skips plan.Parameters: a describe binds only its @tN names.
                    return result;

                default:
                    // Any kind outside the five handled ones is refused before a statement leaves
                    // the renderer.
                    throw new PlanRefusedException("validation", "Unknown plan kind.");
            }

            // Each plan parameter is typed from its value and, where the scope resolves, its
            // source column.
            var parameters = plan.Parameters.Select(x => Typed(x, ColumnOf(x, columns))).ToList();
            command.Parameters.AddRange(parameters);

            if (plan.Kind == PlanKind.Rows)
            {
                command.Parameters.Add(new RenderedParameter { Name = "@__offset", Type = DbType.Int32, Value = plan.Offset });
                command.Parameters.Add(new RenderedParameter { Name = "@__take", Type = DbType.Int32, Value = plan.Take });

                // The count uses the same FROM and WHERE as the page but drops ORDER BY and
                // paging, so it counts every matching row.
                var count = new RenderedCommand { Sql = $"SELECT COUNT(*) FROM {From(plan)} WHERE {Where(plan, context)}" };
                // The count command gets its own copies instead of sharing parameter objects with
                // the main command. It gets none of the paging parameters, which its SQL does not
                // use.
                count.Parameters.AddRange(parameters.Select(Copy));
                result.Statements.Add(count);
            }
            else if (plan.Kind == PlanKind.Summary && plan.Summary.Group != null)
            {
                // A grouped summary bounds its own group count, so the result comes back bounded.
                command.Parameters.Add(new RenderedParameter { Name = "@__take", Type = DbType.Int32, Value = plan.Summary.Take });
            }

            return result;
        }

        /// <summary>
        /// Copies every field Render sets on a parameter, so a duplicate binds the same name, type,
        /// size and value.
        /// </summary>
        private static RenderedParameter Copy(RenderedParameter parameter)
        {
            return new RenderedParameter { Name = parameter.Name, Type = parameter.Type, NativeType = parameter.NativeType, Size = parameter.Size, Value = parameter.Value };
        }

        /// <summary>
        /// Uppercases the name and doubles any embedded quote: order_id becomes "ORDER_ID", and a"b
        /// becomes "A""B". A null name gives "", an empty quoted identifier.
        /// </summary>
        public static string Quote(string name)
        {
            return "\"" + (name ?? string.Empty).ToUpperInvariant().Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Only the object's Name is used; any schema on ObjectName is dropped.
        /// </summary>
        public static string Quote(ObjectName name)
        {
            return Quote(name.Name);
        }

        /// <summary>A cast onto the exact type this renderer declared the parameter as, so the comparison is exact.</summary>
        public static string Cast(PlanParameter parameter)
        {
            // Value and Name come from the plan parameter. A parameter with no value is treated as
            // text, matching Typed's default.
            var value = parameter.Value?.Value;
            var name = parameter.Name;
            switch (parameter.Value?.Type ?? CanonicalType.Text)
            {
                case CanonicalType.Text:
                case CanonicalType.Json:
                case CanonicalType.Enum:
                {
                    // VARCHAR(1) at least: Firebird has no VARCHAR(0).
                    var length = Math.Max(1, (value as string)?.Length ?? 1);
                    // 8191 passes; 8192 is refused, so no cast exceeds MaxVarcharCharacters.
                    if (length > MaxVarcharCharacters) throw new PlanRefusedException("validation", "A text value is longer than Firebird compares.");
                    return "CAST(" + name + " AS VARCHAR(" + length.ToString(CultureInfo.InvariantCulture) + ") CHARACTER SET UTF8)";
                }
                case CanonicalType.Int:
                // Int and BigInt both compare as BIGINT, matching the Int64 Typed binds.
                case CanonicalType.BigInt: return "CAST(" + name + " AS BIGINT)";
                case CanonicalType.Decimal: return "CAST(" + name + " AS " + DecimalType(value) + ")";
                case CanonicalType.Float: return "CAST(" + name + " AS DOUBLE PRECISION)";
                case CanonicalType.Bool: return "CAST(" + name + " AS BOOLEAN)";
                case CanonicalType.Date:
                // A Date compares as a TIMESTAMP, matching the DateTime DbType Typed gives both.
                case CanonicalType.DateTime: return "CAST(" + name + " AS TIMESTAMP)";
                case CanonicalType.Time: return "CAST(" + name + " AS TIME)";
                // Any other canonical type is refused here, before a parameter of it is bound in a
                // comparison.
                default: throw new PlanRefusedException("validation", "Firebird has no column of that type to compare with.");
            }
        }

        /// <summary>
        /// DECIMAL(18, s) with the value's own scale, cut down so that its integer digits still fit in eighteen.
        /// </summary>
        private static string DecimalType(object value)
        {
            // A non-decimal value is treated as 0m, which yields DECIMAL(18,0).
            var number = value is decimal decimalValue ? decimalValue : 0m;
            var bits = decimal.GetBits(number);
            // The scale is kept in bits 16 to 23 of the fourth element; for 12345.678m it is 3.
            var scale = (bits[3] >> 16) & 0xff;
            // For 12345.678m the truncated text "12345" has five digits. For 0.5m, "0" trims to
            // "", giving 0 digits.
            var integerDigits = Math.Truncate(Math.Abs(number)).ToString(CultureInfo.InvariantCulture).TrimStart('0').Length;
            // At least one integer digit is assumed, so the scale never exceeds 17. For
            // 12345.678m: min(3, 18 - 5) = 3. For 16 integer digits with scale 5: min(5, 2) = 2.
            scale = Math.Min(scale, Math.Max(0, 18 - Math.Max(1, integerDigits)));
            return "DECIMAL(18," + scale.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Builds the summary SELECT. It always returns COUNT(*) as N, optional group columns G and
        /// B, and an aggregate V (with VN for averages). The result is grouped and ordered by N
        /// descending only when a group is given.
        /// </summary>
        private static string Summary(ReadPlan plan, IPlanColumns columns, Context context)
        {
            var summary = plan.Summary;
            var columnsOut = new List<string>();
            var group = new List<string>();

            if (summary.Group != null)
            {
                var expression = GroupExpression(summary.Group);
                columnsOut.Add(expression + " AS \"G\"");
                group.Add(expression);

                // A breakdown is read only inside a group, so a breakdown without a group is
                // ignored.
                if (summary.Breakdown != null)
                {
                    var breakdown = GroupExpression(summary.Breakdown);
                    columnsOut.Add(breakdown + " AS \"B\"");
                    group.Add(breakdown);
                }
            }

            columnsOut.Add("COUNT(*) AS \"N\"");

            // For count, N alone is the answer, and Value is never quoted.
            if (summary.Aggregate != "count")
            {
                var column = Quote(summary.Value);
                switch (summary.Aggregate)
                {
                    case "max":
                    case "min":
                        columnsOut.Add(summary.Aggregate.ToUpperInvariant() + "(" + column + ") AS \"V\"");
                        break;

                    // The average comes back as a double sum V and the count VN of non-null values
                    // rather than AVG. Nulls are left out of VN, the same as they are left out of
                    // the sum.
                    case "ave":
                        columnsOut.Add("SUM(CAST(" + column + " AS DOUBLE PRECISION)) AS \"V\"");
                        columnsOut.Add("COUNT(" + column + ") AS \"VN\"");
                        break;

                    default:
                        // An integer column is summed as BIGINT.
                        var summed = columns?.Row(summary.Value);
                        columnsOut.Add(summed != null && summed.IsInteger
                            ? "SUM(CAST(" + column + " AS BIGINT)) AS \"V\""
                            : "SUM(" + column + ") AS \"V\"");
                        break;
                }
            }

            // Only a grouped summary is bounded by @__take, which Render binds in the same grouped
            // case.
            if (summary.Group != null)
            {
                return $"SELECT {string.Join(", ", columnsOut)} FROM {From(plan)} "
                    + $"WHERE {Where(plan, context)} GROUP BY {string.Join(", ", group)} ORDER BY \"N\" DESC FETCH FIRST @__take ROWS ONLY";
            }

            return $"SELECT {string.Join(", ", columnsOut)} FROM {From(plan)} WHERE {Where(plan, context)}";
        }

        /// <summary>
        /// Without a bucket the column is grouped on its raw value.
        /// </summary>
        private static string GroupExpression(PlanGroup group)
        {
            return group.Bucket != null ? TimeBucket(Quote(group.Column), group.Bucket) : Quote(group.Column);
        }

        /// <summary>
        /// A date cut to its month, its ISO week (from the Monday) or its day.
        /// </summary>
        public static string TimeBucket(string column, string interval)
        {
            // Unknown interval names fall to the day bucket.
            switch (interval)
            {
                // Day 17 gives 1 - 17 = -16 days, landing on day 1 of the same month.
                case "month": return "DATEADD(1 - EXTRACT(DAY FROM " + column + ") DAY TO CAST(" + column + " AS DATE))";

                // Firebird's weekday 0 is the Sunday: EXTRACT(WEEKDAY ...) + 6, mod 7, is the days since the ISO week's Monday.
                case "week": return "DATEADD(-MOD(EXTRACT(WEEKDAY FROM " + column + ") + 6, 7) DAY TO CAST(" + column + " AS DATE))";

                default: return "CAST(" + column + " AS DATE)";
            }
        }

        /// <summary>
        /// Reads children for one parent or for a batch. The per-parent cap MaxRowsPerParent and
        /// the batch cap BatchRows are written as integer literals; the parent keys travel as cast
        /// parameters.
        /// </summary>
        private static string Children(ReadPlan plan, Context context)
        {
            var children = plan.Children;
            var table = Quote(children.Object);
            var select = SelectList(children.Select);
            var order = Order(children.OrderBy);
            var take = children.MaxRowsPerParent.ToString(CultureInfo.InvariantCulture);

            // A single parent needs no window: its first join values are matched directly and
            // capped by take.
            if (children.Single)
            {
                var parent = children.Parents[0];
                var filter = children.Join.Select((column, i) => Quote(column) + " = " + context.Parameter(parent[i]));
                return $"SELECT {select} FROM {table} WHERE {string.Join(" AND ", filter)} "
                    + $"ORDER BY {order} FETCH FIRST {take} ROWS ONLY";
            }

            // One join column gives a compact IN list. Composite keys become one parenthesized AND
            // group per parent, joined with OR.
            var keys = children.Join.Count == 1
                ? Quote(children.Join[0]) + " IN (" + string.Join(", ", children.Parents.Select(x => context.Parameter(x[0]))) + ")"
                : string.Join(" OR ", children.Parents.Select(x => "(" + string.Join(" AND ", children.Join.Select((column, i) => Quote(column) + " = " + context.Parameter(x[i]))) + ")"));

            // ROW_NUMBER keeps the per-parent cap server-side, so no child page can be truncated by an unrelated parent's rows.
            var partition = string.Join(", ", children.Join.Select(Quote));
            // The inner select repeats the outer column list so the outer query can name the same
            // columns. The result is ordered by parent key and then row number, so each parent's
            // children arrive together in child order. The final FETCH caps the whole batch at
            // BatchRows.
            return $"SELECT {select} FROM (SELECT {select}, ROW_NUMBER() OVER (PARTITION BY {partition} ORDER BY {order}) AS \"__ROW\" "
                + $"FROM {table} WHERE {keys}) AS \"ROWS_\" WHERE \"__ROW\" <= {take} ORDER BY {partition}, \"__ROW\" "
                + $"FETCH FIRST {children.BatchRows.ToString(CultureInfo.InvariantCulture)} ROWS ONLY";
        }

        /// <summary>
        /// Each column is quoted, so the list carries uppercase identifiers.
        /// </summary>
        private static string SelectList(IEnumerable<string> columns)
        {
            return string.Join(", ", columns.Select(Quote));
        }

        private static string Order(IEnumerable<PlanOrder> orderBy)
        {
            // Each entry states ASC or DESC explicitly.
            return string.Join(", ", orderBy.Select(x => Quote(x.Column) + (x.Descending ? " DESC" : " ASC")));
        }

        /// <summary>
        /// A plain quoted table when the plan has no headers or computed columns. Otherwise a
        /// derived table "SRC" whose rows are t.* plus header columns aliased to their keys and
        /// computed columns. Qualifier uses the same test to know which name the outer query sees.
        /// </summary>
        private static string From(ReadPlan plan)
        {
            var source = Quote(plan.Object);
            if (plan.Headers.Count == 0 && plan.Computed.Count == 0) return source;

            var columns = new List<string> { "t.*" };
            foreach (var header in plan.Headers)
            {
                // Each header pair maps a header column (Value) onto an output name (Key).
                columns.AddRange(header.Columns.Select(x => Alias(header) + "." + Quote(x.Value) + " AS " + Quote(x.Key)));
            }
            columns.AddRange(plan.Computed.Select(x => Computed(x) + " AS " + Quote(x.Name)));

            // An optional header is a LEFT JOIN; a required one is INNER. The join matches header
            // columns (Value) to t columns (Key), and each NotNull column must also be present.
            var joins = string.Concat(plan.Headers.Select(header =>
                " " + (header.Optional ? "LEFT JOIN" : "INNER JOIN") + " " + Quote(header.Object) + " " + Alias(header) + " ON "
                + string.Join(" AND ", header.Join.Select(x => Alias(header) + "." + Quote(x.Value) + " = t." + Quote(x.Key))
                    .Concat(header.NotNull.Select(x => Alias(header) + "." + Quote(x) + " IS NOT NULL")))));

            return "(SELECT " + string.Join(", ", columns) + " FROM " + source + " t" + joins + ") \"SRC\"";
        }

        // Aliases are h, h2, h3, …: checked, since they are written into the SQL unquoted.
        private static readonly Regex aliasPattern = new Regex("^h[0-9]{0,3}$");

        /// <summary>
        /// Refuses a missing alias or one outside the pattern, before it can reach the SQL text.
        /// </summary>
        private static string Alias(PlanHeader header)
        {
            if (header.Alias == null || !aliasPattern.IsMatch(header.Alias)) throw new PlanRefusedException("validation", "A header alias is h, h2, h3, ….");
            return header.Alias;
        }

        /// <summary>
        /// Every operand reads t's column with nulls taken as 0.
        /// </summary>
        private static string Computed(PlanComputed computed)
        {
            Func<string, string> value = x => "COALESCE(t." + Quote(x) + ", 0)";
            // NonZero looks only at the first operand: TRUE unless its value, null counted as 0,
            // is 0.
            if (computed.NonZero) return "CASE WHEN " + value(computed.Operands[0]) + " <> 0 THEN TRUE ELSE FALSE END";
            // Operands a, b, c give COALESCE(t."A", 0) - COALESCE(t."B", 0) - COALESCE(t."C", 0).
            var difference = string.Join(" - ", computed.Operands.Select(value));
            if (computed.EmptyWhenZero.Count == 0) return difference;
            // The result is NULL when any listed column is 0 or null; otherwise it is the
            // difference.
            return "CASE WHEN " + string.Join(" OR ", computed.EmptyWhenZero.Select(x => value(x) + " = 0")) + " THEN NULL ELSE " + difference + " END";
        }

        private static string Qualifier(ReadPlan plan)
        {
            // Must agree with From: "SRC" exactly when From wrapped the source, so the EXISTS join
            // names the outer table correctly.
            return plan.Headers.Count == 0 && plan.Computed.Count == 0 ? Quote(plan.Object) : "\"SRC\"";
        }

        /// <summary>
        /// A plan with no Where matches every row through 1=1.
        /// </summary>
        private static string Where(ReadPlan plan, Context context)
        {
            return Predicate(plan.Where ?? ConstPredicate.True, plan, context);
        }

        /// <summary>
        /// The public entry starts a fresh Context, so parameters resolve against the given plan.
        /// </summary>
        public static string Predicate(Predicate predicate, ReadPlan plan)
        {
            return Predicate(predicate, plan, new Context(plan));
        }

        /// <summary>
        /// Walks the predicate tree recursively. Each node yields parenthesized SQL, so nesting
        /// under AND, OR and NOT keeps its meaning. Every value goes through context.Parameter as a
        /// cast parameter.
        /// </summary>
        private static string Predicate(Predicate predicate, ReadPlan plan, Context context)
        {
            if (predicate is ConstPredicate constant) return constant.Value ? "1=1" : "1=0";
            if (predicate is AndPredicate and) return "(" + string.Join(" AND ", and.Items.Select(x => Predicate(x, plan, context))) + ")";
            if (predicate is OrPredicate or) return "(" + string.Join(" OR ", or.Items.Select(x => Predicate(x, plan, context))) + ")";
            if (predicate is NotPredicate not) return "NOT (" + Predicate(not.Item, plan, context) + ")";
            // The guard tests the column for null before its inner predicate.
            if (predicate is GuardPredicate guard) return "(" + Quote(guard.Column) + " IS NOT NULL AND " + Predicate(guard.Item, plan, context) + ")";

            if (predicate is ComparePredicate compare)
            {
                // The operator is written raw into the SQL, so it must be one of
                // ComparePredicate.Operators.
                if (!ComparePredicate.Operators.Contains(compare.Operator)) throw new PlanRefusedException("validation", "Unknown comparison.");
                return Quote(compare.Column) + " " + compare.Operator + " " + context.Parameter(compare.Parameter);
            }

            if (predicate is InPredicate inPredicate)
            {
                return Quote(inPredicate.Column) + " IN (" + string.Join(", ", inPredicate.Parameters.Select(context.Parameter)) + ")";
            }

            if (predicate is NullPredicate nullPredicate)
            {
                return Quote(nullPredicate.Column) + (nullPredicate.IsNull ? " IS NULL" : " IS NOT NULL");
            }

            if (predicate is NullOrNotInPredicate nullOrNot)
            {
                var column = Quote(nullOrNot.Column);
                // With no values to exclude, every row passes, nulls included.
                if (nullOrNot.Parameters.Count > 0)
                {
                    return "(" + column + " IS NULL OR " + column + " NOT IN (" + string.Join(", ", nullOrNot.Parameters.Select(context.Parameter)) + "))";
                }
                return "1=1";
            }

            if (predicate is LikePredicate like)
            {
                // With the backslash as the escape character; matched without regard to case with both sides uppercased.
                return like.CaseInsensitive
                    ? "UPPER(" + Quote(like.Column) + ") LIKE UPPER(" + context.Parameter(like.Parameter) + ") ESCAPE '\\'"
                    : Quote(like.Column) + " LIKE " + context.Parameter(like.Parameter) + " ESCAPE '\\'";
            }

            if (predicate is ExistsPredicate exists)
            {
                // The table index must fall inside plan.Tables; -1 or Count is refused.
                if (exists.Table < 0 || exists.Table >= plan.Tables.Count) throw new PlanRefusedException("validation", "An EXISTS names no table of the plan.");
                var headerTable = plan.Tables[exists.Table];
                // The related table, aliased "R", matches its Key columns to the outer source's
                // Value columns. The outer source is named by Qualifier.
                var join = string.Join(" AND ", headerTable.Join.Select(x => "\"R\"." + Quote(x.Key) + " = " + Qualifier(plan) + "." + Quote(x.Value)));
                // An optional row predicate further filters the related rows. It is rendered with
                // the same plan and context, so its columns are not qualified by "R".
                var inner = exists.Row == null ? join : join + " AND " + Predicate(exists.Row, plan, context);
                return "EXISTS (SELECT 1 FROM " + Quote(headerTable.Object) + " \"R\" WHERE " + inner + ")";
            }

            throw new PlanRefusedException("validation", "Unknown predicate.");
        }

        /// <summary>
        /// Finds the source column a parameter compares against, by scope: "row", "children" or
        /// "table:N". Any other scope, or no columns, gives null.
        /// </summary>
        private static SourceColumn ColumnOf(PlanParameter parameter, IPlanColumns columns)
        {
            if (columns == null) return null;
            if (parameter.Scope == "row") return columns.Row(parameter.Column);
            if (parameter.Scope == "children") return columns.Children(parameter.Column);
            // NumberStyles.None accepts only digits, so "table:3" resolves to table 3, while
            // "table:-1" or "table: 3" resolves to nothing.
            if (parameter.Scope != null && parameter.Scope.StartsWith("table:", StringComparison.Ordinal)
                && int.TryParse(parameter.Scope.Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                return columns.Table(index, parameter.Column);
            }
            return null;
        }

        /// <summary>
        /// Declares the ADO.NET parameter for a plan parameter, with the DbType that matches the
        /// CAST written by Cast. column is accepted but not read here.
        /// </summary>
        public static RenderedParameter Typed(PlanParameter parameter, SourceColumn column)
        {
            var value = parameter.Value?.Value;
            // A null value is bound as DBNull.Value, while the type still follows the canonical
            // type.
            var rendered = new RenderedParameter { Name = parameter.Name, Value = value ?? DBNull.Value };

            switch (parameter.Value?.Type ?? CanonicalType.Text)
            {
                case CanonicalType.Text:
                case CanonicalType.Json:
                case CanonicalType.Enum:
                    rendered.Type = DbType.String;
                    // The size equals the VARCHAR length Cast writes, so "abc" has Size 3, and
                    // null or empty text has Size 1.
                    rendered.Size = Math.Max(1, (value as string)?.Length ?? 1);
                    break;

                case CanonicalType.Int:
                case CanonicalType.BigInt:
                    rendered.Type = DbType.Int64;
                    // A narrower integer is widened to long so the value agrees with the Int64
                    // type; null stays DBNull.
                    if (value != null && !(value is long)) rendered.Value = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    break;

                case CanonicalType.Decimal:
                    rendered.Type = DbType.Decimal;
                    break;

                case CanonicalType.Float:
                    rendered.Type = DbType.Double;
                    break;

                case CanonicalType.Bool:
                    rendered.Type = DbType.Boolean;
                    break;

                case CanonicalType.Date:
                case CanonicalType.DateTime:
                    rendered.Type = DbType.DateTime;
                    break;

                case CanonicalType.Time:
                    rendered.Type = DbType.Time;
                    break;
            }

            return rendered;
        }

        /// <summary>
        /// Binds a plan to name lookups, so predicates and child filters resolve parameter names
        /// without passing the plan through each call.
        /// </summary>
        private sealed class Context
        {
            private readonly ReadPlan plan;

            public Context(ReadPlan plan)
            {
                this.plan = plan;
            }

            public string Parameter(string name)
            {
                var parameter = plan.Parameter(name);
                // A name absent from the plan is refused rather than rendered as an unbound
                // parameter.
                if (parameter == null) throw new PlanRefusedException("validation", "The plan names a parameter it does not hold.");
                return Cast(parameter);
            }
        }
    }
}
