/*
 * Converts a ReadPlan to and from a JSON object. Write walks the plan's sections and emits only
 * those that hold something. Read checks the incoming object strictly and rebuilds the plan: it
 * refuses unknown property names on each object it reads, caps each list, and bounds text lengths
 * and integer ranges. Conditions travel as nested objects tagged by "op"; predicate writes them
 * and readPredicate reads them back under a depth limit. Each parameter value is stored with a
 * type name from TypeName and a wire form from EncodeValue, and DecodeValue reverses that form for
 * the declared type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// The plan, as the wire carries it: plain values, and one object for a condition
    /// named by `op`.
    ///
    /// The `v` is the read-plan version.
    /// </summary>
    public static class PlanJson
    {
        /// <summary>The wall-clock writing of a date or a date-time value.</summary>
        public const string WallClockFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff";

        /// <summary>
        /// Upper bound on the conditions inside one "and" or "or", and on the entries of "params"
        /// for "in" and "nullOrNotIn"; the other lists use caps written inline.
        /// </summary>
        const int maxItems = 2100;

        /// <summary>
        /// Builds the wire object for a plan. "v" and "kind" are always written, and the other
        /// sections appear only when they are non-null or non-empty. Read treats an absent section
        /// as an empty list, null or false.
        /// </summary>
        public static JObject Write(ReadPlan plan)
        {
            var json = new JObject { ["v"] = ReadPlan.CurrentVersion, ["kind"] = kindName(plan.Kind) };

            if (plan.Object != null) json["object"] = objectJson(plan.Object);
            if (plan.Headers.Count > 0)
                json["headers"] = new JArray(plan.Headers.Select(headerJson));
            // A computed column takes one of two shapes. With NonZero set, only its first operand
            // is written, under "nonZero". Otherwise all operands go under "minus", together with
            // the "emptyWhenZero" list. Read tells the shapes apart by whether "nonZero" is
            // present.
            if (plan.Computed.Count > 0)
                json["computed"] = new JArray(plan.Computed.Select(x => x.NonZero
                    ? new JObject { ["name"] = x.Name, ["nonZero"] = x.Operands[0] }
                    : new JObject
                    {
                        ["name"] = x.Name,
                        ["minus"] = new JArray(x.Operands),
                        ["emptyWhenZero"] = new JArray(x.EmptyWhenZero),
                    }));

            if (plan.Select.Count > 0) json["select"] = new JArray(plan.Select);
            if (plan.Where != null) json["where"] = predicate(plan.Where);
            if (plan.OrderBy.Count > 0) json["orderBy"] = orders(plan.OrderBy);

            // Paging fields are written only for a Rows plan, and then always, even at default
            // values. Read takes offset from 0 to int.MaxValue and take from 1 to
            // PlanCheck.MaxPageSize.
            if (plan.Kind == PlanKind.Rows)
            {
                json["offset"] = plan.Offset;
                json["take"] = plan.Take;
                json["count"] = plan.Count;
            }

            // Each joined table is an object holding its name and its join as [name, name] pairs,
            // the shape readPairs expects.
            if (plan.Tables.Count > 0)
                json["tables"] = new JArray(plan.Tables.Select(x => new JObject
                {
                    ["object"] = objectJson(x.Object),
                    ["join"] = pairs(x.Join),
                }));

            // Aggregate and take are always written for a summary; group, breakdown and value are
            // written only when set.
            if (plan.Summary != null)
            {
                var table = new JObject
                {
                    ["aggregate"] = plan.Summary.Aggregate,
                    ["take"] = plan.Summary.Take,
                };
                if (plan.Summary.Group != null) table["group"] = group(plan.Summary.Group);
                if (plan.Summary.Breakdown != null) table["breakdown"] = group(plan.Summary.Breakdown);
                if (plan.Summary.Value != null) table["value"] = plan.Summary.Value;
                json["summary"] = table;
            }

            // Every field of the nested read is written unconditionally, since Read requires
            // object, key, maxRowsPerParent and batchRows. Each entry of Parents becomes its own
            // inner array of strings.
            if (plan.Children != null)
            {
                var children = plan.Children;
                json["children"] = new JObject
                {
                    ["object"] = objectJson(children.Object),
                    ["key"] = children.Key,
                    ["join"] = new JArray(children.Join),
                    ["select"] = new JArray(children.Select),
                    ["orderBy"] = orders(children.OrderBy),
                    ["maxRowsPerParent"] = children.MaxRowsPerParent,
                    ["batchRows"] = children.BatchRows,
                    ["single"] = children.Single,
                    ["parents"] = new JArray(children.Parents.Select(x => new JArray(x))),
                };
            }

            if (plan.Describe.Count > 0)
                json["describe"] = new JArray(plan.Describe.Select(objectJson));

            // Each parameter carries its type name next to its value, so Read can choose how to
            // decode the value before it builds the PlanValue.
            if (plan.Parameters.Count > 0)
                json["parameters"] = new JArray(plan.Parameters.Select(x => new JObject
                {
                    ["name"] = x.Name,
                    ["scope"] = x.Scope,
                    ["column"] = x.Column,
                    ["type"] = TypeName(x.Value.Type),
                    ["value"] = EncodeValue(x.Value),
                }));

            return json;
        }

        /// <summary>
        /// An object name is always {schema, name}; on the read side, objectName accepts no other
        /// property and refuses empty strings.
        /// </summary>
        static JObject objectJson(ObjectName name) =>
            new JObject { ["schema"] = name.Schema, ["name"] = name.Name };

        /// <summary>
        /// The "optional" flag and both pair lists are always written. notNull is left out when
        /// empty, and Read reads that back as an empty list.
        /// </summary>
        static JObject headerJson(PlanHeader header)
        {
            var json = new JObject
            {
                ["object"] = objectJson(header.Object),
                ["alias"] = header.Alias,
                ["optional"] = header.Optional,
                ["join"] = pairs(header.Join),
                ["columns"] = pairs(header.Columns),
            };
            if (header.NotNull.Count > 0) json["notNull"] = new JArray(header.NotNull);
            return json;
        }

        /// <summary>
        /// A key/value pair becomes a two-element array: key "Id" and value "OrderId" give
        /// ["Id","OrderId"].
        /// </summary>
        static JArray pairs(IEnumerable<KeyValuePair<string, string>> items) =>
            new JArray(items.Select(x => new JArray(x.Key, x.Value)));

        /// <summary>
        /// An order becomes [column, descending], so a descending sort on Name gives ["Name",
        /// true].
        /// </summary>
        static JArray orders(IEnumerable<PlanOrder> items) =>
            new JArray(items.Select(x => new JArray(x.Column, x.Descending)));

        /// <summary>
        /// The bucket key is omitted for a plain column group, and readGroup then leaves Bucket
        /// null.
        /// </summary>
        static JObject group(PlanGroup group)
        {
            var json = new JObject { ["column"] = group.Column };
            if (group.Bucket != null) json["bucket"] = group.Bucket;
            return json;
        }

        /// <summary>
        /// Turns a condition tree into nested objects tagged by "op", recursing into And, Or, Not,
        /// Guard and the row of Exists. Recursive calls go through PlanJson.predicate because the
        /// parameter named predicate hides the method name inside this body. A subtype not listed
        /// here throws InvalidOperationException rather than a refusal.
        /// </summary>
        static JToken predicate(Predicate predicate)
        {
            switch (predicate)
            {
                case ConstPredicate c:
                    return new JObject { ["op"] = c.Value ? "true" : "false" };
                case AndPredicate x:
                    return new JObject { ["op"] = "and", ["items"] = new JArray(x.Items.Select(PlanJson.predicate)) };
                case OrPredicate x:
                    return new JObject { ["op"] = "or", ["items"] = new JArray(x.Items.Select(PlanJson.predicate)) };
                case NotPredicate x:
                    return new JObject { ["op"] = "not", ["item"] = PlanJson.predicate(x.Item) };
                case GuardPredicate x:
                    return new JObject { ["op"] = "guard", ["column"] = x.Column, ["item"] = PlanJson.predicate(x.Item) };
                case ComparePredicate x:
                    return new JObject { ["op"] = "cmp", ["column"] = x.Column, ["cmp"] = x.Operator, ["param"] = x.Parameter };
                case InPredicate x:
                    return new JObject { ["op"] = "in", ["column"] = x.Column, ["params"] = new JArray(x.Parameters) };
                case NullPredicate x:
                    return new JObject { ["op"] = x.IsNull ? "isNull" : "notNull", ["column"] = x.Column };
                case NullOrNotInPredicate x:
                    return new JObject { ["op"] = "nullOrNotIn", ["column"] = x.Column, ["params"] = new JArray(x.Parameters) };
                case LikePredicate x:
                    var like = new JObject { ["op"] = "like", ["column"] = x.Column, ["param"] = x.Parameter };
                    // "ci" is written only when true, so a case-sensitive like carries no ci key.
                    if (x.CaseInsensitive) like["ci"] = true;
                    return like;
                case ExistsPredicate x:
                    var exists = new JObject { ["op"] = "exists", ["table"] = x.Table };
                    // An Exists without a row condition is written without "row", and Read leaves
                    // Row null in that case.
                    if (x.Row != null) exists["row"] = PlanJson.predicate(x.Row);
                    return exists;
            }
            throw new InvalidOperationException("Unknown predicate.");
        }

        /// <summary>
        /// Maps each canonical type to its wire name; any value not listed is written as
        /// "notReadable".
        /// </summary>
        public static string TypeName(CanonicalType type)
        {
            switch (type)
            {
                case CanonicalType.Text: return "text";
                case CanonicalType.Int: return "int";
                case CanonicalType.BigInt: return "bigint";
                case CanonicalType.Decimal: return "decimal";
                case CanonicalType.Float: return "float";
                case CanonicalType.Bool: return "bool";
                case CanonicalType.Date: return "date";
                case CanonicalType.DateTime: return "datetime";
                case CanonicalType.DateTimeOffset: return "datetimeoffset";
                case CanonicalType.Time: return "time";
                case CanonicalType.Guid: return "guid";
                case CanonicalType.Json: return "json";
                case CanonicalType.Enum: return "enum";
                default: return "notReadable";
            }
        }

        // -- decimal is an invariant-culture string,
        // -- date/time a wall-clock format,
        // -- date-time offset carries its offset,
        // -- guid the 36-character form,
        // -- json the raw value.
        public static JToken EncodeValue(PlanValue value)
        {
            var raw = value.Value;
            // A null raw value becomes JSON null, whatever the declared type.
            if (raw == null) return JValue.CreateNull();

            switch (value.Type)
            {
                case CanonicalType.Decimal:
                    // Convert.ToDecimal also accepts other numeric raw values, and the invariant
                    // string keeps the scale, so 1.50m is written as "1.50".
                    return new JValue(Convert.ToDecimal(raw, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                case CanonicalType.Date:
                case CanonicalType.DateTime:
                    // Date and DateTime both use WallClockFormat: seven fraction digits and no
                    // zone suffix, so the DateTime's kind is not carried on the wire.
                    return new JValue(((DateTime)raw).ToString(WallClockFormat, CultureInfo.InvariantCulture));
                case CanonicalType.DateTimeOffset:
                    // The round-trip "o" format keeps the offset in the string, which DecodeValue
                    // parses back with the same format.
                    return new JValue(((DateTimeOffset)raw).ToString("o", CultureInfo.InvariantCulture));
                case CanonicalType.Guid:
                    return new JValue(((Guid)raw).ToString("D"));
                case CanonicalType.Time:
                    // The constant "c" format writes one hour thirty minutes as "01:30:00"; it
                    // adds a day part or a fraction only when they are present.
                    return new JValue(((TimeSpan)raw).ToString("c", CultureInfo.InvariantCulture));
                case CanonicalType.Int:
                case CanonicalType.BigInt:
                    // Int and BigInt both become a JSON integer through Convert.ToInt64;
                    // DecodeValue later bounds an Int back to the int range.
                    return new JValue(Convert.ToInt64(raw, CultureInfo.InvariantCulture));
                default:
                    // Text, Float, Bool and any other type fall to Json.NET's own serialisation of
                    // the raw object.
                    return JToken.FromObject(raw);
            }
        }

        /// <summary>
        /// Parses and validates a plan object section by section, in the layout Write produces.
        /// Absent lists read as empty and absent flags as false, while required text and integers
        /// throw when missing. The first problem found stops the parse with a refusal.
        /// </summary>
        public static ReadPlan Read(JToken token)
        {
            if (!(token is JObject json)) throw invalid("The plan is a JSON object.");
            // The argument after json is the label used in error messages, not an allowed key; the
            // remaining strings are the only properties the top-level object may hold.
            only(json, "plan", "v", "kind", "object", "headers", "computed", "select", "where",
                "orderBy", "offset", "take", "count", "tables", "summary", "children", "describe", "parameters");

            // Min and max are both CurrentVersion. A missing "v", a non-integer, or any other
            // version is therefore refused here, as not a whole number or as out of range.
            var version = integer(json["v"], "v", ReadPlan.CurrentVersion, ReadPlan.CurrentVersion);
            if (version != ReadPlan.CurrentVersion) throw invalid("This connector reads plan version " + ReadPlan.CurrentVersion + ".");

            // "kind" is required and must be one of the five exact names that kindOf knows.
            var plan = new ReadPlan { Kind = kindOf(text(json["kind"], "kind")) };
            if (json["object"] != null) plan.Object = objectName(json["object"]);

            // At most 8 headers. Each one needs an object and a non-empty alias, while optional
            // defaults to false.
            foreach (var entry in array(json["headers"], "headers", 8))
            {
                if (!(entry is JObject header)) throw invalid("A header is an object.");
                only(header, "header", "object", "alias", "optional", "join", "columns", "notNull");

                var item = new PlanHeader
                {
                    Object = objectName(header["object"]),
                    Alias = text(header["alias"], "alias"),
                    Optional = flag(header["optional"], "optional"),
                };
                item.Join.AddRange(readPairs(header["join"], "join"));
                item.Columns.AddRange(readPairs(header["columns"], "columns"));
                item.NotNull.AddRange(array(header["notNull"], "notNull", 16).Select(x => text(x, "notNull")));
                plan.Headers.Add(item);
            }

            foreach (var entry in array(json["computed"], "computed", 64))
            {
                if (!(entry is JObject computed)) throw invalid("A computed column is an object.");
                only(computed, "computed column", "name", "nonZero", "minus", "emptyWhenZero");

                var item = new PlanComputed { Name = text(computed["name"], "name") };
                // When "nonZero" is present it decides the shape, and "minus" and "emptyWhenZero"
                // are not read. For example, {"name":"c","nonZero":"a"} gives NonZero true and
                // Operands ["a"].
                if (computed["nonZero"] != null)
                {
                    item.NonZero = true;
                    item.Operands.Add(text(computed["nonZero"], "nonZero"));
                }
                else
                {
                    // Without "nonZero" both lists are optional, so a computed column with only a
                    // name ends up with no operands.
                    item.Operands.AddRange(array(computed["minus"], "minus", 16).Select(x => text(x, "minus")));
                    item.EmptyWhenZero.AddRange(array(computed["emptyWhenZero"], "emptyWhenZero", 16).Select(x => text(x, "emptyWhenZero")));
                }
                plan.Computed.Add(item);
            }

            plan.Select.AddRange(array(json["select"], "select", 1024).Select(x => text(x, "select")));
            // Condition parsing starts at depth 0; each nested and, or, not, guard and exists row
            // adds one.
            if (json["where"] != null) plan.Where = readPredicate(json["where"], 0);
            plan.OrderBy.AddRange(readOrders(json["orderBy"]));

            // offset, take and count are read whenever they are present, whatever the kind; when
            // absent, the plan keeps its own defaults.
            if (json["offset"] != null) plan.Offset = integer(json["offset"], "offset", 0, int.MaxValue);
            if (json["take"] != null) plan.Take = integer(json["take"], "take", 1, PlanCheck.MaxPageSize);
            if (json["count"] != null) plan.Count = flag(json["count"], "count");

            foreach (var entry in array(json["tables"], "tables", 16))
            {
                if (!(entry is JObject table)) throw invalid("A table is an object.");
                only(table, "table", "object", "join");
                var item = new PlanTable { Object = objectName(table["object"]) };
                item.Join.AddRange(readPairs(table["join"], "join"));
                plan.Tables.Add(item);
            }

            if (json["summary"] != null)
            {
                if (!(json["summary"] is JObject summary)) throw invalid("The summary is an object.");
                only(summary, "summary", "aggregate", "take", "group", "breakdown", "value");
                // Only aggregate is required. take defaults to 0 and may go up to 5001, and group,
                // breakdown and value stay null when absent.
                plan.Summary = new PlanSummary
                {
                    Aggregate = text(summary["aggregate"], "aggregate"),
                    Take = summary["take"] == null ? 0 : integer(summary["take"], "take", 0, 5001),
                    Group = summary["group"] == null ? null : readGroup(summary["group"]),
                    Breakdown = summary["breakdown"] == null ? null : readGroup(summary["breakdown"]),
                    Value = summary["value"] == null ? null : text(summary["value"], "value"),
                };
            }

            if (json["children"] != null)
            {
                if (!(json["children"] is JObject children)) throw invalid("The nested read is an object.");
                only(children, "nested read", "object", "key", "join", "select", "orderBy", "maxRowsPerParent",
                    "batchRows", "single", "parents");

                // maxRowsPerParent runs from 1 to 5000 and batchRows from 1 to 6000; both are
                // required, while single defaults to false.
                var item = new PlanChildren
                {
                    Object = objectName(children["object"]),
                    Key = text(children["key"], "key"),
                    MaxRowsPerParent = integer(children["maxRowsPerParent"], "maxRowsPerParent", 1, 5000),
                    BatchRows = integer(children["batchRows"], "batchRows", 1, 6000),
                    Single = flag(children["single"], "single"),
                };
                item.Join.AddRange(array(children["join"], "join", 16).Select(x => text(x, "join")));
                item.Select.AddRange(array(children["select"], "select", 1024).Select(x => text(x, "select")));
                item.OrderBy.AddRange(readOrders(children["orderBy"]));
                // Up to 2100 parent entries, each a list of at most 16 non-empty strings. A null
                // entry becomes an empty list, and any other non-array is refused.
                foreach (var one in array(children["parents"], "parents", 2100))
                    item.Parents.Add(new List<string>(array(one, "parent", 16).Select(x => text(x, "parent"))));
                plan.Children = item;
            }

            // At most PlanCheck.MaxDescribedObjects names, each in {schema, name} form.
            plan.Describe.AddRange(array(json["describe"], "describe", PlanCheck.MaxDescribedObjects).Select(objectName));

            foreach (var entry in array(json["parameters"], "parameters", ReadPlan.MaxParameters))
            {
                if (!(entry is JObject parameter)) throw invalid("A parameter is an object.");
                only(parameter, "parameter", "name", "scope", "column", "type", "value");
                // The type is read before the value because DecodeValue needs it to pick the
                // parsing rule.
                var type = typeOf(text(parameter["type"], "type"));
                plan.Parameters.Add(new PlanParameter
                {
                    Name = text(parameter["name"], "name"),
                    Scope = text(parameter["scope"], "scope"),
                    Column = text(parameter["column"], "column"),
                    Value = new PlanValue(type, DecodeValue(type, parameter["value"])),
                });
            }

            return plan;
        }

        /// <summary>
        /// Rebuilds one condition and its children recursively, with each op case allowing its own
        /// set of keys. depth guards the recursion: with a limit of N, a condition at depth N is
        /// accepted and one at N+1 is refused.
        /// </summary>
        static Predicate readPredicate(JToken token, int depth)
        {
            if (depth > PlanCheck.MaxPredicateDepth) throw invalid("The filter is nested too deeply.");
            if (!(token is JObject json)) throw invalid("A condition is an object.");

            var op = text(json["op"], "op");
            switch (op)
            {
                // Constants take no other key and come back as the shared ConstPredicate.True and
                // ConstPredicate.False values.
                case "true":
                    only(json, "condition", "op");
                    return ConstPredicate.True;
                case "false":
                    only(json, "condition", "op");
                    return ConstPredicate.False;
                case "and":
                case "or":
                {
                    only(json, "condition", "op", "items");
                    // Items are parsed, each one level deeper, before the count is checked. Fewer
                    // than two items, including an empty or absent list, are refused.
                    var items = array(json["items"], "items", maxItems).Select(x => readPredicate(x, depth + 1)).ToList();
                    if (items.Count < 2) throw invalid("An " + op.ToUpperInvariant() + " holds two conditions or more.");
                    return op == "and" ? (Predicate)new AndPredicate(items) : new OrPredicate(items);
                }
                case "not":
                    only(json, "condition", "op", "item");
                    return new NotPredicate(readPredicate(json["item"], depth + 1));
                case "guard":
                    only(json, "condition", "op", "column", "item");
                    return new GuardPredicate(text(json["column"], "column"),
                        readPredicate(json["item"], depth + 1));
                case "cmp":
                {
                    only(json, "condition", "op", "column", "cmp", "param");
                    var comparison = text(json["cmp"], "cmp");
                    // The comparison must appear in ComparePredicate.Operators, matched exactly,
                    // and is kept as given.
                    if (!ComparePredicate.Operators.Contains(comparison)) throw invalid("Unknown comparison.");
                    return new ComparePredicate(text(json["column"], "column"), comparison,
                        text(json["param"], "param"));
                }
                case "in":
                    only(json, "condition", "op", "column", "params");
                    // Each entry of params must be non-empty text, with at most maxItems entries;
                    // an absent list reads as empty.
                    return new InPredicate(text(json["column"], "column"),
                        array(json["params"], "params", maxItems).Select(x => text(x, "params")));
                case "isNull":
                case "notNull":
                    only(json, "condition", "op", "column");
                    return new NullPredicate(text(json["column"], "column"), op == "isNull");
                case "nullOrNotIn":
                    only(json, "condition", "op", "column", "params");
                    return new NullOrNotInPredicate(text(json["column"], "column"),
                        array(json["params"], "params", maxItems).Select(x => text(x, "params")));
                case "like":
                    only(json, "condition", "op", "column", "param", "ci");
                    // ci counts only when it is a JSON boolean true. An absent key, or any other
                    // value such as the string "true", leaves CaseInsensitive false.
                    return new LikePredicate(text(json["column"], "column"), text(json["param"], "param"), json["ci"] != null && json["ci"].Type == JTokenType.Boolean && (bool)json["ci"]);
                case "exists":
                    only(json, "condition", "op", "table", "row");
                    // table must be an integer from 0 to 15; an absent row gives an Exists whose
                    // Row is null.
                    return new ExistsPredicate(integer(json["table"], "table", 0, 15),
                        json["row"] == null ? null : readPredicate(json["row"], depth + 1));
            }
            // Matching is exact and case-sensitive, so "And" ends here just like an unknown op.
            throw invalid("Unknown condition '" + op + "'.");
        }

        /// <summary>
        /// A group needs a column. bucket, when present, must be one of PlanSummary.Buckets; when
        /// absent, it gives a plain column group.
        /// </summary>
        static PlanGroup readGroup(JToken token)
        {
            if (!(token is JObject json)) throw invalid("A group is an object.");
            only(json, "group", "column", "bucket");
            var bucket = json["bucket"] == null ? null : text(json["bucket"], "bucket");
            if (bucket != null && !PlanSummary.Buckets.Contains(bucket))
                throw invalid("A time group is by day, week or month.");
            return new PlanGroup(text(json["column"], "column"), bucket);
        }

        /// <summary>
        /// Up to 64 orders, each exactly [column, descending], so ["Name"] or ["Name", "desc"] is
        /// refused. ToList makes the checks run here rather than whenever the caller enumerates.
        /// </summary>
        static IEnumerable<PlanOrder> readOrders(JToken token) =>
            array(token, "orderBy", 64).Select(x =>
            {
                if (!(x is JArray pair) || pair.Count != 2) throw invalid("An order is [column, descending].");
                return new PlanOrder(text(pair[0], "orderBy"), flag(pair[1], "orderBy"));
            }).ToList();

        /// <summary>
        /// Applies the same two-element rule to [name, name] pairs, capped at 64, with the name
        /// argument labelling the error.
        /// </summary>
        static IEnumerable<KeyValuePair<string, string>> readPairs(JToken token, string name) =>
            array(token, name, 64).Select(x =>
            {
                if (!(x is JArray pair) || pair.Count != 2) throw invalid("'" + name + "' holds [name, name] pairs.");
                return new KeyValuePair<string, string>(text(pair[0], name), text(pair[1], name));
            }).ToList();

        static ObjectName objectName(JToken token)
        {
            if (!(token is JObject json)) throw invalid("An object is { schema, name }.");
            only(json, "object", "schema", "name");
            return new ObjectName(text(json["schema"], "schema"), text(json["name"], "name"));
        }

        /// <summary>
        /// Reports only the first property whose name is not in the allowed list; the comparison is
        /// exact and case-sensitive.
        /// </summary>
        static void only(JObject json, string what, params string[] names)
        {
            var extra = json.Properties().FirstOrDefault(x => !names.Contains(x.Name));
            if (extra != null) throw invalid("The " + what + " has an unknown part '" + extra.Name + "'.");
        }

        /// <summary>
        /// An absent key and an explicit JSON null both read as an empty list, which is what makes
        /// the list sections optional. Anything else must be an array no longer than max.
        /// </summary>
        static IEnumerable<JToken> array(JToken token, string name, int max)
        {
            if (token == null || token.Type == JTokenType.Null) return new JToken[0];
            if (!(token is JArray items)) throw invalid("'" + name + "' is a list.");
            if (items.Count > max) throw invalid("'" + name + "' holds too many items.");
            return items;
        }

        /// <summary>
        /// Required text must be a JSON string of 1 to 4000 characters; a missing key, a null, a
        /// number or an empty string is refused.
        /// </summary>
        static string text(JToken token, string name)
        {
            if (token == null || token.Type != JTokenType.String) throw invalid("'" + name + "' is text.");
            var value = (string)token;
            if (value.Length == 0 || value.Length > 4000) throw invalid("'" + name + "' is out of range.");
            return value;
        }

        /// <summary>
        /// A missing flag is false, but an explicit null is refused, since its token type is Null
        /// rather than Boolean.
        /// </summary>
        static bool flag(JToken token, string name)
        {
            if (token == null) return false;
            if (token.Type != JTokenType.Boolean) throw invalid("'" + name + "' is true or false.");
            return (bool)token;
        }

        /// <summary>
        /// Accepts only integer tokens within [min, max]. A number too large for long fails the
        /// cast and is reported as out of range, and 2.0 is refused because its token type is
        /// Float.
        /// </summary>
        static int integer(JToken token, string name, int min, int max)
        {
            if (token == null || token.Type != JTokenType.Integer) throw invalid("'" + name + "' is a whole number.");
            long value;
            try { value = (long)token; } catch (Exception) { throw invalid("'" + name + "' is out of range."); }
            if (value < min || value > max) throw invalid("'" + name + "' is out of range.");
            return (int)value;
        }

        /// <summary>
        /// Any kind other than the four named ones is written as "describe".
        /// </summary>
        static string kindName(PlanKind kind)
        {
            switch (kind)
            {
                case PlanKind.Rows: return "rows";
                case PlanKind.One: return "one";
                case PlanKind.Summary: return "summary";
                case PlanKind.Children: return "children";
                default: return "describe";
            }
        }

        /// <summary>
        /// Names are matched exactly, so "Rows" with a capital letter is refused.
        /// </summary>
        static PlanKind kindOf(string name)
        {
            switch (name)
            {
                case "rows": return PlanKind.Rows;
                case "one": return PlanKind.One;
                case "summary": return PlanKind.Summary;
                case "children": return PlanKind.Children;
                case "describe": return PlanKind.Describe;
                default: throw invalid("Unknown plan kind '" + name + "'.");
            }
        }

        /// <summary>
        /// Reverses TypeName for the names listed; any other name is refused.
        /// </summary>
        static CanonicalType typeOf(string name)
        {
            switch (name)
            {
                case "text": return CanonicalType.Text;
                case "int": return CanonicalType.Int;
                case "bigint": return CanonicalType.BigInt;
                case "decimal": return CanonicalType.Decimal;
                case "float": return CanonicalType.Float;
                case "bool": return CanonicalType.Bool;
                case "date": return CanonicalType.Date;
                case "datetime": return CanonicalType.DateTime;
                case "datetimeoffset": return CanonicalType.DateTimeOffset;
                case "time": return CanonicalType.Time;
                case "guid": return CanonicalType.Guid;
                default: throw invalid("Unknown value type '" + name + "'.");
            }
        }

        /// <summary>
        /// The typed value of a parameter, from its wire form: decimal an invariant-
        /// culture string, date/time a wall-clock format, date-time offset its offset,
        /// guid its 36 characters.
        /// </summary>
        public static object DecodeValue(CanonicalType type, JToken token)
        {
            // A missing or null value is refused for every type, so a parameter read from the wire
            // always carries a value.
            if (token == null || token.Type == JTokenType.Null) throw invalid("A parameter holds a value.");
            var culture = CultureInfo.InvariantCulture;

            switch (type)
            {
                case CanonicalType.Text:
                    if (token.Type != JTokenType.String) throw invalid("A text value is a string.");
                    return (string)token;

                case CanonicalType.Int:
                    // Int goes through the long check with int bounds, so 3000000000 is refused
                    // instead of wrapping.
                    return (int)wholeNumber(token, int.MinValue, int.MaxValue);
                case CanonicalType.BigInt:
                    return wholeNumber(token, long.MinValue, long.MaxValue);

                case CanonicalType.Decimal:
                    decimal value;
                    // Only a string is accepted, with an optional leading sign, a decimal point
                    // and an exponent. "-1.5e2" reads as -150, while "1,000" or a bare JSON number
                    // is refused.
                    if (token.Type != JTokenType.String ||
                        !decimal.TryParse((string)token, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign, culture, out value))
                        throw invalid("A decimal value is an invariant number string.");
                    return value;

                case CanonicalType.Float:
                    // A JSON integer is accepted and widened, so 3 reads as 3.0; NaN and
                    // infinities arriving as float tokens are refused below.
                    if (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)
                        throw invalid("A float value is a number.");
                    double number = (double)token;
                    if (double.IsNaN(number) || double.IsInfinity(number)) throw invalid("A float value is a finite number.");
                    return number;

                case CanonicalType.Bool:
                    if (token.Type != JTokenType.Boolean) throw invalid("A yes/no value is true or false.");
                    return (bool)token;

                case CanonicalType.Date:
                case CanonicalType.DateTime:
                    // When the JSON reader has already turned the string into a Date token, that
                    // DateTime is used with its kind cleared. Otherwise the string must match
                    // WallClockFormat exactly, including all seven fraction digits.
                    if (token.Type == JTokenType.Date && ((JValue)token).Value is DateTime date)
                        return DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
                    DateTime moment;
                    if (token.Type != JTokenType.String ||
                        !DateTime.TryParseExact((string)token, WallClockFormat, culture, DateTimeStyles.None, out moment))
                        throw invalid("A date-time value is yyyy-MM-dd'T'HH:mm:ss.fffffff without a zone.");
                    return DateTime.SpecifyKind(moment, DateTimeKind.Unspecified);

                case CanonicalType.DateTimeOffset:
                {
                    // A Date token holding a DateTimeOffset is used directly, and one holding a
                    // UTC or local DateTime becomes UTC with a zero offset. An Unspecified
                    // DateTime token is not a string, so it is refused below.
                    var raw = token.Type == JTokenType.Date ? ((JValue)token).Value : null;
                    if (raw is DateTimeOffset offset) return offset;
                    if (raw is DateTime datetime && datetime.Kind != DateTimeKind.Unspecified)
                        return new DateTimeOffset(datetime.ToUniversalTime(), TimeSpan.Zero);
                    DateTimeOffset parsed;
                    if (token.Type != JTokenType.String ||
                        !DateTimeOffset.TryParseExact((string)token, "o", culture, DateTimeStyles.None, out parsed))
                        throw invalid("A date-time offset value is ISO 8601 with its offset.");
                    return parsed;
                }

                case CanonicalType.Time:
                    TimeSpan span;
                    // The string must follow the constant "c" format that EncodeValue writes, such
                    // as "01:30:00".
                    if (token.Type != JTokenType.String || !TimeSpan.TryParseExact((string)token, "c", culture, out span))
                        throw invalid("A time value is hh:mm:ss.");
                    return span;

                case CanonicalType.Guid:
                    Guid guid;
                    // Only the hyphenated form without braces, 8-4-4-4-12 hex digits, is accepted.
                    if (token.Type != JTokenType.String || !Guid.TryParseExact((string)token, "D", out guid))
                        throw invalid("A guid value is its 36-character form.");
                    return guid;
            }
            // Reached for any type without a case above.
            throw invalid("Unknown value type.");
        }

        /// <summary>
        /// Refuses non-integer tokens and values outside [min, max]; an integer beyond the long
        /// range fails the cast and is reported as out of range.
        /// </summary>
        static long wholeNumber(JToken token, long min, long max)
        {
            if (token.Type != JTokenType.Integer) throw invalid("A whole number value is an integer.");
            long value;
            try { value = (long)token; } catch (Exception) { throw invalid("A whole number value is out of range."); }
            if (value < min || value > max) throw invalid("A whole number value is out of range.");
            return value;
        }

        /// <summary>
        /// Builds the refusal without throwing it, so each call site reads throw invalid(...).
        /// Every refusal raised in this class carries the category "validation".
        /// </summary>
        static PlanRefusedException invalid(string message) => new PlanRefusedException("validation", message);
    }
}
