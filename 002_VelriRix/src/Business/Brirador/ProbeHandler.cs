/*
 * Checks a "source.probe" request against the connection's allowlist and later runs it against SQL
 * Server. Prepare sorts the requested tables into allowlisted and not-shared lists on the
 * receiving thread, and ExecuteAsync runs that result under a deadline linked to the stopping
 * token. ExecuteAsync uses one open SqlConnection. It first reads the login's identity and server
 * and database write flags, then DescribeAsync lists columns for the allowlisted tables, and
 * TableWritesAsync checks object permissions on the tables that returned columns. Both permission
 * steps add to one shared reasons array, so canWrite is true when either found anything.
 * Not-shared tables are returned by name only, and report descriptions are appended at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using NLog;
using VelriRix.Business.AutoCount;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// Answers "source.probe": the columns the allowlisted tables on a connection really have,
    /// plus a read of whether the SQL login this PC holds would be able to write to this
    /// ERP's books directly.
    /// </summary>
    public sealed class ProbeHandler
    {
        public const string Kind = "source.probe";

        /// <summary>
        /// Caps the combined count of allowlisted and not-shared tables after duplicates are
        /// dropped, so 130 entries naming the same two tables still pass.
        /// </summary>
        private const int MaxTables = 128;
        /// <summary>
        /// Applies to each SqlCommand separately; the overall limit comes from the linked deadline
        /// token.
        /// </summary>
        private const int CommandTimeoutSeconds = 20;

        /// <summary>The permissions - server, then database - that mean the signed-in login
        /// could change this ERP's books directly.</summary>
        private static readonly string[] WriteFlags = new[]
        {
            "sysadmin", "CONTROL SERVER", "db_owner", "db_datawriter",
            "db_ddladmin", "CONTROL", "ALTER", "INSERT", "UPDATE", "DELETE"
        };

        // The login's identity and its server- and database-level write permissions.
        private const string IdentitySql =
            "SELECT DB_NAME() AS [database], SUSER_SNAME() AS [login],\n" +
            "  CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS [productVersion],\n" +
            "  IS_SRVROLEMEMBER('sysadmin') AS [sysadmin],\n" +
            "  HAS_PERMS_BY_NAME(NULL, NULL, 'CONTROL SERVER') AS [CONTROL SERVER],\n" +
            "  IS_ROLEMEMBER('db_owner') AS [db_owner],\n" +
            "  IS_ROLEMEMBER('db_datawriter') AS [db_datawriter],\n" +
            "  IS_ROLEMEMBER('db_ddladmin') AS [db_ddladmin],\n" +
            "  HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'CONTROL') AS [CONTROL],\n" +
            "  HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'ALTER') AS [ALTER],\n" +
            "  HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'INSERT') AS [INSERT],\n" +
            "  HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'UPDATE') AS [UPDATE],\n" +
            "  HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'DELETE') AS [DELETE];";

        /// <summary>Validate the request body and narrow the allowlist, on the thread that
        /// received it - a malformed probe is refused before it touches the queue.</summary>
        public static PreparedProbe Prepare(BriradorConnectionConfig connection, JObject body)
        {
            // Without the SQL sign-in the probe is refused as "policy" before any table name is
            // examined.
            if (!connection.SupportsSourceQuery)
            {
                throw new ConnectorException("policy", "source.probe needs the connection's SQL sign-in.");
            }

            var tables = new List<string>();
            var notShared = new List<string>();

            // A missing body, or a "tables" value that is not an array, gives an empty list, so a
            // probe with no tables is valid and only the identity and report parts run.
            var requested = (body == null ? null : body["tables"] as JArray) ?? new JArray();
            foreach (var item in requested)
            {
                // Non-string items become null here and are refused by the validation below.
                var name = item != null && item.Type == JTokenType.String ? ((string)item).Trim() : null;
                var normalized = name == null ? null : SqlGuard.NormalizeTableName(name);
                // Brackets are stripped before splitting, so "[dbo].[ARInvoice]" gives
                // ["dbo","ARInvoice"], while "srv.dbo.T" gives three parts and is refused.
                var parts = name == null ? null : name.Replace("[", string.Empty).Replace("]", string.Empty).Split('.');

                // Exactly two identifiers: schema and name.
                if (normalized == null || parts.Length != 2)
                {
                    throw new ConnectorException("validation", "source.probe tables are schema.name.");
                }

                // A table marked not shared may be described; any other must be allowlisted.
                List<string> target;
                // The not-shared test comes first, so a table that is both not shared and
                // allowlisted goes to the not-shared list.
                if (connection.IsNotShared(normalized))
                {
                    target = notShared;
                }
                else if (connection.Tables.Contains(normalized))
                {
                    target = tables;
                }
                else
                {
                    throw new ConnectorException("policy", "Table " + name + " is not on this connection's table allowlist.");
                }

                // Duplicates are dropped case-insensitively and the first spelling wins, so
                // "dbo.X" followed by "DBO.x" keeps only "dbo.X", stored without brackets.
                if (!target.Contains(parts[0] + "." + parts[1], StringComparer.OrdinalIgnoreCase))
                {
                    target.Add(parts[0] + "." + parts[1]);
                }
            }

            // The limit is checked after the loop, so an oversized request is refused as a whole
            // rather than cut short.
            if (tables.Count + notShared.Count > MaxTables)
            {
                throw new ConnectorException("validation", "source.probe describes at most " + MaxTables.ToString(CultureInfo.InvariantCulture) + " tables.");
            }

            return new PreparedProbe { Tables = tables, NotShared = notShared };
        }

        /// <summary>Run the prepared probe, abandoning it once the command's deadline passes.</summary>
        public async Task<JObject> ExecuteAsync(BriradorConnectionConfig connection, PreparedProbe probe, string autocountVersion,
            DateTime deadlineUtc, CancellationToken stopping)
        {
            // The time left is read once, and zero or less means the command is already stale.
            var remaining = deadlineUtc - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                throw new ConnectorException("unavailable", "The command expired before it could run.");
            }

            // The linked token fires on either service shutdown or the deadline, and every await
            // below uses it.
            using (var deadline = new CancellationTokenSource(remaining))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping, deadline.Token))
            {
                var token = linked.Token;
                try
                {
                    using (var sql = new SqlConnection(connection.SqlConnectionString))
                    {
                        await sql.OpenAsync(token).ConfigureAwait(false);

                        var result = new JObject { ["server"] = sql.DataSource };
                        var reasons = new JArray();

                        using (var command = new SqlCommand(IdentitySql, sql) { CommandTimeout = CommandTimeoutSeconds })
                        using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                        {
                            // If no row comes back, the database, login and productVersion keys
                            // stay absent and no server or database reasons are added.
                            if (await reader.ReadAsync(token).ConfigureAwait(false))
                            {
                                result["database"] = Text(reader, "database");
                                result["login"] = Text(reader, "login");
                                result["productVersion"] = Text(reader, "productVersion");

                                // Each flag is read by its column alias in IdentitySql, so the two
                                // lists must keep the same names; a NULL or 0 counts as no.
                                foreach (var flag in WriteFlags)
                                {
                                    if (IsOne(reader, flag))
                                    {
                                        reasons.Add(flag);
                                    }
                                }
                            }
                        }

                        var columns = new JObject();
                        if (probe.Tables.Count > 0)
                        {
                            await DescribeAsync(sql, probe.Tables, columns, token).ConfigureAwait(false);
                            // Only tables that came back with columns are checked for permissions,
                            // so tables not found in the database are left out.
                            await TableWritesAsync(sql, probe.Tables.Where(t => columns[t] != null).ToList(), reasons, token).ConfigureAwait(false);
                        }

                        result["autocountVersion"] = autocountVersion;
                        // True if the identity step or the per-table step added any reason.
                        result["canWrite"] = reasons.Count > 0;
                        result["writeReasons"] = reasons;
                        result["tables"] = columns;
                        result["notShared"] = new JArray((probe.NotShared ?? new List<string>()).Cast<object>().ToArray());

                        // The argument says whether the connection has AutoCount settings, and a
                        // null reason means reports are ready.
                        var notReady = AutoCountReports.NotReadyReason(connection.AutoCount != null);
                        // Recipes are checked when reports are ready or the SDK is present;
                        // otherwise every recipe is marked not ready with the missing-files
                        // reason.
                        result["reports"] = DescribeReports(connection,
                            notReady == null || AutoCountReports.SdkAvailable);
                        result["reportRecipes"] = true;
                        result["reportsReady"] = notReady == null;
                        if (notReady != null)
                        {
                            result["reportsReason"] = notReady;
                        }

                        return result;
                    }
                }
                catch (SqlException) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                catch (SqlException ex)
                {
                    // Any other SQL error is translated by ErrorMapper.ForSql.
                    throw ErrorMapper.ForSql(ex);
                }
            }
        }

        /// <summary>
        /// Matches each "schema.name" against one bound parameter per table and fills columns keyed
        /// by table; a table with no matching rows gets no key at all.
        /// </summary>
        private static async Task DescribeAsync(SqlConnection sql, List<string> tables, JObject columns, CancellationToken token)
        {
            var parameterNames = new List<string>();
            using (var command = new SqlCommand())
            {
                command.Connection = sql;
                command.CommandTimeout = CommandTimeoutSeconds;

                for (var i = 0; i < tables.Count; i++)
                {
                    // Names run @t0, @t1 and so on, and the caller only gets here with at least
                    // one table, so the IN list is never empty.
                    parameterNames.Add("@t" + i.ToString(CultureInfo.InvariantCulture));
                    command.Parameters.Add(new SqlParameter(parameterNames[i], SqlDbType.NVarChar, 260) { Value = tables[i] });
                }

                command.CommandText =
                    "SELECT TABLE_SCHEMA + '.' + TABLE_NAME AS [table], COLUMN_NAME AS [column] FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA + '.' + TABLE_NAME IN (" +
                    string.Join(", ", parameterNames) + ") ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION;";

                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                    {
                        // Restore the caller's casing.
                        var found = reader.GetString(0);
                        // Falls back to the server's spelling when no requested name matches
                        // case-insensitively.
                        var name = tables.FirstOrDefault(t => string.Equals(t, found, StringComparison.OrdinalIgnoreCase)) ?? found;
                        // Rows come ordered by table and then ORDINAL_POSITION, so each list
                        // follows the table's column order.
                        var list = columns[name] as JArray;
                        if (list == null)
                        {
                            columns[name] = list = new JArray();
                        }
                        list.Add(reader.GetString(1));
                    }
                }
            }
        }

        /// <summary>
        /// Per-table INSERT / UPDATE / DELETE, checked server-side for this specific user, so a
        /// grant made to a role the user is in counts too.
        /// </summary>
        private static async Task TableWritesAsync(SqlConnection sql, List<string> tables, JArray reasons, CancellationToken token)
        {
            // Returns early so an empty UNION ALL is never sent.
            if (tables.Count == 0)
            {
                return;
            }

            using (var command = new SqlCommand())
            {
                command.Connection = sql;
                command.CommandTimeout = CommandTimeoutSeconds;

                var selects = new List<string>();
                for (var i = 0; i < tables.Count; i++)
                {
                    var parameter = "@t" + i.ToString(CultureInfo.InvariantCulture);
                    command.Parameters.Add(new SqlParameter(parameter, SqlDbType.NVarChar, 260) { Value = tables[i] });
                    // Each table yields one row holding its name and three permission results,
                    // joined into a single batch.
                    selects.Add(
                        "SELECT " + parameter + ", HAS_PERMS_BY_NAME(" + parameter + ", 'OBJECT', 'INSERT'), " +
                        "HAS_PERMS_BY_NAME(" + parameter + ", 'OBJECT', 'UPDATE'), " +
                        "HAS_PERMS_BY_NAME(" + parameter + ", 'OBJECT', 'DELETE')");
                }
                command.CommandText = string.Join(" UNION ALL ", selects) + ";";

                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                    {
                        // Column 0 echoes the parameter value, so reasons use the caller's
                        // spelling of the table.
                        var table = reader.GetString(0);
                        var operations = new[] { "INSERT", "UPDATE", "DELETE" };
                        for (var i = 0; i < operations.Length; i++)
                        {
                            if (!reader.IsDBNull(i + 1) && Convert.ToInt32(reader.GetValue(i + 1), CultureInfo.InvariantCulture) == 1)
                            {
                                var reason = operations[i] + " on " + table;
                                // The test compares against the bare operation name from the
                                // identity step. For example, with reasons ["INSERT"], "INSERT on
                                // dbo.X" is not added, but "UPDATE on dbo.X" is added.
                                if (!reasons.Any(x => (string)x == operations[i]))
                                {
                                    reasons.Add(reason);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The book's reports, each with a recipe checked for whether this PC can print it.
        /// </summary>
        internal static JObject DescribeReports(BriradorConnectionConfig connection, bool sdkAvailable)
        {
            // Entries are keyed by report.Key, so a later report with the same key replaces an
            // earlier one.
            var result = new JObject();
            foreach (var report in connection.ReportDefinitions())
            {
                var entry = report.Describe();
                // A report without a recipe is described without ready or reason fields.
                if (report.Recipe != null)
                {
                    var reason = sdkAvailable
                        ? ReportRecipeGuard.Check(report.Recipe)
                        : "AutoCount's own files are not found on this PC.";
                    entry["ready"] = reason == null;
                    if (reason != null)
                    {
                        entry["reason"] = reason;
                    }
                }
                result[report.Key] = entry;
            }
            return result;
        }

        private static string Text(SqlDataReader reader, string column)
        {
            // Reads by column name and turns a database NULL into null.
            var value = reader[column];
            return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool IsOne(SqlDataReader reader, string column)
        {
            // Only a value that converts to exactly 1 counts as true; NULL or 0 is false.
            var value = reader[column];
            return value != null && value != DBNull.Value && Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
        }
    }
}
