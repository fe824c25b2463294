/*
 * Evaluates one JSON value against a MongoDB-style query condition and returns one of three
 * results: true for a match, false for no match, and null when the condition is outside the
 * supported grammar or cannot be evaluated. Matches first decides whether the condition is an
 * operator document, some other document or array, or a plain value. It then passes each operator
 * to the equal, compare and regex helpers, and recurses for $not. All helpers treat a missing
 * token and a JSON null alike through isPresent.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brirador.ModuleSources.Databases
{
    // CLOSED GRAMMAR: { field: value | operator | operator-document } and $not only.
    public static class MongoScalar
    {
        /// <summary>
        /// Caps each regex match, so a costly pattern gives null from regex instead of running on.
        /// </summary>
        static readonly TimeSpan regexTimeout = TimeSpan.FromMilliseconds(200);

        public static bool? Matches(JToken value, JToken condition)
        {
            var operators = condition as JObject;
            // Only a non-empty object whose every key starts with "$" counts as an operator
            // document; an empty {} or a mix such as {"$gt":1,"a":2} falls through to the typed
            // reject below.
            if (operators != null && operators.Properties().Any() && operators.Properties().All(x => x.Name.StartsWith("$", StringComparison.Ordinal)))
            {
                // Read once up front because $options modifies $regex wherever it appears in the
                // same document.
                var options = operators["$options"]?.ToString() ?? string.Empty;
                // Operators are checked in document order, and the first null or false ends the
                // loop. With value 3, {"$gt":5,"$foo":1} returns false before the unknown $foo is
                // seen. An object holding only $options matches.
                foreach (var property in operators.Properties())
                {
                    bool? matched;
                    switch (property.Name)
                    {
                        case "$eq": matched = equal(value, property.Value); break;
                        case "$ne": matched = !equal(value, property.Value); break;
                        case "$gt": case "$lt": case "$gte": case "$lte": matched = compare(value, property.Value, property.Name); break;
                        case "$in": matched = property.Value is JArray candidates ? candidates.Any(x => equal(value, x)) : (bool?)null; break; // type mismatch, null fails
                        case "$nin": matched = property.Value is JArray excluded ? !excluded.Any(x => equal(value, x)) : (bool?)null; break;
                        case "$regex": matched = regex(value, property.Value, options); break;
                        case "$not":
                            var inner = Matches(value, property.Value);
                            // A null from the inner condition stays null rather than being
                            // negated.
                            matched = inner == null ? (bool?)null : !inner.Value; break;
                        case "$exists":
                            matched = property.Value.Type == JTokenType.Boolean ? isPresent(value) == property.Value.Value<bool>() : (bool?)null; break;
                        // These array operators are not evaluated on scalars: a present value
                        // gives null and a missing one gives false.
                        case "$all": case "$elemMatch": case "$size": matched = isPresent(value) ? (bool?)null : false; break; // typed reject on present scalar
                        case "$options": continue;
                        default: matched = null; break;
                    }
                    // Null is checked before false, so an undecidable operator stops evaluation at
                    // once.
                    if (matched == null) return null;
                    if (matched == false) return false;
                }
                return true;
            }
            // A document or array condition is decided only when the value is absent: a present
            // value gives null and a missing one gives false.
            if (condition is JObject || condition is JArray) return isPresent(value) ? (bool?)null : false; // typed reject
            return equal(value, condition);
        }

        static bool isPresent(JToken value) => value != null && value.Type != JTokenType.Null;

        static bool equal(JToken value, JToken other)
        {
            bool valuePresent = isPresent(value), otherPresent = isPresent(other);
            // A missing value equals only another missing value, and null and missing count as the
            // same.
            if (!valuePresent || !otherPresent) return !valuePresent && !otherPresent;
            // Integers and floats compare as double, so 1 equals 1.0.
            if (isNumber(value) && isNumber(other)) return value.Value<double>() == other.Value<double>();
            if (value.Type == JTokenType.String && other.Type == JTokenType.String) return string.Equals((string)value, (string)other, StringComparison.Ordinal);
            if (value.Type == JTokenType.Boolean && other.Type == JTokenType.Boolean) return value.Value<bool>() == other.Value<bool>();
            return JToken.DeepEquals(value, other);
        }

        static bool? compare(JToken value, JToken other, string op)
        {
            // Comparing against null is true only when the value is also missing and the operator
            // includes equality. So a null value against {"$gte": null} is true, and against
            // {"$gt": null} it is false.
            if (!isPresent(other)) return !isPresent(value) && (op == "$gte" || op == "$lte");
            if (!isPresent(value)) return false;
            int result;
            if (isNumber(value) && isNumber(other)) result = value.Value<double>().CompareTo(other.Value<double>());
            else if (value.Type == JTokenType.String && other.Type == JTokenType.String) result = string.CompareOrdinal((string)value, (string)other);
            else if (value.Type == JTokenType.Date && other.Type == JTokenType.Date) result = value.Value<DateTime>().ToUniversalTime().CompareTo(other.Value<DateTime>().ToUniversalTime());
            else return false; // incomparable type pairing rejects
            // Maps the ordering result onto the operator; value 5 against {"$gte": 3} gives result
            // 1 and so true.
            return op == "$gt" ? result > 0 : op == "$gte" ? result >= 0 : op == "$lt" ? result < 0 : result <= 0;
        }

        static bool? regex(JToken value, JToken pattern, string options)
        {
            // A non-string pattern makes the condition unsupported, whereas a non-string value
            // simply does not match.
            if (pattern == null || pattern.Type != JTokenType.String) return null;
            if (value == null || value.Type != JTokenType.String) return false;
            // Only the "i" letter in $options has an effect; other letters are ignored.
            var regexOptions = options.Contains("i") ? RegexOptions.IgnoreCase : RegexOptions.None;
            try
            {
                // An invalid pattern throws ArgumentException and a slow one throws
                // RegexMatchTimeoutException; both become null.
                return Regex.IsMatch((string)value, (string)pattern, regexOptions, regexTimeout);
            }
            catch (ArgumentException) { return null; }
            catch (RegexMatchTimeoutException) { return null; }
        }

        /// <summary>
        /// Only JSON integer and float token types count as numbers; numeric strings do not.
        /// </summary>
        static bool isNumber(JToken token) => token.Type == JTokenType.Integer || token.Type == JTokenType.Float;
    }
}
