/*
 * Converts values between .NET and JSON in both directions. Encode maps a CLR value to a JToken:
 * integers are widened, decimals, dates, GUIDs and time spans become invariant strings, and
 * unrecognised types become null. DecodeParameters walks a JSON array of specs through
 * DecodeParameter and DecodeValue to build input SqlParameters. Decoding never coerces; every
 * mismatch throws a "validation" ConnectorException that names the parameter. The static regexes
 * and format arrays are read-only, so the class has no state that changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    // The single encoding rule for every value that crosses the connector boundary - result cells,
    // bulk payloads, stored-procedure parameters and canvas values.
    public static class ValueCodec
    {
        // ISO 8601, fixed fractional width, no time zone.
        public const string DateTimeWireFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff";
        /// <summary>
        /// Checked in DecodeParameters before any item is decoded, so an oversized array is refused
        /// outright.
        /// </summary>
        const int MaxParameters = 2100; // SQL Server parameter ceiling

        public static string TypeName(Type type)
        {
            // Null gives "Object"; any other type gives its runtime Type.Name, so typeof(int)
            // gives "Int32".
            if (type == null) return "Object";
            // 'Byte[]', not 'Binary' - the .NET runtime type name.
            return type == typeof(byte[]) ? "Byte[]" : type.Name;
        }

        public static JToken Encode(object value)
        {
            // A database null and a CLR null encode the same way.
            if (value == null || value is DBNull) return JValue.CreateNull();
            switch (value)
            {
                case string s: return new JValue(s);
                case char c: return new JValue(c.ToString());
                case bool b: return new JValue(b);
                // Every integer type except ulong is widened to long, so a byte 7 and an int 7
                // produce the same JSON. ulong keeps its own type because values above
                // long.MaxValue would not fit.
                case byte v: return new JValue((long)v);
                case sbyte v: return new JValue((long)v);
                case short v: return new JValue((long)v);
                case ushort v: return new JValue((long)v);
                case int v: return new JValue((long)v);
                case uint v: return new JValue((long)v);
                case long v: return new JValue(v);
                case ulong v: return new JValue(v);
                // Sent as a string so the scale survives: 1.50m encodes as "1.50", not as the
                // number 1.5.
                case decimal v: return new JValue(v.ToString(CultureInfo.InvariantCulture));
                case double v: return new JValue(v);
                case float v: return new JValue(v);
                // The format has no zone specifier, so DateTimeKind is dropped: a UTC and a local
                // value with the same clock reading encode identically.
                case DateTime v: return new JValue(v.ToString(DateTimeWireFormat, CultureInfo.InvariantCulture));
                // The "o" format writes the offset, so the instant can be recovered exactly.
                case DateTimeOffset v: return new JValue(v.ToString("o", CultureInfo.InvariantCulture));
                case Guid v: return new JValue(v.ToString("D"));
                case TimeSpan v: return new JValue(v.ToString("c", CultureInfo.InvariantCulture));
                // Any type without a case, a byte array for example, encodes as null rather than
                // throwing.
                default: return JValue.CreateNull();
            }
        }

        // ---- Decoding ---------------------------------------------------------------------

        // Every accepted shape per declared type: ISO 8601 with a 'T', SQL-engine
        // 'yyyy-MM-dd HH:mm:ss[.fff]' and bare dates.
        static readonly string[] DateTimeFormats =
        {
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd",
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss",
        };

        static readonly string[] DateTimeOffsetFormats =
        {
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mmK",
        };

        // an explicit offset is mandatory on input; the 'K' specifier alone also accepts a value without one
        static readonly Regex ExplicitOffset = new Regex(@"(Z|[+-][0-9]{2}:[0-9]{2})$", RegexOptions.CultureInvariant);
        static readonly Regex ParameterNamePattern = new Regex(@"^@[A-Za-z_][A-Za-z0-9_@#$]{0,127}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Between 2 and 32 characters, with a letter first, so numeric strings and comma lists
        /// never reach Enum.TryParse.
        /// </summary>
        static readonly Regex SqlDbTypeNamePattern = new Regex(@"^[A-Za-z][A-Za-z0-9]{1,31}$", RegexOptions.CultureInvariant);

        public static List<SqlParameter> DecodeParameters(JToken parameters)
        {
            var result = new List<SqlParameter>();
            // An absent or JSON-null "parameters" value yields an empty list, not an error.
            if (parameters == null || parameters.Type == JTokenType.Null) return result;
            if (!(parameters is JArray items)) throw new ConnectorException("validation", "'parameters' must be an array.");
            if (items.Count > MaxParameters) throw new ConnectorException("validation", "Too many parameters.");

            // The comparison ignores case, so "@Id" and "@id" count as the same parameter and the
            // second one is rejected.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < items.Count; i++)
            {
                if (!(items[i] is JObject spec))
                    throw new ConnectorException("validation", "Parameter #" + i.ToString(CultureInfo.InvariantCulture) + " must be an object.");

                var parameter = DecodeParameter(spec, i);
                if (!names.Add(parameter.ParameterName))
                    throw new ConnectorException("validation", "Parameter " + parameter.ParameterName + " is declared twice.");

                result.Add(parameter);
            }

            return result;
        }

        public static SqlParameter DecodeParameter(JObject spec, int index)
        {
            // A name that is not a JSON string, such as a number, is treated as missing and fails
            // the pattern check.
            var name = spec["name"] != null && spec["name"].Type == JTokenType.String ? (string)spec["name"] : null;
            if (name == null || !ParameterNamePattern.IsMatch(name))
                throw new ConnectorException("validation", "Parameter #" + index.ToString(CultureInfo.InvariantCulture)
                    + " has an invalid name (expected @name).");

            SqlDbType type;
            if (!TryParseSqlDbType(spec["type"] != null && spec["type"].Type == JTokenType.String ? (string)spec["type"] : null, out type))
                throw new ConnectorException("validation", "Parameter " + name + " has an unknown type.");

            // -1 is accepted, which SqlClient treats as a (max) length. An absent size reads as 0,
            // which leaves the provider default.
            var size = ReadOptionalInt(spec, "size", name, -1, int.MaxValue);
            // Limited to 0–38, so the later byte casts cannot truncate.
            var precision = ReadOptionalInt(spec, "precision", name, 0, 38);
            var scale = ReadOptionalInt(spec, "scale", name, 0, 38);

            // The value is decoded against the declared type here, so a bad value fails before
            // size, precision or scale are applied.
            var parameter = new SqlParameter(name, type)
            {
                Direction = ParameterDirection.Input,
                Value = DecodeValue(type, spec["value"], name),
            };
            // 0 = the provider's own size/precision/scale
            if (size != 0) parameter.Size = size;
            if (precision != 0) parameter.Precision = (byte)precision;
            if (scale != 0) parameter.Scale = (byte)scale;
            return parameter;
        }

        public static object DecodeValue(SqlDbType type, JToken token, string name)
        {
            // A JSON null, an absent "value" or an undefined token all send SQL NULL.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return DBNull.Value;

            switch (type)
            {
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                case SqlDbType.Xml:
                    return RequireString(token, name);

                case SqlDbType.Bit:
                    // Only a JSON boolean is accepted; 1 and "true" are both refused.
                    if (token.Type != JTokenType.Boolean) throw Invalid(name, "expected true or false");
                    return (bool)token;

                case SqlDbType.TinyInt:
                    // The range check runs before the narrowing cast, so a value of 300 for
                    // TinyInt is refused instead of wrapping round to 44.
                    return (byte)ReadInteger(token, name, byte.MinValue, byte.MaxValue);
                case SqlDbType.SmallInt:
                    return (short)ReadInteger(token, name, short.MinValue, short.MaxValue);
                case SqlDbType.Int:
                    return (int)ReadInteger(token, name, int.MinValue, int.MaxValue);
                case SqlDbType.BigInt:
                    return ReadInteger(token, name, long.MinValue, long.MaxValue);
                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney:
                    return ReadDecimal(token, name);
                case SqlDbType.Float:
                    return ReadDouble(token, name);
                case SqlDbType.Real:
                    // Parsed as a double first; a value such as 1e39 fits a double but becomes
                    // float infinity, and is refused.
                    var real = ReadDouble(token, name);
                    var single = (float)real;
                    if (float.IsInfinity(single) && !double.IsInfinity(real)) throw Invalid(name, "number out of range");
                    return single;

                case SqlDbType.DateTime:
                case SqlDbType.SmallDateTime:
                case SqlDbType.Date:
                case SqlDbType.DateTime2:
                    var when = RequireString(token, name);
                    // DateTimeStyles.None leaves Kind as Unspecified. A trailing "Z" or offset
                    // matches none of the formats, so it is refused.
                    if (!DateTime.TryParseExact(when, DateTimeFormats, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var parsed))
                        throw Invalid(name, "expected yyyy-MM-ddTHH:mm:ss.fffffff without a time zone");
                    return parsed;

                case SqlDbType.DateTimeOffset:
                    var offset = RequireString(token, name);
                    // The regex runs first because the 'K' formats would also accept
                    // "2000-01-01T10:00:00" with no zone.
                    if (!ExplicitOffset.IsMatch(offset)
                        || !DateTimeOffset.TryParseExact(offset, DateTimeOffsetFormats, CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var parsedOffset))
                        throw Invalid(name, "expected an ISO 8601 date-time with an explicit offset");
                    return parsedOffset;

                case SqlDbType.Time:
                    // The "c" format accepts forms such as "01:30:00" and "1.02:03:04".
                    if (!TimeSpan.TryParseExact(RequireString(token, name), "c", CultureInfo.InvariantCulture,
                        out var parsedTime))
                        throw Invalid(name, "expected a time span in the \"c\" format");
                    return parsedTime;

                case SqlDbType.UniqueIdentifier:
                    if (!Guid.TryParse(RequireString(token, name), out var guid))
                        throw Invalid(name, "expected a GUID");
                    return guid;

                case SqlDbType.Binary:
                case SqlDbType.Image:
                case SqlDbType.Timestamp:
                case SqlDbType.VarBinary:
                    // protocol v1 has no binary-on-the-wire representation
                    throw Invalid(name, "binary values are not supported in protocol v1");

                default:
                    // Any other SqlDbType, Variant or Structured for example, is refused.
                    throw Invalid(name, "type " + type + " is not supported");
            }
        }

        // 'SqlDbType' enum names are letters and digits only ('BigInt', 'NVarChar'); refusing anything else
        // keeps a request body out of the enum parser.
        static bool TryParseSqlDbType(string name, out SqlDbType type)
        {
            // Only a placeholder for the out parameter; callers rely on the false result.
            type = SqlDbType.BigInt;
            if (name == null || !SqlDbTypeNamePattern.IsMatch(name)) return false;
            // IsDefined rejects parsed results that are not named members of SqlDbType.
            return Enum.TryParse(name, true, out type) && Enum.IsDefined(typeof(SqlDbType), type);
        }

        static int ReadOptionalInt(JObject spec, string property, string name, int min, int max)
        {
            var token = spec[property];
            // Absent or null gives 0, which DecodeParameter reads as "keep the provider's
            // default".
            if (token == null || token.Type == JTokenType.Null) return 0;
            if (token.Type != JTokenType.Integer) throw Invalid(name, "'" + property + "' must be an integer");
            long value;
            // Integer tokens beyond the range of long fail the cast and are reported as out of
            // range, not as an unexpected error.
            try { value = (long)token; }
            catch (Exception) { throw Invalid(name, "'" + property + "' is out of range"); }
            if (value < min || value > max) throw Invalid(name, "'" + property + "' is out of range");
            return (int)value;
        }

        static string RequireString(JToken token, string name)
        {
            // A number token is refused even where its text would parse, for example 5 for an
            // NVarChar parameter.
            if (token.Type != JTokenType.String) throw Invalid(name, "expected a string");
            return (string)token;
        }

        static long ReadInteger(JToken token, string name, long min, long max)
        {
            if (token.Type != JTokenType.Integer) throw Invalid(name, "expected an integer number");
            long value;
            // A JSON integer too large for long throws on the cast and is reported as out of
            // range.
            try { value = (long)token; }
            catch (Exception) { throw Invalid(name, "integer out of range"); }
            if (value < min || value > max) throw Invalid(name, "integer out of range");
            return value;
        }

        static decimal ReadDecimal(JToken token, string name)
        {
            // a string keeps the scale
            if (token.Type == JTokenType.String)
            {
                // The AllowExponent flag lets "1.5E2" decode to 150. Thousands separators,
                // currency signs and surrounding whitespace are refused.
                if (!decimal.TryParse((string)token, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
                    | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var parsed))
                    throw Invalid(name, "expected a decimal string");
                return parsed;
            }
            // JSON floats are refused for decimal types: 1.5 as a number fails, while "1.5" as a
            // string passes.
            if (token.Type != JTokenType.Integer) throw Invalid(name, "expected a decimal string");
            try { return (decimal)token; }
            catch (Exception) { throw Invalid(name, "decimal out of range"); }
        }

        static double ReadDouble(JToken token, string name)
        {
            // JSON integers are also accepted, so 3 decodes to 3.0.
            if (token.Type != JTokenType.Float && token.Type != JTokenType.Integer) throw Invalid(name, "expected a number");
            try { return (double)token; }
            catch (Exception) { throw Invalid(name, "number out of range"); }
        }

        static ConnectorException Invalid(string name, string reason)
            => new ConnectorException("validation", "Parameter " + name + ": " + reason + ".");
    }
}
