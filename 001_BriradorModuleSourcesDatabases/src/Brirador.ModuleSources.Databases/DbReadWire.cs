/*
 * Builds and reads the JSON body of a db.read request, and writes and reads its answer. Body
 * writes a plan with three limits. ReadBody refuses any property it does not know, parses the plan
 * with PlanJson and caps each limit at its ceiling. PackedAnswerWriter streams result sets as JSON
 * through a byte counter into gzip, checking the row and byte limits as each row goes in, and
 * Finish returns the base64 data with the counts. ReadAnswer takes either that packed form or a
 * plain object holding resultSets, inflates the packed one through a LimitedStream, and decodes
 * each row with ColumnType and DecodeResultValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>The db.read exchange, shared by every end that speaks it: the connector serves
    /// it, the agent relays it, and the answer's flow reads the result back.</summary>
    public static class DbReadWire
    {
        /// <summary>
        /// The kind name of this exchange.
        /// </summary>
        public const string Kind = "db.read";

        /// <summary>The answer's rows travel gzip-compressed and base64-encoded.</summary>
        public const string Encoding = "gzip+base64";

        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes: the default and the ceiling for the uncompressed
        /// answer text.
        /// </summary>
        public const int MaxBytes = 8 * 1024 * 1024;
        /// <summary>
        /// The highest maxRows that ReadBody lets through.
        /// </summary>
        public const int AgentMaxRows = 100000;
        public const int DefaultCommandTimeoutSeconds = 15;
        /// <summary>
        /// The highest command timeout that ReadBody lets through; DefaultCommandTimeoutSeconds is
        /// used when none is given.
        /// </summary>
        public const int MaxCommandTimeoutSeconds = 600;

        /// <summary>
        /// The four property names written here are exactly the four that ReadBody accepts; any
        /// other name makes ReadBody refuse the body.
        /// </summary>
        public static JObject Body(ReadPlan plan, int commandTimeoutSeconds, int maxRows, int maxBytes = MaxBytes)
            => new JObject
            {
                ["plan"] = PlanJson.Write(plan),
                ["commandTimeoutSeconds"] = commandTimeoutSeconds,
                ["maxRows"] = maxRows,
                ["maxBytes"] = maxBytes,
            };

        public sealed class Request
        {
            public ReadPlan Plan { get; set; }
            public int CommandTimeoutSeconds { get; set; }
            public int MaxRows { get; set; }
            public int MaxBytes { get; set; }
        }

        public static Request ReadBody(JObject body)
        {
            // A missing body is refused with kind validation, the same kind used for an unknown
            // property.
            if (body == null) throw new PlanRefusedException("validation", "db.read requires a body.");
            // Any property outside the four is refused by name. For example, a body carrying
            // "timeout" fails with "unknown part 'timeout'".
            var unknown = body.Properties().FirstOrDefault(x => x.Name != "plan" && x.Name != "commandTimeoutSeconds" && x.Name != "maxRows" && x.Name != "maxBytes");
            if (unknown != null) throw new PlanRefusedException("validation", "db.read has an unknown part '" + unknown.Name + "'.");
            // Each limit is read with a fallback and then capped. A timeout of 900 becomes 600, a
            // missing maxRows becomes 6000, a maxRows of 250000 becomes 100000, and a maxBytes
            // above 8,388,608 becomes 8,388,608.
            return new Request
            {
                Plan = PlanJson.Read(body["plan"]),
                CommandTimeoutSeconds = Math.Min(PositiveInt(body["commandTimeoutSeconds"], DefaultCommandTimeoutSeconds), MaxCommandTimeoutSeconds),
                MaxRows = Math.Min(PositiveInt(body["maxRows"], 6000), AgentMaxRows),
                MaxBytes = Math.Min(PositiveInt(body["maxBytes"], MaxBytes), MaxBytes),
            };
        }

        /// <summary>A missing, non-integer or non-positive value keeps the fallback; a value past
        /// int's range is capped at int.MaxValue.</summary>
        private static int PositiveInt(JToken token, int fallback)
        {
            // Only a JSON integer counts, so the string "30" and the float 30.0 both take the
            // fallback.
            if (token == null || token.Type != JTokenType.Integer) return fallback;
            long value;
            // An integer too big for long makes the cast throw, and that also takes the fallback.
            try { value = (long)token; } catch (Exception) { return fallback; }
            // For example, 0 or -5 gives the fallback, while 3000000000 becomes int.MaxValue,
            // which ReadBody then caps further.
            return value <= 0 ? fallback : (value > int.MaxValue ? int.MaxValue : (int)value);
        }

        /// <summary>The connector's or the agent's answer, as one list per result set. A packed
        /// answer is inflated back to the plain shape before anything reads it, with its inflated
        /// size bounded.</summary>
        public static List<ResultSetData> ReadAnswer(JToken answer, int maxBytes = MaxBytes)
        {
            // Anything other than a JSON object is refused as bad data.
            if (!(answer is JObject body)) throw new InvalidDataException("The connector's answer is not an object.");
            // A plain answer is read as it stands; only the presence of "encoding" switches to the
            // packed path.
            JToken content = body;
            if (body["encoding"] != null)
            {
                // The encoding must be exactly "gzip+base64" and data must be a JSON string; any
                // other combination is refused.
                if ((string)body["encoding"] != Encoding || !(body["data"] is JValue dataToken) || dataToken.Type != JTokenType.String)
                    throw new InvalidDataException("The connector's answer is not gzip+base64.");
                // The data is base64-decoded, then gunzipped. Inflated text beyond maxBytes plus
                // 64 KiB makes LimitedStream throw; with the default that is 8,388,608 + 65,536 =
                // 8,454,144 bytes. DateParseHandling.None keeps date strings as text, so
                // DecodeResultValue parses them itself with the invariant culture.
                using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)body["data"])), CompressionMode.Decompress))
                using (var bounded = new LimitedStream(gzip, maxBytes + 65536L))
                using (var inflated = new StreamReader(bounded, new UTF8Encoding(false)))
                using (var reader = new JsonTextReader(inflated) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                    content = JToken.ReadFrom(reader);
            }
            var sets = new List<ResultSetData>();
            // A missing or non-array resultSets gives an empty list, and entries that are not
            // objects are skipped.
            foreach (var set in (content["resultSets"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var data = new ResultSetData();
                // A column with no name gets the empty string; its type name goes through
                // ColumnType, so a missing type reads as string.
                foreach (var column in (set["columns"] as JArray ?? new JArray()).OfType<JObject>())
                    data.Columns.Add(new ResultColumn(column["name"]?.ToString() ?? string.Empty, ColumnType(column["type"]?.ToString())));
                // Row entries that are not arrays are skipped.
                foreach (var row in (set["rows"] as JArray ?? new JArray()).OfType<JArray>())
                {
                    // Every row gets one slot per column. A short row is padded with DBNull and
                    // extra values are dropped: with three columns, [1,"a"] becomes [1, "a",
                    // DBNull].
                    var values = new object[data.Columns.Count];
                    for (int i = 0; i < values.Length; i++) values[i] = i < row.Count ? DecodeResultValue(row[i], data.Columns[i].Type) : DBNull.Value;
                    data.Rows.Add(values);
                }
                sets.Add(data);
            }
            return sets;
        }

        /// <summary>
        /// A read-only wrapper that counts the bytes read through it and throws once the running
        /// total passes the limit.
        /// </summary>
        private sealed class LimitedStream : Stream
        {
            private readonly Stream inner;
            private readonly long limit;
            private long read;
            public LimitedStream(Stream inner, long limit)
            {
                this.inner = inner;
                this.limit = limit;
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = inner.Read(buffer, offset, count);
                read += n;
                // The check runs after the inner read, so the read that crosses the limit throws
                // instead of returning its bytes.
                if (read > limit) throw new InvalidDataException("The connector's answer is larger than a read may be.");
                return n;
            }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => read; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            /// <summary>
            /// Disposing the wrapper also disposes the gzip stream beneath it.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        }

        /// <summary>
        /// Expects the short names of CLR types. Input is trimmed and matched with case. Char reads
        /// as string, and any name not listed, or null, reads as string, so those values stay text.
        /// </summary>
        public static Type ColumnType(string name)
        {
            switch ((name ?? string.Empty).Trim())
            {
                case "String": return typeof(string);
                case "Char": return typeof(string);
                case "Boolean": return typeof(bool);
                case "Byte": return typeof(byte);
                case "Int16": return typeof(short);
                case "Int32": return typeof(int);
                case "Int64": return typeof(long);
                case "Decimal": return typeof(decimal);
                case "Double": return typeof(double);
                case "Single": return typeof(float);
                case "DateTime": return typeof(DateTime);
                case "DateTimeOffset": return typeof(DateTimeOffset);
                case "Guid": return typeof(Guid);
                case "TimeSpan": return typeof(TimeSpan);
                case "Byte[]": return typeof(byte[]);
                default: return typeof(string);
            }
        }

        /// <summary>The JSON token back to a value of the column's type. An unknown type reads as
        /// text, and a decimal that does not parse stays text.</summary>
        public static object DecodeResultValue(JToken token, Type type)
        {
            // Null and undefined tokens become DBNull. A byte[] column becomes DBNull whatever it
            // holds.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined || type == typeof(byte[])) return DBNull.Value;
            var text = token.ToString();
            var invariant = CultureInfo.InvariantCulture;
            // JSON numbers are converted directly from the token; numbers sent as strings are
            // parsed with the invariant culture.
            bool numeric = token.Type == JTokenType.Integer || token.Type == JTokenType.Float;
            if (type == typeof(string)) return text;
            // A JSON boolean is taken as is; otherwise the text must parse as a boolean, such as
            // "true" or "False".
            if (type == typeof(bool)) return token.Type == JTokenType.Boolean ? token.Value<bool>() : bool.Parse(text);
            if (type == typeof(byte)) return numeric ? token.Value<byte>() : byte.Parse(text, invariant);
            if (type == typeof(short)) return numeric ? token.Value<short>() : short.Parse(text, invariant);
            if (type == typeof(int)) return numeric ? token.Value<int>() : int.Parse(text, invariant);
            if (type == typeof(long)) return numeric ? token.Value<long>() : long.Parse(text, invariant);
            // A decimal is always parsed from the token's text. The Float style allows an
            // exponent, so "1.5E3" gives 1500, while text that does not parse, such as "abc", is
            // returned as a string.
            if (type == typeof(decimal)) return decimal.TryParse(text, NumberStyles.Float, invariant, out var exact) ? (object)exact : text;
            if (type == typeof(double)) return numeric ? token.Value<double>() : double.Parse(text, NumberStyles.Float, invariant);
            if (type == typeof(float)) return numeric ? token.Value<float>() : float.Parse(text, NumberStyles.Float, invariant);
            // The kind is set to Unspecified, so the value carries no local or UTC meaning.
            if (type == typeof(DateTime)) return DateTime.SpecifyKind(DateTime.Parse(text, invariant, DateTimeStyles.None), DateTimeKind.Unspecified);
            // The offset in the text is kept on the value.
            if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, invariant, DateTimeStyles.None);
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, invariant);
            // Any type not handled above reads as its text.
            return text;
        }
    }

    /// <summary>The packed answer of a read: the result sets are written once, as JSON, straight
    /// into a gzip stream, so the decoded rows are never held beside the packed body. The limits
    /// are the row count and the byte count of the written text.</summary>
    public sealed class PackedAnswerWriter : IDisposable
    {
        /// <summary>
        /// The pipeline runs json → text (UTF-8) → counting → gzip → packed. Count therefore
        /// measures uncompressed bytes, while packed holds the compressed ones.
        /// </summary>
        private readonly GZipStream gzip;
        private readonly CountingStream counting;
        private readonly StreamWriter text;
        private readonly JsonTextWriter json;
        private readonly int maxRows;
        private readonly int maxBytes;
        private readonly MemoryStream packed = new MemoryStream();
        /// <summary>
        /// A running total across every result set, not a per-set count.
        /// </summary>
        private long rows;
        /// <summary>
        /// True while a set's rows array is open; BeginSet and EndSet use it to close a set exactly
        /// once.
        /// </summary>
        private bool inSet;
        private bool finished;

        /// <summary>
        /// The outer object and its resultSets array are opened here, so Finish must be called to
        /// close them.
        /// </summary>
        public PackedAnswerWriter(int maxRows, int maxBytes)
        {
            this.maxRows = maxRows;
            this.maxBytes = maxBytes;
            // leaveOpen keeps packed usable after gzip is disposed, because Finish reads packed
            // only after disposing gzip.
            gzip = new GZipStream(packed, CompressionLevel.Fastest, leaveOpen: true);
            counting = new CountingStream(gzip);
            // UTF-8 with no byte-order mark, so the count covers only the JSON text. leaveOpen
            // stops the writer's close from reaching the counting stream.
            text = new StreamWriter(counting, new UTF8Encoding(false), 16384, leaveOpen: true);
            // Compact output with ISO dates, which DecodeResultValue parses back with the
            // invariant culture.
            json = new JsonTextWriter(text) { Formatting = Formatting.None, DateFormatHandling = DateFormatHandling.IsoDateFormat };
            json.WriteStartObject();
            json.WritePropertyName("resultSets");
            json.WriteStartArray();
        }

        public long Rows => rows;

        /// <summary>
        /// Each pair is a column name and a type name meant for DbReadWire.ColumnType. Calling
        /// BeginSet while a set is open closes that set first.
        /// </summary>
        public void BeginSet(IEnumerable<KeyValuePair<string, string>> columns)
        {
            if (inSet) EndSet();
            json.WriteStartObject();
            json.WritePropertyName("columns");
            json.WriteStartArray();
            foreach (var column in columns)
            {
                json.WriteStartObject();
                json.WritePropertyName("name");
                json.WriteValue(column.Key);
                json.WritePropertyName("type");
                json.WriteValue(column.Value);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WritePropertyName("rows");
            json.WriteStartArray();
            inSet = true;
        }

        public void WriteRow(IList<JToken> values)
        {
            // The count is checked before anything is written. With maxRows 6000, the 6001st row
            // in total throws before any of its bytes are written.
            rows++;
            if (rows > maxRows) throw TooLarge();
            json.WriteStartArray();
            // A null entry is written as JSON null.
            foreach (var value in values) (value ?? JValue.CreateNull()).WriteTo(json);
            json.WriteEndArray();
            // Flush so that the byte check below judges the text including this row.
            json.Flush();
            text.Flush();
            // The test is strictly greater, so text of exactly maxBytes is allowed. A row that
            // pushes the total past the limit throws after it has been written.
            if (counting.Count > maxBytes) throw TooLarge();
        }

        /// <summary>
        /// Does nothing when no set is open, so Finish can call it safely.
        /// </summary>
        public void EndSet()
        {
            if (!inSet) return;
            json.WriteEndArray();
            json.WriteEndObject();
            inSet = false;
        }

        public JObject Finish()
        {
            // A second Finish is refused.
            if (finished) throw new InvalidOperationException("The answer is finished.");
            EndSet();
            json.WriteEndArray();
            json.WriteEndObject();
            // Closing the JSON writer flushes the text writer. The closing brackets written above
            // are therefore counted before the final check.
            json.Close();
            if (counting.Count > maxBytes) throw TooLarge();
            // Disposing gzip writes its trailer into packed; ToArray below needs it to return a
            // complete gzip stream.
            gzip.Dispose();
            finished = true;
            // rows is the total across all sets, and bytes is the uncompressed text size, not the
            // size of data.
            return new JObject
            {
                ["encoding"] = DbReadWire.Encoding,
                ["data"] = Convert.ToBase64String(packed.ToArray()),
                ["rows"] = rows,
                ["bytes"] = counting.Count,
            };
        }

        /// <summary>
        /// Both the row limit and the byte limit are refused as policy.
        /// </summary>
        private static PlanRefusedException TooLarge() => new PlanRefusedException("policy", "Result too large.");

        /// <summary>Counts the bytes of text written before compression.</summary>
        private sealed class CountingStream : Stream
        {
            private readonly Stream inner;
            public CountingStream(Stream inner) { this.inner = inner; }
            /// <summary>
            /// Counts every byte written, whether or not the inner stream has flushed it.
            /// </summary>
            public long Count { get; private set; }
            public override void Write(byte[] buffer, int offset, int count)
            {
                Count += count;
                inner.Write(buffer, offset, count);
            }
            public override void Flush() { inner.Flush(); }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => Count;
            public override long Position { get => Count; set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        /// <summary>
        /// If Finish was never called, the writer and gzip are closed here; in every case the
        /// packed buffer is released. An ObjectDisposedException from the close is ignored.
        /// </summary>
        public void Dispose()
        {
            if (!finished)
            {
                try { json.Close(); } catch (ObjectDisposedException) { }
                gzip.Dispose();
                finished = true;
            }
            packed.Dispose();
        }
    }
}
