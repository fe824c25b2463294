/*
 * Turns database result sets into source rows, child JSON rows and counts, following a binding
 * that names the key, system, state and field columns. Rows sends each result row through map,
 * which fills in the key, system values, state and fields, and then copies the join column values.
 * ChildRows builds JSON objects paired with a join key. The shared helpers KeyText, JoinKey,
 * Instant and Token normalise raw provider values: they trim trailing spaces, convert date times
 * to UTC and map CLR types to JSON tokens. Columns are looked up through a name-to-ordinal
 * dictionary, so a column absent from the result set reads as DBNull or null instead of throwing.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brirador.ModuleSources.Databases
{
    public static class RowReader
    {
        /// <summary>
        /// A null joinColumns counts as empty. Join values are copied only for join columns present
        /// in the set, and they are stored raw, neither trimmed nor converted.
        /// </summary>
        public static List<SourceRow> Rows(SourceBinding binding, ResultSetData set, ICollection<string> excluded, IEnumerable<SourceColumn> joinColumns)
        {
            var ordinals = set.Ordinals();
            var join = (joinColumns ?? Enumerable.Empty<SourceColumn>()).ToList();
            var rows = new List<SourceRow>();
            foreach (var values in set.Rows)
            {
                var row = map(binding, values, ordinals, excluded);
                foreach (var column in join)
                {
                    int ordinal;
                    if (ordinals.TryGetValue(column.Name, out ordinal))
                        row.JoinValues[column.Name] = values[ordinal];
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Reads only the first cell of the first row, as a scalar count would return. It gives 0
        /// for a null set, no rows, no columns or a null or DBNull cell; an int 42 becomes 42L.
        /// </summary>
        public static long Count(ResultSetData set)
        {
            if (set == null || set.Rows.Count == 0 || set.Columns.Count == 0)
                return 0;
            var value = set.Rows[0][0];
            return value == null || value is DBNull ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value lambda returns DBNull for a column missing from the set, so every later null
        /// check also covers absent columns.
        /// </summary>
        static SourceRow map(SourceBinding binding, object[] values, Dictionary<string, int> ordinals, ICollection<string> excluded)
        {
            Func<SourceColumn, object> value = column =>
            {
                int ordinal;
                return ordinals.TryGetValue(column.Name, out ordinal) ? values[ordinal] : DBNull.Value;
            };
            // With more than one key column, each column's trimmed text goes to SourceKey.Join;
            // otherwise the single Key column's text is used, which is null when the value is
            // null.
            var row = new SourceRow
            {
                Key = binding.KeyColumns.Count > 1 ? SourceKey.Join(binding.KeyColumns.Select(x => KeyText(value(x)))) : KeyText(value(binding.Key))
            };
            // Null values leave the row property unset, and unrecognised keys are ignored. A date
            // whose value is not a DateTime or DateTimeOffset is dropped because Instant returns
            // false.
            foreach (var pair in binding.SystemColumns)
            {
                var raw = value(pair.Value);
                if (raw is DBNull || raw == null)
                    continue;
                DateTime utc;
                switch (pair.Key)
                {
                    case "documentId":
                        row.DocumentId = text(pair.Value, raw);
                        break;
                    case "title":
                        row.Title = text(pair.Value, raw);
                        break;
                    case "date":
                        if (Instant(binding, pair.Value, raw, out utc))
                            row.Date = utc;
                        break;
                    case "createdDate":
                        if (Instant(binding, pair.Value, raw, out utc))
                            row.CreatedDate = utc;
                        break;
                    case "createdBy":
                        row.CreatedBy = text(pair.Value, raw);
                        break;
                    case "lastChangeDate":
                        if (Instant(binding, pair.Value, raw, out utc))
                            row.LastChangeDate = utc;
                        break;
                    case "lastChangeBy":
                        row.LastChangeBy = text(pair.Value, raw);
                        break;
                }
            }
            if (binding.StateColumn != null)
            {
                var raw = value(binding.StateColumn);
                KeyValuePair<string, string> state;
                // The state is matched on invariant text with trailing spaces removed, so a padded
                // "A  " finds the entry "A". An unknown value leaves the state unset.
                if (!(raw is DBNull) && raw != null && binding.States.TryGetValue(Convert.ToString(raw, CultureInfo.InvariantCulture).TrimEnd(), out state))
                {
                    row.StateId = state.Key;
                    row.StateName = state.Value;
                }
            }
            else if (binding.StateWithoutColumn != null)
            {
                // The fixed state applies only when no state column is configured.
                row.StateId = binding.StateWithoutColumn.Value.Key;
                row.StateName = binding.StateWithoutColumn.Value.Value;
            }
            foreach (var pair in binding.FieldColumns)
            {
                // Excluded field names are left out of Fields entirely rather than stored as null.
                if (excluded != null && excluded.Contains(pair.Key))
                    continue;
                row.Fields[pair.Key] = Token(binding, pair.Value, value(pair.Value));
            }
            return row;
        }

        public static List<KeyValuePair<string, JObject>> ChildRows(SourceBinding binding, ChildBinding child, ResultSetData set)
        {
            var ordinals = set.Ordinals();
            var rows = new List<KeyValuePair<string, JObject>>();
            foreach (var values in set.Rows)
            {
                int ordinal;
                // The id is null when the child key column is missing from the set.
                var row = new JObject { ["id"] = ordinals.TryGetValue(child.Key.Name, out ordinal) ? KeyText(values[ordinal]) : null };
                foreach (var pair in child.FieldColumns)
                    row[pair.Key] = ordinals.TryGetValue(pair.Value.Name, out ordinal) ? Token(binding, pair.Value, values[ordinal]) : JValue.CreateNull();
                // A missing join column contributes null, which JoinKey turns into empty text.
                var key = JoinKey(child.Join.Select(pair =>
                {
                    int join;
                    return ordinals.TryGetValue(pair.Key.Name, out join) ? values[join] : null;
                }));
                rows.Add(new KeyValuePair<string, JObject>(key, row));
            }
            return rows;
        }

        public static string JoinKey(IEnumerable<object> values)
        {
            // Parts are joined with the unit separator U+001F and strings are trimmed, so ("A  ",
            // 7) becomes "A", the separator, then "7".
            return string.Join("\u001f", values.Select(x => x is string ? ((string)x).TrimEnd() : Convert.ToString(x, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns null for null or DBNull and trims strings. Other values use invariant text, for
        /// example 12.5m becomes "12.5".
        /// </summary>
        public static string KeyText(object raw)
        {
            if (raw == null || raw is DBNull)
                return null;
            var text = raw as string;
            return text != null ? text.TrimEnd() : Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        static string text(SourceColumn column, object raw)
        {
            var value = Convert.ToString(raw, CultureInfo.InvariantCulture);
            // Only fixed-width text columns lose their padding.
            return column.IsFixedText ? value.TrimEnd() : value;
        }

        /// <summary>
        /// A DateTimeOffset becomes its UTC instant. A naive DateTime is converted through
        /// binding.ToUtc; any other DateTime is only relabelled as UTC, with its clock value
        /// unchanged. Other types return false and leave utc at default.
        /// </summary>
        public static bool Instant(SourceBinding binding, SourceColumn column, object raw, out DateTime utc)
        {
            utc = default(DateTime);
            if (raw is DateTimeOffset)
            {
                utc = ((DateTimeOffset)raw).UtcDateTime;
                return true;
            }
            if (raw is DateTime)
            {
                var value = (DateTime)raw;
                utc = column.IsNaiveDateTime ? binding.ToUtc(value) : DateTime.SpecifyKind(value, DateTimeKind.Utc);
                return true;
            }
            return false;
        }

        public static JToken Token(SourceBinding binding, SourceColumn column, object raw)
        {
            if (raw == null || raw is DBNull)
                return JValue.CreateNull();
            // Exact-numeric strings are kept verbatim, fixed text is trimmed and other strings
            // pass through unchanged.
            if (raw is string)
                return new JValue(column.IsExactNumeric ? (string)raw : column.IsFixedText ? ((string)raw).TrimEnd() : (string)raw);
            if (raw is DateTime || raw is DateTimeOffset)
            {
                DateTime utc;
                return Instant(binding, column, raw, out utc) ? new JValue(utc) : JValue.CreateNull();
            }
            if (raw is bool)
                return new JValue((bool)raw);
            // Signed integers widen to long, so short 5 becomes 5L. Unsigned and other unlisted
            // types fall through to invariant text at the end.
            if (raw is byte || raw is short || raw is int || raw is long)
                return new JValue(Convert.ToInt64(raw, CultureInfo.InvariantCulture));
            if (raw is decimal)
                return new JValue((decimal)raw);
            if (raw is double || raw is float)
                return new JValue(Convert.ToDouble(raw, CultureInfo.InvariantCulture));
            if (raw is Guid)
                return new JValue(raw.ToString());
            // Uses the constant format, so one day, 2 h, 3 min and 4 s becomes "1.02:03:04".
            if (raw is TimeSpan)
                return new JValue(((TimeSpan)raw).ToString("c", CultureInfo.InvariantCulture));
            // Binary values are not carried into JSON and become null.
            if (raw is byte[])
                return JValue.CreateNull();
            return new JValue(Convert.ToString(raw, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Holds values in plain public fields with no logic of its own; Value and ValueCount are
    /// untyped objects.
    /// </summary>
    public sealed class SummaryRow
    {
        public JToken Group;
        public JToken Breakdown;
        public long Count;
        public object Value;
        public object ValueCount;
    }
}
