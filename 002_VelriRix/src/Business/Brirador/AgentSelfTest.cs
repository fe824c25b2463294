/*
 * Runs a fixed sequence of check groups against one shared runner, then prints a one-line summary
 * and returns a process exit code. The groups shown here cover four areas: which SQL texts the
 * query guard accepts or refuses, how parameter values survive a trip through JSON text, how
 * result sets are encoded as JSON, and how secrets are protected and revealed. Each group receives
 * the same runner, and the runner accumulates the passed and failed counts that Run reads at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// Self-test for the query guard's decisions, the query-service wire codec, the result encoder and
    /// the secret protector. Exit 0 means every check passed.
    /// </summary>
    public static partial class AgentSelfTest
    {
        private const string SyntheticSql = "Server=localhost;Database=AED_SELFTEST;Integrated Security=true";

        private const string RfcExampleModulus = "0vx7agoebGcQSuuPiLJXZptN9nndrQmbXEps2aiAFbWhM78LhWx4cbbfAAt" +
            "VT86zwu1RK7aPFFxuhDR1L6tSoc_BJECPebWKRXjBZCiFV4n3oknjhMstn64tZ_2W-5J" +
            "sGY4Hc5n9yBXArwl93lqt7_RN5w6Cf0h4QyQ5v-65YGjQR0_FDW2QvzqY368QQMicAta" +
            "Sqzs8KJZgnYb9c7d0zgdAZHzu6qMQvRL5hajrn1n91CbOpbISD08qNLyrdkt-bFTWhAI" +
            "4vMQFh6WeZu0fM4lFd2NcRwr3XPksINHaQ-G_xBniIqbw0Ls1jF44-csFCur-kEgU8aw" +
            "apJzKnqDKgw";

        /// <summary>
        /// Calls every check group in order on one runner that writes to the given output, then
        /// returns 0 when the runner counted no failures and 1 otherwise, so the value can serve
        /// directly as an exit code.
        /// </summary>
        public static int Run(System.IO.TextWriter output)
        {
            var runner = new Runner(output);
            GuardChecks(runner);
            CodecChecks(runner);
            ResultEncoderChecks(runner);
            DpapiChecks(runner);
            AgentKeyChecks(runner);
            ConfigChecks(runner);
            CloudConfigChecks(runner);
            SourceQueryChecks(runner);
            ErpRuleChecks(runner);
            ErrorMappingChecks(runner);
            MailboxLoopbackChecks(runner);
            CloudMailboxLoopbackChecks(runner);
            JoinChecks(runner);
            JoinLoopbackChecks(runner);
            KillSwitchChecks(runner);

            output.WriteLine();
            // The counts are formatted with the invariant culture so the summary reads the same on
            // any machine, for example "SELFTEST PASSED: 3 passed, 0 failed." when nothing failed.
            output.WriteLine("SELFTEST " + (runner.Failed == 0 ? "PASSED" : "FAILED")
                + ": " + runner.Passed.ToString(System.Globalization.CultureInfo.InvariantCulture) + " passed, "
                + runner.Failed.ToString(System.Globalization.CultureInfo.InvariantCulture) + " failed.");
            return runner.Failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Stores every table name in normalised form so that lookups compare canonical names. An
        /// ordinal comparer is enough because normalisation already folds case and brackets: the
        /// last guard check requires "dbo.IV" and "[DBO].[iv]" to normalise to the same value.
        /// </summary>
        private static HashSet<string> Allowlist()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in PocTables) set.Add(SqlGuard.NormalizeTableName(t));
            return set;
        }

        private static void GuardChecks(Runner r)
        {
            // GuardCase ties the runner and the allowlist together, and its two methods are bound
            // as delegates so that each case below reads as one row: a label followed by SQL text
            // the guard must allow or refuse.
            var guard = new GuardCase { r = r, tables = Allowlist() };
            Action<string, string> accepts = guard.Allows;
            Action<string, string> refuses = guard.Refuses;

            // Two statements separated by ";\n" are accepted when each is a SELECT on an
            // allowlisted table, with paging driven by the @__offset and @__take parameters.
            accepts("contract page + count (two statements)",
                "SELECT [DocKey], [DocNo] FROM [dbo].[IV] WHERE [DocKey] = @p0 ORDER BY [DocKey] ASC "
                + "OFFSET @__offset ROWS FETCH NEXT @__take ROWS ONLY;\n"
                + "SELECT COUNT_BIG(*) FROM [dbo].[IV] WHERE [DocKey] = @p0;");
            // The table inside an EXISTS subquery is checked against the allowlist as well, and
            // here it passes.
            accepts("EXISTS subquery on an allowlisted child",
                "SELECT i.[DocKey] FROM [dbo].[IV] i WHERE EXISTS "
                + "(SELECT 1 FROM [dbo].[IVDTL] d WHERE d.[DocKey] = i.[DocKey] AND d.[ItemCode] = @p1)");
            // INFORMATION_SCHEMA.COLUMNS must be accepted both bracketed and bare, in any letter
            // case.
            accepts("INFORMATION_SCHEMA.COLUMNS (bracketed)",
                "SELECT [COLUMN_NAME], [DATA_TYPE] FROM [INFORMATION_SCHEMA].[COLUMNS] "
                + "WHERE [TABLE_SCHEMA] = @p0 AND [TABLE_NAME] = @p1");
            accepts("INFORMATION_SCHEMA.COLUMNS (bare)",
                "select COLUMN_NAME from information_schema.columns where TABLE_NAME = @p0");
            // Keywords inside a string literal or inside [brackets] must not cause a refusal. This
            // requires the guard to tokenise literals and identifiers rather than search the raw
            // text.
            accepts("keyword-looking text inside a literal and [identifiers]",
                "SELECT 'delete me; DROP TABLE x' AS [Update], [Exec], [sp_who] FROM [dbo].[IV]");
            accepts("bare two-part names, JOIN, lower case",
                "select d.AccNo, i.DocNo from dbo.Debtor d join dbo.IV i on i.DebtorCode = d.AccNo");
            accepts("table hint and trailing comment",
                "SELECT * FROM [dbo].[IV] WITH (NOLOCK) -- read it all");
            accepts("derived table",
                "SELECT COUNT_BIG(*) FROM (SELECT [DocKey] FROM [dbo].[IV]) AS t");
            accepts("block comment hiding keywords",
                "SELECT /* DELETE it's /* nested */ EXEC */ [DocNo] FROM [dbo].[IV]");
            // The doubled quote in N'O''Brien' is an escape, and spaces around the dots still form
            // a two-part name.
            accepts("N literal with escaped quote, spaced dots",
                "SELECT N'O''Brien' AS [n] FROM dbo . IV");
            accepts("escaped ]] inside an identifier",
                "SELECT [a]]b] FROM [dbo].[IV]");
            // In IS NOT DISTINCT FROM, the word FROM belongs to a comparison, so [y] must not be
            // read as a table name. A one-part table name would otherwise be refused, as the later
            // "one-part name" case shows.
            accepts("IS DISTINCT FROM is a comparison",
                "SELECT [a] FROM [dbo].[IV] WHERE [x] IS NOT DISTINCT FROM [y]");
            // Each table in a comma-separated FROM list is checked on its own; the later refusal
            // shows that one non-allowlisted entry is enough to reject the query.
            accepts("comma-separated FROM list of allowlisted tables",
                "SELECT i.[DocNo] FROM [dbo].[IV] i, [dbo].[IVDTL] d WHERE d.[DocKey] = i.[DocKey]");
            // This is the derived-table form with an inner join to the header table, used for both
            // the page statement and the count statement; both joined tables must be allowlisted.
            accepts("sales lines: lines joined to their invoice, page + count (the server's header join)",
                "SELECT [DtlKey], [InvoiceNo], [InvoiceDate], [ItemCode], [Qty] FROM (SELECT t.*, "
                + "h.[DocNo] AS [InvoiceNo], h.[DocDate] AS [InvoiceDate], h.[DebtorCode] AS [DebtorCode], h.[Cancelled] AS [Cancelled] FROM [dbo].[IVDTL] AS t "
                + "INNER JOIN [dbo].[IV] AS h ON h.[DocKey] = t.[DocKey]) AS [src] "
                + "WHERE ([DebtorCode] = @p0 AND [InvoiceDate] >= @p1) ORDER BY [InvoiceDate] DESC, [DtlKey] ASC "
                + "OFFSET @__offset ROWS FETCH NEXT @__take ROWS ONLY;\n"
                + "SELECT COUNT_BIG(*) FROM (SELECT t.*, h.[DocNo] AS [InvoiceNo], "
                + "h.[DocDate] AS [InvoiceDate], h.[DebtorCode] AS [DebtorCode], h.[Cancelled] AS [Cancelled] FROM [dbo].[IVDTL] AS t "
                + "INNER JOIN [dbo].[IV] AS h ON h.[DocKey] = t.[DocKey]) AS [src] "
                + "WHERE ([DebtorCode] = @p0 AND [InvoiceDate] >= @p1);");

            // Statements that modify data or execute code are refused even when they target an
            // allowlisted table.
            refuses("INSERT", "INSERT INTO [dbo].[IV] ([DocNo]) VALUES ('x')");
            refuses("UPDATE", "UPDATE [dbo].[IV] SET [DocNo] = 'x'");
            refuses("DELETE", "DELETE FROM [dbo].[IV]");
            refuses("EXEC", "EXEC sp_who");
            // The second statement after a semicolon is checked too, so a harmless first SELECT
            // does not carry the batch.
            refuses("xp_cmdshell after a SELECT", "SELECT * FROM [dbo].[IV]; EXEC xp_cmdshell 'dir'");
            // A bare word starting with xp_ is refused even when used as a column. In contrast,
            // the bracketed [sp_who] in the accepted cases passes.
            refuses("xp_ word", "SELECT xp_cmdshell FROM [dbo].[IV]");
            refuses("SELECT INTO", "SELECT * INTO [dbo].[Copy] FROM [dbo].[IV]");
            refuses("OPENROWSET", "SELECT * FROM OPENROWSET('SQLNCLI', 'Server=x;Trusted_Connection=yes;', 'SELECT 1') AS a");
            // Table names must have exactly two parts. Three-part names, including the
            // empty-schema form AED..IV, and one-part names are refused.
            refuses("three-part name", "SELECT * FROM [OtherDb].[dbo].[IV]");
            refuses("three-part name with empty schema", "SELECT * FROM AED..IV");
            // A one-part name in the query is refused, even though NormalizeTableName("IV") equals
            // NormalizeTableName("dbo.IV") for allowlist entries.
            refuses("one-part name", "SELECT * FROM IV");
            refuses("table not on the allowlist", "SELECT * FROM [dbo].[GLDTL]");
            refuses("non-allowlisted table after a comma", "SELECT * FROM [dbo].[IV] a, [dbo].[GLDTL] b");
            // A computed column built from ISNULL arithmetic inside the derived table does not
            // disturb the table checks.
            accepts("open PO lines: header join plus a computed column (the server's computed)",
                "SELECT [DtlKey], [PONo], [OutstandingQty] FROM (SELECT t.*, "
                + "h.[DocNo] AS [PONo], ISNULL(t.[Qty], 0) - ISNULL(t.[TransferedQty], 0) AS [OutstandingQty] "
                + "FROM [dbo].[PODTL] AS t INNER JOIN [dbo].[PO] AS h ON h.[DocKey] = t.[DocKey]) AS "
                + "[src] WHERE ([OutstandingQty] > @p0)");
            accepts("stock levels: items joined to their base-UOM row",
                "SELECT [DocKey], [BalanceQty] FROM (SELECT t.*, h.[BalQty] AS [BalanceQty] "
                + "FROM [dbo].[Item] AS t INNER JOIN [dbo].[ItemUOM] AS h ON h.[ItemCode] = t.[ItemCode] "
                + "AND h.[UOM] = t.[BaseUOM]) AS [src]");
            // The target of a LEFT JOIN is checked against the allowlist just like the FROM table.
            refuses("non-allowlisted LEFT JOIN", "SELECT * FROM [dbo].[IV] i LEFT JOIN [dbo].[GLDTL] g ON g.[DocKey] = i.[DocKey]");
            refuses("header join to a table not on the allowlist",
                "SELECT [DtlKey] FROM (SELECT t.*, h.[Amount] AS [A] FROM [dbo].[IVDTL] AS t "
                + "INNER JOIN [dbo].[GLDTL] AS h ON h.[DocKey] = t.[DocKey]) AS [src]");
            refuses("function after CROSS APPLY", "SELECT * FROM [dbo].[IV] i CROSS APPLY [dbo].[fnSecret](i.[DocKey]) f");
            // The second SELECT of a UNION ALL is checked too, so sys.objects causes the whole
            // text to be refused.
            refuses("UNION into a system view",
                "SELECT [name] FROM [dbo].[IV] UNION ALL SELECT [name] FROM sys.objects");
            refuses("statement hidden after a nested-comment trick",
                "SELECT [DocNo] FROM [dbo].[IV] /* /* */ ' */ DELETE FROM [dbo].[IV] --'");
            // The apostrophe inside the double-quoted identifier must not open a literal. If it
            // did, the literal would run to the ' before the closing ", which would hide the
            // DELETE between the two SELECTs.
            refuses("statement hidden behind a double-quoted identifier trick",
                "SELECT \"a'\" AS x FROM [dbo].[IV]; DELETE FROM [dbo].[IV]; SELECT '\"'");
            // A keyword glued directly after a digit must still be read as a separate DELETE
            // token.
            refuses("keyword glued to a number", "SELECT 1DELETE FROM [dbo].[IV]");
            // A lone carriage return ends a line comment, so the DELETE that follows it is seen as
            // code.
            refuses("line comment ended by a carriage return",
                "SELECT * FROM [dbo].[IV] --x\rDELETE FROM [dbo].[IV]");
            // The first statement must itself be a SELECT. A leading SET is refused even though a
            // valid SELECT follows it.
            refuses("SET before SELECT", "SET NOCOUNT ON; SELECT * FROM [dbo].[IV]");
            refuses("WAITFOR", "SELECT * FROM [dbo].[IV] WAITFOR DELAY '00:00:05'");
            // A common table expression starts with WITH, so it is refused under the rule that
            // every statement begins with SELECT.
            refuses("CTE (statement does not start with SELECT)", "WITH x AS (SELECT * FROM [dbo].[IV]) SELECT * FROM x");
            refuses("unterminated literal", "SELECT 'unterminated FROM [dbo].[IV]");
            refuses("unterminated block comment", "SELECT [DocNo] FROM [dbo].[IV] /* /* */");
            // A non-ASCII letter attached to a name must not be dropped in a way that leaves the
            // allowlisted IV.
            refuses("non-ASCII character glued to a table name", "SELECT * FROM dbo.IVé");

            // Normalisation ignores brackets and case, supplies the dbo schema for a one-part
            // name, and returns null for three parts or trailing alias text. A dot inside brackets
            // belongs to the name, so [dbo].[a.b] and [dbo.a].[b] must differ.
            r.Check("guard normalises allowlist entries", () =>
                SqlGuard.NormalizeTableName("dbo.IV") == SqlGuard.NormalizeTableName("[DBO].[iv]")
                && SqlGuard.NormalizeTableName("IV") == SqlGuard.NormalizeTableName("dbo.IV")
                && SqlGuard.NormalizeTableName("a.b.c") == null
                && SqlGuard.NormalizeTableName("dbo.IV x") == null
                && SqlGuard.NormalizeTableName("[dbo].[a.b]") != SqlGuard.NormalizeTableName("[dbo.a].[b]"));
        }

        /// <summary>
        /// Each vector encodes the value, parses the wire text back, decodes it and requires the
        /// decoded value to equal the original.
        /// </summary>
        private static void CodecChecks(Runner r)
        {
            // The encoded token is written as compact JSON text and read back through
            // BriradorAgentConfig.ParseJson rather than used directly. This way the JSON parser's
            // handling of numbers and strings is part of every round trip.
            Action<string, SqlDbType, object, Func<object, object, bool>> roundTrip =
                (name, type, value, equal) => r.Check("codec round-trip: " + name, () =>
                {
                    var inner = new JObject { ["value"] = ValueCodec.Encode(value) };
                    var post = (JObject)BriradorAgentConfig.ParseJson(inner.ToString(Formatting.None));
                    var decoded = ValueCodec.DecodeValue(type, post["value"], "@v");
                    return equal(value, decoded);
                });
            // object.Equals on boxed values also requires the same runtime type. For example, the
            // Byte vector passes only if TinyInt decodes to a byte, not an int or a long.
            Func<object, object, bool> same = (a, b) => object.Equals(a, b);
            // A char is expected to come back as a one-character string, for example 'x' becomes
            // "x".
            Func<object, object, bool> sameStr = (a, b) => b is string && (string)b == Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture);
            // Decimals are compared through their invariant strings so that scale counts.
            // 1484.0000m and 1484m are equal as decimals, but "1484.0000" and "1484" are not.
            Func<object, object, bool> sameDec = (a, b) => b is decimal && ((decimal)b).ToString(System.Globalization.CultureInfo.InvariantCulture) == ((decimal)a).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The dates must match to the tick and the decoded Kind must be Unspecified, so
            // decoding never attaches a zone.
            Func<object, object, bool> sameDate = (a, b) => b is DateTime && ((DateTime)b).Ticks == ((DateTime)a).Ticks && ((DateTime)b).Kind == DateTimeKind.Unspecified;
            // EqualsExact also compares the offset. By contrast, == would accept the same instant
            // expressed at a different offset.
            Func<object, object, bool> sameOffset = (a, b) => b is DateTimeOffset && ((DateTimeOffset)b).EqualsExact((DateTimeOffset)a);

            roundTrip("String", SqlDbType.NVarChar, "héllo, \"world\" ✓", same);
            roundTrip("Char", SqlDbType.NChar, 'x', sameStr);
            roundTrip("Boolean", SqlDbType.Bit, true, same);
            roundTrip("Byte", SqlDbType.TinyInt, (byte)200, same);
            roundTrip("Int16", SqlDbType.SmallInt, (short)-12345, same);
            roundTrip("Int32", SqlDbType.Int, int.MinValue, same);
            roundTrip("Int64", SqlDbType.BigInt, long.MaxValue, same);
            // Decimals must keep their trailing zeros and full 29-digit precision, which a
            // conversion through double would lose.
            roundTrip("Decimal keeps its scale", SqlDbType.Decimal, 1484.0000m, sameDec);
            roundTrip("Decimal as Money", SqlDbType.Money, -12.3400m, sameDec);
            roundTrip("Decimal at full precision", SqlDbType.Decimal, decimal.MaxValue, sameDec);
            roundTrip("Double", SqlDbType.Float, 0.1d, same);
            roundTrip("Double extremes", SqlDbType.Float, double.MaxValue, same);
            // A double needing 17 significant digits must round-trip exactly, so the encoder has
            // to use a round-trippable number format.
            roundTrip("Double long mantissa", SqlDbType.Float, 123456789.12345679d, same);
            roundTrip("Single", SqlDbType.Real, 0.1f, same);
            // Adding 1234567 ticks gives the fraction .1234567, which uses all seven digits that
            // DateTime2 can carry.
            roundTrip("DateTime with 7 fraction digits", SqlDbType.DateTime2,
                new DateTime(2026, 10, 2, 13, 45, 7, DateTimeKind.Unspecified).AddTicks(1234567), sameDate);
            roundTrip("Date", SqlDbType.Date, new DateTime(2026, 10, 2), sameDate);
            roundTrip("DateTimeOffset", SqlDbType.DateTimeOffset,
                new DateTimeOffset(2026, 10, 2, 13, 45, 7, TimeSpan.FromHours(8)).AddTicks(1), sameOffset);
            roundTrip("Guid", SqlDbType.UniqueIdentifier, new Guid("9f2c1d0e-8b7a-4c6d-9e1f-2a3b4c5d6e7f"), same);
            roundTrip("TimeSpan", SqlDbType.Time, new TimeSpan(0, 13, 45, 7).Add(TimeSpan.FromTicks(1234567)), same);
            roundTrip("null", SqlDbType.NVarChar, null, (a, b) => b is DBNull);

            // Decimals travel as JSON strings rather than numbers, which keeps their scale and
            // avoids floating-point parsing.
            r.Check("codec encodes Decimal as an exact invariant string", () =>
            {
                var token = ValueCodec.Encode(1484.0000m);
                return token.Type == JTokenType.String && (string)token == "1484.0000";
            });
            // A DateTime with Kind Utc is written with its ticks but without the Z, so every
            // DateTime is sent as a zone-less local value.
            r.Check("codec encodes DateTime without a zone", () =>
                (string)ValueCodec.Encode(new DateTime(2026, 10, 2, 13, 45, 7, DateTimeKind.Utc).AddTicks(1234567))
                == "2026-10-02T13:45:07.1234567");
            r.Check("codec encodes DateTimeOffset as \"o\"", () =>
                (string)ValueCodec.Encode(new DateTimeOffset(2026, 10, 2, 13, 45, 7, TimeSpan.FromHours(8)))
                == "2026-10-02T13:45:07.0000000+08:00");
            // The "c" format writes 1 day, 2 hours, 3 minutes and 4 seconds as "1.02:03:04".
            r.Check("codec encodes TimeSpan as \"c\"", () =>
                (string)ValueCodec.Encode(new TimeSpan(1, 2, 3, 4)) == "1.02:03:04");
            // Binary columns and DBNull both become JSON null, so byte arrays are never sent.
            r.Check("codec encodes Byte[] and DBNull as null", () =>
                ValueCodec.Encode(new byte[] { 1, 2 }).Type == JTokenType.Null
                && ValueCodec.Encode(DBNull.Value).Type == JTokenType.Null);
            // The column type names are the short CLR type names, such as Int64 and Byte[].
            r.Check("codec column type names", () =>
                ValueCodec.TypeName(typeof(byte[])) == "Byte[]"
                && ValueCodec.TypeName(typeof(long)) == "Int64"
                && ValueCodec.TypeName(typeof(DateTimeOffset)) == "DateTimeOffset");

            // Decoding mirrors the encoding rules. DateTime2 accepts only zone-less text, and
            // DateTimeOffset requires an offset.
            r.Throws("codec refuses a DateTime with a zone", "validation",
                () => ValueCodec.DecodeValue(SqlDbType.DateTime2, new JValue("2026-10-02T10:00:00Z"), "@d"));
            r.Throws("codec refuses a DateTimeOffset without an offset", "validation",
                () => ValueCodec.DecodeValue(SqlDbType.DateTimeOffset, new JValue("2026-10-02T10:00:00"), "@d"));
            // Integer types require a JSON number. "12" as a string is refused, although decimals
            // are accepted as strings in the size/precision check below.
            r.Throws("codec refuses an Int sent as a string", "validation",
                () => ValueCodec.DecodeValue(SqlDbType.Int, new JValue("12"), "@i"));
            r.Throws("codec refuses an out-of-range TinyInt", "validation",
                () => ValueCodec.DecodeValue(SqlDbType.TinyInt, new JValue(300), "@t"));
            // Parsing the input through ParseJson means that a number above Int64 reaches
            // DecodeValue as a JSON token.
            r.Throws("codec refuses an integer beyond Int64", "validation",
                () => ValueCodec.DecodeValue(SqlDbType.BigInt,
                    BriradorAgentConfig.ParseJson("{\"v\":100000000000000000000000000000}")["v"], "@b"));
            r.Throws("codec refuses binary values", "validation",
                () => ValueCodec.DecodeValue(SqlDbType.VarBinary, new JValue("AQI="), "@x"));
            r.Throws("codec refuses a parameter without @", "validation",
                () => ValueCodec.DecodeParameters(JArray.Parse("[{\"name\":\"p0\",\"type\":\"Int\",\"value\":1}]")));
            r.Throws("codec refuses an unknown SqlDbType", "validation",
                () => ValueCodec.DecodeParameters(JArray.Parse("[{\"name\":\"@p0\",\"type\":\"Foo\",\"value\":1}]")));
            // Enum.Parse would accept a numeric string such as "8", so refusing it shows that the
            // type must be given by name.
            r.Throws("codec refuses a numeric SqlDbType", "validation",
                () => ValueCodec.DecodeParameters(JArray.Parse("[{\"name\":\"@p0\",\"type\":\"8\",\"value\":1}]")));
            // "@p0" and "@P0" count as duplicates, so parameter names are compared without regard
            // to case.
            r.Throws("codec refuses duplicate parameter names", "validation",
                () => ValueCodec.DecodeParameters(JArray.Parse(
                    "[{\"name\":\"@p0\",\"type\":\"Int\",\"value\":1},{\"name\":\"@P0\",\"type\":\"Int\",\"value\":2}]")));
            r.Check("codec decodes the contract parameter", () =>
            {
                var decoded = ValueCodec.DecodeParameters(BriradorAgentConfig.ParseJson(
                    "[{\"name\":\"@p0\",\"type\":\"BigInt\",\"size\":0,\"precision\":0,\"scale\":0,\"value\":18342}]"));
                var p = System.Linq.Enumerable.Single(decoded);
                // Equals with 18342L passes only if the value was decoded to an Int64, which
                // matches the BigInt type.
                return p.ParameterName == "@p0" && p.SqlDbType == SqlDbType.BigInt && Equals(p.Value, 18342L);
            });
            r.Check("codec applies size, precision and scale", () =>
            {
                var decoded = ValueCodec.DecodeParameters(BriradorAgentConfig.ParseJson(
                    "[{\"name\":\"@s\",\"type\":\"NVarChar\",\"size\":-1,\"precision\":0,\"scale\":0,\"value\":\"x\"},"
                    + "{\"name\":\"@m\",\"type\":\"Decimal\",\"size\":0,\"precision\":18,\"scale\":4,\"value\":\"1484.0000\"}]"));
                // Size -1 on NVarChar is the SqlClient convention for a MAX-length parameter.
                // Decimal.Equals ignores scale, so the last comparison checks only the value.
                return decoded[0].Size == -1 && decoded[1].Precision == 18 && decoded[1].Scale == 4
                    && Equals(decoded[1].Value, 1484.0000m);
            });
        }

        private static void ResultEncoderChecks(Runner r)
        {
            var guid = new Guid("9f2c1d0e-8b7a-4c6d-9e1f-2a3b4c5d6e7f");
            // A fresh DataSet is built for each check because each one is disposed after it is
            // read. There are three rows in total: one fully populated row and one all-null row in
            // the first table, plus one count row in the second.
            Func<DataSet> build = () =>
            {
                var set = new DataSet();
                var table = new DataTable("first");
                table.Columns.Add("DocKey", typeof(long));
                table.Columns.Add("DocNo", typeof(string));
                table.Columns.Add("Total", typeof(decimal));
                table.Columns.Add("Rate", typeof(double));
                table.Columns.Add("Ratio", typeof(float));
                table.Columns.Add("Cancelled", typeof(bool));
                table.Columns.Add("DocDate", typeof(DateTime));
                table.Columns.Add("Stamp", typeof(DateTimeOffset));
                table.Columns.Add("Guid", typeof(Guid));
                table.Columns.Add("Span", typeof(TimeSpan));
                table.Columns.Add("Blob", typeof(byte[]));
                table.Columns.Add("Small", typeof(short));
                table.Columns.Add("Tiny", typeof(byte));
                table.Rows.Add(18342L, "IV-2410-00012", 1484.0000m, 0.1d, 0.5f, true,
                    new DateTime(2026, 10, 2, 13, 45, 7), new DateTimeOffset(2026, 10, 2, 13, 45, 7, TimeSpan.FromHours(8)),
                    guid, new TimeSpan(13, 45, 7), new byte[] { 1, 2, 3 }, (short)7, (byte)8);
                table.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value,
                    DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
                var second = new DataTable("second");
                second.Columns.Add("Count", typeof(long));
                second.Rows.Add(2L);
                set.Tables.Add(table);
                set.Tables.Add(second);
                return set;
            };

            r.Check("result sets encode columns, types and values", () =>
            {
                JObject root;
                // maxRows is 3, exactly the 2 + 1 rows across both result sets, so reading
                // succeeds. The async read is waited on synchronously.
                using (var set = build())
                using (var reader = set.CreateDataReader())
                    root = ResultEncoder.ReadAllAsync(reader, 3, CancellationToken.None).GetAwaiter().GetResult();
                var resultSets = (JArray)root["resultSets"];
                var columns = (JArray)resultSets[0]["columns"];
                var types = string.Join(",", System.Linq.Enumerable.Select(
                    columns, c => (string)c["type"]));
                var firstRow = (JArray)resultSets[0]["rows"][0];
                var secondRow = (JArray)resultSets[0]["rows"][1];
                var encoded = root.ToString(Formatting.None);
                // Int16 and Byte values come out as JSON integers, the decimal as the string
                // "1484.0000", DateTime with seven fraction digits and no zone, and TimeSpan as
                // "13:45:07". Byte[] and every value in the all-null row come out as JSON null.
                return resultSets.Count == 2
                    && (string)columns[0]["name"] == "DocKey"
                    && types == "Int64,String,Decimal,Double,Single,Boolean,DateTime,DateTimeOffset,Guid,TimeSpan,Byte[],Int16,Byte"
                    && firstRow[0].Type == JTokenType.Integer && (long)firstRow[0] == 18342L
                    && (string)firstRow[1] == "IV-2410-00012"
                    && firstRow[2].Type == JTokenType.String && (string)firstRow[2] == "1484.0000"
                    && (double)firstRow[3] == 0.1d && (float)firstRow[4] == 0.5f
                    && (bool)firstRow[5]
                    && (string)firstRow[6] == "2026-10-02T13:45:07.0000000"
                    && (string)firstRow[7] == "2026-10-02T13:45:07.0000000+08:00"
                    && (string)firstRow[8] == guid.ToString()
                    && (string)firstRow[9] == "13:45:07"
                    && firstRow[10].Type == JTokenType.Null
                    && (long)firstRow[11] == 7 && (long)firstRow[12] == 8
                    && System.Linq.Enumerable.All(secondRow, value => value.Type == JTokenType.Null)
                    && (long)resultSets[1]["rows"][0][0] == 2
                    && encoded.Contains("\"1484.0000\"");
            });

            // The limit counts rows across all result sets combined: with maxRows 2, the third row
            // (2 + 1 = 3) triggers the "policy" failure.
            r.Throws("result rows beyond maxRows (across result sets) are refused", "policy", () =>
            {
                using (var set = build())
                using (var reader = set.CreateDataReader())
                    ResultEncoder.ReadAllAsync(reader, 2, CancellationToken.None).GetAwaiter().GetResult();
            });
        }

        private static void DpapiChecks(Runner r)
        {
            r.Check("dpapi round trip (LocalMachine)", () =>
            {
                // A new Guid gives a different plaintext on each run, and the non-ASCII letters
                // exercise the text encoding.
                var secret = "selftest-ÄÖ-" + Guid.NewGuid().ToString("N");
                var protectedValue = SecretProtector.Protect(secret);
                // The protected form must carry the "dpapi:" prefix, must not contain the
                // plaintext anywhere, and must reveal back to the exact original.
                return protectedValue.StartsWith("dpapi:", StringComparison.Ordinal)
                    && protectedValue.IndexOf(secret, StringComparison.Ordinal) < 0
                    && SecretProtector.Reveal(protectedValue) == secret;
            });
            // Values without the prefix, and null, come back unchanged from Reveal.
            r.Check("dpapi passes plaintext through", () => SecretProtector.Reveal("plain-value") == "plain-value" && SecretProtector.Reveal(null) == null);
            r.Check("dpapi rejects a payload that is not base64", () =>
            {
                try { SecretProtector.Reveal("dpapi:%%%"); return false; } catch (FormatException) { return true; }
            });
            r.Check("dpapi rejects a corrupt payload", () =>
            {
                // Text that decodes as base64 but is not a protected payload must raise a
                // CryptographicException, not return data.
                try { SecretProtector.Reveal("dpapi:" + Convert.ToBase64String(new byte[] { 1, 2, 3, 4 })); return false; }
                catch (System.Security.Cryptography.CryptographicException) { return true; }
            });
        }

        /// <summary>
        /// Returns true only when the action throws a CryptographicException and false when it
        /// completes. Any other exception propagates to the caller.
        /// </summary>
        private static bool FailsToOpen(Action action)
        {
            try { action(); return false; }
            catch (System.Security.Cryptography.CryptographicException) { return true; }
        }
    }
}
