/*
 * Describes source columns, maps SQL Server native type names to canonical types, lists the
 * engines and products that can be read, and holds the shapes of a rendered read and a decoded
 * result set. SqlServerTypes.Column builds a SourceColumn whose canonical type comes from Map.
 * SqlServerDialect hands column description, rendering and quoting on to SqlServerTypes and
 * SqlServerRenderer. DatabaseEngines.Dialect turns an engine string into its singleton dialect,
 * and IsAvailable and NotAvailableReason are both derived from it. RenderedRead joins the SQL and
 * parameters of its statements, and ResultSetData looks up column positions by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>One column's identity and reading shape: its name, its native type (trimmed and
    /// lower-cased), the canonical type it reads as, and its length, nullability, precision and
    /// scale.</summary>
    public sealed class SourceColumn
    {
        public SourceColumn(string name, string nativeType, CanonicalType type,
            int? maxLength = null, bool nullable = true, int? precision = null, int? scale = null)
        {
            Name = name;
            // A null native type becomes the empty string. Trimming and lower-casing let
            // IsFixedText and IsLegacyLargeText compare against lower-case literals, so " NChar "
            // is stored as "nchar".
            NativeType = (nativeType ?? string.Empty).Trim().ToLowerInvariant();
            Type = type;
            MaxLength = maxLength;
            Nullable = nullable;
            Precision = precision;
            Scale = scale;
        }

        public string Name { get; }
        public string NativeType { get; }
        public CanonicalType Type { get; }
        public int? MaxLength { get; }
        public bool Nullable { get; }
        public int? Precision { get; }
        public int? Scale { get; }

        /// <summary>
        /// Only NotReadable makes a column unreadable, and that is what SqlServerTypes.Map returns
        /// for a name it does not know.
        /// </summary>
        public bool IsReadable => Type != CanonicalType.NotReadable;
        public bool IsText => Type == CanonicalType.Text;
        /// <summary>
        /// Both canonical integer widths count, and tinyint, smallint and int all arrive here as
        /// Int.
        /// </summary>
        public bool IsInteger => Type == CanonicalType.Int || Type == CanonicalType.BigInt;
        public bool IsExactNumeric => Type == CanonicalType.Decimal;
        public bool IsApproximateNumeric => Type == CanonicalType.Float;
        /// <summary>
        /// Bool, Guid and the date and time types are not numeric.
        /// </summary>
        public bool IsNumeric => IsInteger || IsExactNumeric || IsApproximateNumeric;
        /// <summary>
        /// Date and DateTime carry no offset; DateTimeOffset is kept apart in IsDateTimeOffset.
        /// </summary>
        public bool IsNaiveDateTime => Type == CanonicalType.Date || Type == CanonicalType.DateTime;
        public bool IsDateTimeOffset => Type == CanonicalType.DateTimeOffset;
        public bool IsBool => Type == CanonicalType.Bool;
        public bool IsGuid => Type == CanonicalType.Guid;
        public bool IsTime => Type == CanonicalType.Time;

        /// <summary>Fixed width text, so trailing blanks are padding.</summary>
        public bool IsFixedText => IsText && (NativeType == "char" || NativeType == "nchar");

        /// <summary>Legacy large text types: text, ntext and Firebird's blob-backed text.</summary>
        public bool IsLegacyLargeText => IsText
            && (NativeType == "text" || NativeType == "ntext" || NativeType == "blob sub_type text");

        /// <summary>
        /// Only the name and nullability change; the native type, canonical type, length, precision
        /// and scale carry over. The already-normalised native type passes through the
        /// constructor's trim and lower-casing unchanged.
        /// </summary>
        public SourceColumn Renamed(string name, bool nullable)
            => new SourceColumn(name, NativeType, Type, MaxLength, nullable, Precision, Scale);

        public override string ToString() => Name + " " + NativeType;
    }

    /// <summary>SQL Server native type name to canonical type. Unknown stays NotReadable, so a new
    /// engine type is refused.</summary>
    public static class SqlServerTypes
    {
        /// <summary>
        /// Lookup ignores case, so "NVARCHAR" finds "nvarchar". Several native types share a
        /// canonical type: money and smallmoney read as Decimal, tinyint and smallint as Int, and
        /// float and real as Float. A name absent here, such as varbinary, reads as NotReadable.
        /// </summary>
        private static readonly Dictionary<string, CanonicalType> map = new Dictionary<string, CanonicalType>(StringComparer.OrdinalIgnoreCase)
        {
            ["char"] = CanonicalType.Text, ["varchar"] = CanonicalType.Text, ["text"] = CanonicalType.Text,
            ["nchar"] = CanonicalType.Text, ["nvarchar"] = CanonicalType.Text, ["ntext"] = CanonicalType.Text,
            ["sysname"] = CanonicalType.Text,
            ["tinyint"] = CanonicalType.Int, ["smallint"] = CanonicalType.Int,
            ["int"] = CanonicalType.Int, ["bigint"] = CanonicalType.BigInt,
            ["decimal"] = CanonicalType.Decimal, ["numeric"] = CanonicalType.Decimal,
            ["money"] = CanonicalType.Decimal, ["smallmoney"] = CanonicalType.Decimal,
            ["float"] = CanonicalType.Float, ["real"] = CanonicalType.Float,
            ["bit"] = CanonicalType.Bool,
            ["date"] = CanonicalType.Date,
            ["datetime"] = CanonicalType.DateTime, ["datetime2"] = CanonicalType.DateTime,
            ["smalldatetime"] = CanonicalType.DateTime,
            ["datetimeoffset"] = CanonicalType.DateTimeOffset,
            ["time"] = CanonicalType.Time,
            ["uniqueidentifier"] = CanonicalType.Guid,
            ["json"] = CanonicalType.Json,
        };

        /// <summary>
        /// Null gives NotReadable. Only surrounding whitespace is trimmed, so a name with a length
        /// suffix such as "varchar(50)" is not found and also reads as NotReadable.
        /// </summary>
        public static CanonicalType Map(string nativeType)
            => nativeType != null && map.TryGetValue(nativeType.Trim(), out var type) ? type : CanonicalType.NotReadable;

        /// <summary>A described column with its canonical type mapped from the native type.</summary>
        public static SourceColumn Column(string name, string dataType, int? maxLength, bool nullable, int? precision = null, int? scale = null)
            => new SourceColumn(name, dataType, Map(dataType), maxLength, nullable, precision, scale);
    }

    /// <summary>The engines Brirador reads. Products map to their engine.</summary>
    public static class DatabaseEngines
    {
        /// <summary>
        /// Engine strings are compared case-sensitively in IsKnown, Products and Dialect, so
        /// "SqlServer" is not this engine.
        /// </summary>
        public const string SqlServer = "sqlserver";
        public const string Firebird = "firebird";

        /// <summary>SQL Account: a Firebird database.</summary>
        public const string SqlAccount = "sqlaccount";

        /// <summary>Firebird's standard listener port.</summary>
        public const int FirebirdDefaultPort = 3050;

        /// <summary>Every engine value that is known.</summary>
        public static readonly IReadOnlyList<string> Known = new[] { SqlServer, Firebird };

        /// <summary>
        /// Maps a product name to the engine that serves it. SqlAccount appears here and not in
        /// Known, so it is a product, not an engine.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Products = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [SqlAccount] = Firebird,
        };

        public static bool IsKnown(string engine) => engine != null && Known.Contains(engine, StringComparer.Ordinal);

        /// <summary>
        /// An engine counts as available exactly when Dialect has a case for it.
        /// </summary>
        public static bool IsAvailable(string engine) => Dialect(engine) != null;

        /// <summary>The engine of a product; null for an unknown product.</summary>
        public static string EngineOf(string product)
            => product != null && Products.TryGetValue(product, out var engine) ? engine : null;

        public static string DisplayName(string engine, string product = null)
        {
            // The product is checked before the engine, so SqlAccount shows as "SQL Account"
            // whatever engine is passed.
            if (product == SqlAccount) return "SQL Account";
            switch (engine)
            {
                case SqlServer: return "SQL Server";
                case Firebird: return "Firebird";
                // An unrecognised engine is shown by its own string, and a null engine as "the
                // database".
                default: return engine ?? "the database";
            }
        }

        /// <summary>
        /// Returns the shared singleton instances, and null for any other string, including a case
        /// variant or null.
        /// </summary>
        public static ISqlDialect Dialect(string engine)
        {
            switch (engine)
            {
                case SqlServer: return SqlServerDialect.Instance;
                case Firebird: return FirebirdDialect.Instance;
                default: return null;
            }
        }

        /// <summary>
        /// Null means the engine can be read. An unknown engine such as "oracle" gets a message
        /// that lists Known, ending ("sqlserver", "firebird").
        /// </summary>
        public static string NotAvailableReason(string engine, string product = null)
            => IsAvailable(engine) ? null
                : (IsKnown(engine)
                    ? DisplayName(engine, product) + " is not available yet: this version reads SQL Server and Firebird."
                    : "\"engine\" '" + engine + "' is not one Brirador reads (\"" + string.Join("\", \"", Known) + "\").");
    }

    /// <summary>The statements of one read, each with its own parameters.</summary>
    public sealed class RenderedRead
    {
        public List<RenderedCommand> Statements { get; } = new List<RenderedCommand>();

        /// <summary>
        /// Joins the statements' SQL with newlines, in statement order.
        /// </summary>
        public string Sql => string.Join("\n", Statements.Select(x => x.Sql));

        public List<RenderedParameter> Parameters
        {
            get
            {
                // A new set is made on each get, so every access rebuilds the list. Parameters are
                // merged by exact name, and the first statement that uses a name supplies its
                // value.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                return Statements.SelectMany(x => x.Parameters).Where(x => seen.Add(x.Name)).ToList();
            }
        }
    }

    /// <summary>SQL Server.</summary>
    public sealed class SqlServerDialect : ISqlDialect
    {
        /// <summary>
        /// A single shared instance; the private constructor below stops others from being made.
        /// </summary>
        public static readonly SqlServerDialect Instance = new SqlServerDialect();

        private SqlServerDialect()
        {
        }

        public string Engine => DatabaseEngines.SqlServer;
        /// <summary>
        /// Rendering, column description and quoting all pass to the SQL Server helpers unchanged.
        /// </summary>
        public RenderedRead Render(ReadPlan plan, IPlanColumns columns) => SqlServerRenderer.Render(plan, columns);
        public SourceColumn DescribedColumn(string name, string nativeType, int? maxLength, bool nullable, int? precision, int? scale)
            => SqlServerTypes.Column(name, nativeType, maxLength, nullable, precision, scale);
        public string QuoteObject(ObjectName name) => SqlServerRenderer.Quote(name);
    }

    /// <summary>
    /// A decoded column's name and the CLR type its values were decoded to.
    /// </summary>
    public sealed class ResultColumn
    {
        public ResultColumn(string name, Type type) { Name = name; Type = type; }
        public string Name { get; }
        public Type Type { get; }
    }

    /// <summary>One result set, decoded.</summary>
    public sealed class ResultSetData
    {
        public List<ResultColumn> Columns { get; } = new List<ResultColumn>();
        /// <summary>
        /// In DbReadWire.ReadAnswer each row array has exactly one slot per entry in Columns, in
        /// the same order.
        /// </summary>
        public List<object[]> Rows { get; } = new List<object[]>();

        /// <summary>First occurrence wins when two columns answer to one name.</summary>
        public Dictionary<string, int> Ordinals()
        {
            // Names match without regard to case, and the first index wins. Columns "Id" then "ID"
            // give one entry, Id → 0.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Columns.Count; i++) if (!result.ContainsKey(Columns[i].Name)) result[Columns[i].Name] = i;
            return result;
        }
    }
}
