// Stands in for AutoCount Accounting's SDK (AutoCount.dll): its data layer (DBSetting and its queries), the sign-in
// (UserSession) and the exceptions. AutoCount is a Windows host program whose assemblies are not served; this plain
// stand-in keeps an account book of its own so the connector's AutoCount code runs here.
//
// THE BOOK. A DBSetting names its book by its database: the JSON file <database>.json in the folder named by the
// environment variable AUTOCOUNT_BOOKS (when it is not set: the folder AutoCountBooks beside the running program).
// A database given as a path ending in .json names the file itself. The file is one object whose every property is a
// table: an array of rows, e.g. {"Users":[{"UserID":"ADMIN","Password":"secret"}], "Debtor":[{"AccNo":"300-A001",
// "CompanyName":"..."}], "Item":[...], "ItemUOM":[...], "GLMast":[...], "BankTrans":[...]}. Whole numbers in columns
// ending in Key or ID are keys, other numbers amounts. Every save writes the whole book back to the file, the saved
// documents in the tables AutoCount keeps them in (IV and IVDTL, CS and CSDTL, ARInvoice, ARPayment, GLDTL ...).
// A missing file is a database that cannot be opened.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AutoCount
{
    public class AppException : Exception
    {
        public AppException(string message) : base(message) { }
    }
}

namespace AutoCount.Application
{
    public static class ProductVersion
    {
        private static string fullProductVersion = "2.2.0";

        internal static void SetFullProductVersion(string version) { fullProductVersion = version; }

        public static string FullProductVersion => fullProductVersion;
    }
}

namespace AutoCount.Data
{
    public enum DBServerType { SQL2000, SQL2005 }

    public class DataAccessException : Exception
    {
        public DataAccessException(string message) : base(message) { }
    }

    public class CriticalSqlException : DataAccessException
    {
        public CriticalSqlException(string message) : base(message) { }
    }

    public class DBSetting
    {
        public DBSetting(DBServerType serverType, string serverName, string userName, string password, string dBName, bool pooling = true)
        {
            ServerType = serverType;
            ServerName = serverName;
            UserName = userName;
            Password = password;
            DBName = dBName;
        }

        public DBServerType ServerType { get; }
        public string ServerName { get; }
        public string UserName { get; }
        public string Password { get; }
        public string DBName { get; }

        public string ConnectionString => "Data Source=" + ServerName + ";Initial Catalog=" + DBName + ";User ID=" + UserName + ";Password=" + Password;

        internal Book Book => Book.Open(DBName);

        /// <summary>Answers a single-value SELECT from the book: <c>SELECT [TOP n] expr FROM table [WHERE a=? AND b='x'] [ORDER BY c]</c>.</summary>
        public object ExecuteScalar(string sql, params object[] args)
        {
            var book = Book;
            lock (book) return book.Scalar(sql, args ?? new object[0]);
        }

        public DataTable GetDataTable(string sql, bool loadSchema, params object[] args)
        {
            var book = Book;
            lock (book) return book.Found(sql, args ?? new object[0]);
        }
    }

    /// <summary>A document's user-defined fields, kept as UDF_ columns of its row.</summary>
    public class UDFRecord
    {
        private readonly DataRow row;

        internal UDFRecord(DataRow row) { this.row = row; }

        public object this[string name]
        {
            get { return Book.Get<object>(row, "UDF_" + name); }
            set { Book.Put(row, "UDF_" + name, value); }
        }
    }

    /// <summary>One account book: its tables, read from and written back to its JSON file.</summary>
    internal sealed class Book
    {
        private static readonly Dictionary<string, Book> open = new Dictionary<string, Book>(StringComparer.OrdinalIgnoreCase);
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?:TOP\s+(\d+)\s+)?(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?(?:\s+ORDER\s+BY\s+(\w+)(\s+DESC)?)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"^\s*(\w+)\s*=\s*(\?|'([^']*)')\s*$");

        internal readonly DataSet Data = new DataSet { CaseSensitive = false };
        private readonly string path;
        private DateTime loaded;
        private long lastKey;

        private Book(string path) { this.path = path; }

