using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// Turns a raw exception from below the connector into something the
    /// Brirador server is willing to hear about.
    ///
    /// The allowlist is the whole point. AutoCount stack traces, connection
    /// strings and Windows paths must never become a wire's 'message' text:
    /// they would leak credentials and installation details. Every rule here
    /// errs the same way - when in doubt, the unknown is 'internal', never the
    /// raw message.
    /// </summary>
    /// <remarks>
    /// Nothing in the happy path may reference the AutoCount SDK's own types:
    /// if they are missing, or refuse to load, that failure has to reach here
    /// as an ordinary exception and be mapped, not stop the app.
    /// </remarks>
    public static class ErrorMapper
    {
        public const string ColumnDataKey = "brirador.column";

        const int ShortMessageLength = 300;
        const int UserMessageLength = 1000;

        // SqlError.Class 20-25 are connection-fatal: the server stops talking.
        const byte FatalSqlClass = 20;

        // The codes that mean "try again later": a driver failure, a failed
        // login, a server that is starting up, or a pool that has run out.
        static readonly HashSet<int> UnavailableSqlErrors = new HashSet<int>
        {
            -2, -1, 2, 53, 64, 121, 233, 1231, 4060, 10053, 10054, 10060, 10061,
            11001, 18456, 40613
        };

        // The frame tells us which step was in flight. Match the save-time
        // COMMIT and treat a COMMIT under a read as neutral.
        static readonly Regex CommitFrame = new Regex(
            @"\b(SqlTransaction|SqlInternalTransaction|DBSql)\.Commit\(",
            RegexOptions.CultureInvariant);

        static readonly Regex ReadCommit = new Regex(
            @"\bDBSql\.Commit\(\)\s+at\s+AutoCount\.Data\.Sql\.DBSql\.(ExecuteScalar|GetDataTable|GetFirstDataRow|LoadDataSet|LoadDataTable|GetSchema|LoadSchema|GetServerTime)(Async)?\(",
            RegexOptions.CultureInvariant);

        static readonly Regex SafeColumn = new Regex(
            @"^[A-Za-z0-9_ .]{1,128}$", RegexOptions.CultureInvariant);

        static readonly Regex ForeignKeyError = new Regex(
            @"^Foreign Key Error \(Constraint Name=(FK_([A-Za-z0-9]+)_([A-Za-z0-9]+))\)\.?$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Peels the reflection and aggregate wrappers an exception can be
        /// dragged through. A loop, not recursion, and bounded.
        /// </summary>
        public static Exception Unwrap(Exception ex)
        {
            // Only the first inner of an AggregateException is followed, and 16 steps bound the
            // walk. The loop stops at the first exception that is neither wrapper.
            for (int i = 0; i < 16 && ex != null; i++)
            {
                if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
                {
                    ex = aggregate.InnerExceptions[0];
                    continue;
                }
                if (ex is TargetInvocationException invocation && invocation.InnerException != null)
                {
                    ex = invocation.InnerException;
                    continue;
                }
                break;
            }

            return ex;
        }

        public static string ShortMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "Unexpected error.";

            string trimmed = message.Trim();
            // Keeps the first line, capped at 300 characters: "Timeout\r\n at X" gives "Timeout".
            int end = trimmed.IndexOfAny(new[] { '\r', '\n' });
            if (end >= 0) trimmed = trimmed.Substring(0, end).Trim();
            if (trimmed.Length > ShortMessageLength) trimmed = trimmed.Substring(0, ShortMessageLength);
            return trimmed.Length > 0 ? trimmed : "Unexpected error.";
        }

        /// <summary>
        /// Naming the offending column and the list it must come from is the
        /// useful part of an otherwise opaque constraint name.
        /// </summary>
        public static string ForeignKeyMessage(string message)
        {
            Match match = message == null ? null : ForeignKeyError.Match(message.Trim());
            // A constraint name with more than three underscore-separated parts does not match, so
            // the message comes back unchanged.
            if (match == null || !match.Success) return message;

            // "FK_ARInvoice_AgentID" -> name the column and the list it must
            // have been chosen from.
            string column = Regex.Replace(match.Groups[3].Value, @"(?<=[a-z])(?=[A-Z])", " ");
            // Spaces go at lower-to-upper boundaries: FK_ARInvoice_AgentID gives the column "Agent
            // ID", and runs of capitals stay joined.
            return "A value given is not in this account book's " + column
                 + " list (AutoCount's " + match.Groups[1].Value + "), so nothing was saved.";
        }

        /// <summary>
        /// The column AutoCount named, when its failure can be tied to one.
        /// </summary>
        public static string ForeignKeyColumn(string message)
        {
            Match match = message == null ? null : ForeignKeyError.Match(message.Trim());
            // The raw group, such as "AgentID", without the spacing that the message uses.
            return match == null || !match.Success ? null : match.Groups[3].Value;
        }

        static string UserMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "The operation was rejected by AutoCount.";

            string trimmed = message.Trim();
            // Unlike ShortMessage, this keeps line breaks and allows up to 1000 characters.
            return trimmed.Length <= UserMessageLength ? trimmed : trimmed.Substring(0, UserMessageLength);
        }

        /// <summary>
        /// The SQL Server number, when the exception means the database is
        /// unavailable: a known transient code, or an error class that ends
        /// the session. Otherwise null.
        /// </summary>
        public static int? UnavailableSqlNumber(SqlException ex)
        {
            if (ex.Errors != null)
            {
                // Any error in the collection qualifies, and that error's own number is returned,
                // which may differ from ex.Number.
                foreach (SqlError e in ex.Errors)
                    if (UnavailableSqlErrors.Contains(e.Number) || e.Class >= FatalSqlClass)
                        return e.Number;
            }

            // ex itself is tested only when no single error qualifies.
            return UnavailableSqlErrors.Contains(ex.Number) || ex.Class >= FatalSqlClass
                 ? (int?)ex.Number
                 : null;
        }

        /// <summary>
        /// True while the method that raised the error is AutoCount's own
        /// COMMIT of a save. A COMMIT under a read does not count.
        /// </summary>
        public static bool WhileCommitting(Exception ex)
        {
            List<string> stacks = new List<string>();
            // Follows InnerException only, up to 16 levels. Null traces are dropped in
            // IsSaveCommit.
            for (int i = 0; i < 16 && ex != null; i++, ex = ex.InnerException)
                stacks.Add(ex.StackTrace);

            return IsSaveCommit(stacks);
        }

        public static bool IsSaveCommit(IEnumerable<string> stackTraces)
        {
            List<string> stacks = new List<string>();
            foreach (string s in stackTraces)
                if (s != null) stacks.Add(s);

            // Reads are checked across all stacks first, so one COMMIT under a read anywhere in
            // the chain makes the whole failure neutral.
            foreach (string s in stacks)
                if (ReadCommit.IsMatch(s)) return false;
            foreach (string s in stacks)
                if (CommitFrame.IsMatch(s)) return true;
            return false;
        }

        public static ConnectorException ForSql(SqlException ex)
        {
            int? number = UnavailableSqlNumber(ex);
            // A non-transient SQL error becomes internal and carries only the first line of its
            // message.
            if (number == null) return new ConnectorException("internal", ShortMessage(ex.Message));

            switch (number)
            {
                case -2:    return new ConnectorException("unavailable", "The database did not respond in time (timeout).");
                case 18456: return new ConnectorException("unavailable", "Database login failed.");
                case 4060:  return new ConnectorException("unavailable", "The database cannot be opened.");
                default:
                    return new ConnectorException("unavailable",
                        "The database server is unavailable (SQL error " + number.Value.ToString(CultureInfo.InvariantCulture) + ").");
            }
        }

        /// <summary>
        /// Maps every exception the AutoCount backend can surface into the
        /// wire's error vocabulary.
        /// </summary>
        public static ConnectorException ForErp(Exception ex)
        {
            ex = Unwrap(ex);
            if (ex == null) return new ConnectorException("internal", "Unexpected error.");
            // A ConnectorException raised below keeps its own code and text.
            if (ex is ConnectorException typed) return typed;

            string column = FindColumn(ex);

            // A dead socket or a failed login surfaces as SqlException.
            SqlException sql = Find<SqlException>(ex);
            // Order matters. Transient SQL and AutoCount connection failures come first, then
            // AutoCount's validation errors, then the text test, so an AppException that says "not
            // found" stays validation. A lost connection during a save's COMMIT is indeterminate,
            // because the change may or may not be in the book.
            if (sql != null && UnavailableSqlNumber(sql) != null)
                return WhileCommitting(ex)
                     ? LostWhileSaving()
                     : ForSql(sql);

            // AutoCount gives up on a dead connection with a CriticalSqlException.
            if (FindAutoCountConnectionError(ex) != null)
                return WhileCommitting(ex)
                     ? LostWhileSaving()
                     : new ConnectorException("unavailable", "The database server is unavailable.");

            // A column recorded in Data wins over one read from a foreign-key message.
            Exception auto = FindAutoCountError(ex);
            if (auto != null)
                return new ConnectorException("validation", UserMessage(ForeignKeyMessage(auto.Message)), column ?? ForeignKeyColumn(auto.Message));

            // Tested on the outermost unwrapped message only, in any case.
            if (ex.Message != null && ex.Message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0)
                return new ConnectorException("notFound", ShortMessage(ex.Message), column);

            if (Find<System.Data.DBConcurrencyException>(ex) != null)
                return new ConnectorException("conflict", "The record was changed by someone else; reload it and try again.", column);

            // A SqlException reaching here is non-transient, so ForSql maps it to internal.
            return sql != null
                 ? ForSql(sql)
                 : new ConnectorException("internal", ShortMessage(ex.Message));
        }

        // Each of these references an AutoCount type in its own non-inlined
        // method, so a missing or unloadable SDK assembly fails inside the
        // caller's try and is treated as "not that kind of error".
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static Exception FindAutoCountError(Exception ex)
        {
            // Only load failures are swallowed. Any other exception from the lookup propagates.
            try { return FindAppException(ex); }
            catch (System.IO.FileNotFoundException) { return null; }
            catch (System.IO.FileLoadException) { return null; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static Exception FindAppException(Exception ex)
        {
            return Find<global::AutoCount.AppException>(ex);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static Exception FindAutoCountConnectionError(Exception ex)
        {
            try { return FindCriticalSqlException(ex); }
            catch (System.IO.FileNotFoundException) { return null; }
            catch (System.IO.FileLoadException) { return null; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static Exception FindCriticalSqlException(Exception ex)
        {
            return Find<global::AutoCount.Data.CriticalSqlException>(ex);
        }

        static ConnectorException LostWhileSaving()
        {
            return new ConnectorException("indeterminate",
                "AutoCount lost its connection to the database while saving, so it is not known whether the change was saved.");
        }

        /// <summary>
        /// The mapper for a failure outside AutoCount.
        /// </summary>
        public static ConnectorException ForUnexpected(Exception ex)
        {
            ex = Unwrap(ex);
            if (ex is ConnectorException typed) return typed;

            // A null after unwrapping gives internal with "Unexpected error.", because
            // ShortMessage(null) returns that text.
            SqlException sql = ex == null ? null : Find<SqlException>(ex);
            return sql != null
                 ? ForSql(sql)
                 : new ConnectorException("internal", ShortMessage(ex == null ? null : ex.Message));
        }

        static T Find<T>(Exception ex) where T : Exception
        {
            // Follows InnerException for up to 16 levels, never the other inners of an
            // AggregateException.
            for (int i = 0; i < 16 && ex != null; i++, ex = ex.InnerException)
                if (ex is T typed) return typed;
            return null;
        }

        /// <summary>
        /// The column recorded in an exception's Data under ColumnDataKey,
        /// when it looks like a plain column name.
        /// </summary>
        static string FindColumn(Exception ex)
        {
            for (int i = 0; i < 16 && ex != null; i++, ex = ex.InnerException)
            {
                try
                {
                    if (ex.Data != null && ex.Data.Contains(ColumnDataKey))
                    {
                        string value = ex.Data[ColumnDataKey] as string;
                        // A value with any character outside letters, digits, underscore, space
                        // and dot, or one longer than 128 characters, is ignored, and the search
                        // continues down the chain.
                        if (value != null && SafeColumn.IsMatch(value)) return value;
                    }
                }
                catch (Exception)
                {
                    // Some implementations throw for unknown keys.
                }
            }

            return null;
        }
    }
}
