/*
 * PayloadReader pulls typed values out of request JSON by trying one or more names in order, each
 * matched in any case. Find is the shared lookup, and it treats null, undefined and blank-string
 * cells as absent, so a later name can still supply the value. Text, Number, Day, Flag and Key
 * convert whatever Find returns. On a wrong type they throw a validation ConnectorException
 * through Invalid, naming the first name given. Lines unwraps the details array, and Missing
 * builds the required-value error.
 */
using VelriRix.Business.Brirador;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VelriRix.Business.AutoCount
{
    /// <summary>
    /// Reads a request payload's own names, as sent, whatever the case.
    ///
    /// A missing or blank value comes back as null, leaving the decision to the
    /// caller. Conversions are culture-invariant.
    /// </summary>
    public static class PayloadReader
    {
        public static JToken Find(JObject source, params string[] names)
        {
            if (source == null)
                return null;

            // The first name holding a usable value wins. For example, Text(line, "PODocNo",
            // "FromDocNo") with PODocNo "" and FromDocNo "PO-1" returns "PO-1".
            foreach (string name in names)
            {
                JToken value = source.GetValue(name, StringComparison.OrdinalIgnoreCase);

                if (value == null || value.Type == JTokenType.Null || value.Type == JTokenType.Undefined)
                    continue;

                // A blank string is an empty cell, not a value.
                if (value.Type == JTokenType.String && String.IsNullOrWhiteSpace((string)value))
                    continue;

                return value;
            }

            // Find returns null when the source is null, when no names are given, or when every
            // name is absent or blank.
            return null;
        }

        public static string Text(JObject source, params string[] names)
        {
            JToken value = Find(source, names);

            if (value == null)
                return null;

            // The error names the first name, even when the value matched a later one.
            if (value.Type == JTokenType.Array || value.Type == JTokenType.Object)
                throw Invalid(names[0], "must be text");

            // Numbers and booleans become invariant text, so 1.5 gives "1.5" and true gives
            // "True". The result is trimmed.
            return Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture).Trim();
        }
        
        /// <summary>Numbers, even where sent quoted.</summary>
         public static decimal? Number(JObject source, params string[] names)
        {
            JToken value = Find(source, names);

            if (value == null)
                return null;

            if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float)
                return value.Value<decimal>();

            // NumberStyles.Number accepts a sign, a decimal point and thousands separators, so
            // "1,234.50" gives 1234.50. Exponent forms such as "1e3" fail and throw.
            if (value.Type == JTokenType.String && decimal.TryParse(((string)value).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
                return number;

            throw Invalid(names[0], "must be a number");
        }

        public static DateTime? Day(JObject source, params string[] names)
        {
            JToken value = Find(source, names);

            if (value == null)
                return null;

            // A token already held as a date keeps only its date part. A DateTimeOffset keeps the
            // date in its own offset.
            if (value.Type == JTokenType.Date)
            {
                object raw = ((JValue)value).Value;

                return raw is DateTimeOffset offset ? offset.Date : ((DateTime)raw).Date;
            }

            // A string with no offset is taken as local time, and the date part comes from the
            // parsed value's own offset.
            if (value.Type == JTokenType.String && DateTimeOffset.TryParse(((string)value).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset parsed))
                return parsed.Date;

            throw Invalid(names[0], "must be a date");
        }

        public static bool Flag(JObject source, params string[] names)
        {
            JToken value = Find(source, names);

            // An absent flag reads as false, not null, unlike the other readers.
            if (value == null)
                return false;

            if (value.Type == JTokenType.Boolean)
                return (bool)value;

            // Any non-zero integer is true, so 2 reads as true. A float such as 1.0 falls through
            // and throws.
            if (value.Type == JTokenType.Integer)
                return (long)value != 0;

            if (value.Type == JTokenType.String)
            {
                string word = ((string)value).Trim();

                // Only "true" or "false" in any case, "1" and "0" are accepted. Other words such
                // as "yes" throw.
                if (String.Equals(word, "true", StringComparison.OrdinalIgnoreCase) || word == "1")
                    return true;

                if (String.Equals(word, "false", StringComparison.OrdinalIgnoreCase) || word == "0")
                    return false;
            }

            throw Invalid(names[0], "must be true or false");
        }

        /// <summary>
        /// The payload's <c>details</c> list, one object per line; empty when the list
        /// is missing or null.
        /// </summary>
        public static List<JObject> Lines(JObject payload)
        {
            List<JObject> lines = new List<JObject>();

            JToken details = payload?.GetValue("details", StringComparison.OrdinalIgnoreCase);

            // A missing or null list comes back empty, and each caller decides whether empty is
            // allowed.
            if (details == null || details.Type == JTokenType.Null)
                return lines;

            JArray list = details as JArray;

            if (list == null)
                throw Invalid("details", "must be a list of lines");

            foreach (JToken line in list)
            {
                // One element that is not an object rejects the whole list.
                if (!(line is JObject item))
                    throw Invalid("details", "must hold one object per line");

                lines.Add(item);
            }

            return lines;
        }

        /// <summary>A line's <c>key</c>: a whole number, sent as a number or quoted.</summary>
        public static long? Key(JObject source, string name)
        {
            JToken value = Find(source, name);

            if (value == null)
                return null;

            if (value.Type == JTokenType.Integer)
                return (long)value;

            // NumberStyles.None allows digits only, so "-5" and "1,000" throw. A JSON integer
            // token such as -5 is still accepted above.
            if (value.Type == JTokenType.String && long.TryParse(((string)value).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long number))
                return number;

            throw Invalid(name, "must be a whole number");
        }

        public static ConnectorException Invalid(string property, string problem)
        {
            // For example, Invalid("Qty", "must be a number") gives the message 'Qty' must be a
            // number. under the validation kind, with Qty as the property.
            return new ConnectorException("validation", "'" + property + "' " + problem + ".", property);
        }

        public static ConnectorException Missing(string property, string where = null)
        {
            return new ConnectorException("validation", "'" + property + "' is required" + (where == null ? "" : " " + where) + ".", property);
        }
    }
}