        internal static string PathOf(string database)
        {
            if (string.IsNullOrWhiteSpace(database)) throw new CriticalSqlException("No AutoCount database was named.");
            if (database.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return Path.GetFullPath(database);
            var folder = Environment.GetEnvironmentVariable("AUTOCOUNT_BOOKS");
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoCountBooks");
            return Path.GetFullPath(Path.Combine(folder, database + ".json"));
        }

        internal static Book Open(string database)
        {
            var file = PathOf(database);
            Book book;
            lock (open)
            {
                if (!open.TryGetValue(file, out book)) open[file] = book = new Book(file);
            }
            lock (book)
            {
                if (!File.Exists(file)) throw new CriticalSqlException("Cannot open database \"" + database + "\": the AutoCount stand-in has no book " + file + ".");
                if (File.GetLastWriteTimeUtc(file) != book.loaded) book.Load();
            }
            return book;
        }

        private void Load()
        {
            Data.Reset();
            lastKey = 0;
            var json = JObject.Parse(File.ReadAllText(path));
            foreach (var table in json.Properties())
            {
                var t = Table(table.Name);
                var rows = (table.Value as JArray ?? new JArray()).OfType<JObject>().ToList();
                foreach (var cell in rows.SelectMany(x => x.Properties()).Where(x => x.Value.Type != JTokenType.Null))
                {
                    Column(t, cell.Name, FromJson(cell.Name, cell.Value).GetType());
                }
                foreach (var row in rows)
                {
                    var r = t.NewRow();
                    foreach (var cell in row.Properties().Where(x => x.Value.Type != JTokenType.Null)) r[cell.Name] = FromJson(cell.Name, cell.Value);
                    t.Rows.Add(r);
                }
                foreach (DataColumn c in t.Columns)
                {
                    if (c.DataType == typeof(long) && c.ColumnName.EndsWith("Key", StringComparison.OrdinalIgnoreCase))
                        lastKey = Math.Max(lastKey, t.Rows.Cast<DataRow>().Where(x => x[c] != DBNull.Value).Select(x => (long)x[c]).DefaultIfEmpty(0).Max());
                }
            }
            loaded = File.GetLastWriteTimeUtc(path);
        }

        private static object FromJson(string name, JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Integer:
                    return name.EndsWith("Key", StringComparison.OrdinalIgnoreCase) || name.EndsWith("ID", StringComparison.OrdinalIgnoreCase) ? (object)(long)value : (decimal)value;
                case JTokenType.Float: return (decimal)value;
                case JTokenType.Boolean: return (bool)value;
                case JTokenType.Date: return (DateTime)value;
                case JTokenType.String: return (string)value;
                default: return value.ToString(Formatting.None);
            }
        }

