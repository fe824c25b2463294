using System;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>The logins a chosen book is reached with - the SQL Server ones the connector opens
    /// its direct link with, and the AutoCount ones it signs in with to write.
    /// The passwords are written through SecretProtector, never as plain text.</summary>
    public sealed class BookLogin
    {
        /// <summary>SQL Server login - read access to the book's own tables. Null means the SQL
        /// Server is reached with the connector's own Windows sign-in.</summary>
        public string SqlUser { get; set; }
        public string SqlPassword { get; set; }
        /// <summary>AutoCount login - what the connector signs in to AutoCount with for a write.
        /// Null means the login set in Brirador is used.</summary>
        public string AutoCountUser { get; set; }
        public string AutoCountPassword { get; set; }

        /// <summary>
        /// A user with a null password counts as no SQL login, but an empty password still counts.
        /// A blank user always falls back to the Windows sign-in.
        /// </summary>
        public bool HasSql { get { return !string.IsNullOrWhiteSpace(SqlUser) && SqlPassword != null; } }
        public bool HasAutoCount { get { return !string.IsNullOrWhiteSpace(AutoCountUser) && AutoCountPassword != null; } }
        public bool IsEmpty { get { return !HasSql && !HasAutoCount; } }

        public JObject ToProtectedJson()
        {
            var json = new JObject();
            if (HasSql)
            {
                // Only the user name is trimmed. Passwords are stored exactly as typed, because
                // spaces may be part of them.
                json["sqlUser"] = SqlUser.Trim();
                json["sqlPassword"] = SecretProtector.Protect(SqlPassword);
            }
            if (HasAutoCount)
            {
                json["autocountUser"] = AutoCountUser.Trim();
                json["autocountPassword"] = SecretProtector.Protect(AutoCountPassword);
            }
            return json;
        }

        /// <summary>A one-line look at the logins (no passwords).</summary>
        public static string Summary(BookLogin login)
        {
            string sql = login != null && login.HasSql ? "SQL login " + login.SqlUser.Trim() : "the connector's Windows sign-in";
            string ac = login != null && login.HasAutoCount ? login.AutoCountUser.Trim() : "the login set in Brirador";
            return "SQL Server: " + sql + ". AutoCount: " + ac + ".";
        }

        /// <summary>Check both logins against the book - SQL first, then the AutoCount login.
        /// A missing AutoCount SDK gives a plain explanation. Null when both pass.</summary>
        public string Test(BookRef book)
        {
            string sqlError;
            // SQL is checked first, so a failed SQL login is reported without trying AutoCount.
            // Describe signals failure by returning null and giving the reason through sqlError.
            if (HasSql && BookFinder.Describe(book.Server, book.Database, null, SqlUser, SqlPassword, out sqlError) == null)
                return sqlError;
            return HasAutoCount ? TestAutoCount(book) : null;
        }

        public string TestAutoCount(BookRef book)
        {
            try
            {
                // The SQL login goes along with the AutoCount one. Null SQL values here mean the
                // Windows sign-in is used.
                return BookFinder.TestAutoCountLogin(book.Server, book.Database, SqlUser, SqlPassword,
                    AutoCountUser, AutoCountPassword);
            }
            catch (Exception missing) when (ErpCheckHandler.IsMissingSdk(missing))
            {
                return "AutoCount's own files (AutoCount*.dll) are not with the VelriRix on this PC, so it cannot "
                    + "sign in to AutoCount or write to the book. Reading does not need them.";
            }
        }

        /// <summary>Read a "bookLogin" block - passwords through the given reveal function.
        /// Null when it carries no login.</summary>
        public static BookLogin FromJson(JObject json, Func<string, string, string> reveal)
        {
            if (json == null) return null;
            // A field that is missing or not a JSON string is read as null. Numbers or objects in
            // these fields therefore count as no login. Values are trimmed.
            Func<string, string> Text = name => json[name]?.Type == JTokenType.String ? ((string)json[name]).Trim() : null;
            var login = new BookLogin
            {
                SqlUser = Text("sqlUser"),
                SqlPassword = reveal(Text("sqlPassword"), "bookLogin.sqlPassword"),
                AutoCountUser = Text("autocountUser"),
                AutoCountPassword = reveal(Text("autocountPassword"), "bookLogin.autocountPassword")
            };
            // Returning null keeps an empty block the same as no block, so callers fall back to
            // the default sign-ins.
            return login.IsEmpty ? null : login;
        }
    }
}