        /// <summary>Writes the whole book back to its file.</summary>
        internal void Write()
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(Data, Formatting.Indented));
            loaded = File.GetLastWriteTimeUtc(path);
        }

        internal long NewKey() => ++lastKey;

        internal DataTable Table(string name) => Data.Tables[name] ?? Data.Tables.Add(name);

        internal static void Column(DataTable table, string name, Type type)
        {
            if (!table.Columns.Contains(name)) table.Columns.Add(name, Nullable.GetUnderlyingType(type) ?? (type == typeof(object) ? typeof(string) : type));
        }

        internal static T Get<T>(DataRow row, string name)
        {
            if (row == null || !row.Table.Columns.Contains(name) || row[name] == DBNull.Value) return default(T);
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            var value = row[name];
            if (value is bool && type == typeof(string)) value = (bool)value ? "T" : "F";
            return type == typeof(object) || type.IsInstanceOfType(value) ? (T)value : (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        internal static void Put(DataRow row, string name, object value, Type type = null)
        {
            Column(row.Table, name, type ?? (value == null || value == DBNull.Value ? typeof(string) : value.GetType()));
            var column = row.Table.Columns[name];
            row[name] = value == null || value == DBNull.Value ? DBNull.Value : column.DataType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, column.DataType, CultureInfo.InvariantCulture);
        }

        /// <summary>The rows of a table whose columns equal the given values (missing columns hold nothing).</summary>
        internal IEnumerable<DataRow> Rows(string table, params object[] columnValuePairs)
        {
            var t = Data.Tables[table];
            if (t == null) return Enumerable.Empty<DataRow>();
            return t.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && Enumerable.Range(0, columnValuePairs.Length / 2)
                .All(i => Same(t.Columns.Contains((string)columnValuePairs[2 * i]) ? r[(string)columnValuePairs[2 * i]] : DBNull.Value, columnValuePairs[2 * i + 1])));
        }

        internal DataRow Row(string table, params object[] columnValuePairs) => Rows(table, columnValuePairs).FirstOrDefault();

        /// <summary>SQL Server's equality as AutoCount's queries use it: text without case or trailing blanks, numbers by value.</summary>
        internal static bool Same(object stored, object value)
        {
            if (stored == null || stored == DBNull.Value || value == null || value == DBNull.Value) return false;
            if (stored is string || value is string) return string.Equals(Text(stored).TrimEnd(), Text(value).TrimEnd(), StringComparison.OrdinalIgnoreCase);
            if (stored is DateTime || value is DateTime) return Convert.ToDateTime(stored) == Convert.ToDateTime(value);
            return Convert.ToDecimal(stored, CultureInfo.InvariantCulture) == Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        private static string Text(object value) => value is bool ? ((bool)value ? "T" : "F") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>The rows a <c>SELECT [TOP n] what FROM table [WHERE a=? AND b='x'] [ORDER BY c [DESC]]</c> finds, and its what.</summary>
        internal List<DataRow> Query(string sql, object[] args, out string what)
        {
            var m = Select.Match(sql);
            if (!m.Success) throw new DataAccessException("The AutoCount stand-in does not answer this query: " + sql);
            var pairs = new List<object>();
            var next = 0;
            if (m.Groups[4].Success)
            {
                foreach (var part in Regex.Split(m.Groups[4].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    var c = Condition.Match(part);
                    if (!c.Success) throw new DataAccessException("The AutoCount stand-in does not answer this condition: " + part);
                    pairs.Add(c.Groups[1].Value);
                    pairs.Add(c.Groups[2].Value == "?" ? args[next++] : c.Groups[3].Value);
                }
            }
            var rows = Rows(m.Groups[3].Value, pairs.ToArray());
            if (m.Groups[5].Success)
            {
                var by = m.Groups[5].Value;
                Func<DataRow, object> key = r => r.Table.Columns.Contains(by) && r[by] != DBNull.Value ? r[by] : null;
                rows = m.Groups[6].Success ? rows.OrderByDescending(key) : rows.OrderBy(key);
            }
            what = m.Groups[2].Value.Trim();
            return m.Groups[1].Success ? rows.Take(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList() : rows.ToList();
        }

        internal object Scalar(string sql, object[] args)
        {
            string expression;
            var list = Query(sql, args, out expression);
            var aggregate = Regex.Match(expression, @"^(COUNT|MAX|MIN|SUM)\((\*|\w+)\)$", RegexOptions.IgnoreCase);
            if (aggregate.Success)
            {
                var function = aggregate.Groups[1].Value.ToUpperInvariant();
                if (function == "COUNT") return list.Count;
                var values = list.Select(r => Get<object>(r, aggregate.Groups[2].Value)).Where(x => x != null).ToList();
                if (values.Count == 0) return DBNull.Value;
                return function == "SUM" ? values.Sum(x => Convert.ToDecimal(x, CultureInfo.InvariantCulture)) : function == "MAX" ? values.Max() : values.Min();
            }
            return list.Count == 0 ? null : Evaluate(list[0], expression);
        }

        /// <summary>The rows found, with the columns named (or all of them for *).</summary>
        internal DataTable Found(string sql, object[] args)
        {
            string what;
            var list = Query(sql, args, out what);
            var names = what == "*" ? list.Select(x => x.Table).FirstOrDefault()?.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray() ?? new string[0]
                : what.Split(',').Select(x => x.Trim()).ToArray();
            var result = new DataTable();
            foreach (var name in names) result.Columns.Add(name, list.Count > 0 && list[0].Table.Columns.Contains(name) ? list[0].Table.Columns[name].DataType : typeof(string));
            foreach (var row in list) result.Rows.Add(names.Select(x => row.Table.Columns.Contains(x) ? row[x] : DBNull.Value).ToArray());
            return result;
        }

        /// <summary>A column, or an expression of columns (ISNULL, arithmetic) as a DataColumn expression works it out.</summary>
        private static object Evaluate(DataRow row, string expression)
        {
            if (Regex.IsMatch(expression, @"^\w+$")) return row.Table.Columns.Contains(expression) ? row[expression] : DBNull.Value;
            var t = new DataTable();
            var names = Regex.Matches(expression, @"\b([A-Za-z_]\w*)\b(?!\s*\()").Cast<Match>().Select(x => x.Value).Distinct().ToList();
            foreach (var name in names) t.Columns.Add(name, row.Table.Columns.Contains(name) ? row.Table.Columns[name].DataType : typeof(decimal));
            var r = t.NewRow();
            foreach (var name in names) r[name] = row.Table.Columns.Contains(name) ? row[name] : DBNull.Value;
            t.Rows.Add(r);
            t.Columns.Add("__value", typeof(decimal), expression);
            return r["__value"];
        }
    }
}

namespace AutoCount.Authentication
{
    using AutoCount.Data;

    /// <summary>The agent filter a signed-in user reports with.</summary>
    public class FilterByAgent
    {
        public string UserID { get; private set; }

        public static FilterByAgent Create(DBSetting dbSetting, string userID) => new FilterByAgent { UserID = userID };
    }

    public class UserSession
    {
        private FilterByAgent myFilterAgent;

        public UserSession(DBSetting dbSetting) { DBSetting = dbSetting; }

        public DBSetting DBSetting { get; }

        public string LoginUserID { get; private set; }

        public bool IsLogin => LoginUserID != null;

        internal FilterByAgent FilterAgent => myFilterAgent;

        /// <summary>True when the book has this user with this password (the user ID without case, the password exactly).</summary>
        public bool Login(string userID, string password)
        {
            var book = DBSetting.Book;
            lock (book)
            {
                var user = book.Rows("Users", "UserID", userID ?? "").FirstOrDefault(x => string.Equals(Book.Get<string>(x, "Password") ?? "", password ?? "", StringComparison.Ordinal));
                LoginUserID = user == null ? null : Book.Get<string>(user, "UserID");
                return user != null;
            }
        }
    }
}
